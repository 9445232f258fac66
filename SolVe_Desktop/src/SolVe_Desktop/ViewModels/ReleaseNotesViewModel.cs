using System;

namespace SolVe_Desktop.ViewModels
{
    /// <summary>
    /// One release note as ReleaseNotesViewer shows it.
    /// </summary>
    public class ReleaseNotesViewModel
    {
        public string Title { get; set; }
        public string Body { get; set; }
        public string Date { get; set; }
        public DateTime Datetime { get; set; }
        public DateTime ExpireDateTime { get; set; }
    }
}
