/*
 * Runs the main window of a desktop client that authenticates a user, downloads product content
 * for an access partition, and shows that content in a navigation frame. The constructor prepares
 * folders, preferences, a proxy-aware SecureConnection and the keychain in a fixed order, then
 * starts an hourly idle check and an hourly menu refresh outside developer mode. Static fields
 * hold state shared with pages and background tasks: the active and newly received keychains, the
 * active partition, the selected package and procedure, and the activity logs that LogActivity
 * fills through the dispatcher. Navigation events reset wizard pages and send usage feedback; when
 * a send fails, the feedback is stored in the outbox as a .sdu file, and those files are sent
 * again after the next authentication. Closing cancels the shared token, waits for every task in
 * TasksThatNeedToBeTerminatedProperly and then ends the process.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Xsl;
using releaseNotes.ClassLibrary;
using SLVMessage;
using SolVe_Desktop;
using SolVe_Desktop___External_Authorization;
using SolVe_Product_Package;
using FeedbackPacketTypes;
using DevTools;
using SolVeML;
using ValvaRen;

namespace SolVe_Desktop
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Shared with the pages through static access. Navigated sets SelectedPackage back to null
        /// each time the frame lands on ProductList. BuildType1Packet reads both fields without
        /// null checks, so metrics can only be built while a package and a procedure are selected.
        /// </summary>
        public static SolVe_Product_Package.Package SelectedPackage;
        public static SolVeML.Procedure SelectedProcedure;

        #region Variables and Constants

        /// <summary>
        /// The constructor sorts this list as its last step, using the default string ordering.
        /// </summary>
        public List<string> productList = new List<string>();

        #region Paths

        /// <summary>
        /// Evaluated once, when the type is initialised, from the main module of the running
        /// process. AssetFolder and the developer-mode content folder are built from it, and
        /// DetermineOperationMode looks for a .svn folder inside it.
        /// </summary>
        public static DirectoryInfo EXEfolder =
            new FileInfo(Process.GetCurrentProcess().MainModule.FileName).Directory;

        /// <summary>
        /// Holds the PDF forms that the menu handlers open, and it is also where DevGuide_Click
        /// writes the developer guide it extracts.
        /// </summary>
        public static DirectoryInfo AssetFolder = new DirectoryInfo($@"{EXEfolder.FullName}\assets");

        /// <summary>
        /// These stay null until ConfigureContentFolders runs. That method creates every folder
        /// after SolVeContentFolder as a direct child of it.
        /// </summary>
        public static DirectoryInfo SolVeContentFolder;
        public static DirectoryInfo StagingFolder;
        public static DirectoryInfo LogFolder;
        public static DirectoryInfo OutBoxFolder;
        public static DirectoryInfo TempFolder;
        public static DirectoryInfo SharedContent;
        public static DirectoryInfo Manifests;
        public static DirectoryInfo Bootstrap;
        public static DirectoryInfo PreCacheFolder;

        /// <summary>
        /// ActivePartition and the keychain BasePartition are compared against these values. The
        /// same numbers also appear in the overview download path and in manifest file names, for
        /// example 50-7.manifest.
        /// </summary>
        public const int EmployeePartition = 80;
        public const int PartnerPartition = 50;
        public const int CustomerPartition = 30;

        #endregion

        #region Keychains

        /// <summary>
        /// ActiveKeyChain is the persisted keychain, decrypted from keychain.key, and is null when
        /// there is no file or the file cannot be read. NewKeyChain exists only in memory and holds
        /// the keychain from the latest authentication. WriteNewKeychainToDisk,
        /// UpdateExistingKeychain and AnyReleaseNotesToShow copy data from NewKeyChain into
        /// ActiveKeyChain.
        /// </summary>
        public static SolVeKeychain ActiveKeyChain;
        public static SolVeKeychain NewKeyChain;

        #endregion

        #region Partition Menu

        /// <summary>
        /// Set by DetermineUserType and AccessLevel_Click. GetPartitionMenuFileAsync refuses to
        /// download anything while the value is 0.
        /// </summary>
        public static int ActivePartition; //0 for no connection, 80 for employee, 50 for partner, 30 for customer
        /// <summary>
        /// GetPartitionMenuFileAsync replaces this object with the deserialized overview.xml after
        /// a successful download. If the download fails, the previous menu stays.
        /// </summary>
        public static PartitionMenu PM = new PartitionMenu();

        #endregion

        /// <summary>
        /// ConfigureContentFolders points this at logs\solve.log. No code in this class writes to
        /// it.
        /// </summary>
        public static FileInfo LogFile;
        /// <summary>
        /// All developer-menu handlers delegate to this one instance. Its HasErrors value is read
        /// after ContentCheck finishes to choose the log message.
        /// </summary>
        private DevTools.DevToolsClass devTools = new DevTools.DevToolsClass();

        #region developer mode state variables

        /// <summary>
        /// Set by DetermineOperationMode. When true, the content folder sits next to the
        /// executable, and the following are skipped: preferences, the keychain load, the EULA, the
        /// update checks, the idle exit and all metrics.
        /// </summary>
        public static bool DeveloperMode = false;

        #endregion

        public static SolVeML.SharedTypes.ActiveRuleType ActiveRules =
            SolVeML.SharedTypes.ActiveRuleType.External;

        /// <summary>
        /// LoadPreferences reads this from proxyconfig.xml, but only outside developer mode. In
        /// developer mode it stays null, and EstablishNetworkConnection then builds the connection
        /// without a proxy.
        /// </summary>
        public static ProxyConfiguration ProxyConfiguration;

        public static bool AlreadyPromptedToUpdate = false;
        /// <summary>
        /// False only for employee access, both in DetermineUserType and in AccessLevel_Click. It
        /// is true for partner, customer and unrecognised partitions.
        /// </summary>
        public static bool ExternalBasicUniv;
        /// <summary>
        /// Turned on only when DetermineUserType runs in developer mode. Any click handled by
        /// AccessLevel_Click turns it off again.
        /// </summary>
        public static bool SupermanMode = false;
        internal static bool DownloadingAllProducts;
        /// <summary>
        /// Set to true when Navigated starts the automatic developer content check. Nothing in this
        /// class sets it back to false, so navigation starts that check at most once per session.
        /// </summary>
        internal static bool contentcheckrunning = false;

        /// <summary>
        /// LVButtonBase_OnClick reuses this window while it is visible and creates a new one
        /// otherwise.
        /// </summary>
        public static LogViewer LogViewerWindow;

        #region urls

        /// <summary>
        /// Static initialisers run in textual order, so each derived URL below captures BaseURL or
        /// DownloadServerURL as they were when the type was initialised. Assigning BaseURL later
        /// does not change SecureAuthURL, AuthURL or FeedbackEndpoint.
        /// </summary>
        public static string ProductionBaseURL = "https://solve.example";
        public static string BaseURL = ProductionBaseURL;
        public static string SecureAuthURL = BaseURL + @"/sdesktop/auth/authenticate";
        /// <summary>
        /// Ends with a query parameter. PerformSecureAuth appends the Base64 form of its temporary
        /// key to complete it.
        /// </summary>
        public static string AuthURL = BaseURL + @"/sdesktop/auth/GetKeys?key=";

        public static string DownloadServerURL = "https://dl.solve.example";

        /// <summary>
        /// Points to the same file as CurrentVersionURL. CheckforUpdate reads CurrentVersionURL for
        /// non-employees and InternalCurrentVersionURL for employees.
        /// </summary>
        public static string ConnectionTestURL = DownloadServerURL + @"/DesktopBinaries/currentver.xml";
        public static string SolVeServerOverviews = DownloadServerURL + @"/DesktopContent/o/";
        public static string SolVeServerProducts = DownloadServerURL + @"/DesktopContent/p/";
        public static string CurrentVersionURL = DownloadServerURL + @"/DesktopBinaries/currentver.xml";
        public static string InternalCurrentVersionURL = DownloadServerURL + @"/DesktopBinaries/internalcurrentver.xml";
        public static string DesktopInstallerURL = DownloadServerURL + @"/DesktopBinaries/setup.exe";
        /// <summary>
        /// Only a URI scheme. CheckforUpdate passes it to the shell so that whichever handler is
        /// registered for the scheme opens.
        /// </summary>
        public static string DesktopInCompanyPortalURL = "companyportal://";

        public static string FeedbackEndpoint = BaseURL + @"/desktop/incoming";
        /// <summary>
        /// DetermineNetworkAccess sets this. When true, PrepareGUI disables the Tools items,
        /// generator update checks do nothing, and CheckforUpdate returns at once.
        /// </summary>
        public static bool OfflineMode = false;
        /// <summary>
        /// Held by LogActivity while it queues its two dispatcher posts, so that concurrent callers
        /// post their pairs of entries in a consistent order.
        /// </summary>
        private static object ActivityLogLock = new object();

        #endregion // urls

        #region GUI Binding Lists

        #endregion

        /// <summary>
        /// A default instance that LoadPreferences replaces with the copy on disk outside developer
        /// mode. DisplayEULA sets HasAcceptedEULA on it and writes it back to disk.
        /// </summary>
        public static UserPreferences UserPreferences = new UserPreferences();

        /// <summary>
        /// Partner-type labels. InitializeVariables sorts them into the two FCO lists.
        /// </summary>
        public const string FoundationType = "Foundation Partner";
        public const string OnsiteSDType = "Onsite (SD) Partner";
        public const string OnsiteSETorritixType = "Torritix Onsite (SE) Partner";
        public const string OnsiteSEType = "Onsite (SE) Partner";
        public const string RemoteHWType = "Remote (HW) Partner";
        public const string RemoteSWType = "Remote (SW) Partner";
        public const string ImplementType = "Implement Partner";
        public const string ASPPartnerType = "ASP Partner";

        /// <summary>
        /// MainWindow_OnClosing joins these names with ", " for its warning. While the list is not
        /// empty, closing asks for confirmation first.
        /// </summary>
        public static List<string> ProductsBeingUpdated = new List<string>();
        public List<string> FCOTypeAPartners;
        public List<string> FCOTypeBPartners;

        /// <summary>
        /// Set only by DetermineNetworkAccess, from the ping results for the two internal hosts.
        /// </summary>
        public static bool RENRILIOAvailable = false;

        /// <summary>
        /// The download and outbox methods take their tokens from this source. MainWindow_OnClosing
        /// cancels it. UseNewKeychain replaces it with a new source, so any token handed out before
        /// that point belongs to the old source.
        /// </summary>
        public static CancellationTokenSource ApplicationCancellationTokenSource =
            new CancellationTokenSource();

        /// <summary>
        /// Null until EstablishNetworkConnection runs in the constructor. Every feedback send and
        /// content download goes through this object, and ReadNewKeyChainFileTask gives it the
        /// token from each new keychain.
        /// </summary>
        public static SecureConnection secureConnection;

        #region Termination Handline

        // This list will hold tasks that must be cancelled before the application terminates
        public static List<Task> TasksThatNeedToBeTerminatedProperly =
            new List<Task>();

        #endregion // Termination Handling

        #endregion

        #region Constructor

        /// <summary>
        /// Each setup step depends on the ones before it, so keep this order when adding steps.
        /// </summary>
        public MainWindow()
        {
            //force TLS 1.2
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Must come first, because later steps use controls defined in XAML, such as
            // StatusListView, the menus and the navigation frame.
            InitializeComponent();

            InitializeVariables();
            // Runs before the folders and the log exist, so it cannot log anything. Its pings
            // block the constructor, each until its own timeout.
            DetermineNetworkAccess();
            // Must come before ConfigureContentFolders, whose manifest clean-up can call
            // LogActivity. LogActivity adds entries to ActivityList, which is created here.
            SetupGUIScrollingLog();
            ConfigureContentFolders();

            // Writes the version as the first entry in both activity lists.
            PrepareLog();
            // Reads files inside SolVeContentFolder, so it has to follow ConfigureContentFolders.
            LoadPreferences();

            //must happen after content folders are configured and the proxy configuration is loaded
            EstablishNetworkConnection();
            // Declining the EULA ends the process inside DisplayEULA, before any keychain is
            // loaded.
            if (!UserPreferences.HasAcceptedEULA && !DeveloperMode)
            {
                DisplayEULA();
            }

            // LoadKeyChainAsync is called right here on the UI thread. Everything up to its first
            // real await runs before PrepareGUI: decrypting the keychain, DetermineUserType,
            // CheckforUpdate, and also GetPartitionMenuFileAsync's early return when the partition
            // is 0.
            var LoadKeyChain = new Task(LoadKeyChainAsync().RunSynchronously);
            LoadKeyChain.Start();
            // Runs after the keychain load, so its employee check sees ActiveKeyChain. It can also
            // change menu visibility that DetermineUserType has already set.
            PrepareGUI();
            StartInactivityTimer();

            if (!DeveloperMode) StartUpdaterTimer();

            productList.Sort();
        }

        #endregion

        /// <summary>
        /// Builds the proxy from the saved configuration, then creates the shared SecureConnection.
        /// It reads ProxyConfiguration, so LoadPreferences must run first.
        /// </summary>
        private void EstablishNetworkConnection()
        {
            IWebProxy proxy = null;

            if (ProxyConfiguration != null && ProxyConfiguration.ProxyActive)
            {
                // Credentials are attached when either the user name or the password is non-empty.
                // The other value may then be null or empty.
                if (!string.IsNullOrEmpty(ProxyConfiguration.ProxyUserName) || !string.IsNullOrEmpty(ProxyConfiguration.ProxyPassword))
                {
                    var credentials =
                    new NetworkCredential(ProxyConfiguration.ProxyUserName,
                        ProxyConfiguration.ProxyPassword);

                    // The argument true bypasses the proxy for local addresses, and the bypass
                    // list is empty. A ProxyAddress that is not an absolute URI makes the Uri
                    // constructor throw, and that exception leaves the MainWindow constructor.
                    proxy = new WebProxy(new Uri(ProxyConfiguration.ProxyAddress), true, new string[0], credentials);
                }
                else
                {
                    proxy = new WebProxy(new Uri(ProxyConfiguration.ProxyAddress), true, new string[0]);
                }
            }

            // When no proxy is configured, or the configured one is inactive, the connection
            // receives null.
            secureConnection = new SecureConnection(proxy);
        }

        /// <summary>
        /// Returns a click handler that captures URL. Each click parses the URL and hands its
        /// AbsoluteUri to the shell. Any failure, including a malformed URL, shows the same fixed
        /// warning text whatever URL was given.
        /// </summary>
        private RoutedEventHandler SolutionMenuClick(string URL)
        {
            return (sender, args) =>
            {
                try
                {
                    var uri = new Uri(URL);
                    Process.Start(uri.AbsoluteUri);
                }
                catch (Exception)
                {
                    SolVeMessageBox.Show("You are having trouble getting to vendor.example/support", "Torritix Technologies SolVe Desktop",
                        SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
                    return;
                }
            };
        }

        #region Input Handlers for Dynamic Menus
        #endregion

        #region Lifecycle Events

        private void StartInactivityTimer()
        {
            // Starts a long-running loop on a pool thread, outside developer mode only. No token
            // stops it; it ends only when the process exits.
            if (!DeveloperMode) Task.Factory.StartNew(DieAfter12Hours);
        }

        /// <summary>
        /// Checks once an hour. The process exits with code 0 when the Hours value of the idle time
        /// reads 12 or more. Environment.Exit skips MainWindow_OnClosing, so registered tasks are
        /// not waited for.
        /// </summary>
        private static void DieAfter12Hours()
        {
            while (true)
            {
                Thread.Sleep(new TimeSpan(1, 0, 0));
                if (IdleTimeDetector.GetIdleTimeInfo().IdleTime.Hours >= 12)
                    Environment.Exit(0);
            }
        }

        private void StartUpdaterTimer()
        {
            Task.Run(CheckForGeneratorUpdatesAsync);
        }

        /// <summary>
        /// The first check happens one hour after startup and then once an hour. The loop does not
        /// look at ApplicationCancellationTokenSource, so it runs until the process ends.
        /// </summary>
        private static async Task CheckForGeneratorUpdatesAsync()
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromHours(1));
                await GenUpdateTaskAsync();
            }
        }

        /// <summary>
        /// Does nothing in OfflineMode. The refresh runs on the UI thread because
        /// GetPartitionMenuFileAsync finishes by navigating the frame. The null check covers the
        /// case where Application.Current.MainWindow is not a MainWindow.
        /// </summary>
        private static async Task GenUpdateTaskAsync()
        {
            if (!OfflineMode)
            {
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    var currentWindow = Application.Current.MainWindow as MainWindow;
                    if (currentWindow != null)
                    {
                        LogActivity("Checking for generator updates");
                        await currentWindow.GetPartitionMenuFileAsync();
                        LogActivity("Generator update check complete");
                    }
                });
            }
        }

        #endregion // Lifecycle events

        #region Setup Methods

        /// <summary>
        /// FCOTypeAPartners receives six partner types and FCOTypeBPartners receives two, the
        /// Onsite (SD) and ASP types.
        /// </summary>
        private void InitializeVariables()
        {
            FCOTypeAPartners = new List<string>
            {
                OnsiteSETorritixType,
                ImplementType,
                RemoteSWType,
                RemoteHWType,
                OnsiteSEType,
                FoundationType
            };
            FCOTypeBPartners = new List<string>
            {
                OnsiteSDType,
                ASPPartnerType
            };
        }

        /// <summary>
        /// Two internal hosts are tried in order, and the second one only when the first does not
        /// reply with Success. Any exception from either ping sets RENRILIOAvailable to false. For
        /// the public host, a Success reply sets OfflineMode to false, an exception sets it to
        /// true, and any other status leaves its current value in place.
        /// </summary>
        private void DetermineNetworkAccess()
        {
            try
            {
                //try to ping an internal host
                var pingSender = new Ping();
                var reply = pingSender.Send("solve-internal-1.example");
                if (reply != null && reply.Status == IPStatus.Success)
                {
                    RENRILIOAvailable = true;
                }
                else
                {
                    var renrilioReply = pingSender.Send("solve-internal-2.example");
                    if (renrilioReply != null && renrilioReply.Status == IPStatus.Success) RENRILIOAvailable = true;
                    else RENRILIOAvailable = false;
                }
            }
            catch (Exception e)
            {
                RENRILIOAvailable = false;
            } // internal network is unavailable

            try
            {
                var pingSender = new Ping();
                var reply = pingSender.Send("solve.example");
                if (reply != null && reply.Status == IPStatus.Success)
                {
                    OfflineMode = false;
                }
            }
            catch (Exception e)
            {
                OfflineMode = true;
            } // internet connectivity is unavailable
        }

        private void PrepareGUI()
        {
            DisplayPackages();

            #region Control enable/disable

            // Every entry in ToolsMenu.Items must be a MenuItem, because the foreach casts each
            // one. FormsSubmenu stays enabled because it does not need a connection.
            if (OfflineMode)
            {
                foreach (MenuItem mi in ToolsMenu.Items)
                {
                    if (mi.Name != "FormsSubmenu")
                    {
                        // The text is appended to the existing header, for example "Forms" becomes
                        // "Forms unavailable - no internet connection".
                        mi.Header = mi.Header + " unavailable - no internet connection";
                        mi.IsEnabled = false;
                    }
                }
            }

            if (DeveloperMode)
            {
                AccessLevelTopMenu.Visibility = Visibility.Visible;
                AuthStatusTopMenu.Visibility = Visibility.Collapsed;
                DeauthorizeMenu.Visibility = Visibility.Collapsed;
                DeauthorizeNodeleteMenu.Visibility = Visibility.Collapsed;
                DeauthorizeNodeleteMenu.Visibility = Visibility.Collapsed;
                ToolsMenu.Visibility = Visibility.Visible;
                ReleaseNotesMenuitem.IsEnabled = false;
                OutputMenuItem.Visibility = Visibility.Visible;
                DeveloperToolsMenu.Visibility = Visibility.Visible;

                // WordOutput_Click and DeveloperOptionsHandler later rewrite this title when the
                // output format is toggled.
                Title = @"Torritix Technologies SolVe Desktop (version " + GetSolVeVersion() +
                        @") - Developer Mode - PDF output";
            }
            else
            {
                AccessLevelTopMenu.Visibility = Visibility.Collapsed;
                AuthStatusTopMenu.Visibility = Visibility.Visible;
                // AnyReleaseNotesToShow returns false while NewKeyChain is null, as it is at
                // startup, so at that point the item keeps whatever state the XAML gives it.
                if (AnyReleaseNotesToShow())
                {
                    ReleaseNotesMenuitem.IsEnabled = true;
                }
                DeveloperToolsMenu.Visibility = Visibility.Collapsed;
                Title = @"Torritix Technologies SolVe Desktop (version " + GetSolVeVersion() + @")";
            }

            // An employee keychain shows the access-level menu even outside developer mode,
            // undoing the collapse a few lines above.
            if (ActiveKeyChain != null && ActiveKeyChain.BasePartition == EmployeePartition)
                AccessLevelTopMenu.Visibility = Visibility.Visible;

            #endregion // Control enable/disable

            //hide any NavWindow chrome and set up the navigation event handlers
            SolVeNavigationWindow.Navigating += SolVeNavigationWindow_Navigating;
            // These handlers drive the wizard-page resets and the metrics. The journal UI is
            // hidden so that the pages provide all the navigation controls.
            SolVeNavigationWindow.Navigated += SolVeNavigationWindow_Navigated;

            SolVeNavigationWindow.NavigationUIVisibility = NavigationUIVisibility.Hidden;
        }

        /// <summary>
        /// Records the running assembly version as the first log entry of the session.
        /// </summary>
        private static void PrepareLog()
        {
            LogActivity("SolVe Desktop version " + GetSolVeVersion());
        }

        /// <summary>
        /// Picks the content root by mode and creates any missing child folder. It also clears
        /// leftovers from earlier runs: top-level files in temp, shared and bootstrap, and
        /// interrupted manifest pairs in manifests.
        /// </summary>
        private static void ConfigureContentFolders()
        {
            //Set up content folders
            SolVeContentFolder = DeveloperMode
                ? new DirectoryInfo($@"{EXEfolder.FullName}\content")
                : new DirectoryInfo(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData) + @"\Torritix\SolVe Content");
            if (!SolVeContentFolder.Exists) SolVeContentFolder.Create();

            StagingFolder = new DirectoryInfo($@"{SolVeContentFolder.FullName}\staging");
            if (!StagingFolder.Exists) StagingFolder.Create();

            TempFolder = new DirectoryInfo($@"{SolVeContentFolder.FullName}\temp");

            if (!TempFolder.Exists)
            {
                TempFolder.Create();
            }
            else
            {
                // Runs only when temp already existed. EnumerateFiles lists top-level files only,
                // so subfolders and their files are kept.
                CleanUpTempFolder();
            }

            PreCacheFolder = new DirectoryInfo($@"{SolVeContentFolder.FullName}\precache");
            if (!PreCacheFolder.Exists) PreCacheFolder.Create();

            OutBoxFolder = new DirectoryInfo($@"{SolVeContentFolder.FullName}\outbox");
            if (!OutBoxFolder.Exists) OutBoxFolder.Create();

            LogFolder = new DirectoryInfo($@"{SolVeContentFolder.FullName}\logs");

            if (!LogFolder.Exists) LogFolder.Create();

            LogFile = new FileInfo($@"{LogFolder.FullName}\solve.log");
            SharedContent = new DirectoryInfo($@"{SolVeContentFolder.FullName}\shared");
            if (!SharedContent.Exists)
            {
                SharedContent.Create();
            }
            else
            {
                try
                {
                    // The overview and the manifests are downloaded into this folder, so each
                    // session starts without cached copies of them. The first file that cannot be
                    // deleted stops the loop and shows one message.
                    foreach (var FileToDelete in SharedContent.EnumerateFiles()) FileToDelete.Delete();
                }
                catch (Exception e)
                {
                    SolVeMessageBox.Show("Problem cleaning up SharedContent folder " + SharedContent.FullName + ".",
                        "Torritix Technologies SolVe Desktop");
                }
            }
            Manifests = new DirectoryInfo($@"{SolVeContentFolder.FullName}\manifests");
            if (!Manifests.Exists) Manifests.Create();
            if (Manifests.Exists)
            {
                try
                {
                    // A leftover ".updating" marker means an update was interrupted. The marker
                    // and its ".manifest" twin are both deleted, so "x.updating" also removes
                    // "x.manifest". File.Delete does not throw when the twin is missing.
                    foreach (var f in Directory.GetFiles(Manifests.FullName, "*.updating"))
                    {
                        File.Delete(f);
                        File.Delete(f.Replace(".updating", ".manifest"));
                    }
                }
                catch (Exception e)
                {
                    LogActivity("Problem finding " + Manifests.Name + ": " + e.Message);
                }
            }

            Bootstrap = new DirectoryInfo($@"{SolVeContentFolder.FullName}\bootstrap");
            if (!Bootstrap.Exists) Bootstrap.Create();
            try
            {
                // Every file in bootstrap is removed at startup. A failure shows one message and
                // leaves the remaining files in place.
                var files = new DirectoryInfo(Bootstrap.FullName).GetFiles("*.*");
                foreach (var file in files)
                    file.Delete();
            }
            catch (Exception e)
            {
                SolVeMessageBox.Show("Problem cleaning up Bootstrap folder " + Bootstrap.FullName + ".",
                    "Torritix Technologies SolVe Desktop");
            }
        }

        /// <summary>
        /// Runs outside developer mode only. In developer mode ProxyConfiguration stays null and
        /// UserPreferences keeps its default instance.
        /// </summary>
        private void LoadPreferences()
        {
            if (!DeveloperMode)
            {
                ProxyConfiguration =
                    Proxy.ReadConfigFromDisk(new FileInfo($@"{SolVeContentFolder.FullName}\proxyconfig.xml"));

                UserPreferences =
                    UserPreferences.ReadFromDisk(new FileInfo($@"{SolVeContentFolder.FullName}\userprefs.xml"));
            }
        }

        /// <summary>
        /// Deletes top-level files only. The first failure stops the loop and shows a message that
        /// names the folder.
        /// </summary>
        private static void CleanUpTempFolder()
        {
            try
            {
                foreach (var FileToDelete in TempFolder.EnumerateFiles()) FileToDelete.Delete();
            }
            catch (Exception e)
            {
                SolVeMessageBox.Show("Problem cleaning up temp folder " + TempFolder.FullName + ".", "Torritix Technologies SolVe Desktop");
            }
        }

        /// <summary>
        /// Developer mode is on exactly when a .svn folder sits next to the executable. The
        /// constructor does not call this method and ConfigureContentFolders reads DeveloperMode,
        /// so it has to run before the window is built for the mode to take effect.
        /// </summary>
        public static void DetermineOperationMode()
        {
            DeveloperMode = Directory.Exists($@"{EXEfolder.FullName}\.svn");
        }

        #endregion

        #region Implementation for SolVeNavigationWindow

        #region pass along navigation events to Solve-specific pages

        /// <summary>
        /// Leaving a wizard page backwards while forward history exists resets that page before it
        /// is left. A new navigation away from a wizard page whose procedure is a terminating link
        /// sends metrics. In developer mode, any other navigation enables the developer tools menu.
        /// </summary>
        private void SolVeNavigationWindow_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (SolVeNavigationWindow.Content != null &&
                SolVeNavigationWindow.Content.GetType() == typeof(ActivityWizardPage) &&
                SolVeNavigationWindow.CanGoForward &&
                e.NavigationMode == NavigationMode.Back)
            {
                //  remove forward UI entries that we don't want anymore
                var page = (ActivityWizardPage) SolVeNavigationWindow.Content;
                // Passes the static generator-update flag on to the page before its data is
                // reparsed.
                if (SolVeML.Procedure.GenHasUpdate)
                {
                    page.Genhasupdate = true;
                }
                // Clears the selections first, then drops the most recent back entry, then reloads
                // the page's XML data, so the page is rebuilt from clean state.
                page.ClearSelections();
                SolVeNavigationWindow.RemoveBackEntry();
                page.ParseAnyXmlDataFiles();
            }
            else if (SolVeNavigationWindow.Content != null &&
                     SolVeNavigationWindow.Content.GetType() == typeof(ActivityWizardPage) &&
                     e.NavigationMode == NavigationMode.New)
            {
                var page = (ActivityWizardPage) SolVeNavigationWindow.Content;
                // Metrics are skipped in developer mode. Navigated can also send metrics when it
                // lands on an endpoint page.
                if (page.ParentProcedure.TerminatingLink && !DeveloperMode) SendMetrics(page.ParentProcedure);
            }
            else if (DeveloperMode)
            {
                DeveloperToolsMenu.IsEnabled = true;
            }
        }

        /// <summary>
        /// The feedback ID is the user GUID followed by the local time stamp "yyyyMMddHHmmss"
        /// written backwards. For example, a stamp ending in seconds 59 contributes text that
        /// begins with 95. ActiveKeyChain must not be null.
        /// </summary>
        private void SendMetrics(Procedure procedure)
        {
            var feedbackID = ActiveKeyChain.UserGUID +
                             new string(DateTime.Now.ToString("yyyyMMddHHmmss").ToCharArray().Reverse().ToArray());

            // Also reads SelectedPackage and SelectedProcedure through BuildType1Packet.
            var feedback = BuildType1Packet(feedbackID, procedure);

            var feedbackEnvelope = new SolVeFeedbackEnvelope
            {
                MessageID = feedbackID,
                MessageType = "Type1Immediate",
                Sender = ActiveKeyChain.UserGUID,
                TimeStamp = DateTime.UtcNow,
                Message = feedback.SerializeAndCompress()
            };
            // Task.Run unwraps the async lambda, so the wait in MainWindow_OnClosing covers the
            // whole send.
            TasksThatNeedToBeTerminatedProperly.Add(Task.Run(async () => await QueueFeedbackForTransmissionAsync(feedbackEnvelope)));
        }

        /// <summary>
        /// Sends every .sdu file in the outbox concurrently. Each file is deserialized into an
        /// envelope and sent, and it is deleted only after a successful send. Cancellation is
        /// checked once per file before it starts, so sends already in progress still finish.
        /// </summary>
        private static async Task SendStoredMetrics(CancellationToken ct)
        {
            var serializer = new XmlSerializer(typeof(SolVeFeedbackEnvelope));
            await Task.WhenAll(Directory.GetFiles(OutBoxFolder.FullName, @"*.sdu").Select(async file =>
           {
               if (ct.IsCancellationRequested)
               {
                   return;
               }
               try
               {
                   var sent = false;
                   // The using block closes the file before File.Delete runs further down.
                   // Deleting a file that is still open would fail.
                   using (var fs = new FileStream(file, FileMode.Open))
                   {
                       Console.WriteLine("Sending " + file);
                       var feedback = (SolVeFeedbackEnvelope) serializer.Deserialize(fs);
                       sent = await secureConnection.SendFeedbackAsync(FeedbackEndpoint, feedback);
                   }

                   if (sent)
                   {
                       LogActivity("Feedback sent");
                       Console.WriteLine("Sent " + file);
                       File.Delete(file);
                       Console.WriteLine("Deleted " + file);
                   }
               }
               catch (Exception e)
               {
                   Console.WriteLine("Error reading feedback from file: " + file + ". Exception: " + e.Message);
               }
           }));
        }

        /// <summary>
        /// Builds a feedback packet for a knowledge-base link that was opened. It uses fixed
        /// engagement values and one selection pair of title and URL, then sends it silently.
        /// ActiveKeyChain must not be null.
        /// </summary>
        public static void SendKBArticleMetrics(string title, string URL)
        {
            var feedbackID = ActiveKeyChain.UserGUID +
                             new string(DateTime.Now.ToString("yyyyMMddHHmmss").ToCharArray().Reverse().ToArray());

            var feedback = new Type1(feedbackID)
            {
                FeedbackWasUserInitiated = false,
                UserInfo =
                {
                    SolVeDesktopVersion = GetSolVeVersion(),
                    LastAuthorized = ActiveKeyChain.TimeStamp
                }
            };

            // Copies the timestamped detailed log, not the short list shown in the window.
            feedback.UserInfo.SolVeLog.AddRange(ActivityDetailedList);
            feedback.EngagementDetails.ActiveSolVeML = "Product menu file";
            feedback.EngagementDetails.Product = "Knowledgebase Articles";
            feedback.EngagementDetails.ProductVersion = "1";
            feedback.EngagementDetails.SelectedProcedureTitle = "Product menu";

            if (feedback.EngagementDetails.Selections == null)
            {
                feedback.EngagementDetails.Selections = new List<List<string>>();
            }

            feedback.EngagementDetails.Selections.Add(new List<string>{title, URL });

            // Each installed key becomes a product marked up to date. It is marked outdated only
            // when NewKeyChain holds a key with the same ContentType (exact case) but a different
            // KeyIndex. When several keys match, the last one decides.
            foreach (var key in ActiveKeyChain.ContentSpecificKeys)
            {
                var product = new SolVeDesktopProduct
                {
                    ProductName = key.ContentType,
                    keyIndex = key.KeyIndex,
                    Partition = key.Partition,
                    UpToDate = true
                };
                if (NewKeyChain != null && NewKeyChain.ContentSpecificKeys != null)
                {
                    foreach (var newKey in NewKeyChain.ContentSpecificKeys)
                    {
                        // Example: installed CAL with index 3 and a new CAL with index 4 gives
                        // UpToDate false, while a new CAL with index 3 keeps it true.
                        if (newKey.ContentType == product.ProductName) product.UpToDate = newKey.KeyIndex == product.keyIndex;
                    }
                    //There is no matching content, so leave it as is
                }

                feedback.UserInfo.InstalledProducts.Add(product);
            }

            var feedbackEnvelope = new SolVeFeedbackEnvelope
            {
                MessageID = feedbackID,
                MessageType = "Type1Immediate",
                Sender = ActiveKeyChain.UserGUID,
                TimeStamp = DateTime.UtcNow,
                Message = feedback.SerializeAndCompress()
            };

            // Registered so that MainWindow_OnClosing waits for the send, or for the fallback to
            // disk, before the process exits.
            TasksThatNeedToBeTerminatedProperly.Add(Task.Run(async () => await SilentlyQueueFeedbackForTransmissionAsync(feedbackEnvelope)));
        }

        /// <summary>
        /// Selections come from SelectedProcedure, and the panel/control pair of the procedure is
        /// appended when it has a panel. The installed-product list follows the same up-to-date
        /// rule as SendKBArticleMetrics.
        /// </summary>
        private static Type1 BuildType1Packet(string feedbackID, Procedure procedure)
        {
            var feedback = new Type1(feedbackID)
            {
                FeedbackWasUserInitiated = false,
                UserInfo =
                {
                    SolVeDesktopVersion = GetSolVeVersion(),
                    LastAuthorized = ActiveKeyChain.TimeStamp
                }
            };

            feedback.UserInfo.SolVeLog.AddRange(ActivityDetailedList);
            // SelectedPackage and procedure.ActiveSolVeMLFile are dereferenced without checks.
            feedback.EngagementDetails.ActiveSolVeML = procedure.ActiveSolVeMLFile.Name;
            feedback.EngagementDetails.Product = SelectedPackage.name;
            feedback.EngagementDetails.ProductVersion = SelectedPackage.version;
            feedback.EngagementDetails.SelectedProcedureTitle = procedure.Title;
            // Selections come from the static SelectedProcedure, while the title and panel come
            // from the procedure argument. The two can differ.
            feedback.EngagementDetails.Selections = SelectedProcedure.TwoDimensionalSelections();
            //these selections are single-select radio buttons when selected

            if (procedure.Panel != null)
                feedback.EngagementDetails.Selections.Add(new List<string> {procedure.Panel, procedure.Control});
            //when a panel is done, it is clicked, adding panel data

            foreach (var key in ActiveKeyChain.ContentSpecificKeys)
            {
                var product = new SolVeDesktopProduct
                {
                    ProductName = key.ContentType,
                    keyIndex = key.KeyIndex,
                    Partition = key.Partition,
                    UpToDate = true
                };
                if (NewKeyChain != null && NewKeyChain.ContentSpecificKeys != null)
                {
                    foreach (var newKey in NewKeyChain.ContentSpecificKeys)
                    {
                        if (newKey.ContentType == product.ProductName)
                            product.UpToDate = newKey.KeyIndex == product.keyIndex;
                    }
                    //There is no matching content, so leave it as is
                }

                feedback.UserInfo.InstalledProducts.Add(product);
            }

            return feedback;
        }

        /// <summary>
        /// Sends one envelope and logs its size on success. On failure it writes the envelope to
        /// the outbox, where SendStoredMetrics can pick it up later.
        /// </summary>
        private async Task QueueFeedbackForTransmissionAsync(SolVeFeedbackEnvelope envelope)
        {
            var success = await secureConnection.SendFeedbackAsync(FeedbackEndpoint, envelope);
            if (success)
            {
                // Integer division truncates, so a message length of 3000 is logged as 2 kB and
                // anything under 1024 as 0 kB.
                LogActivity($@"Feedback sent. ({envelope.Message.Length/1024} kB)");
            }
            else
            {
                LogActivity($@"Feedback unable to be sent.");
                DumpToDisk(envelope);
            }
        }

        /// <summary>
        /// The same as QueueFeedbackForTransmissionAsync except that a successful send logs
        /// nothing.
        /// </summary>
        private static async Task SilentlyQueueFeedbackForTransmissionAsync(SolVeFeedbackEnvelope envelope)
        {
            var success = await secureConnection.SendFeedbackAsync(FeedbackEndpoint, envelope);
            if (!success)
                DumpToDisk(envelope);
        }

        /// <summary>
        /// Serialization happens outside the try block, so serializer errors reach the caller. Only
        /// the file write is guarded, and its failure is logged.
        /// </summary>
        private static void DumpToDisk(SolVeFeedbackEnvelope envelope)
        {
            var serializer = new XmlSerializer(envelope.GetType());
            using (var packet = new MemoryStream())
            {
                serializer.Serialize(packet, envelope);
                try
                {
                    // The file name is MessageID.sdu, the extension SendStoredMetrics looks for. A
                    // second envelope with the same ID overwrites the first.
                    File.WriteAllBytes($@"{OutBoxFolder.FullName}\{envelope.MessageID}.sdu", packet.ToArray());
                    LogActivity($@"Feedback stored for future transmission.");
                }
                catch
                {
                    LogActivity($@"Error storing feedback for future transmission.");
                }
            }
        }

        /// <summary>
        /// ActivityList backs StatusListView. ActivityDetailedList keeps a timestamp with each
        /// entry and is copied into feedback packets. GUIRefreshRequest serves only as a signal
        /// across threads; its values are never read.
        /// </summary>
        public static MtObservableCollection<string> ActivityList { get; set; }

        public static MtObservableCollection<string> ActivityDetailedList { get; set; }

        public static MtObservableCollection<bool> GUIRefreshRequest { get; set; }

        /// <summary>
        /// Creates the activity logs and the refresh requests, and shows the activity log in the
        /// status list.
        /// </summary>
        private void SetupGUIScrollingLog()
        {
            ActivityList = new MtObservableCollection<string>();
            ActivityDetailedList = new MtObservableCollection<string>();
            GUIRefreshRequest = new MtObservableCollection<bool>();
            GUIRefreshRequest.CollectionChanged += GUIRefreshRequest_CollectionChanged;
            StatusListView.ItemsSource = ActivityList;
        }

        /// <summary>
        /// Callable from any thread. Each Add raises one CollectionChanged, which makes the window
        /// reload ProductList, and the collection keeps growing with each call.
        /// </summary>
        public static void RequestGUIRefresh()
        {
            GUIRefreshRequest.Add(true);
        }

        /// <summary>
        /// Navigates to ProductList and then refreshes the frame, so the list is rebuilt even when
        /// the frame already shows it.
        /// </summary>
        private void GUIRefreshRequest_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SolVeNavigationWindow.Navigate(new Uri("ProductList.xaml", UriKind.Relative));
            SolVeNavigationWindow.Refresh();
        }

        /// <summary>
        /// A wizard page that still has forward history was reached by going back, so it is reset
        /// and its documents, media and bookmarks are reloaded. A wizard page without forward
        /// history that is an endpoint sends metrics outside developer mode.
        /// </summary>
        private void SolVeNavigationWindow_Navigated(object sender, NavigationEventArgs e)
        {
            if (SolVeNavigationWindow.Content != null &&
                SolVeNavigationWindow.Content.GetType() == typeof(ActivityWizardPage))
            {
                var page = (ActivityWizardPage) SolVeNavigationWindow.Content;
                if (SolVeNavigationWindow.CanGoForward)
                {
                    page.ClearSelections();
                    page.ParseAnyXmlDataFiles();
                    page.AddDocumentsAssociatedWithForm();
                    page.AddMediaAssociatedWithForm();
                    page.AddBookmarksAssociatedWithForm();
                }
                else if (page.IsEndpoint() &&
                         !DeveloperMode) //don't send metrics from developer mode on terminating panels
                {
                    SendMetrics(page.ParentProcedure);
                }
            }
            else if (SolVeNavigationWindow.Content != null &&
                     SolVeNavigationWindow.Content.GetType() == typeof(ProductList))
            {
                // Landing on the product list ends the package selection, which also switches off
                // the developer checks further down.
                SelectedPackage = null; //clear this when we return to the products page.
            }

            // In developer mode, the automatic content check starts when a package is open and no
            // check is already flagged. It is skipped when "Content Checkup.docx" was last written
            // today.
            if (SelectedPackage != null && DeveloperMode && !contentcheckrunning)
            {
                DeveloperToolsMenu.IsEnabled = true;
                // Set before the date test, so a session whose report was already written today
                // also skips later automatic checks.
                contentcheckrunning = true;
                var oldContentCheckFile = new FileInfo($@"{SolVeContentFolder.FullName}\Content Checkup.docx");
                // Runs when the report is missing, or when its last write date is not today. A
                // report last written yesterday at 23:59 therefore triggers a new check after
                // midnight.
                if ((!oldContentCheckFile.Exists) || (oldContentCheckFile.Exists &&
                                                      oldContentCheckFile.LastWriteTime.Date !=
                                                      DateTime.Today))
                {
                    {
                        LogActivity("Checking for PII, missing content, and proper security settings");
                        var contentCheckTask = new Task(() => { devTools.ContentCheck(SelectedPackage); });
                        contentCheckTask.Start();
                        // Polls every five seconds, blocking a pool thread until the check task
                        // ends. It then logs whether HasErrors was set.
                        var reportContentCheckStatusTask = new Task(() =>
                        {
                            while (!contentCheckTask.IsCompleted)
                            {
                                Task.Delay(5000).Wait();
                            }

                            if (contentCheckTask.IsCompleted && devTools.HasErrors == false)
                            {
                                LogActivity("Content check complete - no problems found");
                            }
                            else if (contentCheckTask.IsCompleted)
                            {
                                LogActivity("Content check complete - problems found");
                            }
                        });
                        reportContentCheckStatusTask.Start();
                    }
                }
            }
            else if (SelectedPackage == null &&
                     DeveloperMode) //clear this when we return to the products page while in developer mode
            {
                DeveloperToolsMenu.IsEnabled = false;
            }
        }

        /// <summary>
        /// An ObservableCollection that raises its change event on each handler's own dispatcher
        /// thread, so background threads can add items that are bound to the UI.
        /// </summary>
        public class MtObservableCollection<T> : ObservableCollection<T>
        {
            /// <summary>
            /// This override replaces the base event. Subscribers attach here, and
            /// OnCollectionChanged below is the only place it is raised.
            /// </summary>
            public override event NotifyCollectionChangedEventHandler CollectionChanged;

            protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
            {
                var eventHandler = CollectionChanged;

                if (eventHandler != null)
                {
                    // Each subscriber is handled separately, because subscribers can belong to
                    // different dispatchers.
                    foreach (NotifyCollectionChangedEventHandler handler in eventHandler.GetInvocationList())
                    {
                        var target = handler.Target as DispatcherObject;
                        if (target != null)
                        {
                            var dispatcher = target.Dispatcher;
                            // A handler owned by another thread is posted at DataBind priority
                            // with Reset arguments instead of the original ones, so that receiver
                            // reads the whole collection again rather than one added item.
                            if (dispatcher != null && !dispatcher.CheckAccess())
                            {
                                dispatcher.BeginInvoke(new Action(() =>
                                    handler(this,
                                        new NotifyCollectionChangedEventArgs(
                                            NotifyCollectionChangedAction.Reset))),
                                    DispatcherPriority.DataBind);
                                continue;
                            }
                        }

                        // Handlers without a dispatcher target, or already on the right thread,
                        // run at once with the original arguments.
                        handler(this, e);
                    }
                }
            }
        }

        #endregion // navigation events passed along to SolVe-specific pages

        #endregion // Link implementation for SolveNavigationWindow

        #region Logging and Feedback

        /// <summary>
        /// Used to log activity
        /// </summary>
        /// <param name="s">string to be logged in the background</param>
        public static void LogActivity(string s)
        {
            // The lock only orders the two posts. Both additions run later on the UI thread at
            // Background priority, and Application.Current must exist. For input "Feedback sent",
            // ActivityList gets "Feedback sent " and the detailed list gets "<local time> :
            // Feedback sent".
            lock (ActivityLogLock)
            {
                Application.Current.Dispatcher
                    .BeginInvoke(DispatcherPriority.Background, new Action(() => { ActivityList.Add(s + " "); }));

                Application.Current.Dispatcher
                    .BeginInvoke(DispatcherPriority.Background, new Action(() => { ActivityDetailedList.Add(DateTime.Now.ToLocalTime() + @" : " + s); }));
            }
        }

        /// <summary>
        /// Returns false when no partition is active or when an exception occurs. Otherwise it
        /// returns true and refreshes the product list, even if all five download attempts failed
        /// and PM keeps its old value.
        /// </summary>
        private async Task<bool> GetPartitionMenuFileAsync()
        {
            if (ActivePartition == 0) return false; //We don't have an active partition - therefore no content to download
            try
            {
                // For partition 50 the path is the overviews base followed by 50/overview.xml.
                var overviewUrl = SolVeServerOverviews + ActivePartition + "/overview.xml";
                var overviewFile = new FileInfo($@"{SharedContent.FullName}\overview.xml");

                try
                {
                    // FileInfo.Delete does not throw when the file is missing. Removing the old
                    // copy ensures that only a file from this run gets parsed.
                    overviewFile.Delete();
                }
                catch (Exception)
                {
                    LogActivity("Cannot delete overview file");
                }
                var successfulOverviewDownload = false;
                // Up to five attempts. Each one waits 2 seconds before downloading and 5 seconds
                // after a failure, so five failures add 35 seconds of waiting on top of the
                // download time.
                var retriesLeft = 5;
                while (!successfulOverviewDownload && retriesLeft > 0)
                {
                    retriesLeft--;
                    await Task.Run(() => Task.Delay(2000));
                    successfulOverviewDownload = (await secureConnection.DownloadToFileAsync(overviewUrl, overviewFile,
                        ApplicationCancellationTokenSource.Token,
                        false, 10 * 1024)).Success;
                    if (!successfulOverviewDownload)
                        await Task.Run(() => Task.Delay(5000));
                }
                if (successfulOverviewDownload)
                {
                    var serializer = new XmlSerializer(typeof(PartitionMenu));
                    using (var reader = new StreamReader($@"{SharedContent.FullName}\overview.xml"))
                    {
                        // The deserialized menu replaces the shared PM that the pages read.
                        PM = (PartitionMenu) serializer.Deserialize(reader);
                    }
                }
            }
            catch (Exception e)
            {
                return false;
            }

            // Called even when the download failed, so the product list is redrawn with whatever
            // menu PM holds.
            UpdatePackages();

            return true;
        }

        /// <summary>
        /// Posts the navigation to the UI thread at Background priority, so worker threads can call
        /// this method.
        /// </summary>
        private void UpdatePackages()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                SolVeNavigationWindow.Navigate(new Uri("ProductList.xaml", UriKind.Relative));
                SolVeNavigationWindow.Refresh();
            }));
        }

        #endregion

        #region Authorization

        /// <summary>
        /// Outside developer mode, decrypts keychain.key with the hardware-derived key. A file that
        /// cannot be read is deleted, so the user starts unauthorised. It then applies the user
        /// type, checks for a new version, and downloads the partition menu.
        /// </summary>
        private async Task LoadKeyChainAsync()
        {
            if (!DeveloperMode)
            {
                if (File.Exists($@"{SolVeContentFolder.FullName}\keychain.key"))
                {
                    try
                    {
                        var keySerialize = new XmlSerializer(typeof(SolVeKeychain));
                        var HardwareKey = Encryption.HardwareKey();
                        var reader = Encryption.ReadEncryptedFile($@"{SolVeContentFolder.FullName}\keychain.key",
                            HardwareKey);
                        // On success ActiveKeyChain is set. On failure it keeps its earlier value,
                        // which is null at startup.
                        ActiveKeyChain = (SolVeKeychain) keySerialize.Deserialize(reader);
                    }
                    catch (Exception ex)
                    {
                        LogActivity("Keychain corrupted. Deleting keychain. (We would do this normally)");
                        LogActivity("Keychain corrupted: " + ex.Message);
                        try
                        {
                            File.Delete($@"{SolVeContentFolder.FullName}\keychain.key");
                        }
                        catch (Exception fileException)
                        {
                            LogActivity("Unable to delete keychain: " + fileException.Message);
                        }
                    }
                }
            }

            // Runs in every mode, and sets ActivePartition before the menu download reads it.
            DetermineUserType();
            if (!DeveloperMode)
            {
                // false means an up-to-date version shows no message.
                CheckforUpdate(false);
            }

            if (!DeveloperMode) await GetPartitionMenuFileAsync();
        }

        /// <summary>
        /// Touches window controls, so it must run on the UI thread. Developer mode forces employee
        /// access. Otherwise the keychain decides: expired, one of the three known partitions,
        /// unrecognised, or no keychain at all.
        /// </summary>
        private void DetermineUserType()
        {
            if (DeveloperMode)
            {
                ActivePartition = EmployeePartition;
                AuthStatusTopMenu.Visibility = Visibility.Collapsed;
                DSADTA.Visibility = Visibility.Collapsed;
                SubmitFeedbackButton.IsEnabled = false;
                LogActivity("Running in developer mode.");
                SupermanMode = true;
            }
            else if (ActiveKeyChain != null)
            {
                SubmitFeedbackButton.Visibility = Visibility.Visible;
                SubmitFeedbackButton.IsEnabled = true;
                // An expired keychain keeps the user visible as known but sets the partition to 0,
                // so no content is downloaded until re-authentication.
                if (KeychainHasExpired())
                {
                    ActivePartition = 0; //We don't have an active partition - we need to avoid downloading content
                    AuthStatusTextBlock.Text = @"Authorization expired. Must reauthorize.";
                    SolVeMessageBox.Show("Authorization has expired.  You will need to re-authenticate.", "",
                        SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
                    DeauthorizeMenu.Visibility = Visibility.Visible;

                    if (ActiveKeyChain.BasePartition == EmployeePartition)
                    {
                        DeauthorizeNodeleteMenu.Visibility = Visibility.Visible;
                    }


                }
                else
                {
                    AuthStatusTextBlock.Text = "Authorize and" + Environment.NewLine + "De-authorize";
                    // The partition comes straight from the keychain, including in the default
                    // case below where the value is not recognised.
                    ActivePartition = ActiveKeyChain.BasePartition;
                    switch (ActiveKeyChain.BasePartition)
                    {
                        case PartnerPartition:
                            // Shows the expiry date as the long month name and the two-digit day,
                            // 14 days after the keychain TimeStamp.
                            Title = @"Torritix Technologies SolVe Desktop - Authorized as partner until " +
                                    ActiveKeyChain.TimeStamp.AddDays(14).ToString("MMMM dd");
                            AR.Visibility = Visibility.Visible;
                            AuthStatusTopMenu.Visibility = Visibility.Visible;
                            DeauthorizeMenu.Visibility = Visibility.Visible;
                            DeauthorizeNodeleteMenu.Visibility = Visibility.Collapsed;
                            AccessLevelTopMenu.Visibility = Visibility.Collapsed;
                            AdvisoriesTopMenu.Visibility = Visibility.Visible;
                            ToolsTopMenu.Visibility = Visibility.Visible;
                            HelpMenu.Visibility = Visibility.Visible;
                            FormsSubmenu.Visibility = Visibility.Collapsed;
                            CRUVideoMenuItem.Visibility = Visibility.Visible;
                            eLabNavMenuItem.Visibility = Visibility.Collapsed;
                            PartnerPortalMenuItem.Visibility = Visibility.Visible;
                            SoftwareLicMenuItem.Visibility = Visibility.Collapsed;
                            FieldLabs.Visibility = Visibility.Collapsed;

                            RCMSchedulerMenuItem.Visibility = Visibility.Collapsed;
                            OnlineSupportMenuItem.Visibility = Visibility.Visible;
                            CCA5SYRMenuItem.Visibility = Visibility.Collapsed; //No access for this via the clm search page.
                            PartnerPortalMenuItem.Visibility = Visibility.Visible;
                            SolVeEngineMenuItem.Visibility = Visibility.Visible;
                            SolVeOnlineMenuItem.Visibility = Visibility.Visible;
                            OnlineCheatSheetMenuItem.Visibility = Visibility.Collapsed;
                            LogScrubMenuItem
                                .Visibility = Visibility.Collapsed;
                            FTP.Visibility = Visibility.Collapsed;
                            SolVeSharepointPage.Visibility = Visibility.Collapsed;
                            AEONMenuItem.Visibility = Visibility.Collapsed;
                            elysiumMenuItem.Visibility = Visibility.Collapsed;
                            ServiceExcellenceGuideMenuItem.Visibility = Visibility.Collapsed;
                            SPMD.Visibility = Visibility.Collapsed;
                            ServiceVideoMenuItem.Visibility = Visibility.Visible;
                            SolVeInfo.Visibility = Visibility.Collapsed;
                            SecureSnapItem.Visibility = Visibility.Collapsed;
                            AAFItem.Visibility = Visibility.Collapsed;
                            ExternalBasicUniv = true;
                            break;
                        case CustomerPartition:
                            Title = @"Torritix Technologies SolVe Desktop - Authorized as customer until " +
                                    ActiveKeyChain.TimeStamp.AddDays(14).ToString("MMMM dd");
                            AR.Visibility = Visibility.Visible;
                            AuthStatusTopMenu.Visibility = Visibility.Visible;
                            DeauthorizeMenu.Visibility = Visibility.Visible;
                            DeauthorizeNodeleteMenu.Visibility = Visibility.Collapsed;
                            AccessLevelTopMenu.Visibility = Visibility.Collapsed;
                            AdvisoriesTopMenu.Visibility = Visibility.Visible;
                            ToolsTopMenu.Visibility = Visibility.Visible;
                            CRUVideoMenuItem.Visibility = Visibility.Visible;
                            PartnerPortalMenuItem.Visibility = Visibility.Collapsed;
                            FormsSubmenu.Visibility = Visibility.Collapsed;
                            SoftwareLicMenuItem.Visibility = Visibility.Collapsed;
                            FieldLabs.Visibility = Visibility.Collapsed;
                            LogScrubMenuItem
                                .Visibility = Visibility.Collapsed;
                            eLabNavMenuItem.Visibility = Visibility.Collapsed;
                            RCMSchedulerMenuItem.Visibility = Visibility.Collapsed;
                            SolVeEngineMenuItem.Visibility = Visibility.Collapsed;
                            OnlineCheatSheetMenuItem.Visibility = Visibility.Collapsed;
                            OnlineSupportMenuItem.Visibility = Visibility.Visible;
                            CCA5SYRMenuItem.Visibility = Visibility.Collapsed;
                            FTP.Visibility = Visibility.Collapsed;
                            SolVeSharepointPage.Visibility = Visibility.Collapsed;
                            AEONMenuItem.Visibility = Visibility.Collapsed;
                            elysiumMenuItem.Visibility = Visibility.Collapsed;
                            ServiceExcellenceGuideMenuItem.Visibility = Visibility.Collapsed;
                            ServiceVideoMenuItem.Visibility = Visibility.Visible;
                            SPMD.Visibility = Visibility.Collapsed;
                            SolVeInfo.Visibility = Visibility.Collapsed;
                            SecureSnapItem.Visibility = Visibility.Collapsed;
                            AAFItem.Visibility = Visibility.Collapsed;
                            ExternalBasicUniv = true;
                            break;
                        // Employees get the internal menus and ExternalBasicUniv false. Menus not
                        // listed here keep their XAML state.
                        case EmployeePartition:
                            Title = @"Torritix Technologies SolVe Desktop - Authorized as employee until " +
                                    ActiveKeyChain.TimeStamp.AddDays(14).ToString("MMMM dd");
                            AR.Visibility = Visibility.Visible;
                            AuthStatusTopMenu.Visibility = Visibility.Visible;
                            DeauthorizeMenu.Visibility = Visibility.Visible;
                            DeauthorizeNodeleteMenu.Visibility = Visibility.Visible;
                            AccessLevelTopMenu.Visibility = Visibility.Visible;
                            AdvisoriesTopMenu.Visibility = Visibility.Visible;
                            ToolsTopMenu.Visibility = Visibility.Visible;
                            HelpMenu.Visibility = Visibility.Visible;
                            ServiceExcellenceGuideMenuItem.Visibility = Visibility.Visible;
                            SPMD.Visibility = Visibility.Visible;
                            ServiceVideoMenuItem.Visibility = Visibility.Visible;
                            SolVeInfo.Visibility = Visibility.Visible;
                            SecureSnapItem.Visibility = Visibility.Visible;
                            AAFItem.Visibility = Visibility.Visible;
                            ExternalBasicUniv = false;
                            break;
                        // An unrecognised BasePartition hides the content menus but still allows
                        // de-authorising and sending feedback.
                        default:
                            AuthStatusTextBlock.Text = @"Bad keychain";
                            AccessLevelTopMenu.Visibility = Visibility.Collapsed;
                            AdvisoriesTopMenu.Visibility = Visibility.Collapsed;
                            DeauthorizeMenu.Visibility = Visibility.Visible;
                            DeauthorizeNodeleteMenu.Visibility = Visibility.Collapsed;
                            ToolsTopMenu.Visibility = Visibility.Collapsed;
                            HelpMenu.Visibility = Visibility.Visible;
                            ReleaseNotesMenuitem.Visibility = Visibility.Collapsed;
                            SolVeSharepointPage.Visibility = Visibility.Collapsed;
                            Checkforgenupdates.Visibility = Visibility.Collapsed;
                            SubmitFeedbackButton.Visibility = Visibility.Visible;
                            SubmitFeedbackButton.IsEnabled = true;
                            ExternalBasicUniv = true;
                            break;
                    }
                }
            }
            else //no active keychain
            {
                // With no keychain, the partition is 0 and the status text invites the user to
                // authorise.
                AdvisoriesTopMenu.Visibility = Visibility.Collapsed;
                ToolsTopMenu.Visibility = Visibility.Collapsed;
                ActivePartition = 0; //We don't have an active partition - we need to avoid downloading content
                AuthStatusTextBlock.Text = @"CLICK HERE TO GET STARTED";
                DeauthorizeMenu.Visibility = Visibility.Collapsed;
                DeauthorizeNodeleteMenu.Visibility = Visibility.Collapsed;
                HelpMenu.Visibility = Visibility.Visible;
                ReleaseNotesMenuitem.Visibility = Visibility.Collapsed;
                SolVeSharepointPage.Visibility = Visibility.Collapsed;
                Checkforgenupdates.Visibility = Visibility.Collapsed;
                Title = @"Torritix Technologies SolVe Desktop - Awaiting authorization.";
                SubmitFeedbackButton.Visibility = Visibility.Visible;
                SubmitFeedbackButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// A keychain expires 14 days after its TimeStamp. One stamped on day 0 at noon counts as
        /// expired from day 14 at 12:00:01 onward. A null keychain never counts as expired.
        /// </summary>
        private static bool KeychainHasExpired()
        {
            return ActiveKeyChain != null && ActiveKeyChain.TimeStamp.AddDays(14) < DateTime.Now;
        }

        #region Menu Item Click Handlers

        #endregion

        /// <summary>
        /// Opens a web page through the shell. If that fails, a warning with the URL and the error
        /// is shown. The link handlers below follow the same pattern.
        /// </summary>
        private void RCMScheduler_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://rcm.example/rcm/RCM_Weighting/RCM_Submission/rcm_submission.php") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(
                    @"Unable to open https://rcm.example/rcm/RCM_Weighting/RCM_Submission/rcm_submission.php: " +
                    exc.Message, "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void FSSPortal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("https://inside.example/docs/DOC-460076");
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(
                    @"Unable to open https://inside.example/docs/DOC-460076: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void OPSConsole_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("http://opsconsole.example/");
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(
                    @"Unable to open http://opsconsole.example/: " + exc.Message, "Torritix Technologies SolVe Desktop",
                    SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void OPSConsoleSiteLookup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("http://opsconsole.example/sitelookup/");
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(
                    @"Unable to open http://opsconsole.example/sitelookup/: " + exc.Message, "Torritix Technologies SolVe Desktop",
                    SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        #endregion // Client Auth

        #region Navigation

        public void Maximize()
        {
            WindowState = WindowState.Maximized;
        }

        private void UnMaximize()
        {
            WindowState = WindowState.Normal;
        }

        /// <summary>
        /// Shows the product list. PrepareGUI calls this as its first step.
        /// </summary>
        private void DisplayPackages()
        {
            SolVeNavigationWindow.Navigate(new Uri("ProductList.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Pages call this to move from the product list to the product menu.
        /// </summary>
        public void ProductSelected()
        {
            SolVeNavigationWindow.Navigate(new Uri("ProductMenuPage.xaml", UriKind.Relative));
        }

        public void Refresh()
        {
            SolVeNavigationWindow.Refresh();
        }

        #endregion

        #region GUI event handlers

        #region Application menu click handlers

        #region Setup Methods

        /// <summary>
        /// Closing or declining the dialog exits the process at once. Acceptance is saved
        /// immediately, so the dialog is not shown on later starts.
        /// </summary>
        private void DisplayEULA()
        {
            var EULAPrompt = new EULA();
            if (EULAPrompt.ShowDialog() != true)
            {
                Environment.Exit(0);
            }
            UserPreferences.HasAcceptedEULA = true;
            UserPreferences.WriteToDisk(new FileInfo($@"{SolVeContentFolder.FullName}\userprefs.xml"));
        }

        #region Menu Item Click Handlers

        /// <summary>
        /// Lets developers and employees switch the partition used for content. A menu name other
        /// than the three known ones leaves the partition unchanged but still refreshes.
        /// </summary>
        private void AccessLevel_Click(object sender, RoutedEventArgs e)
        {
            SupermanMode = false;
            if (!(e.Source is MenuItem whichMenu))
                return;

            switch (whichMenu.Name)
            {
                case @"Employee":
                    AccessLevelTextBlock.Text = @"Access Level - Employee";
                    if (!DeveloperMode)
                        AuthStatusTopMenu.Visibility = Visibility.Visible;
                    ActivePartition = EmployeePartition;
                    ExternalBasicUniv = false;
                    break;
                case @"Partner":
                    AccessLevelTextBlock.Text = @"Access Level - Partner";
                    AuthStatusTopMenu.Visibility = Visibility.Collapsed;
                    ActivePartition = PartnerPartition;
                    ExternalBasicUniv = true;
                    break;
                case @"Customer":
                    ActivePartition = CustomerPartition;
                    ExternalBasicUniv = true;
                    AccessLevelTextBlock.Text = @"Access Level - Customer";
                    AuthStatusTopMenu.Visibility = Visibility.Collapsed;
                    break;
            }

            // Refreshes the current page, then navigates to ProductList unless the frame is
            // already showing it.
            SolVeNavigationWindow.Refresh(); //refresh page list
            if (SolVeNavigationWindow.CurrentSource == null ||
                SolVeNavigationWindow.CurrentSource.OriginalString !=
                "ProductList.xaml") //refresh the product list
                SolVeNavigationWindow.Navigate(new Uri("ProductList.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Decrypts the downloaded keychain with the temporary key and requires a SolVeToken. It
        /// then passes the token to the connection, flushes the outbox, and merges into or creates
        /// the local keychain. Any failure returns false.
        /// </summary>
        public static async Task<bool> ReadNewKeyChainFileTask(string filename, byte[] tempKey)
        {
            var KeychainInfo = new FileInfo(filename);
            if (KeychainInfo == null)
            {
                LogActivity("Invalid new keychain.");
                return false;
            }

            LogActivity("Opening new keychain.");
            try
            {
                var keySerialize = new XmlSerializer(typeof(SolVeKeychain));
                var reader = Encryption.ReadEncryptedFile(KeychainInfo.FullName, tempKey);
                NewKeyChain = (SolVeKeychain) keySerialize.Deserialize(reader);
                if (NewKeyChain.SolVeToken != null)
                {
                    secureConnection.SetSolVeToken(NewKeyChain.SolVeToken.TokenGuid);
                    LogActivity("Loaded new keychain.");
                    // Stored feedback is sent only now, after the connection holds a fresh token.
                    await SendStoredMetrics(ApplicationCancellationTokenSource.Token);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                SolVeMessageBox.Show("Error opening new keychain: " + e.Message, "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK,
                    SolVeMessageBoxImage.Warning);
                return false;
            }

            try
            {
                // The existence of keychain.key decides between a first-time creation and a merge.
                if (!File.Exists($@"{SolVeContentFolder.FullName}\keychain.key"))
                {
                    CreateNewKeychain();
                }
                else
                {
                    UpdateExistingKeychain();
                }
            }
            catch (Exception e)
            {
                SolVeMessageBox.Show("Error saving keychain: " + e.Message, "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK,
                    SolVeMessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Merges the new keychain into the active one. A different base partition ends the
        /// process. The merged key list keeps every CAL key from NewKeyChain, plus each non-CAL
        /// active key whose content type (compared without case) and partition appear in
        /// NewKeyChain.
        /// </summary>
        private static void UpdateExistingKeychain()
        {
            if (ActiveKeyChain.BasePartition != NewKeyChain.BasePartition)
            {
                SolVeMessageBox.Show("New credentials do not match existing credentials. Aborting.",
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
                Environment.Exit(0);
            }

            // Example: the active keys are CAL, A/50 and B/50, and the new keys are CAL, a/50 and
            // C/50. The result is the new CAL plus the active A/50. An active key is added once
            // for each new key it matches.
            var outList = new List<ContentKey>();
            //take the CAL
            outList.AddRange(NewKeyChain.ContentSpecificKeys.Where(ck => ck.ContentType == @"CAL"));
            foreach (var key in ActiveKeyChain.ContentSpecificKeys)
            {
                if (key.ContentType != @"CAL") //don't move the CAL over
                    foreach (var key2 in NewKeyChain.ContentSpecificKeys)
                        if (string.Compare(key.ContentType, key2.ContentType,
                                StringComparison.OrdinalIgnoreCase) == 0 && key.Partition == key2.Partition)
                            outList.Add(key);
            }

            if (ActiveKeyChain != null)
            {
                ActiveKeyChain.ContentSpecificKeys.Clear();
                ActiveKeyChain.ContentSpecificKeys.AddRange(outList);
            }

            // Must come before the write below, which copies EmailAddress again only when the new
            // value is not null.
            ActiveKeyChain.EmailAddress = NewKeyChain.EmailAddress;

            // Showing the notes first also copies CurrentReleaseNotes into ActiveKeyChain, so
            // WriteNewKeychainToDisk saves them.
            LaunchReleaseNotes();
            WriteNewKeychainToDisk();
        }

        /// <summary>
        /// Returns false while NewKeyChain is null. Otherwise it copies the new release notes into
        /// ActiveKeyChain, which must not be null, and returns true when any note is current. A
        /// note is current when today falls inclusively between its publication and expiration
        /// dates.
        /// </summary>
        private static bool AnyReleaseNotesToShow()
        {
            if (NewKeyChain == null)
            {
                return false;
            }

            ActiveKeyChain.CurrentReleaseNotes = NewKeyChain.CurrentReleaseNotes;
            return ActiveKeyChain.CurrentReleaseNotes
                .Where(rl => rl.PublicationDate <= DateTime.Today && rl.ExpirationDate >= DateTime.Today).Any();
        }

        /// <summary>
        /// Opens the viewer without blocking. When it closes, the main window is restored and
        /// activated.
        /// </summary>
        private static void LaunchReleaseNotes()
        {
            if (AnyReleaseNotesToShow())
            {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                var rnWindow = new ReleaseNotesViewer {Owner = mainWindow};
                rnWindow.Closed += (s, e) =>
                {
                    if (mainWindow != null)
                    {
                        mainWindow.WindowState = WindowState.Normal;
                        mainWindow.Activate();
                        // Setting Topmost to true and back to false brings the window to the front
                        // without leaving it pinned on top.
                        mainWindow.Topmost = true;
                        mainWindow.Topmost = false;
                    }
                };
                rnWindow.Show();
            }
        }

        /// <summary>
        /// A first keychain keeps only the first CAL key from NewKeyChain. Other product keys are
        /// not copied, while DownloadContent still fetches manifests for NewKeyChain's keys.
        /// </summary>
        private static void CreateNewKeychain()
        {
            var filteredKeyList = new List<ContentKey>();

            //take the CAL
            foreach (var ck in NewKeyChain.ContentSpecificKeys)
                if (ck.ContentType == @"CAL")
                {
                    filteredKeyList.Add(ck);
                    break;
                }

            ActiveKeyChain = new SolVeKeychain();
            ActiveKeyChain.ContentSpecificKeys.AddRange(filteredKeyList);
            LaunchReleaseNotes();
            WriteNewKeychainToDisk();
        }

        /// <summary>
        /// Starts one manifest download for each non-CAL key in NewKeyChain, then waits for all of
        /// them on a pool thread so the UI thread stays free.
        /// </summary>
        private async Task DownloadContent()
        {
            LogActivity(@"Pre-caching content. This may take a few moments.");
            var manifestDownloads = new List<Task>();
            foreach (var key in NewKeyChain.ContentSpecificKeys.Where(csk =>
                csk.ContentType != @"CAL")) //don't download a manifest for CAL
                manifestDownloads.Add(Task.Run(async () => await DownloadManifestFileAsync(key)));

            //await all of the downloads before completing
            await Task.Run(() =>
            {
                try
                {
                    // A failed download surfaces as an AggregateException, which is ignored.
                    // Completion is logged either way.
                    Task.WaitAll(manifestDownloads.ToArray()); //this synchronously waits for all tasks to complete
                }
                catch (AggregateException)
                {
                }
            });
            LogActivity("Pre-caching operations complete.");
        }

        /// <summary>
        /// Runs the action on a new STA thread and then starts a dispatcher loop there, so windows
        /// created by the action keep working. The thread lives until that dispatcher shuts down.
        /// </summary>
        private static void StaThreadWrapper(Action action)
        {
            var thread = new Thread(
                o =>
                {
                    action();
                    System.Windows.Threading.Dispatcher.Run();
                }
            );
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// For ContentType X, partition 50 and index 7, this downloads X/50-7.manifest from the
        /// products base and saves it as 50-7.manifest in the shared folder.
        /// </summary>
        private static async Task DownloadManifestFileAsync(ContentKey key)
        {
            var url = SolVeServerProducts + key.ContentType + "/" + key.Partition + "-" + key.KeyIndex + ".manifest";
            var targetFile = new FileInfo($@"{SharedContent.FullName}\{key.Partition}-{key.KeyIndex}.manifest");
            // Deleting first ensures that only a freshly downloaded copy is left behind.
            // FileInfo.Delete ignores a missing file.
            targetFile.Delete(); //Make sure we download a fresh copy
            await secureConnection.DownloadToFileAsync(url, targetFile, ApplicationCancellationTokenSource.Token, false, 50 * 1024);
        }

        /// <summary>
        /// Copies the identity fields from NewKeyChain into ActiveKeyChain and saves. The label,
        /// identity type and email address are copied only when their new values are not null.
        /// </summary>
        public static void WriteNewKeychainToDisk()
        {
            ActiveKeyChain.TimeStamp = NewKeyChain.TimeStamp;
            ActiveKeyChain.BasePartition = NewKeyChain.BasePartition;
            ActiveKeyChain.FeedbackKey = NewKeyChain.FeedbackKey;
            ActiveKeyChain.UserGUID = NewKeyChain.UserGUID;
            if (NewKeyChain.UserTypeLabel != null)
            {
                ActiveKeyChain.UserTypeLabel = NewKeyChain.UserTypeLabel;
            }
            if (NewKeyChain.IdentityType != null)
            {
                ActiveKeyChain.IdentityType = NewKeyChain.IdentityType;
            }
            if (NewKeyChain.EmailAddress != null)
            {
                ActiveKeyChain.EmailAddress = NewKeyChain.EmailAddress;
            }

            WriteCurrentKeychainToDisk();
        }

        /// <summary>
        /// Serializes ActiveKeyChain to XML and encrypts it with the same hardware key that
        /// LoadKeyChainAsync uses to decrypt it. A write failure shows a message and nothing else.
        /// </summary>
        public static void WriteCurrentKeychainToDisk()
        {
            //Write Keychain to Disk
            var keySerialize = new XmlSerializer(typeof(SolVeKeychain));
            using (var stream = new MemoryStream())
            {
                keySerialize.Serialize(stream, ActiveKeyChain);
                try
                {
                    var rawData = Encryption.EncryptArray(Encryption.HardwareKey(), stream.ToArray());
                    File.WriteAllBytes($@"{SolVeContentFolder.FullName}\keychain.key", rawData);
                    // Writes the Windows user name in lowercase, using the invariant culture, as
                    // UTF-8 bytes.
                    File.WriteAllBytes($@"{SolVeContentFolder.FullName}\username.bin", Encoding.UTF8.GetBytes(Environment.UserName.ToLower(System.Globalization.CultureInfo.InvariantCulture)));
                }
                catch (Exception e)
                {
                    SolVeMessageBox.Show("Error writing keychain information to disk", "Torritix Technologies SolVe Desktop",
                        SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
                }
            }
        }

        #endregion

        /// <summary>
        /// Adds up the sizes of all files in every subfolder, in bytes.
        /// </summary>
        public static long GetDirectorySize(string parentDirectory)
        {
            return new DirectoryInfo(parentDirectory).GetFiles("*.*", SearchOption.AllDirectories).Sum(file => file.Length);
        }

        /// <summary>
        /// After confirmation, deletes both keychain files, then deletes the whole content folder,
        /// including logs and outbox, on a registered task and closes. MainWindow_OnClosing waits
        /// for that task. The space shown uses integer megabytes, so 5,000,000 bytes displays as 4.
        /// </summary>
        private void DeauthorizeDelete_Click(object sender, RoutedEventArgs e)
        {
            if (SolVeMessageBoxResult.OK != SolVeMessageBox.Show(
                    "Deauthorizing will delete all cached content and terminate SolVe Desktop.  This will recover " +
                    (GetDirectorySize(SolVeContentFolder.FullName) / 1048576) +
                    "MB of disk space.  Are you sure?",
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OKCancel, SolVeMessageBoxImage.Warning,
                    SolVeMessageBoxResult.Cancel, null, null)) return;

            //destroy the navigation window.
            SolVeNavigationWindow.Source = null;

            //delete the appropriate files
            try
            {
                File.Delete($@"{SolVeContentFolder.FullName}\keychain.key");
                File.Delete($@"{SolVeContentFolder.FullName}\newkeychain.key");
            }
            catch (Exception fileException)
            {
                SolVeMessageBox.Show("Error deleting keychain file", "", SolVeMessageBoxButton.OK,
                    SolVeMessageBoxImage.Warning);
                Console.WriteLine(fileException);
            }

            //delete all product archives on disk
            TasksThatNeedToBeTerminatedProperly.Add(Task.Factory.StartNew(() => { DeleteAllGenerators(SolVeContentFolder); }));

            //shutdown
            Close();
        }

        /// <summary>
        /// Deletes the folder and everything under it. It returns false after showing the error
        /// when any part cannot be removed.
        /// </summary>
        public static bool DeleteAllGenerators(DirectoryInfo directory)
        {
            try
            {
                Directory.Delete(directory.FullName, true);
                return true;
            }
            catch (Exception e)
            {
                SolVeMessageBox.Show($@"There was a problem deleting the generator: {e}", "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Returns the four-part assembly version, for example 1.2.3.4. It appears in titles, logs,
        /// feedback and the update comparison.
        /// </summary>
        public static string GetSolVeVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Employees get the feedback web page, while every other partition gets a new mail
        /// message.
        /// </summary>
        private void SubmitFeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            if (ActivePartition == EmployeePartition)
            {
                Process.Start(new ProcessStartInfo("https://contentfeedback.example/home") {UseShellExecute = true});
            }
            else //partner or customer
            {
                Process.Start(new ProcessStartInfo("mailto:feedback@solve.example") {UseShellExecute = true});
            }
        }

        /// <summary>
        /// Opens a PDF form from the asset folder with its default application.
        /// </summary>
        private void OpenAAFClickHandler(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo($@"{AssetFolder.FullName}\ActivityAssuranceForm(AFF).pdf") {UseShellExecute = true});
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open AAF form: " + exc.Message, "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning,
                    SolVeMessageBoxResult.OK, null, null);
            }
        }

        private void SecureSnapItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo($@"{AssetFolder.FullName}\ReleaseSecureSnapshotDeletionAuthorizationForm_prm.pdf") {UseShellExecute = true});
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open Secure Snap document: " + exc.Message, "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning,
                    SolVeMessageBoxResult.OK, null, null);
            }
        }

        private void Acount_Click(object sender, RoutedEventArgs e)
        {
            var window = new AboutWindow();
            window.Show();
        }

        private void RENRILIOOnlineSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.vendor.example/support") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://www.vendor.example/support: " + exc.Message, "Torritix Technologies SolVe Desktop",
                    SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void CLM_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://clm-reporting.example/clm-reporting/#/summary") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://clm-reporting.example/clm-reporting/#/summary: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        #endregion

        #region Drag-n-Drop keychain

        /// <summary>
        /// Allows a Link drop only when the first dropped file ends with exactly ".kcf",
        /// case-sensitive. Everything else shows no drop effect.
        /// </summary>
        private void MainWindow_OnDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                if (new FileInfo(((string[]) e.Data.GetData(DataFormats.FileDrop))[0]).Extension == ".kcf")
                    e.Effects = DragDropEffects.Link;

            e.Handled = true;
        }

        #endregion // Default event handlers

        #endregion

        #endregion        

        private void ProxyConfig_OnClick(object sender, RoutedEventArgs e)
        {
            var proxyConfig = new ProxyConfigWindow();
            proxyConfig.Show();
        }

        /// <summary>
        /// Confirms when products are updating, cancels the shared token, waits for the registered
        /// tasks, runs an update check outside developer mode, and ends the process. Choosing
        /// Cancel in the prompt keeps the window open.
        /// </summary>
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            var productsUpdating = "";
            if (ProductsBeingUpdated.Count > 0)
            {
                productsUpdating = string.Join(", ", ProductsBeingUpdated);
            }
            if (ProductsBeingUpdated.Count > 0 && (SolVeMessageBoxResult.Cancel == SolVeMessageBox.Show(
                    "There are network operations in progress for the following products: " + productsUpdating +
                    ". Closing SolVe Desktop at this time may result in inconsistent local content. Close anyway?",
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OKCancel, SolVeMessageBoxImage.Warning)))
            {
                e.Cancel = true;
                return;
            }

            #region Cancel background task

            // Cancelling first lets token-aware work, such as the outbox flush and downloads, stop
            // early.
            ApplicationCancellationTokenSource.Cancel();
            while (TasksThatNeedToBeTerminatedProperly.Count > 0)
            {
                Hide(); //hide the main window
                LogActivity("Waiting for background processes to terminate - " +
                                        TasksThatNeedToBeTerminatedProperly.Count + " remaining.");
                // Waits up to 5 seconds per round. The index of a finished task is removed; -1
                // means none finished in time, and the loop tries again. The log posts made here
                // run only after this handler returns.
                var foundIndex = Task.WaitAny(TasksThatNeedToBeTerminatedProperly.ToArray(),
                    5000);
                if (foundIndex != -1) TasksThatNeedToBeTerminatedProperly.RemoveAt(foundIndex);
            }

            #endregion // Cancel background task

            if (!DeveloperMode)
            {
                // The update check can still prompt the user and end the process itself.
                CheckforUpdate(false);
            }

            Environment.Exit(0);
        }

        /// <summary>
        /// async void because it is an event handler. Errors from PerformSecureAuth are raised on
        /// the dispatcher.
        /// </summary>
        private async void RequestSecureAuth_OnClick(object sender, RoutedEventArgs e)
        {
            await PerformSecureAuth();
        }

        /// <summary>
        /// Creates a temporary key, passes its Base64 form to the authentication dialog through
        /// AuthURL, and waits for the dialog to close. UseNewKeychain then opens newkeychain.key
        /// with that same key.
        /// </summary>
        public async Task PerformSecureAuth()
        {
            //temporary encryption key
            var tempKey = Encryption.CreateTempKey();
            var loader = new Authenticate(AuthURL + Convert.ToBase64String(tempKey), SolVeContentFolder.FullName) {Owner = this};
            loader.ShowDialog();
            await UseNewKeychain(tempKey);
        }

        /// <summary>
        /// Application.Current.MainWindow must be a MainWindow, or the property access throws.
        /// </summary>
        private static void HideAccessLevel()
        {
            (Application.Current.MainWindow as MainWindow).AccessLevelTopMenu.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the keychain that authentication produced and applies it: user type, partition
        /// menu and manifests, with progress shown. Returns false, after a warning, when the file
        /// cannot be decrypted and deserialized or when ReadNewKeyChainFileTask fails.
        /// </summary>
        private static async Task<bool> UseNewKeychain(byte[] TempKey)
        {
            // A new source replaces the one that closing or earlier work may have cancelled, so
            // the downloads below get a live token.
            ApplicationCancellationTokenSource = new CancellationTokenSource();
            var currentWindow = Application.Current.MainWindow as MainWindow;
            var ProgressBar = new Loading {Owner = currentWindow};
            ProgressBar.SetMessage("Opening keychain"); //actually received at this point
            ProgressBar.Show();
            
            // IMPORTANT
            // keychain validity is checked when opened in this method.

            //try to open the keychain to determine validity
            var keySerialize = new XmlSerializer(typeof(SolVeKeychain));
            var filename = $@"{SolVeContentFolder.FullName}\newkeychain.key";
            try
            {
                var reader = Encryption.ReadEncryptedFile(filename, TempKey);
                // A trial decryption and deserialization. Its result is discarded, and only its
                // success matters.
                var test = (SolVeKeychain)keySerialize.Deserialize(reader);
            }
            catch (Exception e)
            {
                SolVeMessageBox.Show("An error occured during reauthentication. Check network connectivity and try again in a few moments.", "SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
                ProgressBar.Close();
                return false;
            }

            if (!await ReadNewKeyChainFileTask(filename, TempKey))
            {
                SolVeMessageBox.Show("An error occured during reauthentication. Check network connectivity and try again in a few moments.", "SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
                ProgressBar.Close();
                return false;
            }

            // The continuation is back on the UI thread here, which DetermineUserType needs. It
            // must run before the menu download because it sets ActivePartition.
            currentWindow.DetermineUserType();

            ProgressBar.SetMessage("Downloading list of available products.");
            // Manifests are fetched only when the menu step returns true, which requires a
            // non-zero partition.
            if (await Task.Run(() => currentWindow.GetPartitionMenuFileAsync()))
            {
                ProgressBar.SetMessage("Downloading product data.");

                await Task.Run(() => currentWindow.DownloadContent());
            }

            ProgressBar.Close();

            if (ActivePartition != EmployeePartition)
            {
                HideAccessLevel();
            }
            return true;
        }

        /// <summary>
        /// Keeps one log viewer at a time and opens a new one only when the previous one is gone or
        /// hidden.
        /// </summary>
        private void LVButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            if (LogViewerWindow == null || !LogViewerWindow.IsVisible)
            {
                LogViewerWindow = new LogViewer();
                LogViewerWindow.Show();
            }
        }

        private void PartnerPortalMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.partners.example/en-us/auth/rpage/partner-change-control-automation-cca.htm") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://www.partners.example/en-us/auth/rpage/partner-change-control-automation-cca.htm: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void SolVeEngineMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://solvengine.example/SLVWeb/index.do") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://solvengine.example/SLVWeb/index.do: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }


        /// <summary>
        /// Passing true makes CheckforUpdate report "up to date" as well, which the silent
        /// automatic checks do not.
        /// </summary>
        private void CheckForUpdates_OnClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            CheckforUpdate(e.Handled);
        }

        /// <summary>
        /// Compares the running version with the version file on the server, employee or public.
        /// When IsNewer reports true, it offers the installer to non-employees and the Company
        /// Portal to employees, and ends the process if accepted. It does nothing without a
        /// network, in OfflineMode or without a keychain.
        /// </summary>
        private static void CheckforUpdate(bool goteventhandle)
        {
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable() || OfflineMode || ActiveKeyChain == null)
                    return;
                var localVersion =
                    new ApplicationVersionInformation.SolVeDesktopVersionInformation
                        {VersionNumber = GetSolVeVersion()};
                ApplicationVersionInformation.SolVeDesktopVersionInformation buildInfo;
                // NoCacheNoStore makes every check fetch the version file from the server rather
                // than from a cached copy.
                var noCachePolicy =
                    new System.Net.Cache.RequestCachePolicy(
                        System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (var webClient = new CustomWebclient())
                {
                    webClient.CachePolicy = noCachePolicy;
                    var serializer = new XmlSerializer(typeof(ApplicationVersionInformation.SolVeDesktopVersionInformation));
                    var ms = new MemoryStream();
                    if (ActiveKeyChain.BasePartition == EmployeePartition)
                    {
                        ms = new MemoryStream(webClient.DownloadData(InternalCurrentVersionURL));
                    }
                    else
                    {
                        ms = new MemoryStream(webClient.DownloadData(CurrentVersionURL));
                    }
                    
                    buildInfo =
                        (ApplicationVersionInformation.SolVeDesktopVersionInformation) serializer.Deserialize(ms);
                }
                if (localVersion.IsNewer(buildInfo))
                {
                    // Non-employees are sent to the installer URL through the browser. Employees
                    // are sent to the portal scheme instead.
                    if (ActiveKeyChain.BasePartition != EmployeePartition)
                    {
                        if (SolVeMessageBoxResult.Yes ==
                            SolVeMessageBox.Show(
                                @"Good news!  A new version of SolVe Desktop is available. Install now?",
                                @"Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.YesNo, SolVeMessageBoxImage.Question))
                        {
                            SolVeMessageBox.Show(
                                "SolVe Desktop will now exit.  Setup.exe will be downloaded using your internet browser.  Run the setup.exe to install the latest version of SolVe Desktop.",
                                @"Torritix Technologies SolVe Desktop");
                            Process.Start(new ProcessStartInfo(DesktopInstallerURL) {UseShellExecute = true});
                            Environment.Exit(0);
                        }
                    }
                    else if (SolVeMessageBoxResult.Yes ==
                             SolVeMessageBox.Show(
                                 @"Good news!  A new version of SolVe Desktop is available in the Company Portal. Would you like to open the Company Portal now?",
                                 @"Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.YesNo, SolVeMessageBoxImage.Question))
                    {
                        SolVeMessageBox.Show(
                            "SolVe Desktop will now exit.  Once the Company Portal is opened, search for SolVe Desktop.",
                            @"Torritix Technologies SolVe Desktop");
                        Process.Start(new ProcessStartInfo(DesktopInCompanyPortalURL) {UseShellExecute = true});
                        Environment.Exit(0);
                    }
                }
                else if (goteventhandle)
                {
                    SolVeMessageBox.Show("SolVe Desktop is up to date.", @"Torritix Technologies SolVe Desktop");
                }
            }
            catch (Exception e)
            {
                SolVeMessageBox.Show(
                    "Error checking for new SolVe Desktop version: " + e.Message +
                    ".  You may just be offline.  Continuing...", "Torritix Technologies SolVe Desktop");
            }
        }

        private void CSIPG_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("https://inside-legacy.example/docs/DOC-91656");
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://inside-legacy.example/docs/DOC-91656: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void ECN_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("https://community.example/community/support/solve");
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://community.example/community/support/solve: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Asks for re-authorisation when no new keychain has been received in this session.
        /// Otherwise it opens the viewer, or explains that no notes are current.
        /// </summary>
        private void ReleaseNotesClick_OnClick(object sender, RoutedEventArgs e)
        {
            if (NewKeyChain == null)
            {
                SolVeMessageBox.Show("You must reauthorize to see the release notes", "Reauthorize to see release notes",
                    SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Information);
            }
            else if (AnyReleaseNotesToShow())
            {
                LaunchReleaseNotes();
            }
            else if (!AnyReleaseNotesToShow())
            {
                SolVeMessageBox.Show("There are no current release notes to show.", "No release notes", SolVeMessageBoxButton.OK,
                    SolVeMessageBoxImage.Information);
            }
        }

        private void HelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Keeps release notes disabled in developer mode each time the Help menu is clicked.
            if (DeveloperMode) ReleaseNotesMenuitem.IsEnabled = false;
        }

        /// <summary>
        /// Sets the link icon and hand cursor on every Tools item except FormsSubmenu, each time
        /// the mouse enters the menu.
        /// </summary>
        private void ToolsMenu_MouseEnter(object sender, MouseEventArgs e)
        {
            foreach (MenuItem mi in ToolsMenu.Items)
            {
                if (mi.Name != "FormsSubmenu")
                {
                    mi.Icon = new Image
                    {
                        Source = new BitmapImage(new Uri($@"Resources/chain-link-16-dellblue.png", UriKind.Relative)),
                        Height = 20
                    };
                    mi.Cursor = Cursors.Hand;
                }
            }
        }

        private void OnlineCheatSheetMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://intranet.example/sites/ServicesEnablement") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://intranet.example/sites/ServicesEnablement " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void SolVeOnlineMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://solve.example") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://solve.example: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void FTP_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://servicedesk.example/esc?id=kb_article&table=kb_knowledge&sys_kb_id=KB1015647&searchTerm=mft&spa=1") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://servicedesk.example/esc?id=kb_article&table=kb_knowledge&sys_kb_id=KB1015647&searchTerm=mft&spa=1: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Toggles the static output format between Word and PDF and updates the menu header and
        /// the window title to match.
        /// </summary>
        private void WordOutput_Click(object sender, RoutedEventArgs e)
        {
            if (!SolVeML.Procedure.WordOutput)
            {
                SolVeML.Procedure.WordOutput = true;
                OutputMenuItem.Header = "Go back to PDF output";
                Title = @"Torritix Technologies SolVe Desktop (version " + GetSolVeVersion() +
                        @") - Developer Mode - WORD output";
            }
            else
            {
                SolVeML.Procedure.WordOutput = false;
                OutputMenuItem.Header = "Turn on Word output";
                Title = @"Torritix Technologies SolVe Desktop (version " + GetSolVeVersion() +
                        @") - Developer Mode - PDF output";
            }
        }

        /// <summary>
        /// Enables the developer tools only while a package is selected. When
        /// LockDownOutputFilename is set, the output toggle is disabled. Otherwise, the menu named
        /// in the event source is toggled or opened.
        /// </summary>
        private void DeveloperOptionsHandler(object sender, MouseEventArgs e)
        {
            if (!(e.Source is MenuItem whichMenu)) return;

            if (SelectedPackage != null)
            {
                DeveloperToolsMenu.IsEnabled = true;
                CreateDocTags.IsEnabled = true;
                UnusedMods.IsEnabled = true;
                ImportHTML.IsEnabled = true;
                CompareZips.IsEnabled = true;
                ContentCheckUp.IsEnabled = true;
                DocTagRenumber.IsEnabled = true;
                UnlockZip.IsEnabled = true;
            }
            else
            {
                DeveloperToolsMenu.IsEnabled = false;
                CreateDocTags.IsEnabled = false;
                UnusedMods.IsEnabled = false;
                ImportHTML.IsEnabled = false;
                CompareZips.IsEnabled = false;
                ContentCheckUp.IsEnabled = false;
                DocTagRenumber.IsEnabled = false;
                UnlockZip.IsEnabled = false;
            }

            if (SolVeML.Procedure.LockDownOutputFilename)
            {
                OutputMenuItem.IsEnabled = false; //toggle off output menu once a zip file is selected
            }
            else
            {
                OutputMenuItem.IsEnabled = true;
                switch (whichMenu.Name)
                {
                    case @"OutputMenuItem":
                        OutputMenuItem.IsEnabled = true;
                        if (!SolVeML.Procedure.WordOutput)
                        {
                            SolVeML.Procedure.WordOutput = true;
                            OutputMenuItem.Header = "Go back to PDF output";
                            Title = @"Torritix Technologies SolVe Desktop (version" + GetSolVeVersion() +
                                    @") - Developer Mode - WORD output";
                        }
                        else
                        {
                            SolVeML.Procedure.WordOutput = false;
                            OutputMenuItem.Header = "Turn on Word output";
                            Title = @"Torritix Technologies SolVe Desktop (version" + GetSolVeVersion() +
                                    @") - Developer Mode - PDF output";
                        }

                        break;
                    case @"ProxyConfig":
                        var proxyConfig = new ProxyConfigWindow(); //pop up the window
                        proxyConfig.Show();

                        break;
                }
            }
        }

        /// <summary>
        /// Logs the start, then hands the content folder and the selected package to the developer
        /// tools.
        /// </summary>
        private void UnusedModules_Click(object sender, RoutedEventArgs e)
        {
            LogActivity("Looking for unused SML files and unused modules");
            devTools.UnusedModules_Click(sender, e, SolVeContentFolder, SelectedPackage);
        }


        /// <summary>
        /// Gives every item in the menu the link icon and a hand cursor each time the mouse enters
        /// it.
        /// </summary>
        private void DSADTA_MouseEnter(object sender, MouseEventArgs e)
        {
            foreach (MenuItem mi in DSADTA.Items)
            {
                mi.Icon = new Image
                {
                    Source = new BitmapImage(new Uri($@"Resources/chain-link-16-dellblue.png", UriKind.Relative)),
                    Height = 20
                };
                mi.Cursor = Cursors.Hand;
            }
        }


        private void DTAs(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.vendor.example/support/search#q=technical%20advisories&sort=relevancy&f") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://www.vendor.example/support/search#q=technical%20advisories&sort=relevancy&f: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void DSAs(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.vendor.example/support/security/") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://www.vendor.example/support/security/: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// These developer handlers pass the current SelectedPackage on, and it can be null when no
        /// package is open.
        /// </summary>
        private void CreateDocTags_Click(object sender, RoutedEventArgs e)
        {
            devTools.CreateDocTags_Click(sender, e, SelectedPackage);
        }

        private void ImportHTML_Click(object sender, RoutedEventArgs e)
        {
            devTools.ImportHTML_Click(sender, e);
        }

        private void SolVeSharepointPage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://intranet.example/sites/SolveeServicesKM/SitePages/Home.aspx") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://intranet.example/sites/SolveeServicesKM/SitePages/Home.aspx: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void LogScrubMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://central.example/solutions/Log-Scrubber") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://central.example/solutions/Log-Scrubber " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void ServiceVideos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.vendor.example/support/contents/en-us/videos") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://www.vendor.example/support/contents/en-us/videos " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void CRUVideos_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.vendor.example/support/kbdoc/000123384") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://www.vendor.example/support/kbdoc/000123384 " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void eLabNavMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://elabnavigator.example/eln/elnhome") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://elabnavigator.example/eln/elnhome " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void SoftwareLicMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://licensing.example/") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://licensing.example/ " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void SPMD_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://spmd.example/Search/") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://spmd.example/Search " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void CompareZips_Click(object sender, RoutedEventArgs e)
        {
            devTools.CompareZips_Click(sender, e, SelectedPackage);
        }

        /// <summary>
        /// Copies an embedded resource into a file under the asset folder and opens it with the
        /// shell. Any failure, including a missing resource, shows one generic message.
        /// </summary>
        private void DevGuide_Click(object sender, RoutedEventArgs e)
        {
            var filename = Path.Combine(AssetFolder.FullName + @"SolVe_Desktop.Resources.SolVe Developer Reference Guide 4.2.pdf");
            try
            {
                var stream = GetType().Assembly.GetManifestResourceStream("SolVe_Desktop.Resources.SolVe Developer Reference Guide.pdf");
                var buf = new byte[(int)stream.Length];
                stream.Read(buf, 0, buf.Length);
                File.WriteAllBytes(filename, buf);
                Process.Start(new ProcessStartInfo(filename) { UseShellExecute = true });
            }
            catch (Exception)
            {
                SolVeMessageBox.Show("Error opening Developer Guide", "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Creates a shortcut in the user's Startup folder, through a COM shell object used via
        /// dynamic, that points at the executing assembly. An existing shortcut with the same name
        /// is replaced when it is saved.
        /// </summary>
        private void StartupEnable_Click(object sender, RoutedEventArgs e)
        {
            string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string shortcutPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Startup);

            // Now create the shortcut on Startup
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromCLSID(Guid.Parse("{72C24DD5-D70A-438B-8A42-98424B88AFB8}")));
            var shortcut = shell.CreateShortcut(System.IO.Path.Combine(shortcutPath, "Torritix Technologies SolVe Desktop.lnk"));
            shortcut.Description = "Torritix Technologies SolVe Desktop";
            shortcut.IconLocation = exePath;
            shortcut.TargetPath = exePath;
            shortcut.WorkingDirectory = System.IO.Path.GetDirectoryName(exePath);
            shortcut.Save();

            SolVeMessageBox.Show("SolVe Desktop will launch automatically the next time you log into Windows", "Automatic Startup Enabled", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Information);
        }

        /// <summary>
        /// File.Delete does not throw when the shortcut is missing, so disabling twice still shows
        /// the confirmation.
        /// </summary>
        private void StartupDisable_Click(object sender, RoutedEventArgs e)
        {
            System.IO.File.Delete(Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "Torritix Technologies SolVe Desktop.lnk"));
            SolVeMessageBox.Show("Automatic startup is disabled", "Automatic Startup Disabled", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Information);
        }

        private void Checkforgenupdates_Click(object sender, RoutedEventArgs e)
        {
            // Not awaited. The check is posted to the dispatcher, and exceptions stay on the
            // returned task.
            GenUpdateTaskAsync();
        }

        /// <summary>
        /// Runs the same content check and status reporter as the automatic one in Navigated. It
        /// does not look at contentcheckrunning, so it can be started again.
        /// </summary>
        private void ContentCheck_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LogActivity("Checking for PII, missing content, and proper security settings");
                var contentCheckTask = new Task(() => { devTools.ContentCheck(SelectedPackage); });
                contentCheckTask.Start();
                var reportContentCheckStatusTask = new Task(() =>
                {
                    while (!contentCheckTask.IsCompleted)
                    {
                        Task.Delay(5000).Wait();
                    }

                    if (contentCheckTask.IsCompleted && devTools.HasErrors == false)
                    {
                        LogActivity("Content check complete - no problems found");
                    }
                    else if (contentCheckTask.IsCompleted)
                    {
                        LogActivity("Content check complete - problems found");
                    }
                });
                reportContentCheckStatusTask.Start();
            }));
        }

        private void AR_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://play.google.com/store/apps/details?id=com.torritix.arassist") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://play.google.com/store/apps/details?id=com.torritix.arassist: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void FieldLabs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://dtslabs.example/") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://dtslabs.example/: " + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void ServiceExcellenceGuideMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(
                    "https://intranet.example/:b:/r/sites/GlobalFieldServicesEnablement/Shared%20Documents/General/Service%20Excellence/Checklist/Service%20Excellence%20Guide.pdf?csf=1&web=1&e=Iea7fI") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(
                    @"Unable to open https://intranet.example/:b:/r/sites/GlobalFieldServicesEnablement/Shared%20Documents/General/Service%20Excellence/Checklist/Service%20Excellence%20Guide.pdf?csf=1&web=1&e=Iea7fI " +
                    exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void ElysiumMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://elysium.example/Elysium/") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://elysium.example/Elysium/" + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void AEONMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://aeon-gateway.example/#/home") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://aeon-gateway.example/#/home" + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void DocTagRenumber_OnClick(object sender, RoutedEventArgs e)
        {
            devTools.DocTagRenumber_OnClick(sender, e, SelectedPackage);
        }

        private void UnlockZip_OnClick(object sender, RoutedEventArgs e)
        {
            devTools.Unlock_Zip(SelectedPackage);
        }

        private void DeveloperToolsMenu_Click(object sender, RoutedEventArgs e)
        {
            //Redundant method required to make dev tools accesible
        }

        /// <summary>
        /// A WebClient whose requests share one cookie jar for the life of the instance and follow
        /// redirects. CheckforUpdate uses it for the version file.
        /// </summary>
        class CustomWebclient : WebClient
        {
            public CookieContainer cookieContainer = new CookieContainer();

            [System.Security.SecuritySafeCritical]
            public CustomWebclient() : base()
            {
            }

            /// <summary>
            /// Only HTTP requests get the cookie container and redirect setting. Other request
            /// types are returned unchanged.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri myAddress)
            {
                var request = base.GetWebRequest(myAddress);
                if (request is HttpWebRequest)
                {
                    (request as HttpWebRequest).CookieContainer = this.cookieContainer;
                    (request as HttpWebRequest).AllowAutoRedirect = true;
                }

                return request;
            }
        }

        private void CodeCurrencyServer_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.vendor.example/support/kbdoc/000205512") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://www.vendor.example/support/kbdoc/000205512" + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        private void CodeCurrencyPE_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://www.vendor.example/support/kbdoc/000227230") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://www.vendor.example/support/kbdoc/000227230" + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Places a desktop shortcut aimed at a fixed per-user install path under local application
        /// data, not at the running executable the way StartupEnable does.
        /// </summary>
        private void CreateShortcut_OnClick(object sender, RoutedEventArgs e)
        {
            var shortcutLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "SolVe Desktop.lnk");
            var programLocation = $@"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\Programs\Torritix Technologies\SolVe Desktop\SolVe-Desktop.exe";
            dynamic wsh = Activator.CreateInstance(Type.GetTypeFromCLSID(Guid.Parse("{72C24DD5-D70A-438B-8A42-98424B88AFB8}")));
            var shortcut = wsh.CreateShortcut(shortcutLocation);
            shortcut.Description = "Shortcut to SolVe Desktop";
            shortcut.TargetPath = programLocation;
            shortcut.Save();
        }

        private void SolVeInfo_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://intranet.example/sites/SolveeServicesKM/SitePages/Home.aspx") { UseShellExecute = true });
            }
            catch (Exception exc)
            {
                SolVeMessageBox.Show(@"Unable to open https://intranet.example/sites/SolveeServicesKM/SitePages/Home.aspx" + exc.Message,
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Clears the credentials but keeps the downloaded content. After confirmation it removes
        /// both keychain files and closes, which ends the process through MainWindow_OnClosing.
        /// </summary>
        private void DeauthorizeNodeleteMenu_OnClick(object sender, RoutedEventArgs e)
        {
            if (SolVeMessageBoxResult.OK != SolVeMessageBox.Show(
                    "Deauthorizing will clear your authentication credentials.  You will have to reauthorize. ",
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OKCancel, SolVeMessageBoxImage.Warning,
                    SolVeMessageBoxResult.Cancel, null, null)) return;

            //destroy the navigation window.
            SolVeNavigationWindow.Source = null;

            //delete the appropriate files
            try
            {
                File.Delete($@"{SolVeContentFolder.FullName}\keychain.key");
                File.Delete($@"{SolVeContentFolder.FullName}\newkeychain.key");
            }
            catch (Exception fileException)
            {
                SolVeMessageBox.Show("Error deleting keychain file", "", SolVeMessageBoxButton.OK,
                    SolVeMessageBoxImage.Warning);
                Console.WriteLine(fileException);
            }

            Close();
        }
    }
}
