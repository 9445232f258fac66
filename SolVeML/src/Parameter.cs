/*
 * Builds a parameter from a WinForms tree node by matching each child's lowercase name prefix.
 * Each value is the text of that child's first child. The tree constructor fills only Name,
 * ValueType, Value and ParameterType; the other properties stay null unless assigned elsewhere.
 */
using System;
using System.Windows.Forms;

namespace SolVeML
{
    public class Parameter
    {
        public string Name { get; set; }
        public string ValueType { get; set; }
        public string Value { get; set; }
        public string Source { get; set; }
        public string AttributeName { get; set; }
        public string FixedValue { get; set; }
        public string ParameterType { get; set; }

        public Parameter() { }

        public Parameter(System.Windows.Forms.TreeNode parameterNode)
        {
            // Branch order matters: "valuetype" also starts with "value", so the valuetype test
            // must come first. If the two were swapped, a "ValueType" node would set Value
            // instead.
            foreach (System.Windows.Forms.TreeNode node in parameterNode.Nodes)
            {
                if (node.Name.ToLower().StartsWith("name"))
                {
                    Name = GetSafeLabel(node);
                }
                else if (node.Name.ToLower().StartsWith("valuetype"))
                {
                    ValueType = GetSafeLabel(node);
                }
                else if (node.Name.ToLower().StartsWith("value"))
                {
                    Value = GetSafeLabel(node);
                }
                else if (node.Name.ToLower().StartsWith("parametertype"))
                {
                    ParameterType = GetSafeLabel(node);
                }
            }
        }

        /// <summary>
        /// Returns "" rather than null when the node is null, has no children, or its first child's
        /// text is empty.
        /// </summary>
        private static string GetSafeLabel(TreeNode ctn)
        {
            if (ctn != null && ctn.Nodes.Count > 0 && ctn.Nodes[0].Text != string.Empty)
                return ctn.Nodes[0].Text;
            else
                return "";
        }
    }
}
