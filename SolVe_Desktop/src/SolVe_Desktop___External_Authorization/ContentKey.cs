/*
 * A plain record for one content key, with its partition, content type, key text, publish date and
 * index.
 */
using System;

namespace SolVe_Desktop___External_Authorization
{
    public class ContentKey
    {
        public string ContentType;
        public string Key;
        public int KeyIndex;
        public int Partition;
        public DateTime PublishDate;

        public ContentKey()
        {
        }


        /// <summary>
        /// The parameter order (partition, contentType, key, PublishDate, KeyIndex) differs from
        /// the field order, so callers must match it.
        /// </summary>
        public ContentKey(int partition, string contentType, string key, DateTime PublishDate, int KeyIndex)
        {
            Partition = partition;
            ContentType = contentType;
            Key = key;
            // "this." is required here because these parameters share the field names.
            this.PublishDate = PublishDate;
            this.KeyIndex = KeyIndex;
        }
    }
}
