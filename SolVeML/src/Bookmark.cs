/*
 * A bookmark ties a named bookmark to the one owner that created it: a wizard page, a checkbox, a
 * radio button or a panel. It can also carry a file or text to insert, a tree node, role and
 * requirement strings, and a security partition range. Each constructor sets only its own parent
 * field, so the other three parent fields stay null.
 */
using System.Windows.Controls;

namespace SolVeML
{
    public class bookmark
    {
        public System.IO.FileInfo docToInsert;
        public string textToInsert;
        public string bookmarkName;
        public Radio ParentRadio;
        public Checkbox ParentCheckbox;
        public Panel ParentPanel;
        public ActivityWizardPage ParentForm;
        public System.Windows.Forms.TreeNode treenode;
        public string role;
        public string requires;
        public int SecurityPartition;
        public int MaxSecurityPartition;

        /// <summary>
        /// The constructors have a side effect: each one adds the new bookmark to its parent's
        /// bookmark list. Just creating a bookmark therefore registers it, and creating the same
        /// name twice leaves two entries.
        /// </summary>
        public bookmark(string bookmarkName, ActivityWizardPage Parent_Form)
        {
            this.bookmarkName = bookmarkName;
            ParentForm = Parent_Form;
            ParentForm.bookmarks.Add(this);
        }

        public bookmark(string bookmarkName, Checkbox Parent_Checkbox)
        {
            this.bookmarkName = bookmarkName;
            ParentCheckbox = Parent_Checkbox;
            ParentCheckbox.Bookmarks.Add(this);
        }

        public bookmark(string bookmarkName, Radio Parent_Radio)
        {
            this.bookmarkName = bookmarkName;
            ParentRadio = Parent_Radio;
            ParentRadio.Bookmarks.Add(this);
        }

        public bookmark(string bookmarkName, Panel Parent_Panel)
        {
            this.bookmarkName = bookmarkName;
            ParentPanel = Parent_Panel;
            Parent_Panel.bookmarks.Add(this);
        }

    }
}
