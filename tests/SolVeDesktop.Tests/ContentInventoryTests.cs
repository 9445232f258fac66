/*
 * Builds a ContentInventory from a throwaway folder tree and checks each file's name, relative
 * path, SHA-512 hash and size. It then checks that the inventory survives a write to XML and a
 * read back. It also checks that reading an inventory file that does not exist gives null. Each
 * run uses a fresh GUID folder, so runs never share files.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Content_Inventory;
using Xunit;

namespace SolVeDesktop.Tests
{
    public class ContentInventoryTests
    {
        [Fact]
        public void InventoryListsEveryFileWithRelativePathHashAndSizeAndRoundTrips()
        {
            // The root is named "dist" inside a GUID folder, so nested paths, which start with the
            // root's name, are predictable. The GUID parent is what gets deleted at the end.
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "dist"));
            Directory.CreateDirectory(Path.Combine(root.FullName, "sub folder"));
            File.WriteAllText(Path.Combine(root.FullName, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(root.FullName, "sub folder", "b.txt"), "bravo!");

            var inventory = new ContentInventory(root);

            Assert.Equal(2, inventory.Inventory.Count);
            var a = inventory.Inventory.Single(f => f.FileName == "a.txt");
            var b = inventory.Inventory.Single(f => f.FileName == "b.txt");
            // A file directly under the root has an empty relative path. A nested file gets the
            // root's name and its subfolders joined by a forward slash, with the space in "sub
            // folder" kept.
            Assert.Equal("", a.RelativePath);
            Assert.Equal("dist/sub folder", b.RelativePath);
            Assert.Equal(5, a.SizeNative);
            Assert.Equal(6, b.SizeNative);
            // The expected hash is SHA-512 written as uppercase hex, two digits per byte, so 128
            // characters. The sizes follow from the text: "alpha" is 5 bytes and "bravo!" is 6.
            string expected = string.Concat(new SHA512Managed().ComputeHash(Encoding.ASCII.GetBytes("bravo!")).Select(x => x.ToString("X2")));
            Assert.Equal(expected, b.HashValue);

            // The XML goes into the GUID parent, so the single recursive delete below removes it
            // as well.
            var file = new FileInfo(Path.Combine(root.Parent.FullName, "inventory.xml"));
            Assert.True(inventory.WriteInventoryToDisk(file));
            var read = ContentInventory.ReadInventoryFromDisk(file);
            // Joining each entry into one string and comparing the sequences means the read-back
            // inventory must keep both the values and their order.
            Assert.Equal(inventory.Inventory.Select(f => f.RelativePath + "|" + f.FileName + "|" + f.HashValue + "|" + f.SizeNative),
                         read.Inventory.Select(f => f.RelativePath + "|" + f.FileName + "|" + f.HashValue + "|" + f.SizeNative));
            root.Parent.Delete(true);
        }

        [Fact]
        public void ReadingAMissingInventoryGivesNull()
        {
            Assert.Null(ContentInventory.ReadInventoryFromDisk(new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"))));
        }
    }
}
