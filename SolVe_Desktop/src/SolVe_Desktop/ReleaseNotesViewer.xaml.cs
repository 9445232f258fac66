/*
 * Copies the active keychain's current release notes into view models and lists them oldest first
 * by publication date. The collection is held in a static property that each new viewer replaces.
 */
using System.Linq;
using System.Windows;
using releaseNotes.ClassLibrary;
using SolVe_Desktop.ViewModels;

namespace SolVe_Desktop
{
    public partial class ReleaseNotesViewer : Window
    {
        public ReleaseNotesViewer()
        {
            InitializeComponent();
            // Each new viewer replaces the static list, so it holds only the notes from the most
            // recently opened window.
            ReleaseNotesList = new MainWindow.MtObservableCollection<ReleaseNotesViewModel>();
            foreach (var note in MainWindow.ActiveKeyChain.CurrentReleaseNotes)
            {
                // Date is a local short-date string for display. Datetime keeps the raw value for
                // sorting, and ExpireDateTime copies the expiration.
                ReleaseNotesList.Add(new ReleaseNotesViewModel
                {
                    Title = note.Title,
                    Body = note.Body,
                    Date = note.PublicationDate.ToLocalTime().ToShortDateString(),
                    Datetime = note.PublicationDate,
                    ExpireDateTime = note.ExpirationDate
                });
            }

            // OrderBy produces a sorted snapshot rather than the collection itself, so items added
            // to ReleaseNotesList later do not appear in the view.
            ReleaseNotesListView.ItemsSource = ReleaseNotesList.OrderBy(model => model.Datetime);
        }

        public static MainWindow.MtObservableCollection<ReleaseNotesViewModel> ReleaseNotesList { get; set; }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
