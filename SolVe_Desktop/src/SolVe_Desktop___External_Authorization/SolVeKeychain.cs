/*
 * Bundles a user's keys, identity details, release notes and token in public fields. The
 * constructor starts with empty lists and stamps the creation time in UTC.
 */
using System;
using System.Collections.Generic;
using releaseNotes.ClassLibrary;

namespace SolVe_Desktop___External_Authorization
{
    public class SolVeKeychain
    {
        public string FeedbackKey;
        /// <summary>
        /// The constructor assigns a new list again, replacing this initializer's instance.
        /// </summary>
        public List<ContentKey> ContentSpecificKeys = new List<ContentKey>();
        public string UserGUID;
        public string EmailAddress;
        public int BasePartition;
        public DateTime TimeStamp;
        public string UserTypeLabel;
        public string IdentityType;
        public bool OfferEngineIntegration;
        public List<ReleaseNotes> CurrentReleaseNotes;
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        public SolVeToken SolVeToken;

        public SolVeKeychain()
        {
            ContentSpecificKeys = new List<ContentKey>();
            CurrentReleaseNotes = new List<ReleaseNotes>();
            TimeStamp = DateTime.UtcNow;
        }
    }
}
