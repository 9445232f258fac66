/*
 * Shows a WebView2 browser that goes to an authentication address. Every download the page starts
 * is redirected to a fixed keychain file in the content folder. Setup starts from the constructor
 * without being awaited, so the window appears with a loading overlay while the browser
 * environment is created. When a download reaches the Completed state, the browser is stopped and
 * disposed and the window closes. Failures at any stage are written to the status text and the
 * console instead of being thrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace SolVe_Desktop
{
    public partial class Authenticate : Window
    {
        private readonly Uri _authenticationUri;
        private readonly string _solveContentFolder;
        /// <summary>
        /// Set when the close sequence starts, so a second Completed notification does not dispose
        /// and close again.
        /// </summary>
        private bool _isClosing;


        /// <summary>
        /// The Uri constructor throws on a malformed address before any UI is built. The
        /// initialization task is not awaited, so its errors only surface through ShowError.
        /// </summary>
        public Authenticate(string authenticationURL, string solveContentFolder)
        {
            _authenticationUri = new Uri(authenticationURL);
            _solveContentFolder = solveContentFolder;
            InitializeComponent();
            LoadingOverlay.Visibility = Visibility.Visible;
            StatusText.Text = "Initializing WebView...";
            InitializeWebViewAsync().ConfigureAwait(false);
        }

        private async Task InitializeWebViewAsync()
        {
            try
            {
                // A fixed folder under local application data, so the browser profile is kept
                // between runs.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SolVeWebView2");
                if (!Directory.Exists(userDataFolder))
                    Directory.CreateDirectory(userDataFolder);

                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // all control access below goes through the Dispatcher.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder)
                    .ConfigureAwait(false);

                // InvokeAsync with an async lambda yields a task of a task. Unwrap makes the outer
                // await wait for the inner work, so its exceptions reach the catch below.
                await Dispatcher.InvokeAsync(async () =>
                {
                    await webView.EnsureCoreWebView2Async(env);

                    // Handlers are attached before Source is set, so the first navigation and any
                    // download it triggers are observed.
                    webView.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
                    webView.NavigationCompleted += WebView_NavigationCompleted;

                    StatusText.Text = "Authenticating...";
                    webView.Source = _authenticationUri;
                }).Task.Unwrap();
            }
            catch (Exception ex)
            {
                ShowError("WebView2 initialization failed: " + ex.Message);
            }
        }


        /// <summary>
        /// Runs after every navigation, not just the first. It hides the overlay and shows either
        /// the progress text or a load failure.
        /// </summary>
        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                StatusText.Text = e.IsSuccess ? "Authenticating..." : "Failed to load page.";
            });
        }


        /// <summary>
        /// Setting Handled suppresses the default download UI. Every download is saved to the same
        /// path, so a later one overwrites an earlier one.
        /// </summary>
        private void CoreWebView2_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                var filePath = Path.Combine(_solveContentFolder, "newkeychain.key");
                e.ResultFilePath = filePath;
                e.Handled = true;

                StatusText.Text = "Downloading keychain...";

                e.DownloadOperation.StateChanged += (s, args) =>
                {
                    // Only the Completed state closes the window. Interrupted downloads leave it
                    // open.
                    if (e.DownloadOperation.State == CoreWebView2DownloadState.Completed)
                        Dispatcher.Invoke(() =>
                        {
                            StatusText.Text = "Download complete. Closing...";
                            if (!_isClosing)
                            {
                                _isClosing = true;
                                SafeCloseWebView();
                            }
                        });
                };
            }
            catch (Exception ex)
            {
                ShowError("DownloadStarting error: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops and disposes the browser and clears the field before closing, so later null checks
        /// see no browser.
        /// </summary>
        private void SafeCloseWebView()
        {
            try
            {
                if (webView?.CoreWebView2 != null)
                    webView.CoreWebView2.Stop();

                // final cleanup
                webView?.Dispose();
                webView = null;

                Close();
            }
            catch (Exception ex)
            {
                ShowError("SafeCloseWebView error: " + ex.Message);
            }
        }

        /// <summary>
        /// Marshals the UI update through the Dispatcher so any thread can call it, and also echoes
        /// the message to the console.
        /// </summary>
        private void ShowError(string message)
        {
            Dispatcher.Invoke(() =>
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                StatusText.Text = "Error: " + message;
            });
            Console.WriteLine(message);
        }
    }
}
