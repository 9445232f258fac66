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
            ((INotifyCollectionChanged)LogListView.ItemsSource).CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                    LogListView.ScrollIntoView(LogListView.Items[LogListView.Items.Count - 1]);
            };
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
