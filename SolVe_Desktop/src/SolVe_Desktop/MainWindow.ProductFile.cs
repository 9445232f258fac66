using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Content_Inventory;
using Microsoft.Web.WebView2.Wpf;
using releaseNotes.ClassLibrary;
using SLVMessage;
using SolVe_Desktop___External_Authorization;
using ValvaRen;
using Console = System.Console;

namespace SolVe_Desktop
{
    /// <summary>
    /// Manifest file list for one product. The key, partition and key index taken from NewKeyChain
    /// pick which shared manifest is read and decrypted.
    /// </summary>
    public class ProductFileset
    {
        #region GLOBALS

        // Public and writable, like the properties below, so that SaveProductFilesetToDisk's
        // XmlSerializer writes them.
        public string ProductName;

        private readonly List<ProductFile> _listOfFiles = new List<ProductFile>();

        public List<ProductFile> Files
        {
            get { return _listOfFiles; }
        }

        private readonly SecureConnection _secureConnection;

        private bool _downloadSuccessful = true;
        private string _productKey;
        private int _productKeyIndex;

        private int _productPartition;

        private string _releaseNotes;

        private DateTime _publishDate;

        public string ReleaseNotes
        {
            get { return _releaseNotes; }
            set { _releaseNotes = value; }
        }

        public DateTime PublishDate
        {
            get { return _publishDate; }
            set { _publishDate = value; }
        }


        #endregion

        #region CTOR

        public ProductFileset()
        {
        }

        /// <summary>
        /// Takes the first key whose ContentType equals ProductName. With no match, _productKey
        /// stays null and partition and index stay 0, so DownloadManifest looks for "0-0.manifest".
        /// </summary>
        public ProductFileset(string productProductName, SecureConnection secureConnection)
        {
            ProductName = productProductName; //must have this as the key if we're going to serialize data
            _secureConnection = secureConnection;
            //Grab the keys we need to be authorized to access this content
            if (MainWindow.NewKeyChain != null && MainWindow.NewKeyChain.ContentSpecificKeys != null)
                foreach (ContentKey c in MainWindow.NewKeyChain.ContentSpecificKeys)
                {
                    if (c.ContentType == ProductName)
                    {
                        _productKey = c.Key;
                        _productPartition = c.Partition;
                        _productKeyIndex = c.KeyIndex;
                        break;
                    }
                }
        }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// True only after DownloadManifest has added at least one File element.
        /// </summary>
        public bool IsValid()
        {
            return _listOfFiles.Count != 0;
        }

        /// <summary>
        /// Reads "{partition}-{keyIndex}.manifest" from the shared folder. Partition 3 and index 7
        /// give "3-7.manifest". The loop makes five attempts half a second apart, so it waits about
        /// 2.5 seconds in total before giving up.
        /// </summary>
        public bool DownloadManifest()
        {
            byte[] decryptedManifest = null;
            int retrySeconds = 5;

            //Read and decrypt the gz-compressed manifest file from the shared content folder
            while (decryptedManifest == null && retrySeconds > 0)
            {
                try
                {
                    var manifestFile =
                        new FileInfo(Path.Combine(MainWindow.SharedContent.FullName,
                            _productPartition + "-" + _productKeyIndex + ".manifest"));
                    decryptedManifest =
                        Encryption.DecryptArray(File.ReadAllBytes(manifestFile.FullName), _productKey);
                }
                catch (Exception e)
                {
                    // FileNotFoundException derives from IOException, so a missing or locked file
                    // keeps retrying. Any other error, such as a failed decrypt, returns false at
                    // once without using the remaining attempts.
                    if (e is FileNotFoundException || e is IOException)
                        MainWindow.LogActivity(ProductName + ": Waiting for metadata download.");
                    else
                        return false;
                }

                retrySeconds--;
                Thread.Sleep(500);
            }

            // All five attempts failed to read or decrypt the file.
            if (decryptedManifest == null)
                return false;

            string filesetXML = Decompress(decryptedManifest);

            if (filesetXML == null)
                return false;

            // Malformed XML throws here and is not caught in this method.
            XElement x = XElement.Parse(filesetXML);

            //Get release notes string and update time stamp from manifest file
            _releaseNotes = (string) x.Element("description");
            // The explicit casts make publishDate and each sizeNative required: a missing or
            // unparsable element throws. The string casts yield null when their element is absent.
            _publishDate = (DateTime) x.Element("publishDate");

            XElement fileList = x.Element("FileList");
            if (fileList != null)
                foreach (XElement file in fileList.Elements("File"))
                {
                    string filename = (string) file.Element("fileName");
                    string hashvalue = (string) file.Element("hashValue");
                    string relativepath = (string) file.Element("relativePath");
                    long sizenative = (long) file.Element("sizeNative");

                    // Every File entry is kept, even when several share a hash. IncrementalUpdate
                    // collapses those duplicates later.
                    _listOfFiles.Add(new ProductFile(filename, hashvalue, relativepath, sizenative));
                }

            return true;
        }


