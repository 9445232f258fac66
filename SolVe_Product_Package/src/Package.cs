/*
 * Reads a package definition XML document, either a plain file or an encrypted file decrypted with
 * a key string, into the public members of a Package, and derives the package folder and its logic
 * and modules subfolders from the file path. Each constructor first assigns defaults, then walks
 * the document once with a forward-only reader and dispatches on element names. The Menu element's
 * subtree goes to LoadMenu, which builds a tree of groups and items; PruneTree then rebuilds that
 * tree, keeping only the entries visible at the active security partition. consistent becomes true
 * only when the whole document was read without an exception.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;

namespace SolVe_Product_Package
{
    /// <summary>
    /// Callers read the parsed values straight from these public members after construction, so
    /// they should check consistent before relying on them.
    /// </summary>
    public class Package
    {
        public string name { get; set; }
        public string packageFolder { get; set; }
        /// <summary>
        /// Stored exactly as written in LogoFileName; unlike BasicDoc and Template, it is not
        /// combined with packageFolder.
        /// </summary>
        public string logoFileName;
        /// <summary>
        /// Both subfolder paths are built whether or not the folders exist, because creating a
        /// DirectoryInfo does not touch the disk.
        /// </summary>
        public DirectoryInfo logicFolder { get; set; }
        public DirectoryInfo moduleFolder { get; set; }
        public bool consistent;         // was the package read from disk consistent with the specifications
        private int size;                      // package size
        public string version;
        /// <summary>
        /// Kept as raw text and left null when the document has no ReleaseDate element;
        /// PublishDate, by contrast, is parsed into _publishDate.
        /// </summary>
        public string releaseDate; 
        /// <summary>
        /// Remains null when the document has no Menu element; otherwise it wraps the tree that has
        /// already been pruned.
        /// </summary>
        public SolveMenu menuTree;
        public FileInfo BasicDoc { get; set; }
        public FileInfo HeaderTemplate { get; set; }
        /// <summary>
        /// Both stay 0 when their elements are absent; menu filtering uses _activePartition, not
        /// these values.
        /// </summary>
        public int securityPartition;
        public int maxSecurityPartition;
        /// <summary>
        /// The caller's partition level, against which LoadMenu and PruneTree compare the
        /// partitions of each group and item.
        /// </summary>
        public int _activePartition;
        /// <summary>
        /// Falls back to the time of construction when the document has no PublishDate element.
        /// </summary>
        public System.DateTime _publishDate;
        public bool UpToDate;
        public string message;


        /// <summary>
        /// class constructor (obtaining PackageDefinition)
        /// </summary>
        public Package(FileInfo packageFile, int ActivePartition)
        {  
            // Defaults are assigned before the try block, so a document that fails part-way still
            // leaves every field defined, and any values parsed before the failure are kept.
            name = "undefined";
            logoFileName = "undefined";
            consistent = false;
            version = "undefined";
            _publishDate = System.DateTime.Now;
            _activePartition = ActivePartition;
            // The folder path is the file path minus its last four characters; for example, a path
            // ending in Demo.abc gives a folder path ending in Demo.
            packageFolder = packageFile.FullName.Substring(0, packageFile.FullName.Length - 4);
            logicFolder = new DirectoryInfo(Path.Combine(packageFolder, "logic"));
            moduleFolder = new DirectoryInfo(Path.Combine(packageFolder, "modules"));
            UpToDate = true;
            message = string.Empty;
            try
            {
                // CloseInput makes disposing the XmlReader also close the StreamReader returned by
                // OpenText.
                using (XmlReader xmlReader = XmlReader.Create(packageFile.OpenText(), new XmlReaderSettings { CloseInput = true }))
                {
                    // MoveToContent skips the declaration, comments and whitespace, so the loop
                    // starts on the root element, which falls into the default case and is stepped
                    // into.
                    xmlReader.MoveToContent();
                    // The Read* calls below already leave the reader on the next node, so the
                    // loop reads on only where nothing was consumed.
                    while (!xmlReader.EOF)
                    {
                        if ((xmlReader.NodeType == XmlNodeType.Element))
                        {
                            switch (xmlReader.Name)
                            {
                                case "ProductName":
                                    // ReadElementString reads text-only content and throws if the
                                    // element has child elements, which ends parsing through the
                                    // catch below.
                                    name = xmlReader.ReadElementString();
                                    break;
                                case "SecurityPartition":
                                    // A value that is not an integer throws here; the catch then
                                    // shows the error and consistent stays false.
                                    securityPartition = xmlReader.ReadElementContentAsInt();
                                    break;
                                case "MaxSecurityPartition":
                                    maxSecurityPartition = xmlReader.ReadElementContentAsInt();
                                    break;
                                case "LogoFileName":
                                    logoFileName = xmlReader.ReadElementString();
                                    break;
                                case "Version":
                                    version = xmlReader.ReadElementString();
                                    break;
                                case "ReleaseDate":
                                    releaseDate = xmlReader.ReadElementString();
                                    break;
                                case "PublishDate":
                                    // The element text must be in XML Schema date-time form, or
                                    // the reader throws.
                                    _publishDate = xmlReader.ReadElementContentAsDateTime();
                                    break;
                                case "Menu":
                                    // LoadMenu consumes the whole subtree reader, and the extra
                                    // Read then moves the outer reader past the Menu element so
                                    // the loop does not see it again.
                                    menuTree = new SolveMenu(LoadMenu(xmlReader.ReadSubtree(), _activePartition, packageFolder), packageFolder);
                                    xmlReader.Read();
                                    break;
                                case "BasicDoc":
                                    // Both document paths are resolved against packageFolder, but
                                    // Path.Combine returns the second path unchanged when that
                                    // path is rooted.
                                    BasicDoc = new FileInfo(Path.Combine(packageFolder, xmlReader.ReadElementString()));
                                    break;
                                case "Template":
                                    HeaderTemplate = new FileInfo(Path.Combine(packageFolder, xmlReader.ReadElementString()));
                                    break;
                                case "Securables":
                                    // Skip passes over the whole Securables element together with
                                    // its children, so no element nested inside it reaches this
                                    // switch.
                                    xmlReader.Skip();
                                    break;
                                case "Message":
                                    message = xmlReader.ReadElementString();
                                    break;
                                default:
                                    // Unlike Skip, Read steps into an unrecognised element, so
                                    // known elements nested inside a wrapper are still found; the
                                    // root element is handled this way too.
                                    xmlReader.Read();
                                    break;
                            }
                        }
                        else
                            xmlReader.Read();
                    }
                }
                // Reached only after the reader has hit the end of the document without throwing.
                consistent = true;
                
            }
            catch (Exception e)
            {
                // On any parse, file or conversion error the user sees the exception text, and the
                // object is still returned with consistent false.
                MessageBox.Show("Error parsing the XML file: " + e.Message, "Torritix Technologies SolVe Desktop", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Stop);
            }
        }



        /// <summary>
        /// Parses the same way as the plain-file constructor, except that the document is decrypted
        /// from packageFile using encryptionKey, name gets a default taken from the file name, and
        /// failures are not reported to the user.
        /// </summary>
        public Package(FileInfo packageFile, int ActivePartition, string encryptionKey)
        {
            // The default name drops the last twelve characters of the file name, while
            // packageFolder drops only six from the full path. For a file named Demo followed by
            // twelve suffix characters, the name is Demo and the folder path ends in Demo plus the
            // first six of those characters.
            name = packageFile.Name.Substring(0, packageFile.Name.Length - 12);
            logoFileName = "undefined";
            consistent = false;
            version = "undefined";
            _publishDate = System.DateTime.Now;
            _activePartition = ActivePartition;
            packageFolder = packageFile.FullName.Substring(0, packageFile.FullName.Length - 6);
            logicFolder = new DirectoryInfo(Path.Combine(packageFolder, "logic"));
            moduleFolder = new DirectoryInfo(Path.Combine(packageFolder, "modules"));
            UpToDate = true;
            message = string.Empty;
            try
            {

                // The key string is converted to bytes and the decrypted content is read as the
                // XML document; a ProductName element later replaces the default name.
                using (XmlReader xmlReader = XmlReader.Create(ValvaRen.Encryption.ReadEncryptedFile(packageFile.FullName, ValvaRen.Encryption.StringToBinArray(encryptionKey))))
                {
                    xmlReader.MoveToContent();
                    while (!xmlReader.EOF)
                    {
                        if ((xmlReader.NodeType == XmlNodeType.Element))
                        {
                            // This dispatch matches the plain-file constructor case for case, and
                            // the two must stay in step for both file kinds to load the same
                            // fields.
                            switch (xmlReader.Name)
                            {
                                case "ProductName":
                                    name = xmlReader.ReadElementString();
                                    break;
                                case "SecurityPartition":
                                    securityPartition = xmlReader.ReadElementContentAsInt();
                                    break;
                                case "MaxSecurityPartition":
                                    maxSecurityPartition = xmlReader.ReadElementContentAsInt();
                                    break;
                                case "LogoFileName":
                                    logoFileName = xmlReader.ReadElementString();
                                    break;
                                case "Version":
                                    version = xmlReader.ReadElementString();
                                    break;
                                case "ReleaseDate":
                                    releaseDate = xmlReader.ReadElementString();
                                    break;
                                case "PublishDate":
                                    _publishDate = xmlReader.ReadElementContentAsDateTime();
                                    break;
                                case "Menu":
                                    menuTree = new SolveMenu(LoadMenu(xmlReader.ReadSubtree(), _activePartition, packageFolder), packageFolder);
                                    xmlReader.Read();
                                    break;
                                case "BasicDoc":
                                    BasicDoc = new FileInfo(Path.Combine(packageFolder, xmlReader.ReadElementString()));
                                    break;
                                case "Template":
                                    HeaderTemplate = new FileInfo(Path.Combine(packageFolder, xmlReader.ReadElementString()));
                                    break;
                                case "Securables":
                                    xmlReader.Skip();
                                    break;
                                case "Message":
                                    message = xmlReader.ReadElementString();
                                    break;
                                default:
                                    xmlReader.Read();
                                    break;
                            }

                        }
                        else
                            xmlReader.Read();
                    }
                }
                // Reached only when the whole document is read; the empty catch below swallows
                // every exception, leaving consistent false without any message.
                consistent = true;

            }
            catch { }
        }




        /// <summary>
        /// Builds the menu tree in document order while tracking the innermost open ItemGroup, then
        /// returns the pruned copy. The constructors pass packageFolder and _activePartition as the
        /// arguments, so reassigning those fields leaves them unchanged.
        /// </summary>
        private SolveMenuGroup LoadMenu(XmlReader xmlReader, int ActivePartition, string PackageFolder)
        {
            // returns a linear list of SolveMenuGroups which contain the menu description excluding procedure groups
            packageFolder = PackageFolder;
            _activePartition = ActivePartition;
            // The innermost ItemGroup whose end tag has not been read yet; null means new entries
            // go under the root.
            SolveMenuGroup openGroup = null;
            // The root keeps SecurityPartition 0, so PruneTree never returns null for it.
            SolveMenuGroup MenuTree = new SolveMenuGroup("root");
            while (xmlReader.Read())
            {
                if (xmlReader.NodeType == XmlNodeType.Element)
                {
                    if (xmlReader.Name == "Item")
                    {
                        // Each item receives packageFolder so that a relative Hyperlink attribute
                        // is resolved against it when assigned.
                        SolveMenuItem item = new SolveMenuItem("Item", packageFolder);
                        //  read attributes
                        int attributeCount = xmlReader.AttributeCount;
                        for (int attributeIndex = 0; attributeIndex < attributeCount; attributeIndex++)
                        {
                            xmlReader.MoveToAttribute(attributeIndex);
                            item.AssignAttribute(xmlReader.Name, xmlReader.Value);
                        }
                        if (openGroup != null)
                            openGroup.Items.Add(item);
                        else
                            MenuTree.Items.Add(item);
                    }
                    else if (xmlReader.Name == "ItemGroup")
                    {
                        // IsEmptyElement must be captured while the reader is still on the
                        // element, before the attribute loop moves it onto the attributes.
                        SolveMenuGroup ItemGroup = new SolveMenuGroup("ItemGroup");
                        //  found group tag: is it self-closing?
                        bool isEmpty = xmlReader.IsEmptyElement;
                        //  read attributes
                        int attributeCount = xmlReader.AttributeCount;
                        for (int attributeIndex = 0; attributeIndex < attributeCount; attributeIndex++)
                        {
                            xmlReader.MoveToAttribute(attributeIndex);
                            ItemGroup.AssignAttribute(xmlReader.Name, xmlReader.Value);
                        }
                        // A self-closing ItemGroup has no end tag to close it, so it is neither
                        // opened nor added and never appears in the menu.
                        if (!isEmpty)
                        { 
                            if (openGroup == null)
                            {
                                MenuTree.Items.Add(ItemGroup);
                                openGroup = ItemGroup;
                            }
                            else
                            {
                                // Nested groups get a Parent link, which the end-tag branch below
                                // follows to step back out; outermost groups keep a null Parent.
                                ItemGroup.Parent = openGroup;
                                openGroup.Items.Add(ItemGroup);
                                openGroup = ItemGroup;
                            }
                        }
                    }
                }
                else if (xmlReader.NodeType == XmlNodeType.EndElement && xmlReader.Name == "ItemGroup" && openGroup != null)
                {
                    // Each ItemGroup end tag returns to the enclosing group; at the outermost level
                    // Parent is null, so later siblings go back under root.
                    openGroup = openGroup.Parent;
                }
                else if (xmlReader.NodeType == XmlNodeType.Text)
                {
                    // Text directly inside an ItemGroup is stored as a string item. Text outside
                    // any group goes under root.
                    (openGroup ?? MenuTree).Items.Add(xmlReader.Value);
                }
            }
            return PruneTree(MenuTree, _activePartition);
        }

        /// <summary>
        /// Returns a new group holding only the entries visible at activePartition, recursing into
        /// subgroups. Item objects are reused rather than copied. It returns null only for a group
        /// whose nonzero SecurityPartition exceeds activePartition.
        /// </summary>
        private SolveMenuGroup PruneTree(SolveMenuGroup menuGroup, int activePartition)
        {
            SolveMenuGroup prunedGroup = new SolveMenuGroup();
            // A SecurityPartition of 0 means unrestricted; for example, with activePartition 2 a
            // group at 3 is dropped, while groups at 0, 1 or 2 are kept.
            if ((menuGroup.SecurityPartition > 0) && (menuGroup.SecurityPartition > activePartition))
            {
                return null;

            }
            else
            {
                // For groups, MaxSecurityPartition is neither copied nor checked, and Parent still
                // points at the group in the unpruned tree.
                prunedGroup.IsExpanded = menuGroup.IsExpanded;
                prunedGroup.Name = menuGroup.Name;
                prunedGroup.Parent = menuGroup.Parent;
                prunedGroup.SecurityPartition = menuGroup.SecurityPartition;
                prunedGroup.Tooltip = menuGroup.Tooltip;
            }
            // Only SolveMenuItem and SolveMenuGroup entries are copied, so the strings added for
            // text nodes are left out of the pruned tree.
            foreach (var entry in menuGroup.Items)
            {
                if (entry.GetType() == typeof(SolveMenuItem))
                {
                    SolveMenuItem item = (SolveMenuItem)entry;
                    // An item is kept when its SecurityPartition is at or below the active
                    // partition and its MaxSecurityPartition is either 0 or at or above the active
                    // one. For example, with active = 3: (2,0) is kept, (2,3) is kept, (2,5) is
                    // kept, (2,2) is dropped and (4,0) is dropped.
                    if (item.SecurityPartition <= activePartition && activePartition <= item.MaxSecurityPartition)
                        prunedGroup.Items.Add(item);
                    else if ((item.SecurityPartition <= activePartition) && (item.MaxSecurityPartition == 0))
                        prunedGroup.Items.Add(item);
                }
                else if (entry.GetType() == typeof(SolveMenuGroup))
                {
                    SolveMenuGroup group = (SolveMenuGroup)entry;
                    // This check excludes every group that the recursive call would reject, so no
                    // null is ever added to Items.
                    if (group.SecurityPartition <= activePartition)
                        prunedGroup.Items.Add(PruneTree(group, activePartition));

                }

            }
            return prunedGroup;
        }


    }

}
