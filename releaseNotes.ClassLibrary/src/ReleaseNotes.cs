/*
 * Holds one release note: attributes mark its key, required fields and short-date display, and the
 * constructor sets default dates from the current local time.
 */
#region

using System;
using System.ComponentModel.DataAnnotations;

#endregion

namespace releaseNotes.ClassLibrary
{
    public class ReleaseNotes
    {
        [Key]
        public int NoteID { get; set; }
        [Required]
        [Display(Name = "Active from")]
        [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:d}")]
        public DateTime PublicationDate { get; set; }
        [Required]
        [Display(Name = "Expires at")]
        [DisplayFormat(ApplyFormatInEditMode = true, DataFormatString = "{0:d}")]
        public DateTime ExpirationDate { get; set; }
        [Required]
        public string Title { get; set; }
        [Required]
        [DataType(DataType.MultilineText)]
        public string Body { get; set; }
        
        public ReleaseNotes()
        {
            // Defaults keep the time of day but show only the date. For example, a note created on
            // the 10th is active from the 11th and expires on the 10th of the next month.
            PublicationDate = DateTime.Now.AddDays(1);
            ExpirationDate = DateTime.Now.AddMonths(1);
        }
    }
}
