using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace ApplicationVersionInformation {
    public class SolVeDesktopVersionInformation {
        /// <summary>
        /// Holds either exactly four integers, most significant first, or an empty array after a
        /// rejected version string.
        /// </summary>
        private int[] _versionNumberArray;
        private string _setupEXEPath;
        private DateTime _releaseDate;

        public bool IsNewer(SolVeDesktopVersionInformation availableVersion) {
            // An offered or own version with fewer than four parts counts as newer without
            // comparing, so an unparsable version string (stored as an empty array) always reports
            // an update.
            if (availableVersion._versionNumberArray.Count() < 4 || _versionNumberArray.Count() < 4) {return true;}
            for (var i = 0; i < 4; i++) {
                if (availableVersion._versionNumberArray[i] > _versionNumberArray[i]) {return true;}
                if (availableVersion._versionNumberArray[i] < _versionNumberArray[i]) {return false;}
            }
            // All four parts are equal, so the offered version is not newer.
            return false;
        }

        public string VersionNumber {
            get {
                // An unparsable version reads as empty, which reads back as unparsable again.
                if (_versionNumberArray.Length < 4) {return string.Empty;}
                return _versionNumberArray[0] + "." +
                       _versionNumberArray[1] + "." +
                       _versionNumberArray[2] + "." +
                       _versionNumberArray[3];
            }
            set {
                var temporaryStringArray = value.Split('.');
                var temporaryIntList = new List<int>();
                // Only exactly four dot-separated parts that each parse as an int are accepted;
                // "1.2.3" or "1.2.x.4" leaves the list empty.
                if (temporaryStringArray.Length == 4 && temporaryStringArray.All(part => int.TryParse(part, out _))) {
                    temporaryIntList.AddRange(temporaryStringArray.Select(int.Parse));
                }
                // A rejected string replaces any earlier version rather than keeping it.
                _versionNumberArray = temporaryIntList.ToArray();
            }
        }


        public string SetupEXEPath {
            get { return _setupEXEPath; }
            set { _setupEXEPath = value; }
        }


        public DateTime ReleaseDate {
            get { return _releaseDate; }
            set { _releaseDate = value; }
        }


        public void WriteToDisk(FileInfo file) {

            // XmlSerializer writes the public read/write properties, so the version is stored as
            // its dotted VersionNumber string.
            var serializer = new XmlSerializer(typeof(SolVeDesktopVersionInformation));
            // The file is created or overwritten, then flushed and closed on dispose.
            using (var writer = new StreamWriter(file.FullName)) {
                serializer.Serialize(writer, this);
            }
        }

    }
}
