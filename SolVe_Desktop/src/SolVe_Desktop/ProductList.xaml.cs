using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.IO;
using SolVe_Desktop___External_Authorization;
using SolVe_Product_Package;
using ValvaRen;
using SLVMessage;

namespace SolVe_Desktop
{
    public partial class ProductList : Page
    {
        public System.Collections.ObjectModel.ObservableCollection<ProductIcon> AvailableProducts
        {
            get;
            set;
        }
        public System.Collections.ObjectModel.ObservableCollection<ProductIcon> MyProducts
        {
            get;
            set;
        }

        /// <summary>
        /// LoadPackages appends to this list without clearing it.
        /// </summary>
        public List<Package> LocalPackages = new List<Package>();

        public ProductList()
        {
            InitializeComponent();

            Loaded += ProductList_Loaded;
        }

        /// <summary>
        /// Method to sort the list of available products in AvailableProductsListBox. The products that are consistent are placed FIRST in alphabetical order.
        /// Then the products that are inconsistent are placed second in alphabetical order.
        /// </summary>
        public void SortAvailableProductsList()
        {

            // OrderByDescending on a bool puts true (consistent) before false. Clear and re-add
            // keep the same collection instance that the ListBox is bound to.
            List<ProductIcon> availableToSortList = AvailableProducts.OrderByDescending(icon => icon.Consistent).ThenBy(icon => icon.Title).ToList();
            
            AvailableProducts.Clear();

            foreach (ProductIcon icon in availableToSortList)
            {
                AvailableProducts.Add(icon);
            }
        }

        /// <summary>
        /// Method to sort the list of products in MyProductsListBox. The products that are consistent are placed FIRST in alphabetical order.
        /// Then the products that are inconsistent are placed second in alphabetical order.
        /// </summary>
        public void SortMyProductsList()
        {

            // Same ordering as SortAvailableProductsList, applied to the installed products.
            List<ProductIcon> myProductsToSortList = MyProducts.OrderByDescending(icon => icon.Consistent).ThenBy(icon => icon.Title).ToList();

            MyProducts.Clear();

            foreach (ProductIcon icon in myProductsToSortList)
            {
                MyProducts.Add(icon);
            }
        }

        /// <summary>
        /// Method called on Page Load of ProductList
        /// </summary>
        private void ProductList_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again each time the page is shown, so fresh collections are made on
            // every load, before BuildProductList fills them.
            AvailableProducts = new System.Collections.ObjectModel.ObservableCollection<ProductIcon>();
            MyProducts = new System.Collections.ObjectModel.ObservableCollection<ProductIcon>();
            LocalPackages = new List<Package>();
            BuildProductList();

            NextButton_Setup(false);
        }

        /// <summary>
        /// Main method that builds the product list for the productListBoxes. This is only called when page loads.
        /// </summary>
        private void BuildProductList()
        {

            // Without a keychain outside developer mode, the page stops here. Both lists stay
            // empty and their DataContext is never set.
            if (MainWindow.ActiveKeyChain == null && !MainWindow.DeveloperMode)
            {
                MyProductsLabel.Visibility = Visibility.Hidden;
                return;
            }
            // Order matters: packages are loaded, then extraneous content is removed and UpToDate
            // is set, and only then displayed. DisplayLocalPackages reads UpToDate to choose
            // styling.
            MyProductsLabel.Visibility = Visibility.Visible;


            //set up the local packages
            LoadPackages(ref LocalPackages);

            //compare the active keychain to the product manager and see if there is discrepancy.
            if (MainWindow.PM != null && MainWindow.PM.Products.Count != 0)
            {
                //gets rid of the generator content the customer is not supposed to have. Their Keychain does not mention 
                //that certain product. Checks against products.solve.xml.
                CheckForNonexistentGeneratorContent();
                //takes the list of local packages and sets the UpToDate bool for each package
                CheckForUpdatesToLocalPackages(ref LocalPackages);
            }


            //Clean up on MyProductListBox.
            MyProductListBox.SelectedIndex = -1;
            //display everything that is local.
            DisplayLocalPackages(LocalPackages);

            //if the products returned from the server is not null. The "NewKeyChain" will be null if there is no server connection.
            if (MainWindow.NewKeyChain != null)
            {
                //continue to display the rest of the available generators that the customer has not downloaded yet.
                DisplayAvailablePackages(LocalPackages);
                // Without a NewKeyChain (no server connection), the Other Products list keeps no
                // data and stays collapsed.
                AvailableProductListBox.DataContext = AvailableProducts;
            }
            MyProductListBox.DataContext = MyProducts;
        }

        /// <summary>
        /// Collects the names of all local packages that have updates available.
        /// </summary>
        /// <param name="localPackages">List of all packages installed locally in SolVe_Content directory</param>
        private static List<string> ListOfPackagesUpdateable(List<Package> localPackages)
        {
            // Collects the names of packages whose UpToDate is false, whether set by
            // CheckForUpdatesToLocalPackages or left at its initial value.
            List<string> productsWithUpdatesAvailable = new List<string>();
            foreach (Package localPackage in localPackages)
            {
                if (localPackage.UpToDate == false)
                {
                    productsWithUpdatesAvailable.Add(localPackage.name);
                }
            }
            //returns that list of packages that we found that have updates available to help us decide if we should display a popup for all updates or not.
            return productsWithUpdatesAvailable;
        }

