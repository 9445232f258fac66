/*
 * Stores user preferences as XML. ReadFromDisk loads the file if it exists and parses. Otherwise
 * it creates defaults, writes them to the file, and returns them. WriteToDisk serializes into
 * memory first and then writes the whole byte array, so a serialization error leaves any existing
 * file untouched. Every failure is reported only as a false return.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace SolVe_Desktop
{
    public class UserPreferences
    {
        public UserPreferences()
        {
            // HasAcceptedEULA keeps the bool default of false, so new or reset preferences start
            // with the agreement unaccepted.
            cleanGUI = false;
        }

        public bool cleanGUI { get; set; }
        public bool HasAcceptedEULA { get; set; }

        public bool WriteToDisk(FileInfo pathToConfig)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(UserPreferences));
                var buffer = new MemoryStream();
                serializer.Serialize(buffer, this);
                File.WriteAllBytes(pathToConfig.FullName, buffer.ToArray());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static UserPreferences ReadFromDisk(FileInfo pathToConfig)
        {
            // Refresh makes Exists reflect the disk now rather than the FileInfo's cached state.
            pathToConfig.Refresh();
            if (pathToConfig.Exists)
                try
                {
                    var deserializer = new XmlSerializer(typeof(UserPreferences));
                    using (var textReader = new StreamReader(pathToConfig.FullName))
                    {
                        return (UserPreferences)deserializer.Deserialize(textReader);
                    }
                }
                catch (Exception)
                {
                    // An unreadable or malformed file is overwritten with defaults. The write
                    // result is ignored, so defaults are returned even if saving fails.
                    var defaults = new UserPreferences();
                    defaults.WriteToDisk(pathToConfig);
                    return defaults;
                }

            var userPreferences = new UserPreferences();
            userPreferences.WriteToDisk(pathToConfig);
            return userPreferences;
        }
    }
}
