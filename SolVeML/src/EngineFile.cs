/*
 * Builds an engine file description from a WinForms tree node. It reads each child node's name
 * prefix and takes the text of that child's own first child as the value. Nodes with unknown names
 * are ignored, and missing fields stay null, or false for required.
 */
using System.Windows.Forms;

namespace SolVeML
{
    public class EngineFile
    {
        public string defaultFileName { get; set; }
        public string fileType { get; set; }
        public string defaultFileExtension { get; set; }
        public bool required { get; set; }
        public string notes { get; set; }

        public EngineFile() { }

        public EngineFile(System.Windows.Forms.TreeNode engineFileNode)
        {
            // Name matching is by lowercase prefix, so "FileType1" still sets fileType. If two
            // children match the same field, the last one wins.
            foreach (System.Windows.Forms.TreeNode node in engineFileNode.Nodes)
            {
                if (node.Name.ToLower().StartsWith("defaultfilename"))
                {
                    defaultFileName = GetSafeLabel(node);
                }
                else if (node.Name.ToLower().StartsWith("filetype"))
                {
                    fileType = GetSafeLabel(node);
                }
                else if (node.Name.ToLower().StartsWith("defaultfileextension"))
                {
                    defaultFileExtension = GetSafeLabel(node);
                }
                else if (node.Name.ToLower().StartsWith("required"))
                {
                    // An empty value means not required, as Convert.ToBoolean would throw on it.
                    @required = string.Equals(GetSafeLabel(node).Trim(), bool.TrueString, System.StringComparison.OrdinalIgnoreCase);
                }
                else if (node.Name.ToLower().StartsWith("notes"))
                {
                    notes = GetSafeLabel(node);
                }
            }
        }

        /// <summary>
        /// Returns the text of the node's first child. It returns "" when the node is null, has no
        /// children, or that child's text is empty, so callers never get null from here.
        /// </summary>
        static string GetSafeLabel(TreeNode ctn)
        {
            if (ctn != null && ctn.Nodes.Count > 0 && ctn.Nodes[0].Text != string.Empty)
                return ctn.Nodes[0].Text;
            else
                return "";
        }

    }

}