        /// <summary>
        /// Both indexes default to 0 when no entry matches. A package missing from both the
        /// keychain and the server list counts as up to date (0 == 0). A package missing from only
        /// one of them counts as outdated unless the other index is also 0. This uses both
        /// ActiveKeyChain and PM, and BuildProductList calls it only when PM has products.
        /// </summary>
        private static void CheckForUpdatesToLocalPackages(ref List<Package> localPackages)
        {
            //check to see if local packages.solve.xml have the same keyIndex as keychain
            foreach (Package localPackage in localPackages)
            {
                int localPackageKeyIndex = 0;
                int generatorListKeyIndex = 0;
                
                foreach (ContentKey key in MainWindow.ActiveKeyChain.ContentSpecificKeys)
                {
                    if (key.ContentType == localPackage.name)
                    {
                        localPackageKeyIndex = key.KeyIndex;
                        break;
                    }
                }
                foreach (Product serverProduct in MainWindow.PM.Products)
                {
                    if (serverProduct.contentType == localPackage.name)
                    {
                        generatorListKeyIndex = serverProduct.keyIndex;
                        break;
                    }
                }
                // Only equality is checked, so a local index above the server's also marks the
                // package as needing an update.
                if (localPackageKeyIndex == generatorListKeyIndex)
                {
                    localPackage.UpToDate = true; //means key chain.keyindex == products.solve.xml.keyindex
                }
                else
                {
                    localPackage.UpToDate = false; //means content is different from products.solve.xml
                }
            }
        }

