using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Linq;

namespace FeedbackPacketTypes
{
    public class Type1
    {
        #region Properties
        /// <summary>
        /// abcd-1234-user-guid
        /// </summary>
        public string FeedbackID { get; set; }
        public HostInformationCollection HostInfo { get; set; }
        public SolVeUserInformationCollection UserInfo { get; set; }
        public FileAttachmentCollection FileAttachments { get; set; }
        public CCADataPointCollection CCADataPoints { get; set; }

        /// <summary>
        /// This is basically an object representing the data you get out of an Engagement query,
        /// following the query -> result -> query -> result pattern.  This is probably not implementable
        /// until the ADC(COM) is MUCH more tightly scoped.
        /// </summary>
        public EngagementDescription EngagementDetails { get; set; }
        /// <summary>
        /// Engagement-supplied list of rules that apply based on data points in the Feedback class
        /// </summary>
        public RuleCollection ApplicableRules { get; set; }
        /// <summary>
        /// True if Feedback was manually started by user, false if programmatic (Engagement button press, etc)
        /// </summary>
        public bool FeedbackWasUserInitiated { get; set; }
        public byte[] FeedbackRTFStream { get; set; }

        /// <summary>
        /// Plain english text that the user entered in the RTF
        /// </summary>
        public string FeedbackTextView { get; set; }

        /// <summary>
        /// Should the Engine send the message onto the CCA or not?  If true, the CCADataPoints collection should be populated, otherwise is may be empty
        /// (but not null).
        /// </summary>
        public bool RouteToCCA { get; set; }
        #endregion
        #region Methods
        public Type1()
        {
            // Create a new ID upon construction
            FeedbackID = Guid.NewGuid().ToString();
            HostInfo = new HostInformationCollection();
            UserInfo = new SolVeUserInformationCollection();
            FileAttachments = new FileAttachmentCollection();
            CCADataPoints = new CCADataPointCollection();
            EngagementDetails = new EngagementDescription();
            ApplicableRules = new RuleCollection();
            FeedbackWasUserInitiated = false;
            FeedbackRTFStream = null;
            RouteToCCA = false;
        }

        public Type1(string feedbackId)
        {
            FeedbackID = feedbackId;
            HostInfo = new HostInformationCollection();
            UserInfo = new SolVeUserInformationCollection();
            FileAttachments = new FileAttachmentCollection();
            CCADataPoints = new CCADataPointCollection();
            EngagementDetails = new EngagementDescription();
            ApplicableRules = new RuleCollection();
            FeedbackWasUserInitiated = false;
            FeedbackRTFStream = null;
            RouteToCCA = false;
        }

