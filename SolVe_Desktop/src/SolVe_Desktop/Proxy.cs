/*
 * Proxy settings are kept in a ProxyConfiguration, saved as encrypted XML and turned into one
 * cached IWebProxy for the process. WriteConfigToDisk serializes and encrypts with
 * Encryption.HardwareKey, and ReadConfigFromDisk reverses this, falling back to defaults and
 * rewriting the file when it is missing or unreadable. GetProxy builds the proxy only on its first
 * call and stores it in the static ActiveProxy. ProxyConfigWindow edits the shared
 * MainWindow.ProxyConfiguration in place, saves it on confirmation and shuts the application down
 * so the next start builds a fresh proxy.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using SLVMessage;
using ValvaRen;

namespace SolVe_Desktop
{
    public class ProxyConfiguration
    {
        public bool UseSystemDefault { get; set; }
        public bool ProxyActive { get; set; }
        public string ProxyAddress { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public string NTLMDomain { get; set; }

        public ProxyConfiguration()
        {
            // Blank strings rather than nulls matter here: GetProxy tests each credential field
            // against "", and a null would count as a supplied value.
            UseSystemDefault = true;
            ProxyAddress = "";
            ProxyUserName = "";
            ProxyPassword = "";
            NTLMDomain = "";
        }
    }

    public class Proxy
    {
        /// <summary>
        /// Once set, this is returned for every later GetProxy call, whatever configuration is
        /// passed, until the property is reassigned.
        /// </summary>
        public static IWebProxy ActiveProxy { get; set; }

        public static IWebProxy GetProxy(ProxyConfiguration proxyconfig)
        {
            //if we've already put this together, don't create another object ...
            if (ActiveProxy != null)
                return ActiveProxy;

            //... otherwise, here's how we get a valid instance of the right proxy object
            if (proxyconfig != null && proxyconfig.UseSystemDefault)
            {
                // The system-configured proxy is used with the logged-on user's default
                // credentials.
                ActiveProxy = WebRequest.GetSystemWebProxy();
                ActiveProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else
            {
                ActiveProxy = new WebProxy(new Uri(proxyconfig.ProxyAddress));

                // Credentials are picked by which fields are filled: user, password and domain
                // give a domain credential; for example user and password set with a blank domain
                // give a two-part NetworkCredential; anything less falls back to default
                // credentials.
                if (proxyconfig.ProxyUserName != "" && proxyconfig.ProxyPassword != "" &&
                    proxyconfig.NTLMDomain != "")
                    ActiveProxy.Credentials = new NetworkCredential(proxyconfig.ProxyUserName,
                        proxyconfig.ProxyPassword, proxyconfig.NTLMDomain);
                else if (proxyconfig.ProxyUserName != "" && proxyconfig.ProxyPassword != "")
                    ActiveProxy.Credentials =
                        new NetworkCredential(proxyconfig.ProxyUserName, proxyconfig.ProxyPassword);
                else
                    ActiveProxy.Credentials = CredentialCache.DefaultCredentials;
            }

            return ActiveProxy;
        }

        /// <summary>
        /// Failures are shown to the user and swallowed, so callers such as ReadConfigFromDisk
        /// continue with the in-memory configuration even if nothing was written.
        /// </summary>
        public static void WriteConfigToDisk(ProxyConfiguration proxyconfig, FileInfo pathToConfig)
        {
            try
            {
                System.Xml.Serialization.XmlSerializer serializer =
                    new System.Xml.Serialization.XmlSerializer(typeof(ProxyConfiguration));
                var memoryStream = new MemoryStream();
                serializer.Serialize(memoryStream, proxyconfig);
                byte[] encryptedProxyConfiguration =
                    Encryption.EncryptArray(Encryption.HardwareKey(), memoryStream.ToArray());
                File.WriteAllBytes(pathToConfig.FullName, encryptedProxyConfiguration);
            }
            catch (Exception e)
            {
                SolVeMessageBox.Show("Error saving proxy configuration: " + e.Message, "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
                //this isn't important to dismiss, so not calling ProcessOnClose
            }
        }

        public static ProxyConfiguration ReadConfigFromDisk(FileInfo pathToConfig)
        {
            ProxyConfiguration proxyconfig = new ProxyConfiguration();

            // Refresh makes Exists reflect the file as it is now rather than when the FileInfo was
            // created.
            pathToConfig.Refresh();
            if (pathToConfig.Exists)
                try
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ProxyConfiguration));

                    proxyconfig = (ProxyConfiguration) serializer.Deserialize(
                        Encryption.ReadEncryptedFile(pathToConfig.FullName, Encryption.HardwareKey()));
                }
                catch (Exception e)
                {
                    // A file that cannot be decrypted or deserialized is overwritten with
                    // defaults, so the saved manual settings are lost.
                    SolVeMessageBox.Show(
                        "Error loading proxy configuration: " + e.Message + ". Restoring defaults.",
                        "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
                    proxyconfig = new ProxyConfiguration();
                    WriteConfigToDisk(proxyconfig, pathToConfig);
                }
            else
            {
                // A first run with no file writes defaults, so later reads find a file.
                proxyconfig = new ProxyConfiguration();
                WriteConfigToDisk(proxyconfig, pathToConfig);
            }

            return proxyconfig;
        }
    }

    /// <summary>
    /// Interaction logic for ProxyConfigWindow.xaml
    /// </summary>
    public partial class ProxyConfigWindow : Window
    {
        public ProxyConfigWindow()
        {
            InitializeComponent();
            PopulateGUI();
        }

        private void PopulateGUI()
        {
            // The window may open before any configuration was loaded; a default one is created so
            // the fields below have values to show.
            if (MainWindow.ProxyConfiguration == null)
                MainWindow.ProxyConfiguration = new ProxyConfiguration();
            // The manual fields are hidden while automatic detection is on.
            AutoDetect.IsChecked = MainWindow.ProxyConfiguration.UseSystemDefault;
            ProxyAddress.Text = MainWindow.ProxyConfiguration.ProxyAddress;
            ProxyUsername.Text = MainWindow.ProxyConfiguration.ProxyUserName;
            ProxyPassword.Password = MainWindow.ProxyConfiguration.ProxyPassword;
            NTLMDomain.Text = MainWindow.ProxyConfiguration.NTLMDomain;
            //set up the presence of the GUI itself
            if (AutoDetect.IsChecked == true)
                ManualConfig.Visibility = Visibility.Hidden;
            else
                ManualConfig.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// UseSystemDefault changes on the shared configuration at once, before the user confirms;
        /// cancelling the dialog later does not restore it, though it is not written to disk.
        /// </summary>
        private void AutoDetect_OnClick(object sender, RoutedEventArgs e)
        {
            if (AutoDetect.IsChecked == true)
            {
                MainWindow.ProxyConfiguration.UseSystemDefault = true;
                ManualConfig.Visibility = Visibility.Hidden;
            }
            else
            {
                MainWindow.ProxyConfiguration.UseSystemDefault = false;
                ManualConfig.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Only OK copies the text fields into the configuration, saves it to proxyconfig.xml in
        /// the content folder and shuts down; Cancel leaves the window open and the file untouched.
        /// </summary>
        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            if (SolVeMessageBoxResult.OK == SolVeMessageBox.Show(
                    "SolVe Desktop must be closed and re-opened for proxy changes to take affect. Click OK to close.",
                    "Torritix Technologies SolVe Deskop", SolVeMessageBoxButton.OKCancel, SolVeMessageBoxImage.Information))
            {
                MainWindow.ProxyConfiguration.ProxyAddress = ProxyAddress.Text;
                MainWindow.ProxyConfiguration.ProxyUserName = ProxyUsername.Text;
                MainWindow.ProxyConfiguration.ProxyPassword = ProxyPassword.Password;
                MainWindow.ProxyConfiguration.NTLMDomain = NTLMDomain.Text;
                Proxy.WriteConfigToDisk(MainWindow.ProxyConfiguration,
                    new FileInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName, "proxyconfig.xml")));
                Close();
                Application.Current.Shutdown();
            }
        }
    }
}