        private void OfferToUpgradeAllProducts(List<string> productsWithUpdatesAvailable)
        {
            // A single outdated product gets no bulk prompt; it is handled by its own prompt when
            // selected.
            if (productsWithUpdatesAvailable.Count > 1) //just means that there is atleast 2 packages in the list that have updates available.
            {
                if (SolVeMessageBoxResult.Yes == SolVeMessageBox.Show ("Updated content is available for multiple products.  Update all products now?", "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.YesNo,  SolVeMessageBoxImage.Information, SolVeMessageBoxResult.Yes))
                {
                    // Set before any download so that the single-product prompt in
                    // MyProductListBoxSelectionChanged is skipped for these products. Nothing on
                    // this page sets it back to false.
                    MainWindow.AlreadyPromptedToUpdate = true; //global variable
                    foreach (string productName in productsWithUpdatesAvailable)
                    {
                        // The outdated products are installed ones, listed under My Products. The
                        // break is required because removing from MyProducts inside its own
                        // foreach would throw when enumeration continues.
                        foreach (ProductIcon icon in MyProducts)
                        {
                            if (icon.Title == productName)
                            {
                                MyProducts.Remove(icon);
                                break;
                            }
                        }
                        DownloadUpdatedContent(productName);
                    }
                }
                
            }
        }

        private delegate void ShowMessageBoxDelegate(string strMessage, string strCaption, SolVeMessageBoxButton enmButton, SolVeMessageBoxImage enmImage);

        private static void ShowMessageBox(string strMessage, string strCaption, SolVeMessageBoxButton enmButton, SolVeMessageBoxImage enmImage)
        {
            SolVeMessageBox.Show(strMessage, strCaption, enmButton, enmImage);
        }

        public static void ShowMessageBoxAsync(string strMessage, string strCaption, SolVeMessageBoxButton enmButton, SolVeMessageBoxImage enmImage)
        {
            // Delegate BeginInvoke runs ShowMessageBox on a thread-pool thread, so the caller
            // never waits for the dialog; this works on .NET Framework only.
            var d = new ShowMessageBoxDelegate(ShowMessageBox);
            d.BeginInvoke(strMessage, strCaption, enmButton, enmImage, null, null);
        }

        private static void LoadPackages(ref List<Package> localPackages)
        {
            //goes through all the manifests and adds the right one(s) to the list of usable locally available packages
            var allLocalPackages = new List<FileInfo>();
            var allLocalEncryptedPackages = new List<FileInfo>();

            //load all non-encrypted packages regardless of whether or not the local keychain has a secure key for them
            allLocalPackages.AddRange(MainWindow.SolVeContentFolder.GetFiles("*.SOLVE.XML"));

            foreach (FileInfo localPackage in allLocalPackages)
            {
                // Drops the ten characters of ".solve.xml", e.g. "Foo.SOLVE.XML" -> "Foo". A plain
                // package needs a manifest file named exactly "Foo", with no extension, and no
                // "Foo.updating" marker. Developer mode skips both checks.
                var manifestFileName = localPackage.Name.Substring(0, localPackage.Name.Length - 10); // - ".solve.xml".Length
                var updating = Path.Combine(MainWindow.Manifests.FullName, manifestFileName + ".updating");
                //Add package to the list of localPackages.
                if ((File.Exists(Path.Combine(MainWindow.Manifests.FullName, manifestFileName)) && !File.Exists(updating)) || MainWindow.DeveloperMode)
                {
                    localPackages.Add(new Package(localPackage,MainWindow.ActivePartition));
                }
  
            }

            //load all encrypted packages so long as the local key chain has a secure key for them.
            allLocalEncryptedPackages.AddRange(MainWindow.SolVeContentFolder.GetFiles("*.SOLVE.XML.s"));

            foreach (FileInfo encLocalPackage in allLocalEncryptedPackages)
            {
                // Drops the twelve characters of ".solve.xml.s", e.g. "Foo.SOLVE.XML.s" -> "Foo".
                // Encrypted packages need "Foo.manifest" instead, and developer mode does not
                // bypass that check.
                var manifestEncFileName = Path.Combine(MainWindow.Manifests.FullName, encLocalPackage.Name.Substring(0, encLocalPackage.Name.Length - 12) + ".manifest"); // - ".solve.xml.s".Length
                var updatingEnc = Path.Combine(MainWindow.Manifests.FullName,  encLocalPackage.Name.Substring(0, encLocalPackage.Name.Length -12) + ".updating");
                //Add package to the list of localPackages.
                if (File.Exists(manifestEncFileName) && !File.Exists(updatingEnc))
                {
                    string packageKey = "";
                    int packagePartition = 0;
                    int actualPartition;
                    // Developer mode may run without a keychain; then no package has a key.
                    if (MainWindow.ActiveKeyChain != null)
                        //packages not stored in a manifest directory are only present if they are in the chain.
                        foreach (ContentKey ckey in MainWindow.ActiveKeyChain.ContentSpecificKeys)
                        {
                            // There is no break, so if the keychain holds several keys for one
                            // content type, the last one wins for both key and partition.
                            if (ckey.ContentType == encLocalPackage.Name.Substring(0, encLocalPackage.Name.Length - 12))
                            {
                                packageKey = ckey.Key;
                                packagePartition = ckey.Partition;
                            }
                        }

                    //Make sure this package has a key in the keychain
                    if (packageKey != "")
                    {
                        //set the actual partition equal to Server_Key's Partition field UNLESS it's the default key which means
                        //we are trying to load their current key and not an old signed off one, 
                        //or they are in the base partition in which case partition tampering is irrelevant.
                        if (MainWindow.ActivePartition != MainWindow.ActiveKeyChain.BasePartition)
                        {
                            actualPartition = MainWindow.ActivePartition;
                        }
                        else
                        {
                            actualPartition = packagePartition;
                        }
                        //check to see the encrpytedFile can be decrypted with the keychain
                        try
                        {
                            // Decrypts the whole file just to test the key. Empty plaintext or any
                            // exception leaves the package out, with nothing logged.
                            if (Encryption.ReadEncryptedFile(encLocalPackage.FullName,Encryption.StringToBinArray(packageKey)).ReadToEnd() != "")
                            {
                                //package an decrpyted so add it to our packages
                                localPackages.Add(new Package(encLocalPackage, actualPartition, packageKey));
                            }
                        }
                        catch (Exception) //if we can't decrypt it it does not get appended.
                        {

                        }       
                    }               
                }
            }
        }
        /// <summary>
        /// Method to populate MyProducts with ProductIcons of all the local generatorsList packages in SolVe_Content folder.
        /// </summary>
        /// <param name="localPackages">List of all packages installed locally in SolVe_Content directory</param>
        private void DisplayLocalPackages(IEnumerable<Package> localPackages)
        {
            //goes through all the packages to filter out only what we can do now, and will maybe change their appearance

            foreach (Package currentLoadedPackage in localPackages)
            {

                // The manifest folder is re-read for every package. On failure, the empty array
                // hides the package unless developer mode is on.
                var manifests = new string[] { };
                try
                {
                    manifests = Directory.GetFiles(MainWindow.Manifests.FullName, "*.manifest");
                }
                catch (Exception ex)
                {
                    MainWindow.LogActivity(string.Format("Problem finding maifest files: {0}", ex));
                }

                // This only requires that some manifest exists in the folder, not this package's
                // own.
                if (manifests.Length > 0 || MainWindow.DeveloperMode)
                {
                    var whiteSmoke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0E0E0E"));
                    if (currentLoadedPackage.UpToDate && currentLoadedPackage.consistent)
                    {
                        var packageVersionText = Environment.NewLine + "Version: " + currentLoadedPackage.version + Environment.NewLine + "Latest Update: " + currentLoadedPackage.releaseDate;
                        // Packages from a partition above the active one are never shown, up to
                        // date or not.
                        if (currentLoadedPackage.securityPartition <= MainWindow.ActivePartition) //this is to decide whether or not we display a generator we have that is encrypted based on the serial number parition.
                        {
                            MyProducts.Add(new ProductIcon(currentLoadedPackage.name, currentLoadedPackage, whiteSmoke, packageVersionText, whiteSmoke, currentLoadedPackage.consistent));
                            // Sorting after every insert keeps the list ordered at each point
                            // during the build.
                            SortMyProductsList();
                        }
                     
                    }
                    else
                    {
                        // Outdated or inconsistent packages get the warning colour and the update
                        // hint instead of version details.
                        var redFire = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0353F"));
                        var updateHintText = Environment.NewLine + "Update generator before proceeding and before going onsite";
                        if (currentLoadedPackage.securityPartition <= MainWindow.ActivePartition)
                        {
                            MyProducts.Add(new ProductIcon(currentLoadedPackage.name, currentLoadedPackage, redFire, updateHintText, redFire, currentLoadedPackage.consistent));
                            SortMyProductsList();
                        }      
                    }
                }
            }
        }

        /// <summary>
        /// Method that displays generator images in the AvailableProductsListBox on ProductList Page that the customer does not have yet.
        /// Essentialy this method returns a pseudo diff of the original overall generator list standing next to the current subset of locally installed generators.
        /// </summary>
        /// <param name="localPackages">List of all packages installed locally in SolVe_Content directory</param>
        private void DisplayAvailablePackages(List<Package> localPackages)
        {
            foreach (Product product in MainWindow.PM.InstallableProducts())
            {
                var productAlreadyExists = false;
                foreach (Package existingPackage in localPackages)
                {
                    if (existingPackage.name == product.contentType)
                    {
                        productAlreadyExists = true;
                        break;
                    }
                }
                // A ".updating" marker hides the product here, as it also keeps the package out of
                // LoadPackages.
                var productBeingUpdated = File.Exists(Path.Combine(MainWindow.Manifests.FullName, product.contentType + ".updating"));
                var whiteSmoke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0E0E0E"));
                var marinerBlue = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00468B"));
                var descriptionText = string.Empty;
                // A content folder can exist without a loaded package, for instance when no key
                // matched or decryption failed; such products are offered as updates.
                if (new DirectoryInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName, product.contentType + ".solve")).Exists)
                {
                    descriptionText = Environment.NewLine + "Content already exists for this generator.  Click to update.";
                    marinerBlue = new SolidColorBrush(Colors.Red);
                }
                else
                {
                    descriptionText = Environment.NewLine + "Click to install this generator";
                }

                if (!productAlreadyExists && !productBeingUpdated)
                {
                    AvailableProducts.Add(new ProductIcon(product.contentType, whiteSmoke, marinerBlue, descriptionText));
                    OtherProductsLabel.Visibility = Visibility.Visible;
                    AvailableProductListBox.Visibility = Visibility.Visible;
                    SortAvailableProductsList();
                }
            }
        }