        public byte[] Serialize()
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Type1));
                serializer.Serialize(memoryStream, this);

                return memoryStream.ToArray();
            }
        }

        public byte[] SerializeAndCompress()
        {
            return Compression.Compress(Serialize());
        }

        public static Type1 DeSerialize(byte[] arrayBytes)
        {
            using (MemoryStream memoryStream = new MemoryStream(arrayBytes))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Type1));
                return (Type1)serializer.Deserialize(memoryStream);
            }
        }

        public static Type1 DecompressAndDeserialize(byte[] compressedBytes)
        {
            return DeSerialize(Compression.Decompress(compressedBytes));
        }

        public string DumpToXML()
        {
            using (StringWriter str = new StringWriter())
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Type1));
                serializer.Serialize(str, this);

                return str.ToString();
            }
        }
        #endregion
    }
    #region Helper type with base properties of Type1 and Type2
    public class EngagementDescription
    {
        /// <summary>
        /// Product running the feedback collector
        /// </summary>
        public string Product { get; set; }
        /// <summary>
        /// Version of the product running the feedback collector
        /// </summary>
        public string ProductVersion { get; set; }
        /// <summary>
        /// Full path and name of XML file containing SolVeML that drove
        /// this engagement, UNC path to remote file OK
        /// </summary>
        public string ActiveSolVeML { get; set; }
        /// <summary>
        /// Allows product ID of the specific TSG, etc.
        /// </summary>
        public string SelectedProcedureTitle { get; set; }
        /// <summary>
        /// A reasonably generic selections object to use in the selection of one solution out of several, or to provide some other descriptive or grouping metadata
        /// </summary>
        public List<List<string>> Selections { get; set; }
    }
    public class RuleCollection
    {
        public List<SolVeRule> RuleList { get; set; }
        public RuleCollection()
        {
            RuleList = new List<SolVeRule>();
        }
    }
    /// <summary>
    /// These objects are predicates especially defined by the Engagement
    /// for the Engine to evaluate against a data corpus, and return a solution
    /// based upon the result.  These SolVeRules can and should be defined independently
    /// of the Wizard and ActiveSolVeML.
    /// </summary>
    public class SolVeRule
    {
        /// <summary>
        /// A predefined ID within KBA's, could be 'Definitely' or '1489605' etc.
        /// </summary>
        public string RuleID { get; set; }
        /// <summary>
        /// A resultant solution that might apply to this Rule.
        /// </summary>
        public string KBSolution { get; set; }
        /// <summary>
        /// Human readable description of Rule
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Fully Qualified Path : metric:PathName
        /// </summary>
        public string RuleType { get; set; }
        /// <summary>
        /// CCA Metric Definition and other KBA Specific Details
        /// </summary>
        public string Details { get; set; }
    }
    /// <summary>
    /// CCA Data Points Collection to collect datapoints for a metric paths.
    /// </summary>
    public class CCADataPointCollection
    {
        public List<CCADataPoint> ValueList { get; set; }
        public CCADataPointCollection()
        {
            ValueList = new List<CCADataPoint>();
        }
    }
    public class CCADataPoint
    {
        public string Name { get; set; }
        public List<Object> ValueList { get; set; }
        public CCADataPoint()
        {
            ValueList = new List<Object>();
        }

        public CCADataPoint(string name)
        {
            Name = name;
            ValueList = new List<Object>();
        }
        public void AddValue(Object value)
        {
            if (this.ValueList != null)
            {
                this.ValueList.Add(value);
            }
        }
    }
    /// <summary>
    /// A generic collection of files, including the authoritative reported size
    /// </summary>
    public class FileAttachmentCollection
    {
        private long _totalSizeOfAttachments;
        public List<FileAttachment> Files { get; set; }

        /// <summary>
        /// Does NOT check for disk errors when getting the size of an attached file here from the binary field
        /// </summary>
        public long TotalSizeOfAttachments
        {
            get
            {
                _totalSizeOfAttachments = Files.Sum(f => f.Size);
                return _totalSizeOfAttachments;
            }
            set
            {
                _totalSizeOfAttachments = value;
            }
        }
        public FileAttachmentCollection()
        {
            Files = new List<FileAttachment>();
        }

        public void AddFileToCollection(FileInfo file, string type)
        {
            Files.Add(new FileAttachment(file, type));
        }

        public void AddFileToCollection(FileInfo file, string type, bool sendToEngine)
        {
            Files.Add(new FileAttachment(file, type, sendToEngine));
        }
    }
    /// <summary>
    /// A collection of meta & data representing a file attachment.  Note that this class
    /// intentionally manipulates a but of splits of directory structures, etc. from the filename
    /// and only deals with a rudimentary FileName (and no full path type information) to maintain
    /// OS-agnosticism.  This class ties the Feedback to flat file attachements, which are considered
    /// reasonable for supplemental arguments (reason, screenshot in supported image file type, etc)
    /// but risk running to volume or garbage too easily for the CCA, which is the only remaining
    /// use of ADC for the time being.
    /// </summary>
    public class FileAttachment
    {
        private long _size;
        /// <summary>
        /// Simple filename, no path elements, i.e. "myscreenshot.jpg"
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Application-defined enumeration of type of attachment (supporting or nonspecific, i.e., RTF stream vs. logfile)
        /// </summary>
        public string FileType { get; set; }
        /// <summary>
        /// Reference to the actual file content
        /// </summary>
        public byte[] Contents { get; set; }
        /// <summary>
        /// Whether or not the attachment should be bundled up and sent to the Engine for consumption or upload and authentication operations
        /// </summary>
        public bool SendToEngine { get; set; }
        /// <summary>
        /// Size of file
        /// </summary>
        public long Size
        {
            get
            {
                _size = Contents.Length;
                return _size;
            }
            set
            {
                _size = value;
            }
        }

        public FileAttachment()
        {

        }

        public FileAttachment(FileInfo file, string type)
        {
            FileName = file.Name;
            FileType = type;
            SendToEngine = false;
            Contents = File.ReadAllBytes(file.FullName);
        }

        public FileAttachment(FileInfo file, string type, bool sendToEngine)
        {
            FileName = file.Name;
            FileType = type;
            SendToEngine = sendToEngine;
            Contents = File.ReadAllBytes(file.FullName);
        }
    }
    /// <summary>
    /// A stable schema for dealing with local user information
    /// </summary>
    public class SolVeUserInformationCollection
    {
        public string SolVeDesktopVersion { get; set; }
        /// <summary>
        /// Time of the last authorization
        /// </summary>
        public DateTime LastAuthorized { get; set; }
        public List<SolVeDesktopProduct> InstalledProducts { get; set; }
        /// <summary>
        /// List of files in the Log directory
        /// </summary>
        public List<string> SolVeLog { get; set; }
        public SolVeUserInformationCollection()
        {
            InstalledProducts = new List<SolVeDesktopProduct>();
            SolVeLog = new List<string>();
        }
    }
    /// <summary>
    /// Technical details about a MS product installed on the local computer
    /// </summary>
    public class SolVeDesktopProduct
    {
        /// <summary>
        /// Example "Microsoft SQL Server 2008 (64-bit)"
        /// </summary>
        public string ProductName { get; set; }
        /// <summary>
        /// Index of the product into the Engine's RDB for identification of KBAs and other resources
        /// </summary>
        public long keyIndex { get; set; }
        /// <summary>
        /// Whether or not the product is up to date based on the Engine's knowledge of current service pack or release number, i.e., has a new SP been released since
        /// the version of the product was retrieved from the local host?
        /// </summary>
        public bool UpToDate { get; set; }
        /// <summary>
        /// Partition of underlying precedence hierarchy that the product fell into during detection.
        /// </summary>
        public int Partition { get; set; }
    }
    /// <summary>
    /// Bare host information to support routing to an appropriate Engagement, based on .NET version, host lacking, etc.
    /// </summary>
    /// <remarks>Get the device version using: WinUtils.Utilities.GetVersionFromRegistry();  
    /// Get the active version using: System.Environment.Version.ToString();  
    /// Get the full dotNET version using the source code in Microsoft's PrereqChk.htm file.  
    /// </remarks>
    public class HostInformationCollection
    {
        /// <summary>
        /// Something like "Microsoft Windows NT 6.1.7601 Service Pack 1"
        /// </summary>
        public string WindowsVersion { get; set; }
        /// <summary>
        /// Like "4.0"
        /// </summary>
        public string ActivedotNetVersion { get; set; }

        /// <summary>
        /// Something like "v3.5Client  3.5.21022"
        /// </summary>
        [XmlIgnore]
        public List<string> InstalleddotNetVersions { get; set; } 

        /// <summary>
        /// InstalleddotNetVersions as serialized: an array is replaced on deserialization, where a list
        /// would be appended to the receiver's own registry data that the constructor gathered
        /// </summary>
        [XmlArray("InstalleddotNetVersions")]
        public string[] InstalleddotNetVersionsArray
        {
            get { return InstalleddotNetVersions.ToArray(); }
            set { InstalleddotNetVersions = new List<string>(value); }
        }

        /// <summary>
        /// Free space in bytes
        /// </summary>
        public long FreeDiskSpace { get; set; }
        /// <summary>
        /// Something like "Word.Application.14"
        /// </summary>
        public string WordVersion { get; set; }

        public HostInformationCollection()
        {
            InstalleddotNetVersions = new List<string>();
            InstalleddotNetVersions.AddRange(GetVersionFromRegistry());
            InstalleddotNetVersions.AddRange(Get45or451FromRegistry());
            // Get rid of dupes before sorting using a Set
            var uniqueVersions = new HashSet<string>();
            uniqueVersions.UnionWith(InstalleddotNetVersions);
            InstalleddotNetVersions.Clear();
            InstalleddotNetVersions.AddRange(uniqueVersions);
            InstalleddotNetVersions.Sort();

            WindowsVersion = GetWindowsVersion();
            ActivedotNetVersion = GetActivedotNetVersion();
            FreeDiskSpace = GetFreeDiskSpace();
            WordVersion = GetWordVersion();
        }

        private static string GetWordVersion()
        {
            return (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CLASSES_ROOT\\Word.Application\\CurVer", "", "Version not found") ?? "Microsoft Word not found";
        }

        private long GetFreeDiskSpace()
        {
            return new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)).AvailableFreeSpace;
        }

        private string GetActivedotNetVersion()
        {
            return Environment.Version.ToString();
        }

        private static string GetWindowsVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        private static IEnumerable<string> Get45or451FromRegistry()
        {
            var versions = new List<string>();
            using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            using (Microsoft.Win32.RegistryKey ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                // No v4 Full key (or no Release value) means no 4.5 or later
                int releaseKey = (int)(ndpKey?.GetValue("Release") ?? 0);
                if (releaseKey == 378389)
                {
                    // Tell 'em they have 4.5, if they're 4.5
                    versions.Add("4.5");
                }
                if (releaseKey == 378675 || releaseKey == 378758)
                {
                    // Tell 'em they have 4.5.1, if they're 4.5.1
                    versions.Add("4.5.1");
                }
            }
            return versions;
        }
        private static List<string> GetVersionFromRegistry()
        {
            // This code was taken from the MSDN code repository -- see Microsoft's "Detecting .NET Framework Versions by Examining the Registry" paper in the MSDN knowledge base, code in Visual C++
            // Opens the registry key for the .NET Framework entry.
            var versions = new List<string>();

            using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, ""))
            using (Microsoft.Win32.RegistryKey ndpKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                foreach (string versionKeyName in ndpKey?.GetSubKeyNames() ?? new string[0])
                {
                    if (versionKeyName.StartsWith("v"))
                    {

                        Microsoft.Win32.RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                        string name = (string)versionKey.GetValue("Version", "");
                        string sp = versionKey.GetValue("SP", "").ToString();
                        string install = versionKey.GetValue("Install", "").ToString();
                        if (install == "")//means no install
                            versions.Add(versionKeyName + "  " + name);
                        else
                        {
                            if (sp != "" && install == "1")
                            {
                                versions.Add(versionKeyName + "  " + name + "  SP" + sp);
                            }

                        }
                        if (name != "")
                        {
                            versionKey.Dispose();
                            continue;
                        }
                        foreach (string subKeyName in versionKey.GetSubKeyNames())
                        {
                            Microsoft.Win32.RegistryKey subKey = versionKey.OpenSubKey(subKeyName);
                            name = (string)subKey.GetValue("Version", "");
                            if (name != "")
                                sp = subKey.GetValue("SP", "").ToString();
                            install = subKey.GetValue("Install", "").ToString();
                            subKey.Dispose();
                            if (install == "")
                                versions.Add(versionKeyName + "  " + name);
                            else
                            {
                                if (sp != "" && install == "1")
                                {
                                    versions.Add("  " + subKeyName + "  " + name + "  SP" + sp);
                                }
                                else if (install == "1")
                                {
                                    versions.Add("  " + subKeyName + "  " + name);
                                }
                            }

                        }
                        versionKey.Dispose();
                    }
                }
            }
            return versions;
        }
    }
    #endregion
}
