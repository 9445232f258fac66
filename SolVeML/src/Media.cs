/*
 * Represents a media file attached to a radio button, a checkbox or a wizard page, with its
 * security partition. Each constructor sets one parent and adds the item to that parent's
 * MediaList. Items sort by seq through CompareTo.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace SolVeML
{
    public class Media : IComparable<Media>
    {
        public FileInfo file;
        public string requires;
        public string PDFtext;
        public TreeNode treenode;

        public Radio ParentRadio;
        public Checkbox ParentCheckbox;
        public ActivityWizardPage ParentForm;

        public int securityPartition { get; set; }

        public int maxsecurityPartition { get; set; }
        /// <summary>
        /// Every item starts at 2, so items sort as equal unless seq is changed.
        /// </summary>
        public float seq = 2;

        public Media(FileInfo File, int sp, Radio Parent_Radio)
        {
            file = File;
            ParentRadio = Parent_Radio;
            securityPartition = sp;
            ParentRadio.MediaList.Add(this);
        }
        public Media(FileInfo File, int sp, Checkbox Parent_Checkbox)
        {
            file = File;
            ParentCheckbox = Parent_Checkbox;
            securityPartition = sp;
            ParentCheckbox.MediaList.Add(this);
        }

        public Media(FileInfo File, int sp, ActivityWizardPage Parent_Form)
        {
            file = File;
            ParentForm = Parent_Form;
            securityPartition = sp;
            ParentForm.MediaList.Add(this);
        }

        public int CompareTo(Media m)
        {
            // Sorting is ascending: an item with seq 1 comes before one with the default 2.
            return seq.CompareTo(m.seq);
        }
    }
}
