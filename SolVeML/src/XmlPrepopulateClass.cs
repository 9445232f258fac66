/*
 * Holds a source id with an XPath expression; the Boolean form adds an action string. Both
 * constructors remove every dot from the source id.
 */
using System;

namespace SolVeML
{
    public class XmlPrepopulateString
    {
        public string SourceId;
        public string Xpath;
        public XmlPrepopulateString(string sourceId, string xpath)
        {
            // sourceId must not be null, or Replace throws; "a.b.c" is stored as "abc".
            SourceId = sourceId.Replace(".", String.Empty);
            Xpath = xpath;
        }
    }

    public class XmlPrepopulateBoolean
    {
        public string SourceId;
        public string Xpath;
        public string Action;
        public XmlPrepopulateBoolean(string sourceId, string xpath, string action)
        {
            SourceId = sourceId.Replace(".", string.Empty);
            Xpath = xpath;
            Action = action;
        }

    }


}