        /// <summary>
        /// The decompressed bytes are decoded as UTF-8. A read error returns null.
        /// </summary>
        private static string Decompress(byte[] byteArray)
        {
            var fileAsString = new StringBuilder();

            //Get a stream from the byte array
            using (var stream = new MemoryStream(byteArray))
            {
                //filter that stream through gzip and pass its output to a decompression buffer
                using (var decompress = new GZipStream(stream, CompressionMode.Decompress))
                {
                    var buffer = new byte[1024];
                    // The decoder keeps a UTF-8 sequence that is split across two reads whole
                    var decoder = Encoding.UTF8.GetDecoder();
                    var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
                    int nRead;
                    try
                    {
                        //read our decompression buffer and convert it to a string
                        while ((nRead = decompress.Read(buffer, 0, buffer.Length)) != 0)
                            fileAsString.Append(chars, 0, decoder.GetChars(buffer, 0, nRead, chars, 0));
                    }
                    catch (Exception)
                    {
                        // A truncated or corrupted manifest: the caller gets null rather than
                        // the part read before the error.
                        return null;
                    }
                }
            }

            return fileAsString.ToString();
        }

        /// <summary>
        /// Downloads the blob for one hash into the temp folder, then decompresses a full copy to
        /// every ProductFile in pfList. Every entry must share that hash. Returns -1 when all
        /// attempts fail.
        /// </summary>
        private async Task<long> DownloadFilesWithRetriesAsync(string sourceUrl, string targetFile,
            IEnumerable<ProductFile> pfList, long size)
        {
            //if this is truly a file, we don't want to download empty files because they might not be hosted
            if (pfList.Any() && (pfList.Select(f => f.SizeNative)).First() == 0)
                return 0;

            //this may grow as the compressed file is decompressed
            long result = -1;

            var tempfile = new FileInfo(Path.Combine(MainWindow.TempFolder.FullName, targetFile));

            // A continue inside do-while jumps to the loop condition, so a failed download also
            // uses up one of the five attempts.
            int retriesLeft = 5;
            do
            {
                retriesLeft -= 1;
                //Download the blob to the temp folder; it is decompressed to the content folder below
                try
                {
                    var download = new SecureWebDownload(new Uri(sourceUrl), tempfile, MainWindow.TempFolder, 2, null,
                        MainWindow.secureConnection, size);
                    if (!await download.DownloadInOneChunk()) continue;
                }
                catch (Exception)
                {
                    continue;
                }

                try
                {
                    //Now should have the temp file setup and the target file exists locally in the precached folder.
                    //We need to decompress it and write it to its final location relative to the content folder with
                    //the specified file name.
                    result = 0;
                    foreach (ProductFile pf in pfList)
                    {
                        var targetFileInfo = new FileInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName,
                            pf.RelativePath, pf.FileName));

                        //-----------------------  Create/Overwrite output directory if it doesn't exist ---------------------------
                        targetFileInfo.Refresh();

                        if (!targetFileInfo.Directory.Exists)
                            targetFileInfo.Directory.Create();
                        // FileMode.CreateNew below throws if the file exists, so this delete is
                        // required. It also clears a partial file left by an earlier attempt.
                        if (targetFileInfo.Exists)
                            targetFileInfo.Delete();
                        //-----------------------------------------------------------------------------------------------------------

                        //Decompress to that file
                        using (var decompress = new GZipStream(tempfile.OpenRead(), CompressionMode.Decompress))
                        {
                            using (var fs = new FileStream(targetFileInfo.FullName, FileMode.CreateNew))
                            {
                                //copy the decompressed data to the target file
                                using (var bufferedStream = new BufferedStream(fs))
                                {
                                    const int buffersize = 8 * 65536; // 512 KB
                                    var buffer = new byte[buffersize];
                                    int readcount;

                                    while ((readcount = await decompress.ReadAsync(buffer, 0, buffersize)) > 0)
                                    {
                                        await bufferedStream.WriteAsync(buffer, 0, readcount);
                                        // The count accumulates across all targets. Three copies
                                        // of a 1000-byte file add 3000.
                                        result += readcount;
                                    }
                                }
                            }
                        }
                    }
                    //if we made it this far, break out
                    break;
                }
                catch (Exception)
                {
                    // A failure while writing any target discards the count, and the next attempt
                    // downloads the blob again.
                    result = -1;
                }
            } while (retriesLeft > 0);

