/*
 * A WPF checkbox that also holds the documents, media, bookmarks and config definitions attached
 * to one option. The text constructor hooks the check events, reads a disabled marker from the
 * label and registers the box with both its panel and the panel's procedure. It then forwards
 * every Checked or Unchecked change to the parent form. The parameterless constructor skips all of
 * this: no handlers, no parent, no registration.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using ValvaRen;

namespace SolVeML
{
    public class Checkbox : System.Windows.Controls.CheckBox
    {
        #region Declarations
        public string DisablerofString;
        public List<object> Disablerof = new List<object>();

        public List<Document> Docs = new List<Document>();
        public List<Media> MediaList = new List<Media>();
        public List<bookmark> Bookmarks = new List<bookmark>();

        public Panel ParentPanel;

        public TreeNode Treenode;

        public XmlPrepopulateBoolean PopulateFromHere;

        public bool DisabledByDesign;
        public bool UncheckedByBackButton;
        public bool CheckedByDefault;

        public string Tooltip;
        public string PopUp;
        public string PopUpTitle;
        public string PopUpAction;
        public string Requires;

        public int SecurityPartition;
        public int MaxSecurityPartition;

        public List<ConfigDefinition> configdefinitions = new List<ConfigDefinition>();
        #endregion

        public Checkbox()
        {
        
        }

        /// <summary>
        /// Needs a parent panel whose ParentForm.ParentProcedure is already set, because the box
        /// adds itself to that procedure's AllCheckboxes list. Initialize runs first, so the
        /// handlers exist before anything can change the check state.
        /// </summary>
        public Checkbox(string text, Panel parentPanel)
        {
            Initialize();

            Tooltip = null;
            PopUp = null;
            Docs = new List<Document>();
            MediaList = new List<Media>();

            // For example, "[DISABLED]_Accept terms" shows as "Accept terms" and starts disabled.
            // DisabledByDesign records that the disabling came from the label text.
            this.Content = text.Replace("[DISABLED]_", "");

            if (text.StartsWith("[DISABLED]_"))
            {
                DisabledByDesign = true;
                this.IsEnabled = false;
            }

            ParentPanel = parentPanel;
            ParentPanel.checkboxes.Add(this);
            ParentPanel.ParentForm.ParentProcedure.AllCheckboxes.Add(this);
        }

        public void AddToolTip(string tip)
        {
            // Sets the inherited WPF ToolTip property, not the Tooltip string field.
            this.ToolTip = tip;
        }

        public void AddPopUp(string message, string title, string action)
        {
            // Removes each backslash that is followed by a carriage return and line feed, joining
            // the lines. For example, "one\" then CRLF then "two" becomes "onetwo".
            PopUp = message.Replace("\\" + char.ConvertFromUtf32(13) + char.ConvertFromUtf32(10), "");
            PopUpTitle = title;
            PopUpAction = action;
        }

        private void Initialize()
        {
            // Checking and unchecking both go to the same handler, so the form sees each change in
            // either direction.
            this.Checked += Checkbox_CheckedChanged;
            this.Unchecked += Checkbox_CheckedChanged;
            this.KeyDown += PreviewKeyDown;
        }
        private void PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Attached to KeyDown. Enter only ever checks the box; it never unchecks it. If the
            // box is already checked, no new Checked event fires.
            if (e.Key.Equals(Key.Return))      // set the enter to check the box.
            {
                this.IsChecked = true;
            }
        }

        private void Checkbox_CheckedChanged(object sender, EventArgs e)
        {
            // Needs ParentPanel, which only the text constructor sets.
            ParentPanel.ParentForm.ChecboxCheckedChanged(((Checkbox)sender));
        }

        public Document GetDocByName(string Document_Name)
        {
            // Matches on FileInfo.Name, the file name without its folder, with a case-sensitive
            // comparison. Returns null when no document matches.
            return Docs.Find(doc => doc.file.Name == Document_Name);
        }

    }

}
