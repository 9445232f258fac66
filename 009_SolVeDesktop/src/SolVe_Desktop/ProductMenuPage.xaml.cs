using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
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

            var procedure = new Procedure(
                new FileInfo(Path.Combine(package.logicFolder.FullName, item.SolVeMLName)), item.Name,
                package.moduleFolder, package.logicFolder, package.packageFolder,
                new Logger.Logger(MainWindow.LogFile.FullName, true), true,
                package.HeaderTemplate, package.BasicDoc, package.version,
                MainWindow.ActivePartition, contentKey, package.releaseDate, package._activePartition,
                MainWindow.ActiveRules, MainWindow.ActiveKeyChain != null && MainWindow.ActiveKeyChain.OfferEngineIntegration,
                MainWindow.DeveloperMode, MainWindow.SupermanMode, MainWindow.OfflineMode);
            procedure.ProductName = package.name;
            MainWindow.SelectedProcedure = procedure;

            if (item.LoadFullScreen)
            {
                Application.Current.MainWindow.WindowState = WindowState.Maximized;
            }
            var navigationService = NavigationService;
            navigationService.Navigate(procedure.RenderForm(item.SolVeMLEntryPoint, ref navigationService));
        }
    }
}
