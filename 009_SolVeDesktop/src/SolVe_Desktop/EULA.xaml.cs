using System.Windows;

namespace SolVe_Desktop
{
    /// <summary>
    /// Shown on first start; MainWindow.DisplayEULA records the acceptance once it closes.
    /// </summary>
    public partial class EULA : Window
    {
        public EULA()
        {
            InitializeComponent();
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