            //This start the file cleanup and returns ... file cleanup stuff takes some time
            await Task.Run(() => FileHelper.DeleteTempFileWithRetriesAsync(tempfile, 60, 5000));

            if (result == -1)
                Console.WriteLine("Download of " + sourceUrl + " failed after 5 retries");
            if (retriesLeft == 0) Console.WriteLine("Download of " + sourceUrl + " failed after 5 retries");

            return result;
        }

        //backup just in case
        private static string GetSHA512Checksum(string fileName)
        {
            string result;
            using (FileStream fs = File.OpenRead(fileName))
            {
                byte[] hash = new SHA512Managed().ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length);
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("X2"));
                result = sb.ToString();
            }

            return result;
        }

        /// <summary>
        /// Copies a local file with the same hash to fileToFind's location. An existing target is
        /// not overwritten, but its length is still returned. Returns 0 when no inventory entry has
        /// the hash.
        /// </summary>
        private long ReplicateFile(ProductFile fileToFind, List<ProductFile> existingProductFiles, string resultMessage)
        {
            //Iterate over the set of files we have (our content inventory) to see if this one is known to us already based on a hash match
            ProductFile pfMatch = null;
            foreach (ProductFile pf in existingProductFiles)
                if (pf.HashValue == fileToFind.HashValue)
                {
                    pfMatch = pf;
                    break;
                }

            if (pfMatch != null)
            {
                // Collapses doubled backslashes in the content folder path.
                var contentRootDirectoryInfo = new DirectoryInfo(MainWindow.SolVeContentFolder.FullName.Replace("\\\\", "\\"));

                //Do it locally
                FileInfo resultFileInfo = new FileInfo(Path.Combine(contentRootDirectoryInfo.FullName, pfMatch.RelativePath.Replace("/", "\\"), pfMatch.FileName));
                FileInfo targetFile =
                    new FileInfo(Path.Combine(contentRootDirectoryInfo.FullName, fileToFind.RelativePath,
                        fileToFind.FileName));

                Directory.CreateDirectory(targetFile.DirectoryName);

                if (!File.Exists(targetFile.FullName))
                    File.Copy(resultFileInfo.FullName, targetFile.FullName);

                return new FileInfo(targetFile.FullName).Length;
            }

            //File should have been found
            return 0;
        }

        /// <summary>
        /// True when any inventory entry has this hash, whatever its name or path.
        /// </summary>
        private bool FileCanBeSourcedLocally(string hash, List<ProductFile> existingProductFiles)
        {
            //Iterate over the set of files we have (our content inventory) to see if this one is known to us already based on a hash match
            foreach (ProductFile inventoryItem in existingProductFiles)
                if (inventoryItem.HashValue == hash)
                    return true;

            return false;
        }

        /// <summary>
        /// A match needs the same name (case-insensitive), the same hash (exact) and the same path,
        /// after converting the inventory path's '/' to '\' and trimming trailing backslashes.
        /// "docs/a/" matches "docs\a".
        /// </summary>
        private static bool IsFileAlreadyHere(List<ProductFile> existingProductFiles, ProductFile pf)
        {
            bool result = false;

            // See if we can match each property of this directory listed element with any inventory item
            foreach (ProductFile inventoryItem in existingProductFiles)
                if (string.Compare(pf.FileName, inventoryItem.FileName, StringComparison.OrdinalIgnoreCase) == 0)
                    if (pf.HashValue == inventoryItem.HashValue)
                        if (string.Compare(pf.RelativePath.TrimEnd('\\'),
                                inventoryItem.RelativePath.Replace('/', '\\').TrimEnd('\\'),
                                StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            result = true;
                            break;
                        }

            return result;
        }

        /// <summary>
        /// Encrypted with Encryption.HardwareKey() and written to Manifests as
        /// "{ProductName}.manifest", so it can only be read back with that key. Errors are shown to
        /// the user, not rethrown.
        /// </summary>
        private void SaveProductFilesetToDisk()
        {
            //save this product fileset locally
            XmlSerializer serializer = new XmlSerializer(typeof(ProductFileset));
            var memoryStream = new MemoryStream();
            serializer.Serialize(memoryStream, this);
            // Encrypt the file and save to current working directory
            try
            {
                byte[] encryptedProductFileSet =
                    Encryption.EncryptArray(Encryption.HardwareKey(), memoryStream.ToArray());

                File.WriteAllBytes(Path.Combine(MainWindow.Manifests.FullName, string.Concat(ProductName, ".manifest")),
                    encryptedProductFileSet);
            }
            catch (Exception e)
            {
                SolVeMessageBox.Show($"Problem writing product file set to disk: {e}",
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Works out which manifest files are missing, copies those that have a local hash match,
        /// downloads the rest once per hash, and then either saves the fileset or cleans up.
        /// </summary>
        public void IncrementalUpdate()
        {
            _ =
                CancellationTokenSource.CreateLinkedTokenSource(MainWindow.ApplicationCancellationTokenSource.Token);

            MainWindow.ProductsBeingUpdated.Add(ProductName); //mark this product as updating
            // The ".updating" marker is deleted on both success and failure. A leftover marker
            // means a run ended before reaching either path.
            var hashfile = new FileInfo(Path.Combine(MainWindow.Manifests.FullName, ProductName + ".updating"));
            if (!hashfile.Exists) hashfile.Create().Dispose();

            //Establish some paths and folders
            var productFilesetName = ProductName + ".solve";
            var productFilesetFolderInfo =
                new DirectoryInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName.Replace("\\\\", "\\"), productFilesetName));

            var existingProductFiles =
                new List<ProductFile>(); //this will look very similar to the 'listOfFiles', but is the list
            //of files we already have locally
            //if there's anything in the precache content directory, attempt to use it to avoid
            //host side transfers
            var preCachedContentInventory = new ContentInventory();
            FileInfo preCachedContentInventoryFile =
                new FileInfo(Path.Combine(MainWindow.PreCacheFolder.FullName, ProductName, ProductName + ".inv"));
            // When the precache inventory holds as many files as the product folder, it stands for
            // that folder's inventory; otherwise the folder is scanned anew.
            if (preCachedContentInventoryFile.Exists) preCachedContentInventory = ContentInventory.ReadInventoryFromDisk(preCachedContentInventoryFile);

            if (productFilesetFolderInfo.Exists)
            {
                int fileCount = productFilesetFolderInfo.EnumerateFiles("*", SearchOption.AllDirectories).Count();
                if (preCachedContentInventory.Inventory.Count != fileCount)
                {
                    //if we have a non-zero number of files in the target already, make an inventory of them 
                    MainWindow.LogActivity(ProductName + ": Checking for existing content.");
                    preCachedContentInventory = new ContentInventory(productFilesetFolderInfo);
                    MainWindow.LogActivity(ProductName + ": Finished checking for existing content.");
                }

                // Files not in this manifest are deleted. Matching files become
                // existingProductFiles. A file that fails to delete is logged, skipped, and
                // left out of that list.
                foreach (ProductFile pf in preCachedContentInventory.Inventory)
                {
                    //see if each file in this inventory belongs in the solve being updated
                    if (!MatchFound(pf))
                        //Destroy it if not
                        try
                        {
                            var content = new FileInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName,
                                pf.RelativePath, pf.FileName));
                            content.Delete();
                        }
                        catch (Exception e)
                        {
                            MainWindow.LogActivity(ProductName + ": Unable to remove " + pf.FileName + ": " +
                                                   e.Message);
                        }
                    else existingProductFiles.Add(pf);
                }
            }

            //next find out how many actual files we have to deal with
            List<ProductFile> listOfFilesToDownload = new List<ProductFile>();
            foreach (ProductFile file in _listOfFiles)
                //If we have an existing .solve folder, compare each file with the list we've already retrieved
                //if an element doesn't exist, add it to the list of files that must be downloaded
                if (!(file.RelativePath == "") || !(file.FileName == "keychain.key") &&
                    !(file.FileName == "username.bin"))
                    if (IsFileAlreadyHere(existingProductFiles, file) == false)
                        listOfFilesToDownload.Add(file);

            //This set will work itself out to a set with only unique hashes
            var uniqueHashes = new List<string>();
            //take another pass to find out how much content we actually need
            var bytesUpdated = 0L; //total bytes of the unique content to transfer
            // Each hash is counted once. Two 10 MB files with the same hash add 10 MB.
            foreach (ProductFile file in listOfFilesToDownload)
                if (!uniqueHashes.Contains(file.HashValue))
                {
                    uniqueHashes.Add(file.HashValue);
                    bytesUpdated += file.SizeNative;
                }
            //setup a couple of states to track the overall time remaining runtime using the download count
            var start = DateTime.Now;
            var timeInProgress = DateTime.Now;
            var bytesDownloaded = 0L;

            //this list represents the set of downloads actually running
            var downloads = new List<Task<long>>();
            // Integer division truncates, so 1.5 MB logs as 1 MB and anything under 1 MB logs as
            // 0.
            var downloadTotalMegabytes = bytesUpdated / (1024 * 1024);
            MainWindow.LogActivity($"{ProductName}: Downloading {downloadTotalMegabytes} MB in {uniqueHashes.Count} files.");

            //This takes some explaining. The download set is made up of unique hashes. This is important because
            //sometimes we get distro sets that contain duplicates - sometimes lots of them. This eliminates needless
            //work. Second, these hashes can be mapped to multiple element names, files and paths, so for each element
            //we actually have to download, copy the file locally. This whole loop will copy the file (that may contain
            //data for multiple elements) to each tree internally
            foreach (string hash in uniqueHashes)
            {
                if (!_downloadSuccessful) break;
                //If we have the file locally, copy it over rather than doing a host-side transfer
                if (FileCanBeSourcedLocally(hash, existingProductFiles))
                {
                    foreach (ProductFile pf in listOfFilesToDownload)
                    {
                        if (pf.HashValue != hash) continue;
                        // Replication runs on the thread pool alongside downloads. The copied
                        // length it returns counts toward bytesDownloaded.
                        downloads.Add(Task<long>.Factory.StartNew(() => ReplicateFile(pf, existingProductFiles,
                            ProductName + ": Replicating file " +
                            (listOfFilesToDownload.IndexOf(pf) + 1) + " of ")));
                    }

                    continue;
                }

                //If we had to download it... only download it once
                //get every file we need at this hash
                var filesWithTheSameContent = new List<ProductFile>();
                foreach (ProductFile pf in listOfFilesToDownload)
                    if (pf.HashValue == hash) filesWithTheSameContent.Add(pf);

                //We only need a representative file to tell us the native size of the resources we're about to DL
                long size = listOfFilesToDownload.First(p => p.HashValue == hash).SizeNative;

                // The URL is SolVeServerProducts + ProductName + "/" + hash. The temp file is also
                // named by hash, so parallel downloads of different hashes do not collide.
                downloads.Add(Task.Run(() => DownloadFilesWithRetriesAsync(
                    MainWindow.SolVeServerProducts + ProductName + "/" + hash,
                    hash, filesWithTheSameContent, size)));
            }

            //This is a parallel event loop. We wait for a (running) task to complete, we take it out of the set, check if the whole set is done, then wait
            //on another.
            while (downloads.Count > 0 && _downloadSuccessful)
            {
                Task<long>[] listOfDownloadsToRun = downloads.ToArray();
                int index = Task.WaitAny(listOfDownloadsToRun);
                var completedTask = downloads[index];
                downloads.RemoveAt(index);

                //File downloads return -1 overall when we need to abort
                if (completedTask.IsCanceled)
                {
                    _downloadSuccessful = false;
                    break;
                }

                // Reading Result on a faulted task throws AggregateException, so IsFaulted must be
                // tested first. The || short-circuit ensures that.
                if (completedTask.IsFaulted || completedTask.Result == -1)
                {
                    _downloadSuccessful = false;
                    break;
                }

                bytesDownloaded += completedTask.Result;

                //rate limited to every 10 seconds for readability of logs
                // Until a byte has arrived there is no rate to estimate from.
                if ((DateTime.Now - start).TotalSeconds > 10 && bytesDownloaded > 0)
                {
                    start = DateTime.Now;
                    var recentByteExchange = bytesDownloaded / (DateTime.Now - timeInProgress).TotalSeconds;
                    var transferTimeRemaining = (bytesUpdated - bytesDownloaded) / recentByteExchange;
                    var bytesOutstanding = (bytesUpdated - bytesDownloaded) / (1024 * 1024);
                    var timeETA = DateTime.Now.AddSeconds(transferTimeRemaining);

                    if (transferTimeRemaining > 60)
                        MainWindow.LogActivity(ProductName + ": " + bytesOutstanding + "MB remaining, ETA " +
                                               timeETA.ToShortTimeString() + ".");
                    else if ((int) transferTimeRemaining > 0)
                        MainWindow.LogActivity(ProductName + ": " + bytesOutstanding + "MB remaining.");
                }
            }

            // The marker is removed before the fileset is saved.
            if (_downloadSuccessful)
            {
                //update the archive
                MainWindow.LogActivity(ProductName + ": Content download complete.");

                hashfile.Refresh();
                if (hashfile.Exists)
                    hashfile.Delete();

                SaveProductFilesetToDisk();
            }
            else
            {
                MainWindow.LogActivity(ProductName + ": Content download failed. Cleaning up.");
                // Cancels the application-wide token source, which affects every operation using
                // it, not just this product.
                MainWindow.ApplicationCancellationTokenSource.Cancel();
                Thread.Sleep(5000);
                //test connectivity for the operator's benefit
                try
                {
                    HttpStatusCode status =
                        MainWindow.secureConnection.GetConnectionStatus(new Uri(MainWindow.ConnectionTestURL)).Result;
                    MainWindow.LogActivity($"Current connection status: {status}");
                }
                catch (Exception e)
                {
                    MainWindow.LogActivity("Connectivity error: " + e.Message);
                }
                
                try
                {
                    // FileInfo.Delete does nothing when the file is absent, so only real I/O
                    // errors reach the catch.
                    new FileInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName,
                        ProductName + ".solve.xml.s")).Delete();
                    hashfile.Refresh();
                    if (hashfile.Exists)
                        hashfile.Delete();
                }
                catch (Exception e)
                {
                    MainWindow.LogActivity(ProductName + ": Unable to remove " +
                                           Path.Combine(MainWindow.SolVeContentFolder.FullName,
                                               ProductName + ".solve") + ": " + e.Message);
                }

                SolVeMessageBox.Show("Error downloading content for " + ProductName +
                                     ". Local cached product data is now inconsistent." + Environment.NewLine +
                                     Environment.NewLine + "Resolve connectivity issues and resume update by re-selecting " +
                                     ProductName + " icon.",
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Warning);
            }

            //decrement the download tally and refresh the GUI
            MainWindow.ProductsBeingUpdated.RemoveAll(item => item == ProductName);
            // The completion message is logged only when no other product is updating and a
            // download-all run is not in progress.
            if (!MainWindow.ProductsBeingUpdated.Any() && !MainWindow.DownloadingAllProducts)
                MainWindow.LogActivity("All product download tasks have completed");
            MainWindow.RequestGUIRefresh();
        }

        public long DownloadSize()
        {
            // Sums every manifest entry, duplicate hashes included, so it can exceed the bytes
            // actually transferred.
            return _listOfFiles.Sum(pf => pf.SizeNative);
        }

        /// <summary>
        /// Same test as IsFileAlreadyHere, but checked against this fileset's manifest list. Slash
        /// conversion applies only to the argument's path.
        /// </summary>
        private bool MatchFound(ProductFile a)
        {
            // Look for a ProductFile with a matching hash value and file name and where the directory contained in the path is the same relative position
            return _listOfFiles.Any(pf => string.Compare(pf.FileName, a.FileName, StringComparison.OrdinalIgnoreCase) == 0
                                          && pf.HashValue == a.HashValue
                                          && string.Compare(pf.RelativePath.TrimEnd('\\'), a.RelativePath.Replace('/', '\\').TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) == 0);
        }

        /// <summary>
        /// Rebuilds the active keychain from every active key for other products plus the first new
        /// key for this one. Unlike the constructor, this reads both keychains without null checks.
        /// </summary>
        public void DownloadNewContent()
        {
            string key = null; //this may never get set properly
            int newKeyPartition = 0;
            int newKeyIndex = 0;

            var acquiredKeys =
                new List<ContentKey>(); //won't just re-acquire the key because of the needed partitions thing

            foreach (ContentKey ck in MainWindow.ActiveKeyChain.ContentSpecificKeys)
                if (ck.ContentType != ProductName)
                    acquiredKeys.Add(ck);

            foreach (ContentKey ck in MainWindow.NewKeyChain.ContentSpecificKeys)
                if (ck.ContentType == ProductName)
                {
                    acquiredKeys.Add(ck);
                    key = ck.Key;
                    newKeyPartition = ck.Partition;
                    newKeyIndex = ck.KeyIndex;
                    break;
                }

            // Nothing is downloaded unless a key was found and its partition is non-zero.
            if (key != null && newKeyPartition != 0)
            {
                // The keychain is written to disk before the download starts, so the new key
                // persists even if the download fails.
                MainWindow.ActiveKeyChain.ContentSpecificKeys.Clear();
                MainWindow.ActiveKeyChain.ContentSpecificKeys.AddRange(acquiredKeys);
                MainWindow.WriteNewKeychainToDisk();

                _productKey = key;
                _productPartition = newKeyPartition;
                _productKeyIndex = newKeyIndex;

                DownloadWithoutBootstrap();
            }
            else
            {
                SolVeMessageBox.Show(
                    "Unable to download product file set. Attempting to download file by file.",
                    "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Creates the product folder when absent, then runs IncrementalUpdate synchronously on the
        /// calling thread.
        /// </summary>
        private void DownloadWithoutBootstrap()
        {
            var productFileset = ProductName + ".solve";
            var productFilesetFolderInfo =
                new DirectoryInfo(Path.Combine(MainWindow.SolVeContentFolder.FullName.Replace("\\\\", "\\"), productFileset));

            if (!productFilesetFolderInfo.Exists)
                productFilesetFolderInfo.Create();

            MainWindow.LogActivity(ProductName + ": Downloading content.");

            IncrementalUpdate();
        }


        #endregion
    }
}
