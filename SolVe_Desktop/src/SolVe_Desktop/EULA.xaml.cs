using System.Windows;

namespace SolVe_Desktop
{
    /// <summary>
    /// Shown on first start; only Accept gives a true dialog result, which MainWindow.DisplayEULA
    /// records. Closed any other way, the program ends there.
    /// </summary>
    public partial class EULA : Window
    {
        public EULA()
        {
            InitializeComponent();
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
