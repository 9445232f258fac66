using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Content_Inventory {
    public class ProductFile	{
        public ProductFile(string fileName, string hashValue, string relativePath, long sizeNative) {
            this.FileName = fileName;
            this.HashValue = hashValue;
            // MakeRelativeUri returns escaped text, so escaped spaces are turned back into spaces
            // here.
            this.RelativePath = relativePath.Replace("%20", " ");
            this.SizeNative = sizeNative;
        }

        public ProductFile() {
        }

        public string FileName { get; set; }
        public string HashValue { get; set; }
        public string RelativePath { get; set; }
        public long SizeNative { get; set; }
    }
    public class ContentInventory {
        public List<ProductFile> Inventory { get; set; }
		// calculates the SHA512Checksum of the target file
        private static string GetSHA512Checksum(string fileName) {
            string checksum;
            // Instantiate a stream that will read the target filename
            using (FileStream inStream = File.OpenRead(fileName)) {
                // Generate SHA512 hash
                byte[] checksumBytes = new SHA512Managed().ComputeHash(inStream);

                // Convert hash to a string
                StringBuilder sb = new StringBuilder(checksumBytes.Length);
                for (int i = 0; i < checksumBytes.Length; i++) {
                    // Each byte becomes two uppercase hex digits, so the 64-byte hash gives 128
                    // characters.
                    sb.Append(checksumBytes[i].ToString("X2"));
                }
                checksum = sb.ToString();
            }
            // Return the checksum
            return checksum;
        }
        /// <summary>
        /// XmlSerializer needs this public parameterless constructor; Inventory starts empty, not
        /// null.
        /// </summary>
        public ContentInventory() {
            this.Inventory = new List<ProductFile>();
        }

        // Used to discover and enumerate content of the target structure for the distribution. Subfolders are not missed
        public ContentInventory(DirectoryInfo baseDirectory) {
            this.Inventory = new List<ProductFile>();

            // A base folder that does not exist leaves the inventory empty and throws nothing.
            List<FileInfo> fis = new List<FileInfo>();
            // add the files of all subfolders to the list
            if (baseDirectory.Exists) {
                fis.AddRange(baseDirectory.GetFiles("*.*", SearchOption.AllDirectories));
                // Iterate over the files and store the metadata
                foreach (FileInfo fi in fis) {
                    // create a base URI to resolve the relative path of the file
                    Uri baseUri = new Uri(baseDirectory.FullName);
                    // calculate the relative path
                    if (fi.DirectoryName != null) {
                        Uri fileUri = new Uri(fi.DirectoryName);
                        // The base URI has no trailing separator, so its last folder is kept in
                        // the result and separators become forward slashes: base C:\dist with
                        // folder C:\dist\a gives "dist/a".
                        string relativePath = baseUri.MakeRelativeUri(fileUri).ToString();
                        // get the filename
                        string fileName = fi.Name;
                        // get the hash value
                        string hashValue = GetSHA512Checksum(fi.FullName);
                        //get the filesize
                        long fileSize = fi.Length;

                        ProductFile entry = new ProductFile(fileName, hashValue, relativePath, fileSize);
                        this.Inventory.Add(entry);
                    }
                }
            }
        }

        public bool WriteInventoryToDisk(FileInfo targetPath) {
            // Any exception from serializing or writing is reported only as false.
            try {
                XmlSerializer serializer = new XmlSerializer(typeof(ContentInventory));

                // Serialize into a memory buffer, then write the buffer to the file
                MemoryStream buffer = new MemoryStream();
                // Serializing into memory first means a failed serialization leaves the target
                // file untouched.
                serializer.Serialize(buffer, this);

                File.WriteAllBytes(targetPath.FullName, buffer.ToArray());
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or not a valid inventory.
        /// </summary>
        public static ContentInventory ReadInventoryFromDisk(FileInfo sourcePath) {
            try {
                using (StreamReader reader = new StreamReader(sourcePath.FullName)) {
                    XmlSerializer deserializer = new XmlSerializer(typeof(ContentInventory));
                    return (ContentInventory)deserializer.Deserialize(reader);
                }

            }
            catch (Exception) {
                return null;
            }
        }
    }

}
