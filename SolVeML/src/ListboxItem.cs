/*
 * A list box subclass used as a selectable entry in a panel. It holds documents, bookmarks,
 * disabler references, popup data and its own string Content. The text constructor reads a
 * disabled marker from the label and registers the item with its panel's listbox list and the
 * procedure's AllListboxes. No event handlers are attached, so selection changes are not forwarded
 * to the form.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace SolVeML
{
    public class ListboxItem : System.Windows.Controls.ListBox
    {
        #region Declarations
        public string Branchdependencies;
        public string Branchformid;
        public string Content
        {
            get; set;
        }
        public bool CheckedByDefault;
        public bool DisabledByDesign;
        public string DisablerofString;
        public List<bookmark> Bookmarks = new List<bookmark>();
         public List<object> Disablerof = new List<object>();
        public List<Document> Docs = new List<Document>();
        public Panel ParentPanel;
        public XmlPrepopulateBoolean PopulateFromHere;

        public int SecurityPartition;
        public bool UncheckedByBackButton;
        public string PopUp;
        public string PopUpAction;
        public string PopUpTitle;
        public string Requires;
        public string Tooltip;
        
        public TreeNode Treenode;
        #endregion

        public ListboxItem()
        {
        
        }

        /// <summary>
        /// Needs a parent panel whose ParentForm.ParentProcedure is set, because registration
        /// reaches through both of them.
        /// </summary>
        public ListboxItem(string text, Panel parentPanel)
        {
               Initialize();

            Tooltip = null;
            PopUp = null;
            Docs = new List<Document>();
 
            // The same marker rule as the checkbox: "[DISABLED]_Option" becomes "Option" and the
            // item starts disabled.
            Content = text.Replace("[DISABLED]_", "");

            if (text.StartsWith("[DISABLED]_"))
            {
                DisabledByDesign = true;
                this.IsEnabled = false;
            }

            ParentPanel = parentPanel;
            ParentPanel.listboxes.Add(this);
            ParentPanel.ParentForm.ParentProcedure.AllListboxes.Add(this);
        }

        private void Initialize()
        {
            
        }
        public void AddToolTip(string tip)
        {
            this.ToolTip = tip;
        }

        public void AddPopUp(string message, string title, string action)
        {
            // Drops each backslash followed by a CRLF, joining the popup's lines.
            PopUp = message.Replace("\\" + char.ConvertFromUtf32(13) + char.ConvertFromUtf32(10), "");
            PopUpTitle = title;
            PopUpAction = action;
        }

        private void Radio_CheckedChanged(object sender, EventArgs e)
        {
            ParentPanel.ParentForm.RadioCheckChanged(((Radio)sender));
        }
        public Document GetDocByName(string documentName)
        {
            // Returns the first document whose file name matches exactly, or null if none does.
            return Docs.Find(doc => doc.file.Name == documentName);
        }
    }
}
