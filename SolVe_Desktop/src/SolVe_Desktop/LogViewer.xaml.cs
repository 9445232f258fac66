/*
 * Shows MainWindow's shared ActivityDetailedList and keeps the newest entry in view as items are
 * added.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace SolVe_Desktop
{
    public partial class LogViewer : Window
    {
        public LogViewer()
        {
            InitializeComponent();
            LogListView.ItemsSource = MainWindow.ActivityDetailedList;
            // Only Add actions scroll; removals and resets leave the position alone. Items[Count -
            // 1] is the last entry, so after a tenth item arrives it scrolls to index 9.
            NotifyCollectionChangedEventHandler scrollToEnd = (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                    LogListView.ScrollIntoView(LogListView.Items[LogListView.Items.Count - 1]);
            };
            ((INotifyCollectionChanged)LogListView.ItemsSource).CollectionChanged += scrollToEnd;
            // The list outlives the window, so a closed window lets go of it.
            Closed += (s, e) => ((INotifyCollectionChanged)MainWindow.ActivityDetailedList).CollectionChanged -= scrollToEnd;
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
