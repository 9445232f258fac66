using System;

namespace FeedbackPacketTypes
{
    /// <summary>
    /// This class encapsulates messages from an Engagement or an Engine to send to remote endpoints
    /// </summary>
    public class SolVeFeedbackEnvelope
    {
        /// <summary>
        /// A unique ID for the message, which the Engine uses to associate the result with
        /// a specific Feedback message, like the Feedback's FeedbackID property
        /// </summary>
        public string MessageID { get; set; }
        /// <summary>
        /// The sending party; can be the Engagement or the Engine
        /// </summary>
        public string Sender { get; set; }
        /// <summary>
        /// Timestamp
        /// </summary>
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// Can be an empty string if type is unknown or undetermined
        /// </summary>
        public string MessageType { get; set; }
        /// <summary>
        /// Content, could be a type 1 or 2
        /// </summary>
        public byte[] Message { get; set; }
    }
}
