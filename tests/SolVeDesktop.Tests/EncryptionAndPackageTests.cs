/*
 * Tests Encryption's round trips for byte arrays and files, and Package's reading of a package
 * file. Both package tests share PackageXml and AssertPackage. The same pruned menu must come out
 * whether the file is plain or encrypted with the content key, each time read for partition 50.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using SolVe_Product_Package;
using ValvaRen;
using Xunit;

namespace SolVeDesktop.Tests
{
    public class EncryptionAndPackageTests
    {
        /// <summary>
        /// The key is a 64-character hex string. EncryptArray gets its bytes through
        /// StringToBinArray, while DecryptArray and Package take the string itself.
        /// </summary>
        private const string Key = "00112233445566778899aabbccddeeff00112233445566778899AABBCCDDEEFF";

        /// <summary>
        /// For partition 50, Basic (30), OtherPartition (30 to 80), ExactPartition (max exactly 50)
        /// and Guide (no partition) are kept. Secret (80) is dropped, and so is the whole Internal
        /// group (80) with its Hidden item.
        /// </summary>
        private const string PackageXml =
            "<SolVePackage><ProductName>PowerWidget</ProductName><Version>2.1</Version><ReleaseDate>March 2021</ReleaseDate>" +
            "<Menu>" +
            "<ItemGroup Label=\"Install\" Tooltip=\"Installing\" OpenExpanded=\"true\">" +
            "<Item Label=\"Basic\" SolVeML=\"basic.xml\" SecurityPartition=\"30\"/>" +
            "<Item Label=\"Secret\" SolVeML=\"secret.xml\" SecurityPartition=\"80\"></Item>" +
            "<Item Label=\"OtherPartition\" SolVeML=\"other.xml\" SecurityPartition=\"30\" MaxSecurityPartition=\"80\"/>" +
            "<Item Label=\"ExactPartition\" SolVeML=\"exact.xml\" SecurityPartition=\"30\" MaxSecurityPartition=\"50\"/>" +
            "<Item Label=\"Guide\" Hyperlink=\"https://example.invalid/guide\"/>" +
            "</ItemGroup>" +
            "<ItemGroup Label=\"Internal\" SecurityPartition=\"80\"><Item Label=\"Hidden\" SolVeML=\"hidden.xml\"/></ItemGroup>" +
            "</Menu></SolVePackage>";

        [Fact]
        public void EncryptedArrayRoundTripsAndAWrongKeyThrows()
        {
            byte[] plain = Encoding.UTF8.GetBytes("manifest content");
            byte[] cipher = Encryption.EncryptArray(Encryption.StringToBinArray(Key), plain);

            // The test treats the first 16 bytes of the output as a prefix ahead of the payload,
            // and only checks that the plaintext does not appear right after it.
            Assert.NotEqual(plain, cipher.Skip(16).Take(plain.Length).ToArray());
            Assert.Equal(plain, Encryption.DecryptArray(cipher, Key));
            // HardwareKey must give the same value on every call on the same machine.
            Assert.Equal(Encryption.HardwareKey(), Encryption.HardwareKey());
            // Changing the key string must raise exactly CryptographicException. A random temp key
            // may raise any type derived from it, which is why ThrowsAny is used.
            Assert.Throws<CryptographicException>(() => Encryption.DecryptArray(cipher, Key.Replace("00", "01")));
            Assert.ThrowsAny<CryptographicException>(() =>
                Encryption.DecryptArray(Encryption.EncryptArray(Encryption.CreateTempKey(), plain), Key));
        }

        [Fact]
        public void EncryptedXmlFileIsReadBack()
        {
            string path = Path.GetTempFileName();
            byte[] key = Encryption.CreateTempKey();
            // The file is encrypted with a fresh temp key, and XmlDocument.Load must accept what
            // ReadEncryptedFile returns for that key.
            File.WriteAllBytes(path, Encryption.EncryptArray(key, Encoding.UTF8.GetBytes("<keychain><user>u1</user></keychain>")));

            var document = new XmlDocument();
            document.Load(Encryption.ReadEncryptedFile(path, key));
            // The file is deleted only after Load has finished reading it.
            File.Delete(path);

            Assert.Equal("u1", document.SelectSingleNode("/keychain/user").InnerText);
        }

        private static string PackageFile(string name)
        {
            // Each package file sits alone in its own GUID folder.
            return Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName, name);
        }

        private static void AssertPackage(Package package)
        {
            Assert.True(package.consistent);
            Assert.Equal("PowerWidget", package.name);
            Assert.Equal("2.1", package.version);
            Assert.Equal("March 2021", package.releaseDate);
            // packageFolder ends in "PowerWidget.solve" for both the ".xml" and the ".xml.s" file
            // names.
            Assert.Equal("PowerWidget.solve", Path.GetFileName(package.packageFolder));
            // The root group holds groups, and each group holds items. The casts would throw if
            // the tree mixed these types.
            var groups = package.menuTree.SolveMenuGroup.Items.Cast<SolveMenuGroup>().ToList();
            Assert.Equal(new[] { "Install" }, groups.Select(g => g.Name));
            // OpenExpanded="true" on the group shows up as IsExpanded.
            Assert.True(groups[0].IsExpanded);
            var items = groups[0].Items.Cast<SolveMenuItem>().ToList();
            Assert.Equal(new[] { "Basic", "OtherPartition", "ExactPartition", "Guide" }, items.Select(i => i.Name));
            Assert.True(items[0].IsAProcedure());
            Assert.True(items[3].IsAHyperlink());
        }

        [Fact]
        public void PlainPackageIsReadAndItsMenuPrunedForThePartition()
        {
            string path = PackageFile("PowerWidget.solve.xml");
            File.WriteAllText(path, PackageXml);

            AssertPackage(new Package(new FileInfo(path), 50));
            // Opening the file with FileShare.None succeeds only if the Package constructor left
            // no handle open on it.
            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void EncryptedPackageIsReadWithItsContentKey()
        {
            string path = PackageFile("PowerWidget.solve.xml.s");
            File.WriteAllBytes(path, Encryption.EncryptArray(Encryption.StringToBinArray(Key), Encoding.UTF8.GetBytes(PackageXml)));

            // The encrypted file, ending in ".s", is read with the same key string it was
            // encrypted with.
            AssertPackage(new Package(new FileInfo(path), 50, Key));
        }
    }
}
