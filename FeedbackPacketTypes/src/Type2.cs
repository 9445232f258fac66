using System;
using System.IO;
using System.Xml.Serialization;
using System.Linq;

namespace FeedbackPacketTypes
{
    public class Type2
    {
        #region Properties
        /// <summary>
        /// abcd-1234-user-guid
        /// </summary>
        public string FeedbackID { get; set; }
        public HostInformationCollection HostInfo { get; set; }
        public SolVeUserInformationCollection UserInfo { get; set; }
        /// <summary>
        /// Files are often the only viable way to submit large, specialized post-error diagnostic data
        /// to data suppliers in the Engine.
        /// </summary>
        public FileAttachmentCollection FileAttachments { get; set; }

        /// <summary>
        /// This is basically an object representing the data you get out of an Engagement query,
        /// following the query -> result -> query -> result pattern.  This is probably not implementable
        /// until the ADC(COM) is MUCH more tightly scoped.
        /// </summary>
        public EngagementDescription EngagementDetails { get; set; }
        /// <summary>
        /// Engagement-supplied list of rules that apply based on data points in the Feedback class
        /// </summary>
        public RuleCollection ApplicableRules { get; set; }
        /// <summary>
        /// True if Feedback was manually started by user, false if programmatic (Engagement button press, etc)
        /// </summary>
        public bool FeedbackWasUserInitiated { get; set; }
        public byte[] FeedbackRTFStream { get; set; }

        /// <summary>
        /// Plain english text that the user entered in the RTF
        /// </summary>
        public string FeedbackTextView { get; set; }

        /// <summary>
        /// Should the Engine send the message onto the CCA or not?
        /// </summary>
        public bool RouteToCCA { get; set; }
        #endregion
        #region Methods
        public Type2()
        {
            // Create a new ID upon construction
            FeedbackID = Guid.NewGuid().ToString();
            HostInfo = new HostInformationCollection();
            UserInfo = new SolVeUserInformationCollection();
            FileAttachments = new FileAttachmentCollection();
            EngagementDetails = new EngagementDescription();
            ApplicableRules = new RuleCollection();
            FeedbackWasUserInitiated = false;
            FeedbackRTFStream = null;
            RouteToCCA = false;
        }

        public Type2(string feedbackId)
        {
            FeedbackID = feedbackId;
            HostInfo = new HostInformationCollection();
            UserInfo = new SolVeUserInformationCollection();
            FileAttachments = new FileAttachmentCollection();
            EngagementDetails = new EngagementDescription();
            ApplicableRules = new RuleCollection();
            FeedbackWasUserInitiated = false;
            FeedbackRTFStream = null;
            RouteToCCA = false;
        }

        public byte[] Serialize()
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Type2));
                serializer.Serialize(memoryStream, this);

                return memoryStream.ToArray();
            }
        }

        public byte[] SerializeAndCompress()
        {
            return Compression.Compress(Serialize());
        }

        public static Type2 DeSerialize(byte[] arrayBytes)
        {
            using (MemoryStream memoryStream = new MemoryStream(arrayBytes))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Type2));
                return (Type2)serializer.Deserialize(memoryStream);
            }
        }

        public static Type2 DecompressAndDeserialize(byte[] compressedBytes)
        {
            return DeSerialize(Compression.Decompress(compressedBytes));
        }

        public string DumpToXML()
        {
            using (StringWriter str = new StringWriter())
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Type2));
                serializer.Serialize(str, this);

                return str.ToString();
            }
        }
        #endregion
    }
}
