using System.Windows;

namespace SolVe_Desktop
{
    public partial class App : Application
    {
        /// <summary>
        /// The operation mode is decided before the main window is built, because its folders,
        /// the EULA and the keychain branch on it.
        /// </summary>
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            SolVe_Desktop.MainWindow.DetermineOperationMode();
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}
