/*
 * Shows a WPF modal message dialog with an icon, message text and a row of buttons, and reports
 * which button closed it through Result. The static Show overloads run on the application
 * dispatcher, build the dialog through one of the constructors, show it modally and read Result
 * once ShowDialog returns. The fullest constructor splits the message around http/https URLs and
 * puts a clickable QR-code button in place of each one; its QR images come from QRCodeData and
 * reach WPF through an in-memory PNG. Every constructor hooks Loaded so that the title-bar system
 * menu is stripped once a native window exists, and SetIcon chooses the image and the window title
 * from the admonition kind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using Bitmap = System.Drawing.Bitmap;
using System.Windows.Documents;
using System.Drawing.Imaging;

namespace SLVMessage
{
    /// <summary>
    /// Interaction logic for SolVeMessageBox.xaml
    /// </summary>
    public partial class SolVeMessageBox : Window
    {
        public string MessageText { get; set; }
        public string MessageTitle { get; set; }
        public string URL { get; set; }
        public string URLText { get; set; }
        public SolVeMessageBoxButton Button { get; set; }
        /// <summary>
        /// Set to OK or Cancel by the button handlers just before Close. Show reads it after
        /// ShowDialog returns, so a dialog closed any other way reports whatever value was set
        /// before, which is None unless the constructor taking a result set it.
        /// </summary>
        public SolVeMessageBoxResult Result { get; set; }
        public SolVeMessageBoxImage Admonition { get; set; }


        /// <summary>
        /// Index passed to GetWindowLong and SetWindowLong to read or write the window style bits.
        /// </summary>
        private const int GWL_STYLE = -16;
        /// <summary>
        /// System-menu style bit; clearing it also removes the title-bar control buttons.
        /// </summary>
        private const int WS_SYSMENU = 0x80000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// The HWND exists only once WPF has created the native window, which is why this runs on
        /// Loaded and not in the constructor. Only the system-menu bit is cleared and the rest of
        /// the style is kept: a style of 0x16CF0000 becomes 0x16C70000.
        /// </summary>
        private void SolVeMessageBox_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            int style = GetWindowLong(hwnd, GWL_STYLE);
            SetWindowLong(hwnd, GWL_STYLE, style & ~WS_SYSMENU);
        }
        /// <summary>
        /// Appends the run after any inlines already present and returns it, so the caller can set
        /// font or colour on that piece of text.
        /// </summary>
        public Run CreateTextBlock(string text)
        {
            var run = new Run(text);
            this.SLVTextBlock.Inlines.Add(run);
            return run;
        }

        public SolVeMessageBox(string messageText)
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(SolVeMessageBox_Loaded);
            MessageText = messageText;
            DataContext = this;
        }

        public SolVeMessageBox(string messageText, string url)
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(SolVeMessageBox_Loaded);
            MessageText = messageText;
            URL = url;
            DataContext = this;
        }

        public SolVeMessageBox(string messageText, SolVeMessageBoxResult result)
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(SolVeMessageBox_Loaded);
            MessageText = messageText;
            Result = result;
            DataContext = this;
        }

        /// <summary>
        /// The url argument is stored in URLText here, not in URL.
        /// </summary>
        public SolVeMessageBox(string messageText, string url, SolVeMessageBoxImage admonition)
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(SolVeMessageBox_Loaded);
            MessageText = messageText;
            URLText = url;
            DataContext = this;
            SetIcon(admonition);
        }

        /// <summary>
        /// Builds the message body inline by inline in SLVTextBlock and then adds buttons to
        /// SLVStackPanel according to the button argument. It sets DataContext to SLVTextBlock,
        /// where the other constructors set it to the window.
        /// </summary>
        public SolVeMessageBox(string messageText, string messageTitle, SolVeMessageBoxButton button, SolVeMessageBoxImage admonition, string urlText = null, string url = null)
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(SolVeMessageBox_Loaded);
            MessageText = messageText;
            MessageTitle = messageTitle;

            // The match runs from the scheme up to the next whitespace, so punctuation that
            // follows a URL is part of the match.
            string urlRegex = @"(http|https)://[^\s]+";
            int lastIndex = 0;
            Regex regex = new Regex(urlRegex);

            // With no URL in the text the loop is skipped, lastIndex stays 0, and the whole
            // message becomes one run below.
            if (regex.IsMatch(MessageText))
            {
                // The rewrite happens before Matches runs, so match indices refer to the rewritten
                // text that Substring later cuts.
                MessageText = MessageText.Replace("activity:", "activity. " + Environment.NewLine + Environment.NewLine + "Hover mouse pointer over to enlarge QR or click to browse to website.");
                foreach (Match match in regex.Matches(MessageText))
                {
                    // Add non-URL text before the URL
                    if (match.Index > lastIndex)
                    {
                        SLVTextBlock.Inlines.Add(new Run(MessageText.Substring(lastIndex, match.Index - lastIndex)));
                    }

                    // Add URL as a Hyperlink
                    string rawUrl = match.Value.TrimEnd(',', '.', ':', ';', '!', '?');

                    // The Uri constructor throws on a string it cannot parse as an absolute URI.
                    var link = new Hyperlink(new Run(rawUrl))
                    {
                        NavigateUri = new Uri(rawUrl)
                    };
                    link.RequestNavigate += (sender, e) =>
                    {
                        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    };

                    // 1. Generate the QR code bitmap first
                    QRCodeData(rawUrl, out Bitmap qrBitmapLarge);

                    // 2. Create ToolTip with the live image
                    ToolTip tooltip = new ToolTip
                    {
                        Content = QRimage(qrBitmapLarge, 200, 200)
                    };

                    // Each QRimage call re-encodes the same large bitmap, so the tooltip and the
                    // button get separate image sources.
                    var qrImage = QRimage(qrBitmapLarge, 50, 50);

                    // Make an inline container for the small image
                    InlineUIContainer qrInlineUIContainer = new InlineUIContainer(qrImage);

                    // Create button
                    Button qrButton = new Button
                    {
                        Background = new SolidColorBrush(Colors.White),
                        Width = 50,
                        Height = 50,
                        Margin = new Thickness(0),
                        Padding = new Thickness(0),
                        ToolTip = tooltip,
                        Tag = rawUrl
                    };
                    // QrButton_Click reads the URL back from Tag.
                    qrButton.Click += QrButton_Click;
                    // Put the small image INSIDE the button's Content
                    qrButton.Content = qrInlineUIContainer;

                    // Add button inline
                    SLVTextBlock.Inlines.Add(qrButton);

                    // Skips the full match, trailing punctuation included, so the next text run
                    // starts after the URL.
                    lastIndex = match.Index + match.Length;
                }
            }
            // Add remaining text after the last URL
            if (lastIndex < MessageText.Length)
            {
                // Runs after the loop and also when there was no match at all.
                SLVTextBlock.Inlines.Add(new Run(MessageText.Substring(lastIndex)));
            }

            // When no display text is given, URLText falls back to the url itself.
            if (urlText == null)
            {
                URLText = url;
            }
            else
            {
                URLText = urlText;
            }
            URL = url;
            DataContext = SLVTextBlock;
            SetIcon(admonition);
            // Define Ok Button
            Button okButton = new Button
            {
                Content = button,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                FontSize = 12,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0672CB")),
                Foreground = Brushes.White,
            };
            // The left margin pushes the main button to the right in the panel. Cancel, None and
            // any other unlisted value get no case, so the button keeps the enum name set above as
            // its content. Yes and YesNo both add a No button, and every second button maps to
            // Cancel.
            switch (button)
            {
                case SolVeMessageBoxButton.Acknowledge:
                    okButton.Margin = new Thickness(245, 10, 0, 0);
                    break;
                case SolVeMessageBoxButton.OKCancel:
                    okButton.Margin = new Thickness(230, 10, 0, 0);
                    okButton.Content = "OK";
                    // Define No Button
                    Button noButton = new Button
                    {
                        Content = "Cancel",
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        FontSize = 12,
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0672CB")),
                        Foreground = Brushes.White,
                        Margin = new Thickness(0, 10, 0, 0)
                    };
                    noButton.Click += NoButton_Click;

                    // Add Buttons from Stackpanel
                    SLVStackPanel.Children.Add(noButton);
                    break;
                case SolVeMessageBoxButton.OK:
                    okButton.Margin = new Thickness(250, 10, 0, 0);
                    okButton.Content = "Ok";
                    break;
                case SolVeMessageBoxButton.YesNo:
                case SolVeMessageBoxButton.Yes:
                    okButton.Margin = new Thickness(250, 10, 0, 0);
                    okButton.Content = "Yes";

                    // Define No Button
                    Button noBtn = new Button
                    {
                        Content = "No",
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        FontSize = 12,
                        Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0672CB")),
                        Foreground = Brushes.White,
                        Margin = new Thickness(0, 10, 0, 0)
                    };
                    noBtn.Click += NoButton_Click;

                    // Add Buttons from Stackpanel
                    SLVStackPanel.Children.Add(noBtn);
                    break;
            }
            okButton.Click += OkButton_Click;
            SLVStackPanel.Children.Add(okButton);
        }
        /// <summary>
        /// Uses error-correction level H and 20 pixels per module. The generator objects are
        /// disposed here, but the returned bitmap is owned by the caller.
        /// </summary>
        public static void QRCodeData(string shortenedUrl, out Bitmap qrCodeImage)
        {
            // Generate a larger QR code
            QRCoder.QRCodeGenerator qrGenerator = new QRCoder.QRCodeGenerator();
            QRCoder.QRCodeData qrCodeData = qrGenerator.CreateQrCode(shortenedUrl, QRCoder.QRCodeGenerator.ECCLevel.H); // H for the highest error correction
            QRCoder.QRCode qrCode = new QRCoder.QRCode(qrCodeData);
            qrCodeImage = qrCode.GetGraphic(20); // Adjust the scale for a larger size
            qrGenerator.Dispose();
            qrCodeData.Dispose();
            qrCode.Dispose();
        }
        /// <summary>
        /// The width and height set the displayed size only; the bitmap keeps its full pixel size.
        /// </summary>
        public static Image QRimage(Bitmap qrCodeImage, double width, double height)
        {
            Image qrImage = new Image
            {
                Source = BitmapToImageSource(qrCodeImage),
                Width = width,
                Height = height,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            return qrImage;
        }
        /// <summary>
        /// The url comes first and is shown as a hyperlink in front of the message. The default
        /// button and admonition apply when only two strings are passed.
        /// </summary>
        public SolVeMessageBox(string url, string messageText, SolVeMessageBoxImage admonition = SolVeMessageBoxImage.Caution, SolVeMessageBoxButton button = SolVeMessageBoxButton.Acknowledge)
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(SolVeMessageBox_Loaded);
            MessageText = messageText;
            URL = url;
            Admonition = admonition;
            DataContext = this;
            SetIcon(Admonition);
            Button = button;
            // Create Hyperlink object for URL
            Hyperlink hyperlink = new Hyperlink
            {
                NavigateUri = new Uri(URL),
                Inlines = { new Run(url) }
            };
            hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
            // Removes any inlines already in the text block so that only the link and the message
            // are shown.
            SLVTextBlock.Inlines.Clear();
            SLVTextBlock.Inlines.Add(hyperlink);
            SLVTextBlock.Inlines.Add(messageText);
        }

        /// <summary>
        /// Error and Exclamation share values with Warning and Caution, so they land on those
        /// cases. None shows the information image but leaves the title unchanged. Question falls
        /// to default, which hides the image. The relative path is resolved against the
        /// application's resources.
        /// </summary>
        private void SetIcon(SolVeMessageBoxImage admonition)
        {
            string imagePath = string.Empty;

            switch (admonition)
            {
                case SolVeMessageBoxImage.Information:
                    {
                        imagePath = "Resources/alert-info-cir-blue-64px.jpg";
                        Title = "SolVe Desktop Information";
                        break;
                    }
                case SolVeMessageBoxImage.Warning:
                    {
                        imagePath = "Resources/alert-error-blue-64px.jpg";
                        Title = "SolVe Desktop Warning";
                        break;
                    }
                case SolVeMessageBoxImage.Caution:
                    {
                        imagePath = "Resources/alert-notice-blue-64px.jpg";
                        Title = "SolVe Desktop Caution";
                        break;
                    }
                case SolVeMessageBoxImage.None:
                    {
                        imagePath = "Resources/alert-info-cir-blue-64px.jpg";
                        break;
                    }
                case SolVeMessageBoxImage.Stop:
                    {
                        imagePath = "Resources/stop-blue-64px-140x100.png";
                        Title = "SolVe Desktop Warning";
                        break;
                    }
                default:
                    {
                        AdmonitionImage.Visibility = Visibility.Collapsed;
                        return;
                    }
            }
            AdmonitionImage.Source = new BitmapImage(new Uri(imagePath, UriKind.Relative));
        }

        /// <summary>
        /// Dispatcher.Invoke runs the body synchronously on the UI thread, so a worker thread can
        /// call this and is blocked until the dialog closes.
        /// </summary>
        public static SolVeMessageBoxResult Show(string messageText, string messageTitle, SolVeMessageBoxButton button = SolVeMessageBoxButton.None, SolVeMessageBoxImage admonition = SolVeMessageBoxImage.None, SolVeMessageBoxResult result = SolVeMessageBoxResult.None, string urlText = null, string url = null)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                SolVeMessageBox customMessageBox = new SolVeMessageBox(messageText, messageTitle, button, admonition, urlText, url);
                customMessageBox.Activate();
                customMessageBox.ShowDialog();
                return customMessageBox.Result;
            });
        }
        /// <summary>
        /// Arguments go to the url-first constructor, so the first string is treated as the URL.
        /// </summary>
        public static SolVeMessageBoxResult Show(string url, string messageText, SolVeMessageBoxImage admonition, SolVeMessageBoxButton button = SolVeMessageBoxButton.Acknowledge)
        {
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                SolVeMessageBox customMessageBox = new SolVeMessageBox(url, messageText, admonition, button);
                customMessageBox.Activate();
                customMessageBox.ShowDialog();
                return customMessageBox.Result;
            });
        }
        /// <summary>
        /// A call with exactly these four arguments binds here instead of the first overload,
        /// because C# prefers a candidate that needs no omitted optional parameters. This is the
        /// only overload that checks for a missing Application.
        /// </summary>
        public static SolVeMessageBoxResult Show(string messageText, string messageTitle, SolVeMessageBoxButton button, SolVeMessageBoxImage admonition)
        {
            if (System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null)
            {
                // Standard UI-mode
                return System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    SolVeMessageBox customMessageBox = new SolVeMessageBox(messageText, messageTitle, button, admonition);
                    customMessageBox.Activate();
                    customMessageBox.ShowDialog();
                    return customMessageBox.Result;
                });
            }
            else
            {
                // Fallback for headless mode
                Console.WriteLine($"[Console] {messageTitle}: {messageText}");
                // With no UI the message goes to the console and the caller gets None.
                return SolVeMessageBoxResult.None;
            }
        }

        /// <summary>
        /// Saves the bitmap to PNG in memory and decodes it as a WPF BitmapImage.
        /// </summary>
        private static BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            using (var memory = new System.IO.MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                memory.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad decodes the whole stream during EndInit. Without it the image would try
                // to read the memory stream after the using block has disposed it.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                return bitmapImage;
            }
        }
        /// <summary>
        /// UseShellExecute opens the URL with the system's default handler, such as the default
        /// browser.
        /// </summary>
        private void QrButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string url)
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.IsAbsoluteUri ? e.Uri.AbsoluteUri : "https://" + e.Uri.OriginalString) { UseShellExecute = true });
            e.Handled = true;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Result = SolVeMessageBoxResult.OK;
            this.Close();
        }
        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = SolVeMessageBoxResult.Cancel;
            this.Close();
        }
    }

    /// <summary>
    /// Implicit values are None 0, OK 1 and Cancel 2. No is an alias of Cancel, so both show as
    /// "Cancel" when used as button content.
    /// </summary>
    public enum SolVeMessageBoxButton
    {
        None,
        OK,
        Cancel,
        Acknowledge = 5,
        YesNo = 6,
        Yes = 3,
        No = Cancel,
        OKCancel = 4
    }
    /// <summary>
    /// Implicit values run from Information 0 to Question 5. Error and Exclamation are aliases and
    /// cannot have their own switch cases.
    /// </summary>
    public enum SolVeMessageBoxImage
    {
        Information,
        Caution,
        Warning,
        None,
        Stop,
        Question,
        Error = Warning,
        Exclamation = Caution,
    }
    /// <summary>
    /// Acknowledge and Yes equal OK (3), and No equals Cancel (2), so a result compared with Yes
    /// matches an OK click.
    /// </summary>
    public enum SolVeMessageBoxResult
    { 
        None, 
        OK = 3,
        Cancel = 2,
        Acknowledge = OK,
        YesNo = 6,
        Yes = OK,
        No = Cancel, 
    }
}
