/*
 * Downloads one URL to a target file through a SecureConnection. DownloadInOneChunk keeps retrying
 * with a five-second pause until the transfer succeeds, fails with a non-retryable result, or the
 * application-wide token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValvaRen;

namespace SolVe_Desktop
{
    internal class SecureWebDownload
    {
        private readonly Uri _url;
        private readonly FileInfo _targetLocation;
        private readonly DirectoryInfo _tempFolder;
        private const int TargetChunkDownloadTime = 10;
        private readonly List<FileInfo> _chunkFileMap = new List<FileInfo>();
        private readonly string _label;
        private readonly SecureConnection _secureConnection;
        private long _remoteSize;

        /// <summary>
        /// Proxy settings are read once for the type from proxyconfig.xml in the content folder.
        /// </summary>
        public static ProxyConfiguration ProxyConfiguration =
            Proxy.ReadConfigFromDisk(
                new FileInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName, "proxyconfig.xml")));

        public SecureWebDownload(Uri url, FileInfo targetLocation, DirectoryInfo tempFolder, int parallelism, string label,
            SecureConnection secureConnection, long remoteSize)
        {
            _url = url;
            _targetLocation = targetLocation;
            _tempFolder = tempFolder;
            _label = label;
            _secureConnection = secureConnection;
            _remoteSize = remoteSize;
        }

        /// <summary>
        /// This overload leaves _remoteSize at zero, and that zero is passed on to every download
        /// attempt.
        /// </summary>
        public SecureWebDownload(
            Uri url,
            FileInfo targetLocation,
            DirectoryInfo tempFolder,
            int parallelism,
            string label,
            SecureConnection secureConnection)
        {
            _url = url;
            _targetLocation = targetLocation;
            _tempFolder = tempFolder;
            _label = label;
            _secureConnection = secureConnection;
        }

        public async Task<bool> DownloadInOneChunk()
        {
            // Linking to the application-wide token means cancelling the application also ends
            // this download. The using block disposes the linked source on every return.
            using (CancellationTokenSource cts =
                CancellationTokenSource.CreateLinkedTokenSource(MainWindow.ApplicationCancellationTokenSource.Token))
            {
                CancellationToken token = cts.Token;

                // The temporary folder is created up front if it is missing.
                if (!_tempFolder.Exists)
                {
                    _tempFolder.Create();
                }

                // An exception or a retryable failure starts the next attempt after a pause.
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Task.Run unwraps the asynchronous delegate, so result is the
                        // DownloadResult itself. If the token is already cancelled, Task.Run
                        // throws; the catch below swallows it and the loop condition then exits.
                        SecureConnection.DownloadResult result = await Task.Run(() =>
                            _secureConnection.DownloadToFileAsync(_url.AbsoluteUri, _targetLocation, token, true,
                                _remoteSize), token);
                        if (result.Success)
                        {
                            return true;
                        }
                        else if (!result.Success && !result.Retryable)//Dont retry when its not retriable, do NOT want to overload the network
                        {
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        // Ignored
                    }
                    // Cancellation ends the pause without throwing, and then the loop.
                    await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(5), token));
                }
                // Reached only after cancellation, which reports the download as failed.
                return false;
            }
        }
    }
}