        /// <summary>
        /// Method to find any generator content that the customer has locally that they are NOT supposed to have, to remove them.
        /// </summary>
        private void CheckForNonexistentGeneratorContent()
        {
            var extantGeneratorNames = new List<string>();
            var productInventoryNames = new List<string>();
            //grabbing all the generator names that exist currently in the customers solve_content directory. E.X. iDRACGeneratorContent, OME-MGeneratorContent.
            try
            {
                foreach (var filename in Directory.GetFiles(MainWindow.SolVeContentFolder.FullName, "*.SOLVE.XML.s"))
                {
                    var actualFile = new FileInfo(filename);
                    // Keeps the text before the first dot, e.g. "Foo.SOLVE.XML.s" -> "Foo" and
                    // "A.B.SOLVE.XML.s" -> "A". Only encrypted packages are collected here, so
                    // plain packages are never removed by this method.
                    var contentName = actualFile.Name.Split('.').First();
                    extantGeneratorNames.Add(contentName);
                }
            }
            catch (Exception)
            {
                // If enumeration fails, the names collected so far are still compared and deleted
                // below.
                SolVeMessageBox.Show(string.Format("Error finding product.solve.xml."), "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Error);
            }

            //grabbing all the generator names that exist currently in the master list from the server.
            foreach (Product product in MainWindow.PM.Products)
            {
                productInventoryNames.Add(product.contentType);
            }
            //find the difference of the two lists. For us that will be names that the customer has that the master list says they shouldn't have.
            var extraneous = extantGeneratorNames.Except(productInventoryNames).ToArray();
            foreach (string productName in extraneous)
            {
                // Each name gets its own try, so one failed deletion is reported and the remaining
                // names are still processed.
                try
                {
                    if (File.Exists(Path.Combine(MainWindow.SolVeContentFolder.FullName, productName + ".SOLVE.XML.s")))
                    {
                        //Delete the solve.xml.s of the extraneous generator
                        File.Delete(Path.Combine(MainWindow.SolVeContentFolder.FullName, productName + ".SOLVE.XML.s"));
                    }
                    if (Directory.Exists(Path.Combine(MainWindow.SolVeContentFolder.FullName, productName + ".solve")))
                    {
                        //Delete the solve content folder for the extraneous generator
                        Directory.Delete(Path.Combine(MainWindow.SolVeContentFolder.FullName, productName + ".solve"), true);
                    }
                    if (File.Exists(Path.Combine(MainWindow.Manifests.FullName, productName + ".manifest")))
                    {
                        //Delete the manifest for the extraneous generator
                        File.Delete(Path.Combine(MainWindow.Manifests.FullName, productName + ".manifest"));
                    }
                }
                catch (Exception ex)
                {
                    SolVeMessageBox.Show(string.Format("Error removing discontinued product generator: {0}.", ex), "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Triggers when an item in the MyProductListBox is selected. This handles updating content and deleting content.
        /// Up-to-date, consistent generators enable the Next button. Outdated or incomplete generators offer a content update.
        /// </summary>
        /// <param name="sender">Object of the calling control</param>
        /// <param name="e">Event</param>
        private async void MyProductListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Selector.SelectedItemProperty == null)
            {
                return;
            }

            // Clearing the other list's selection raises that list's SelectionChanged. This flag
            // makes the other handler return at once, so the two handlers cannot bounce between
            // each other.
            if (suppressSelectionChanged)
            {
                return;
            }

            // The flag is raised only around the single assignment that clears the other list. The
            // selection being handled here still goes through.
            suppressSelectionChanged = true;
            AvailableProductListBox.SelectedItem = null;
            suppressSelectionChanged = false;

            ProductIcon selectedProduct = null;
            if (e != null && MyProductListBox.SelectedItems.Count > 0)
            {
                selectedProduct = (ProductIcon)e.AddedItems[0];
            }

            if (selectedProduct == null)
            {
                return;
            }

            if (selectedProduct.Package != null)
            {
                //if the user has control held down, gives option to "delete" product (but really just the content)
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) || Mouse.RightButton == MouseButtonState.Pressed)
                {
                    var dirInfoProductPath = new DirectoryInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName, selectedProduct.Title + ".solve"));
                    // Size in bytes over all subfolders; integer division by 1,048,576 truncates,
                    // e.g. 5,500,000 bytes -> "5MB".
                    long dirSize = 0;
                    foreach (FileInfo file in dirInfoProductPath.EnumerateFiles("*", SearchOption.AllDirectories))
                    {
                        dirSize += file.Length;
                    }
                    if (SolVeMessageBoxResult.Yes == SolVeMessageBox.Show("Right-clicking the mouse or holding CTRL key while selecting a product will delete ALL its product content from SolVe Desktop." +
                        " Deleting "+ selectedProduct.Title +" content will recover " + (dirSize / 1048576).ToString() + "MB disk space." +
                        " Delete " + selectedProduct.Title + " now?", "Torritix Technologies SolVe Desktop",
                        SolVeMessageBoxButton.YesNo, SolVeMessageBoxImage.Information, SolVeMessageBoxResult.No))
                    {
                        //find product in keychain and remove it
                        MyProductListBox.UnselectAll();
                        // The break is required: removing from ContentSpecificKeys and then
                        // continuing the foreach would throw on the next iteration.
                        foreach (ContentKey ck in MainWindow.ActiveKeyChain.ContentSpecificKeys)
                        {
                            if (ck.ContentType == selectedProduct.Title)
                            {
                                MainWindow.ActiveKeyChain.ContentSpecificKeys.Remove(ck);
                                break;
                            }
                        }
                        // The keychain without this product is written before any file is deleted.
                        // Even if deletion fails or times out, the encrypted package then has no
                        // key and is skipped by LoadPackages.
                        MainWindow.WriteCurrentKeychainToDisk();
                        // Both lists are emptied so that nothing from before the deletion is
                        // reused when the page is rebuilt.
                        LocalPackages.Clear();
                        AvailableProducts.Clear();
                        //Delete the solve.xml of the extraneous generator
                        try
                        {
                            // Windows paths are case-insensitive, so this lower-case name matches
                            // the "*.SOLVE.XML.s" file. FileInfo.Delete does not throw when the
                            // file is already gone.
                            FileInfo testFile = new FileInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName, selectedProduct.Title + ".solve.xml.s"));
                            testFile.Delete();
                        }
                        catch (Exception ex)
                        {
                            MainWindow.LogActivity("Error deleting product content: " + ex.Message);

                        }
                        //Delete the folder of the extraneous generator
                        var deleteTask = Task.Run(() =>
                        {
                            MainWindow.DeleteAllGenerators(new DirectoryInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName, selectedProduct.Title + ".solve")));
                        });
                        MainWindow.LogActivity("Deleting " + selectedProduct.Title);
                        try
                        {
                            // Blocks the UI thread for at most 30000 ms. If the task faulted, Wait
                            // throws AggregateException, which is handled below. If it times out,
                            // Wait returns and the deletion keeps running in the background.
                            deleteTask.Wait(30000); //wait 30 seconds for deleting to finish.

                            // A timed-out deletion lands in the last branch and may still be
                            // running when the refresh is requested.
                            if (deleteTask.Status == TaskStatus.RanToCompletion)
                            {
                                MainWindow.LogActivity(selectedProduct.Title + " is deleted.");
                            }
                            else if (deleteTask.IsFaulted)
                            {
                                SolVeMessageBox.Show("There was a problem deleting the generators. Please contact SolVe support for instructions.", "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Error);
                            }
                            else
                            {
                                SolVeMessageBox.Show("Deletion timed out.", "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Error);
                            }
                        }
                        catch (AggregateException aEx)
                        {
                            SolVeMessageBox.Show("An error occurred: " + aEx.InnerException?.Message, "Error", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Error);

                        }

                        // The refresh is requested whatever the outcome of the deletion.
                        MainWindow.RequestGUIRefresh();
                    }
                }
                else if (selectedProduct.Package.UpToDate && selectedProduct.Consistent)
                {
                    NextButton_Setup(true);
                }
                else if (!selectedProduct.Package.UpToDate)
                {

                    //if there is a secure conneciton but no updated keyChain, this is a special case and does NOT require reauthentication. This will be good if the customer cannot gain access due to proxy settings, but wants some generator content.
                    if (MainWindow.NewKeyChain != null)
                    {
                        // The bulk prompt comes first. If the user accepts it,
                        // AlreadyPromptedToUpdate becomes true and the single-product prompt below
                        // is skipped.
                        OfferToUpgradeAllProducts(ListOfPackagesUpdateable(LocalPackages));
                        //they already have a previous generator version.
                        string updatedMessage;
                        var productInfo = new ProductFileset(selectedProduct.Package.name, MainWindow.secureConnection);
                        // PublishDate is used in both messages, even when the manifest download
                        // failed.
                        if (!productInfo.DownloadManifest() || string.IsNullOrEmpty(productInfo.ReleaseNotes))
                        {
                            //release notes were null so we'll display no release notes because some of the early products have null release notes.
                            updatedMessage = "Content for " + selectedProduct.Package.name + " was updated on " + productInfo.PublishDate.ToLocalTime().ToShortDateString() + ". Update now?";
                        }
                        else
                        {
                            updatedMessage = "Content for " + selectedProduct.Package.name + " was updated on " + productInfo.PublishDate.ToLocalTime().ToShortDateString() + ":" + Environment.NewLine + Environment.NewLine + productInfo.ReleaseNotes + Environment.NewLine + Environment.NewLine + "Update now?";
                        }

                        // When the user was already prompted, nothing happens for this selection
                        // and the Next button keeps its previous state.
                        if (MainWindow.AlreadyPromptedToUpdate == false) //if the user already got the popup, and we're about to use updateall, then don't make him say yes again for each generator.
                        {
                            if (SolVeMessageBoxResult.Yes == SolVeMessageBox.Show(updatedMessage, "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.YesNo, SolVeMessageBoxImage.Information, SolVeMessageBoxResult.Yes))
                            {
                                MyProductListBox.UnselectAll();
                                // The icon is removed before the update starts, so an outdated
                                // product cannot be picked again while it updates.
                                MyProducts.Remove(selectedProduct);
                                DownloadUpdatedContent(selectedProduct.Title);
                                NextButton_Setup(false);
                            }
                            else
                            {
                                NextButton_Setup(true);
                            }
                        }

                    }
                    else if (SolVeMessageBoxResult.Yes == SolVeMessageBox.Show("Updated content for " + selectedProduct.Package.name +
                                                               " is available.  Updating requires reauthentication.  Do you wish to reauthenticate now?",
                            "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.YesNo, SolVeMessageBoxImage.Question, SolVeMessageBoxResult.Yes))
                    {
                        //authenticate and set to false.
                        MyProductListBox.UnselectAll();
                        // Assumes the application's main window is a MainWindow instance.
                        var auth = System.Windows.Application.Current.MainWindow as MainWindow;
                        await auth.PerformSecureAuth();
                        NextButton_Setup(false);
                    }
                    else //this just lets the customer use the content
                    {
                        NextButton_Setup(true);
                    }
                }
                else if (!selectedProduct.Consistent)
                {

                    // The connection check runs off the UI thread so the page stays responsive
                    // while it waits.
                    var result = await Task.Run(() => MainWindow.secureConnection.GetConnectionStatus());
                    if (result == false)
                    {
                        //now test to see if the package really is inconsistent because something went wrong with the secure ocnnection.
                        SolVeMessageBox.Show("Unable to establish secure connection to server." + Environment.NewLine + Environment.NewLine + "Confirm network connectivity, and then select \"Authorize and download list of available generators\" from the SolVe menu and retry product download.",
                            "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Error);
                        MyProductListBox.IsEnabled = true;
                        return;
                    }
                    else if (SolVeMessageBoxResult.Yes == SolVeMessageBox.Show(selectedProduct.Package.name + " content is incomplete.  Do you wish to resolve this now? (This will require re-authorization.)",
                               "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.YesNo, SolVeMessageBoxImage.Question, SolVeMessageBoxResult.Yes))
                    {
                        DownloadUpdatedContent(selectedProduct.Title);
                        NextButton_Setup(false);
                    }
                    else //this just lets the customer use the content
                    {
                        NextButton_Setup(true);
                    }
                }
            }
        }
        private bool suppressSelectionChanged;

        /// <summary>
        /// Triggers when an item in the AvailableProductListBox is selected. User must have a connection to the remote fileset to see this part of the page, 
        /// however this can be empty if the user has all the generators that are available.
        /// This does a protocoll checked to the server to see if the customer can download content, and then starts to download the content if it is consistent on the server.
        /// If the product is inconsistent, it asks the user to retry later. This prevents the client from downloading inconsistent content that has the possibility of
        /// throwing errors or failing outright. By not allowing them to start the download, it leaves whatever generator(s) the customer had already existing and working in SolVe_Content folder.
        /// </summary>
        /// <param name="sender">Object of the calling control</param>
        /// <param name="e">Event</param>
        private async void AvailableProductListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Selector.SelectedItemProperty == null)
            {
                return;
            }

            if (suppressSelectionChanged)
            {
                return;
            }

            // Same guard as in MyProductListBoxSelectionChanged, working the other way round.
            suppressSelectionChanged = true;
            MyProductListBox.SelectedItem = null;
            suppressSelectionChanged = false;

            ProductIcon selectedProduct = null;
            if (e != null && AvailableProductListBox.SelectedItems.Count > 0)
            {
                selectedProduct = (ProductIcon)e.AddedItems[0];

            }
            if (selectedProduct == null)
            {
                AvailableProductListBox.UpdateLayout();
                return;
            }

            // With the handler detached, clearing the My Products selection on the next line
            // cannot start that handler's update or delete prompts.
            MyProductListBox.SelectionChanged -= MyProductListBoxSelectionChanged;
            MyProductListBox.SelectedItem = null;
            // The list stays disabled while the connection check and the download are awaited, so
            // a second product cannot be picked meanwhile.
            AvailableProductListBox.IsEnabled = false;
            selectedProduct.Active = false;
            NextButton_Setup(false);

            // Same off-thread connection check as for My Products before anything is downloaded.
            var result = await Task.Run(() => MainWindow.secureConnection.GetConnectionStatus());
            if (result == false)
            {
                //now test to see if the package really is inconsistent because something went wrong with the secure ocnnection.
                SolVeMessageBox.Show("Unable to establish secure connection to server." + Environment.NewLine + Environment.NewLine + "Confirm network connectivity, and then select \"Authorize and download list of available generators\" from the SolVe menu and retry product download.",
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Error);
                AvailableProductListBox.IsEnabled = true;
                AvailableProductListBox.UnselectAll();

            } else if (await DownloadNewContent(selectedProduct.Title))
            {
                // Only the Other Products entry is removed here. The installed product shows under
                // My Products after the list is rebuilt.
                AvailableProducts.Remove(selectedProduct);
                AvailableProductListBox.IsEnabled = true;

            }
            else //if the download is not successful
            {
                AvailableProductListBox.IsEnabled = true;
                AvailableProductListBox.UnselectAll();
            }

            MyProductListBox.SelectionChanged += MyProductListBoxSelectionChanged;
           
            MyProductListBox.IsEnabled = true;
            MyProductListBox.UnselectAll();


        }

        /// <summary>
        /// Method to handle the "GoButton" that used to be on the page.
        /// This method will check which ListBox has a product selected (you can only have one at a time due to the 
        /// SelectionChanged event clearing the other items selected in the other ListBox). Once it knows which one is selected it will set
        /// global variables used on the ProductMenuPage and navigate there.
        /// </summary>
        /// <param name="sender">Object of the calling control</param>
        /// <param name="e">Event</param>
        private void GoButton_Click(object sender, RoutedEventArgs e)
        {
            ProductIcon selectedProduct = null;
            // My Products takes precedence; the SelectionChanged handlers keep at most one list
            // selected.
            if (MyProductListBox.SelectedItems.Count > 0)
            {
                selectedProduct = (ProductIcon)MyProductListBox.SelectedItem;
            }
            else if (AvailableProductListBox.SelectedItems.Count > 0)
            {
                selectedProduct = (ProductIcon)AvailableProductListBox.SelectedItem;
            }
            if(selectedProduct != null)
            {
                MainWindow.SelectedPackage = selectedProduct.Package;
                if (!selectedProduct.Package.UpToDate)
                {
                    SolVeML.Procedure.GenHasUpdate = true;
                }
                else
                {
                    SolVeML.Procedure.GenHasUpdate = false;
                }
                var navService = NavigationService.GetNavigationService(this);
                navService?.Navigate(new Uri("ProductMenuPage.xaml", UriKind.Relative));
            }
        }

        private void ProductListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ProductIcon selectedProduct = null;
            if (MyProductListBox.SelectedItems.Count > 0)
            {
                selectedProduct = (ProductIcon)MyProductListBox.SelectedItem;
            }
            else if (AvailableProductListBox.SelectedItems.Count > 0)
            {
                selectedProduct = (ProductIcon)AvailableProductListBox.SelectedItem;
            }
            if (selectedProduct != null)
            {
                MainWindow.SelectedPackage = selectedProduct.Package;
                if (!selectedProduct.Package.UpToDate)
                {
                    SolVeML.Procedure.GenHasUpdate = true;
                }
                else
                {
                    SolVeML.Procedure.GenHasUpdate = false;
                }
                // The selection is cleared before navigating, so returning to the page does not
                // reopen the same product's prompts.
                MyProductListBox.UnselectAll();
                AvailableProductListBox.UnselectAll();
                var navService = NavigationService.GetNavigationService(this);
                navService?.Navigate(new Uri("ProductMenuPage.xaml", UriKind.Relative));
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // The inner ListBoxes have their own scroll viewers that would consume the wheel.
            // Handling it in the preview on the outer viewer scrolls the whole page by Delta,
            // typically 120 per notch.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Method to update the NextButton on the page.
        /// </summary>
        /// <param name="tof">true or false switches</param>
        private void NextButton_Setup(bool tof)
        {
            // true enables Next in bold; false disables it with regular weight.
            if (tof)
            {
                nextButton.IsEnabled = tof;
                nextButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4F7D00"));
                nextButton.FontWeight = FontWeights.Bold;
            }
            else
            {
                nextButton.IsEnabled = tof;
                nextButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0672CB"));
                nextButton.FontWeight = FontWeights.Regular;
            }
        }

        /// <summary>
        /// Method to download content that the customer neeeds. This is called from a task.
        /// NOTE: We only download content that the customer already has. This is an important design point.
        /// If your customer has any generator independent of the other generators their old generator,
        /// and omegaLib will still work outside of SolVe Desktop. Example: omegaLib works with iDRACGeneratorContent
        /// </summary>
        /// <param name="productName">The name of the package.</param>
        private static void DownloadUpdatedContent(string productName)
        {
            //logic flow: delete current content. Get content technically new content from new keychain.

            var packageInfo = new ProductFileset(productName, MainWindow.secureConnection);
            // On manifest failure, nothing in the keychain or on disk has been changed yet.
            if (!packageInfo.DownloadManifest())
            {
                return; //this is really bad.
            }

            //At this point we know there is consistent content on the server. We can safely delete our old SOLVE.XML and SOLVE.XML.s
            var tempKeys = new List<ContentKey>();
            //we want to copy all the old keys over except the key associated with the packageName we are about to download.
            foreach (ContentKey ck in MainWindow.ActiveKeyChain.ContentSpecificKeys)
            {
                if (ck.ContentType != productName)
                {
                    tempKeys.Add(ck);
                }
            }
            //copy the new key we just downloaded and add it to our tempKeys list.
            foreach (ContentKey nk in MainWindow.NewKeyChain.ContentSpecificKeys)
            {
                if (nk.ContentType == productName)
                {
                    tempKeys.Add(nk);
                    break;
                }
            }
            //set the ActiveKeyChain to the tempKeys list and write back to the solve_meta. Using the ActiveKeyChain (only one customer should have access to SolVe Desktop at once and that part of the system will be locked)
            MainWindow.ActiveKeyChain.ContentSpecificKeys.Clear();
            MainWindow.ActiveKeyChain.ContentSpecificKeys.AddRange(tempKeys);
            // The keychain is written before IncrementalUpdate starts, so the stored key already
            // belongs to the content being fetched.
            MainWindow.WriteNewKeychainToDisk();
            //we have to write the keyChainFile because our active keychain has changed.
            Task.Factory.StartNew(packageInfo.IncrementalUpdate);
            


        }

        /// <summary>
        /// Method to download a package.
        /// </summary>
        /// <param name="productName">The name of the package.</param>
        private static async Task<bool> DownloadNewContent(string productName)
        {
            var packageInfo = new ProductFileset(productName, MainWindow.secureConnection);
            // On manifest failure, the caller re-enables the list and clears its selection.
            if (!packageInfo.DownloadManifest())
            {
                return false; //this is really bad.
            }
            //checks to see if SolVe_Content already has a folder with the name of the generator, essentially looking to see if the generator already exists.
            if (new DirectoryInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName, productName + ".solve")).Exists)
            {
                
                string sizeMBorGB;
                // Integer division truncates: 1,610,612,736 bytes gives "1 GB". Exactly
                // 1,073,741,824 bytes is not greater than the limit, so it shows "1024 MB".
                if (packageInfo.DownloadSize() > 1073741824) //greater than 1 Gig, the size is given in GB
                {
                    sizeMBorGB = (packageInfo.DownloadSize() / 1073741824).ToString() + " GB";
                }
                else
                {
                    sizeMBorGB = (packageInfo.DownloadSize() / 1048576).ToString() + " MB";
                }

                if (SolVeMessageBoxResult.Yes != SolVeMessageBox.Show("The " + packageInfo.ProductName + " content is already installed. "
                                                                    + "If it is current, the generator will appear faster than a full download; " +
                                                                    "otherwise," +
                                                                    " it may take a few moments depending on the size to update before appearing.",
                                                "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OKCancel, SolVeMessageBoxImage.None, SolVeMessageBoxResult.Yes))
                {
                    return false;
                }

                // DownloadUpdatedContent only starts IncrementalUpdate and returns. True here
                // means the update was started, not that it finished.
                await Task.Factory.StartNew( () =>
                {
                        DownloadUpdatedContent(productName);
                } );
                return true;
            }

            // Any exception in this block, including from DriveInfo or DownloadSize, is reported
            // as inconsistent server content and returns false.
            try
            {
                // Free space is measured on drive C only.
                long freeSpace = new DriveInfo("C").AvailableFreeSpace;
                long neededSpace = packageInfo.DownloadSize();
                string availableFreeSpaceSize = string.Empty;
                string neededSpaceSize = string.Empty;
                string neededSpaceSizeType = string.Empty;
                // Uses >=, unlike the > above, so exactly 1 GiB shows here as "1 GB". Integer
                // division: 734,003,200 bytes -> 700 MB.
                if (freeSpace >= 1073741824)
                {
                    freeSpace /= 1073741824;
                    availableFreeSpaceSize = "GB";
                }
                else
                {
                    freeSpace /= 1048576;
                    availableFreeSpaceSize = "MB";
                }

                if (neededSpace >= 1073741824)
                {
                    neededSpace /= 1073741824;
                    neededSpaceSizeType = "GB";
                }
                else
                {
                    neededSpace /= 1048576;
                    neededSpaceSizeType = "MB";
                }

                // The same download size is shown as both download and disk requirement. The
                // figures are only reported; the install starts on Yes whatever the free space.
                if (SolVeMessageBoxResult.Yes == SolVeMessageBox.Show("Installing " + packageInfo.ProductName + " content requires a "
                    + neededSpace.ToString() + neededSpaceSizeType + " download and " 
                    + neededSpace.ToString() + neededSpaceSizeType + " free disk space. There is "
                    + freeSpace.ToString() + availableFreeSpaceSize + " available space on disk. OK to download?",
                                          "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OKCancel, SolVeMessageBoxImage.None))
                {
                    await Task.Factory.StartNew( () =>
                    {
                        DownloadUpdatedContent(productName);
                    });

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                SolVeMessageBox.Show(productName + " content on server is inconsistent and may be undergoing update. Try again later.", "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Error);
                return false; //don't do anything because the content is bad on the server.
            }

        }
    }
}
