/*
 * Checks that IsNewer compares an offered version with the installed one part by part. It also
 * checks that WriteToDisk output can be read back with a plain XmlSerializer of the same type,
 * keeping every field.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ApplicationVersionInformation;
using Xunit;

namespace SolVeDesktop.Tests
{
    public class VersionInformationTests
    {
        private static SolVeDesktopVersionInformation Version(string number)
        {
            return new SolVeDesktopVersionInformation { VersionNumber = number };
        }

        [Theory]
        [InlineData("1.2.3.4", "1.2.3.5", true)]
        [InlineData("1.2.3.4", "2.0.0.0", true)]
        [InlineData("1.2.3.4", "1.1.9.9", false)]
        [InlineData("1.2.3.4", "1.2.3.4", false)]
        [InlineData("1.2.3.4", "1.2.3", true)]
        public void IsNewerComparesTheOfferedVersionPartByPart(string installed, string offered, bool newer)
        {
            Assert.Equal(newer, Version(installed).IsNewer(Version(offered)));
        }

        [Fact]
        public void WrittenVersionReadsBackAsCheckforUpdateReadsIt()
        {
            var file = new FileInfo(Path.GetTempFileName());
            var written = new SolVeDesktopVersionInformation
            {
                VersionNumber = "3.1.0.42",
                SetupEXEPath = "SolVeSetup.exe",
                ReleaseDate = new DateTime(2020, 5, 17)
            };
            // The file is read back below by deserializing it directly from a StreamReader.
            written.WriteToDisk(file);

            SolVeDesktopVersionInformation read;
            using (var reader = new StreamReader(file.FullName))
            {
                read = (SolVeDesktopVersionInformation)new XmlSerializer(typeof(SolVeDesktopVersionInformation)).Deserialize(reader);
            }
            file.Delete();

            Assert.Equal("3.1.0.42", read.VersionNumber);
            Assert.Equal("SolVeSetup.exe", read.SetupEXEPath);
            Assert.Equal(new DateTime(2020, 5, 17), read.ReleaseDate);
            // A version read back equal to the written one must not count as newer than itself.
            Assert.False(written.IsNewer(read));
        }
    }
}
