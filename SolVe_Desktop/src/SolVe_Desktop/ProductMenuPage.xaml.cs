using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using SLVMessage;
using SolVe_Product_Package;
using SolVeML;

namespace SolVe_Desktop
{
    /// <summary>
    /// The selected package's menu, already pruned for the active partition. A link opens with the
    /// shell; a procedure is parsed and its wizard starts at the item's entry point.
    /// </summary>
    public partial class ProductMenuPage : Page
    {
        public ProductMenuPage()
        {
            InitializeComponent();
            var package = MainWindow.SelectedPackage;
            ProductNameLabel.Content = package.name;
            if (package.menuTree != null)
            {
                MenuTreeView.ItemsSource = package.menuTree.SolveMenuGroup.Items;
            }
        }

        private void MenuTreeView_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelectedItem();
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            OpenSelectedItem();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("ProductList.xaml", UriKind.Relative));
        }

        /// <summary>
        /// An item can be both a link and a procedure; then the link opens and the procedure
        /// starts. Groups are not chosen.
        /// </summary>
        private void OpenSelectedItem()
        {
            var item = MenuTreeView.SelectedItem as SolveMenuItem;
            if (item == null)
            {
                return;
            }
            if (item.IsAHyperlink())
            {
                item.OpenHyperlink();
                if (!MainWindow.DeveloperMode)
                {
                    MainWindow.SendKBArticleMetrics(item.Name, item.Hyperlink);
                }
            }
            if (item.IsAProcedure())
            {
                OpenProcedure(item);
            }
        }

        private void OpenProcedure(SolveMenuItem item)
        {
            var package = MainWindow.SelectedPackage;
            MainWindow.LogActivity("Opening " + item.Name);
            // Content keys are named after the package file, "X" for X.solve.xml.s; the last
            // matching key wins, as when the product list loads the package.
            string contentKey = null;
            if (!MainWindow.DeveloperMode && MainWindow.ActiveKeyChain != null)
            {
                var contentType = Path.GetFileNameWithoutExtension(package.packageFolder);
                contentKey = MainWindow.ActiveKeyChain.ContentSpecificKeys.LastOrDefault(k => k.ContentType == contentType)?.Key;
            }

            // A missing SolVeML file, or one the content key cannot decrypt, leaves the user on the menu.
            Procedure procedure;
            try
            {
                procedure = new Procedure(
                    new FileInfo(Path.Combine(package.logicFolder.FullName, item.SolVeMLName)), item.Name,
                    package.moduleFolder, package.logicFolder, package.packageFolder,
                    new Logger.Logger(MainWindow.LogFile.FullName, true), true,
                    package.HeaderTemplate, package.BasicDoc, package.version,
                    MainWindow.ActivePartition, contentKey, package.releaseDate, package._activePartition,
                    MainWindow.ActiveRules, MainWindow.ActiveKeyChain != null && MainWindow.ActiveKeyChain.OfferEngineIntegration,
                    MainWindow.DeveloperMode, MainWindow.SupermanMode, MainWindow.OfflineMode);
            }
            catch (Exception ex)
            {
                MainWindow.LogActivity("Unable to open " + item.Name + ": " + ex.Message);
                SolVeMessageBox.Show("Unable to open " + item.Name + "." + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Error);
                return;
            }
            procedure.ProductName = package.name;
            MainWindow.SelectedProcedure = procedure;

            // The wizard fills its controls from the input files the procedure declares; a
            // cancelled dialog leaves the file unset.
            foreach (var configurationFile in procedure.ConfigurationFiles)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = configurationFile.Label,
                    FileName = configurationFile.DefaultName,
                    DefaultExt = configurationFile.DefaultExtension,
                };
                if (dialog.ShowDialog() == true)
                {
                    configurationFile.PathToDataFile = dialog.FileName;
                }
            }

            if (item.LoadFullScreen)
            {
                Application.Current.MainWindow.WindowState = WindowState.Maximized;
            }
            var navigationService = NavigationService;
            navigationService.Navigate(procedure.RenderForm(item.SolVeMLEntryPoint, ref navigationService));
        }
    }
}
