/*
 * Tests the UserPreferences disk round trip and its fallback. A missing or unparsable file reads
 * as defaults, and those defaults are written back, so later reads find valid XML.
 */
using System;
using System.IO;
using SolVe_Desktop;
using Xunit;

namespace SolVeDesktop.Tests
{
    public class UserPreferencesTests
    {
        private static FileInfo PreferencesFile()
        {
            return new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "-userprefs.xml"));
        }

        [Fact]
        public void WrittenPreferencesAreReadBack()
        {
            var file = PreferencesFile();
            Assert.True(new UserPreferences { HasAcceptedEULA = true, cleanGUI = true }.WriteToDisk(file));

            var read = UserPreferences.ReadFromDisk(file);

            Assert.True(read.HasAcceptedEULA);
            Assert.True(read.cleanGUI);
            file.Delete();
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<UserPreferences><HasAcceptedEULA>yes please")]
        public void MissingOrCorruptPreferencesGiveDefaultsThatAreWritten(string content)
        {
            var file = PreferencesFile();
            // A null case means no file is written at all; the other case is XML cut off midway.
            if (content != null)
            {
                File.WriteAllText(file.FullName, content);
            }

            var read = UserPreferences.ReadFromDisk(file);

            Assert.False(read.HasAcceptedEULA);
            Assert.False(read.cleanGUI);
            // The second read comes from the rewritten file and must give the same defaults.
            Assert.False(UserPreferences.ReadFromDisk(file).HasAcceptedEULA);
            // The rewritten file holds the default as XML element text.
            Assert.Contains("<HasAcceptedEULA>false</HasAcceptedEULA>", File.ReadAllText(file.FullName));
            file.Delete();
        }
    }
}
