/*
 * Builds an about window that, when constructed, fills four stack panels with label and value
 * rows. The rows cover the product version, the authorization and entitlement keys held by
 * MainWindow, the operating system and folders, and disk space and queued feedback files. Each
 * Populate step reads static state on MainWindow (DeveloperMode, ActiveKeyChain, NewKeyChain,
 * OutBoxFolder) and appends rows built by InfoBlock. The window therefore shows a snapshot taken
 * once when it opens. Row order within a panel follows call order, which matters because two steps
 * write to the same panel.
 */
using SolVe_Desktop___External_Authorization;
using System;
using System.Deployment.Application;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolVe_Desktop
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            // Populate needs the named panels created from the XAML, so it must run after
            // InitializeComponent.
            Populate();
        }
        public string GetSolVeVersion()
        {
            try
            {
                // ApplicationDeployment.CurrentDeployment throws when the program was not started
                // as a ClickOnce deployment, and the catch then reports the executing assembly's
                // version instead.
                return ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            }
            catch
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Fetches the version information for the different components and writes them to the UI
        /// </summary>
        public void Populate()
        {
            PopulateInfoStack();
            PopulateAuthorizationInformation();
            PopulateProductEntitlementInformation();
            // Operating system rows must be added before the disk and feedback rows, because both
            // steps append to AdditionalInformationStack and appear in call order.
            PopulateOperatingSystemInformation();
            PopulateFeedbackWaitingInformation();
        }

        private void PopulateInfoStack()
        {
            // The product name shown is the executing assembly's name, not a fixed string.
            ProductInfoStack.Children.Add(InfoBlock("Product", Assembly.GetExecutingAssembly().GetName().Name));
            ProductInfoStack.Children.Add(InfoBlock("Version:",GetSolVeVersion()));

        }

        /// <summary>
        /// this method needs to populate the entirety of the entitlement section
        /// </summary>
        private void PopulateProductEntitlementInformation()
        {
            // In developer mode no keys are read, and a single Developer Mode row stands in for
            // the whole entitlement list.
            if (!MainWindow.DeveloperMode)
            {
                if (MainWindow.ActiveKeyChain != null)
                {
                    foreach (ContentKey key in MainWindow.ActiveKeyChain.ContentSpecificKeys)
                    {
                        // Keys of type KBCONTENT or CAL are never listed. Partitions other than
                        // 30, 50 and 80 fall through the switch and add no row, so a key with
                        // partition 40 is left out.
                        if (key.ContentType != "KBCONTENT" && key.ContentType != "CAL")
                            switch (key.Partition)
                            {
                            case 30: ContentInformationStack.Children.Add(InfoBlock("Installed:", "Customer " + key.ContentType + " ("+ key.PublishDate.ToString("MMM dd yyyy") + ")"));break;
                            case 50: ContentInformationStack.Children.Add(InfoBlock("Installed:", "Partner " + key.ContentType + " (" + key.PublishDate.ToString("MMM dd yyyy") + ")")); break;
                            case 80: ContentInformationStack.Children.Add(InfoBlock("Installed:", "Employee " + key.ContentType + " (" + key.PublishDate.ToString("MMM dd yyyy") + ")")); break;
                            }

                    }

                    // Keys on NewKeyChain are listed as Available after all Installed rows, only
                    // when ActiveKeyChain is also set, and with the same type and partition
                    // filter.
                    if (MainWindow.NewKeyChain != null) 
                    {

                        foreach (ContentKey key in MainWindow.NewKeyChain.ContentSpecificKeys)
                        {
                            if (key.ContentType != "KBCONTENT" && key.ContentType != "CAL")
                                switch (key.Partition)
                                {
                                    case 30: ContentInformationStack.Children.Add(InfoBlock("Available:", "Customer " + key.ContentType + " (" + key.PublishDate.ToString("MMM dd yyyy") + ")")); break;
                                    case 50: ContentInformationStack.Children.Add(InfoBlock("Available:", "Partner " + key.ContentType + " (" + key.PublishDate.ToString("MMM dd yyyy") + ")")); break;
                                    case 80: ContentInformationStack.Children.Add(InfoBlock("Available:", "Employee " + key.ContentType + " (" + key.PublishDate.ToString("MMM dd yyyy") + ")")); break;
                                }

                        }
                    }
                }
            }
            else
                ContentInformationStack.Children.Add(InfoBlock("Installed:", "Developer Mode"));
        }

        private void PopulateFeedbackWaitingInformation()
        {
            // This always reports the C: drive, wherever the outbox or content folders live.
            DriveInfo driveInfo = new DriveInfo("C:\\");
            // Dividing by 1048576 (1024 × 1024) turns bytes into MB by integer division, so
            // 1,572,864 free bytes shows as 1 MB.
            AdditionalInformationStack.Children.Add(
                InfoBlock("C: available space:", (driveInfo.AvailableFreeSpace / 1048576L).ToString() + " MB"));
            // A missing or empty outbox adds no feedback rows at all, rather than a zero count.
            if (!MainWindow.OutBoxFolder.Exists)
            {
                return;
            }
            // GetFiles with * returns only files directly in the folder, not those in subfolders.
            FileInfo[] files = MainWindow.OutBoxFolder.GetFiles("*");
            if (files.Length == 0)
            {
                return;
            }
            
            AdditionalInformationStack.Children.Add(InfoBlock("# outstanding feedbacks:", files.Length.ToString()));
            long totalSize = 0L;
            foreach (FileInfo fileInfo in files)
            {
                totalSize += fileInfo.Length;
            }
            // Sizes are summed in bytes before dividing, so three 614,400-byte files total
            // 1,843,200 bytes and display as 1 MB.
            AdditionalInformationStack.Children.Add(InfoBlock("size of outstanding feedbacks:", (totalSize / 1048576L).ToString() + " MB"));
        }

        private void PopulateOperatingSystemInformation()
        {
            object version;
            // Queries WMI for the Win32_OperatingSystem class and takes the Caption property of
            // the first result.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                version = results.OfType<ManagementObject>().Select(delegate (ManagementObject x)
                {
                    return x.GetPropertyValue("Caption");
                })
                .First();
            }
            // A null caption returns early, which also skips the .NET version and folder rows
            // below.
            if (version == null)
            {
                return;
            }
            AdditionalInformationStack.Children.Add(InfoBlock("OS Version:", version.ToString()));
            // Environment.Version is the version of the running common language runtime.
            AdditionalInformationStack.Children.Add(InfoBlock(".NET Version:", Environment.Version.ToString()));

            // Both folder paths are built from the local application data folder and shown as text
            // only; they are not checked for existence.
            AdditionalInformationStack.Children.Add(InfoBlock("Application Folder:",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                "\\Programs\\Torritix Technologies\\SolVe Desktop"));
            AdditionalInformationStack.Children.Add(InfoBlock("Content Folder:",
               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
               "\\Torritix\\SolVe Content"));

        }

        /// <summary>
        /// Writes information about license expiry, and the acquisition time of the authorization
        /// </summary>
        private void PopulateAuthorizationInformation()
        {
            // Developer mode adds nothing to the license panel.
            if (!MainWindow.DeveloperMode)
            {
                if (MainWindow.ActiveKeyChain != null)
                {
                    LicenseInformationStack.Children.Add(InfoBlock("Authorized as:", MainWindow.ActiveKeyChain.UserTypeLabel));
                    LicenseInformationStack.Children.Add(InfoBlock("Email address:", MainWindow.ActiveKeyChain.EmailAddress));
                    LicenseInformationStack.Children.Add(
                        InfoBlock("Last Auth Request:",
                            MainWindow.ActiveKeyChain.TimeStamp.ToString("MMM dd yyyy")));
                    // The expiry shown is computed here as 14 days after the last authorization
                    // timestamp; it is not read from the key chain.
                    LicenseInformationStack.Children.Add(InfoBlock("Authorized Until:", MainWindow.ActiveKeyChain.TimeStamp.AddDays(14).ToString("MMM dd yyyy")));
                }
                else
                {
                    LicenseInformationStack.Children.Add(InfoBlock("Authorization status:", "Awaiting authorization"));
                }
            }
        }

        /// <summary>
        /// Returns a one-row grid whose star widths of 1 and 2 give the label a third of the width
        /// and the value two thirds. Borderless, transparent TextBoxes hold the text, with the
        /// label right-aligned toward the value and both wrapping.
        /// </summary>
        private static Grid InfoBlock(string first, string second)
        {

            Grid grid = new Grid {Background = new SolidColorBrush( Colors.Transparent)};
            ColumnDefinition labelColumn = new ColumnDefinition();
            ColumnDefinition valueColumn = new ColumnDefinition();
            labelColumn.Width = new GridLength(1, GridUnitType.Star);
            valueColumn.Width = new GridLength(2, GridUnitType.Star);
            grid.ColumnDefinitions.Add(labelColumn);
            grid.ColumnDefinitions.Add(valueColumn);
            TextBox labelBox = new TextBox();
            // Thickness is a struct, so the margin is copied, changed and assigned back. Setting
            // labelBox.Margin.Left directly would not compile.
            Thickness labelMargin = labelBox.Margin;
            labelMargin.Left = 10.0;
            labelMargin.Right = 1.0;
            labelMargin.Top = 0.0;
            labelMargin.Bottom = 0.0;
            labelBox.Margin = labelMargin;
            labelBox.Background = new SolidColorBrush(Colors.Transparent);
            labelBox.Text = first;
            labelBox.BorderThickness = new Thickness(0);
            labelBox.TextAlignment = TextAlignment.Right;
            labelBox.TextWrapping = TextWrapping.Wrap;
            TextBox valueBox = new TextBox();
            Thickness valueMargin = valueBox.Margin;
            valueMargin.Left = 1.0;
            valueMargin.Right = 5.0;
            valueMargin.Top = 0.0;
            valueMargin.Bottom = 0.0;
            valueBox.Margin = valueMargin;
            valueBox.Background = new SolidColorBrush(Colors.Transparent);
            valueBox.Text = second;
            valueBox.BorderThickness = new Thickness(0);
            valueBox.TextWrapping = TextWrapping.Wrap;
            grid.Children.Add(labelBox);
            grid.Children.Add(valueBox);
            // Attached column and row values take effect even though they are set after the
            // children are added.
            Grid.SetColumn(labelBox, 0);
            Grid.SetColumn(valueBox, 1);
            Grid.SetRow(labelBox, 0);
            Grid.SetRow(valueBox, 0);
            return grid;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closes the about window; nothing it shows is saved.
            Close();
        }
    }
}
