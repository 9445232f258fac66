/*
 * Holds the in-memory menu model that Package builds from a package's Menu element. SolveMenu
 * pairs the root SolveMenuGroup with the package folder. Each group keeps an ordered list of mixed
 * children and a link to its parent group, and each SolveMenuItem is a leaf that names a
 * procedure, a hyperlink or both. Groups and items take their settings from XML attribute name and
 * value pairs through AssignAttribute, and an item can open its hyperlink through the shell after
 * checking it against a list of blocked file extensions.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;
using ValvaRen;

namespace SolVe_Product_Package
{
    public class SolveMenu
    {
        SolveMenuGroup _SolveMenuGroup;
        /// <summary>
        /// Built from the package folder path passed to the constructor; the folder need not exist.
        /// </summary>
        public DirectoryInfo contentFolder;
        public SolveMenuGroup SolveMenuGroup
        {
            get { return _SolveMenuGroup; }
            set { _SolveMenuGroup = value; }
        }

        public SolveMenu(SolveMenuGroup newGroup, string PackageFolder)
        {
            _SolveMenuGroup = newGroup;
            contentFolder = new DirectoryInfo(PackageFolder);
        }



    }

    public class SolveMenuGroup
    {
        private string _Name;
        /// <summary>
        /// Children in document order: SolveMenuItem entries, nested SolveMenuGroup entries, or
        /// strings added for text nodes.
        /// </summary>
        private List<object> _Items;
        string _itemGroupTag;
        SolveMenuGroup _parent;
        bool _openExpanded;
        string _tooltip;
        DirectoryInfo _contentFolder;
        int _securityPartition;
        int _maxSecurityPartition;
        string _Message = null;

        /// <summary>
        /// Used by PruneTree, which sets the copied properties afterwards; Name stays null until it
        /// is set.
        /// </summary>
        public SolveMenuGroup()
        {
            _Items = new List<object>();
            _parent = null;
        }

        public SolveMenuGroup(string name)
        {
            _Name = name;
            _Items = new List<object>();
            _parent = null;
        }

        public SolveMenuGroup(SolveMenuGroup parent, string name)
        {
            _parent = parent;
            _Name = name;
            _Items = new List<object>();
        }


        public SolveMenuGroup Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        public string Name { 
            get { return _Name; } 
            set { _Name = value; } 
        }

        public bool IsExpanded
        {
            get { return _openExpanded; }
            set { _openExpanded = value; }
        }

        public string Tooltip
        {
            get { return _tooltip; }
            set { _tooltip = value; }
        }

        public List<Object> Items
        {
            get { return _Items; }
            set { _Items = value; }
        }

        public int SecurityPartition
        {
            get { return _securityPartition; }
            set { _securityPartition = value; }
        }

        public int MaxSecurityPartition
        {
            get { return _maxSecurityPartition; }
            set { _maxSecurityPartition = value; }
        }

        /// <summary>
        /// Unknown attribute names are ignored. The numeric attributes go through Convert.ToInt32,
        /// and OpenExpanded goes through Convert.ToBoolean, which accepts only true or false in any
        /// letter case. A value like 1 or yes therefore throws a FormatException that ends package
        /// loading.
        /// </summary>
        public void AssignAttribute(string attributeName, string attributeValue)
        {
            switch (attributeName)
            {
                case "Label":
                    _Name = attributeValue;
                    break;
                case "Tooltip":
                    _tooltip = attributeValue;
                    break;
                case "SecurityPartition":
                    _securityPartition = Convert.ToInt32(attributeValue);
                    break;
                case "MaxSecurityPartition":
                    _maxSecurityPartition = Convert.ToInt32(attributeValue);
                    break;
                case "OpenExpanded":
                    _openExpanded = Convert.ToBoolean(attributeValue);
                    break;
            }
        }
    }

    public class SolveMenuItem
    {
        private string _name;
        private string _tooltip;
        private string _solvemlname;
        private string _hyperlink;
        private bool _loadfullscreen;
        /// <summary>
        /// Compared case-insensitively against the end of the full link, so C:\x\Setup.EXE matches
        /// .exe.
        /// </summary>
        private readonly string[] excludedExtension = { ".bat", ".bin", ".cmd", ".com", ".cpl", ".exe", ".gadget", ".inf1",
            ".ins", ".inx", ".isu", ".job", ".jse", ".lnk", ".msc", ".msi", ".msp", ".mst", ".paf", ".pif",
            ".ps1", ".reg", ".rgs", ".scr", ".sct", ".shb", ".shs", ".u3p", ".vb", ".vbe", ".vbs", ".vbscript",
            ".ws", ".wsf", ".wsh"};
        public string contentFolder;
        int _securityPartition;
        int _MaxSecurityPartition;
        /// <summary>
        /// The entry point used when the item has no SolVeML_EntryPoint attribute.
        /// </summary>
        string _solvemlentrypoint = "1";

        public SolveMenuItem(string ProcedureName)
        {
            _name = ProcedureName;
        }

        public SolveMenuItem(string ProcedureName, string contentFolder)
        {
            _name = ProcedureName;
            this.contentFolder = contentFolder;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public bool LoadFullScreen
        {
            get { return _loadfullscreen; }
            set { _loadfullscreen = value; }
        }

        public string Tooltip
        {
            get { return _tooltip; }
            set { _tooltip = value; }
        }

        public string SolVeMLName
        {
            get { return _solvemlname; }
        }

        /// <summary>
        /// Is it a SolVeML Procedure or is it a Hyperlink
        /// </summary>
        public bool IsAProcedure()
        {
            // True once a SolVeML attribute has been assigned; an item can also carry a Hyperlink,
            // so both tests may be true at once.
            return (_solvemlname != null);
        }

        public bool IsAHyperlink()
        {
            return (_hyperlink != null);
        }

        /// <summary>
        /// Display brush: blue for items with a hyperlink, black otherwise.
        /// </summary>
        public Brush HyperColor
        {
            get
            {
                if (IsAHyperlink())
                    return Brushes.Blue;
                else
                    return Brushes.Black;
            }
        }

        public string SolVeMLEntryPoint
        {
            get { return _solvemlentrypoint; }
            set { _solvemlentrypoint = value; }
        }

        public int SecurityPartition
        {
            get { return _securityPartition; }
            set { _securityPartition = value; }
        }

        public int MaxSecurityPartition
        {
            get { return _MaxSecurityPartition; }
            set { _MaxSecurityPartition = value; }
        }

        public string Hyperlink
        {
            get { return _hyperlink; }
            set
            {
                // Only these lowercase scheme prefixes are kept as given. Anything else, including
                // HTTP: in capitals, is treated as a path relative to contentFolder, so docs\a.pdf
                // with contentFolder C:\p\Demo becomes C:\p\Demo\docs\a.pdf. contentFolder must be
                // set first, or Path.Combine throws on null.
                if (value.StartsWith("http:") || value.StartsWith("https:") || value.StartsWith("file:") || value.StartsWith("ftp:"))
                    _hyperlink = value;
                else
                    _hyperlink = Path.Combine(contentFolder, value);
            }
        }

        /// <summary>
        /// A blocked extension shows a stop message, opens the folder that contains the file (a
        /// web link has none), and returns without opening the link. Any other link is handed to
        /// the shell, which opens it with its associated program.
        /// </summary>
        public void OpenHyperlink()
        {
            // Expects Hyperlink to be set, and checks every blocked suffix before anything is
            // started.
            foreach (string item in excludedExtension)
            {
                if(Hyperlink.EndsWith(item, StringComparison.OrdinalIgnoreCase))
                {
                    System.Windows.Forms.MessageBox.Show("Executing this may be a security risk and is not allowed to be run from SolVe Desktop.", "NOT ALLOWED", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Stop);
                    // A web link has no folder to open
                    if (Uri.TryCreate(Hyperlink, UriKind.Absolute, out Uri link) && link.IsFile)
                    {
                        FileInfo linkedFile = new FileInfo(link.LocalPath);
                        Process.Start(new ProcessStartInfo(linkedFile.DirectoryName) { UseShellExecute = true });
                    }
                    return;
                }
            }
            try
            {
                // UseShellExecute lets the shell choose the associated program for documents,
                // folders and URLs; any failure is shown to the user rather than thrown.
                Process.Start(new ProcessStartInfo(Hyperlink) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Error opening " + Hyperlink + ": " + e.Message, "Torritix Technologies SolVe Desktop", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Stop);
            }
        }

        /// <summary>
        /// Hyperlink is assigned through its property, so the scheme check and folder resolution
        /// apply. The partition values throw FormatException on non-numeric text. LoadFullScreen
        /// becomes true only for the exact lowercase text true, so True gives false.
        /// </summary>
        public void AssignAttribute(string attributeName, string attributeValue)
        {
            switch (attributeName)
            {
                case "Label":
                    _name = attributeValue;
                    break;
                case "Tooltip":
                    _tooltip = attributeValue;
                    break;
                case "SolVeML":
                    _solvemlname = attributeValue;
                    break;
                case "SolVeML_EntryPoint":
                    _solvemlentrypoint = attributeValue;
                    break;
                case "Hyperlink":
                    Hyperlink = attributeValue;
                    break;
                case "SecurityPartition":
                    _securityPartition = Convert.ToInt32(attributeValue);
                    break;
                case "MaxSecurityPartition":
                    _MaxSecurityPartition = Convert.ToInt32(attributeValue);
                    break;
                case "LoadFullScreen":
                    if (attributeValue == "true")
                        _loadfullscreen = true;
                    else
                        _loadfullscreen = false;
                    break;
            }
        }
    }

    /// <summary>
    /// A plain holder for a name and a flag, with no behaviour of its own.
    /// </summary>
    public class SolveMenuHyperlink
    {
        string _Name;

        public bool ItsHyper;
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        public SolveMenuHyperlink() { }
    }
}
