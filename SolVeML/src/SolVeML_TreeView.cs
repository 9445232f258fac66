/*
 * Loads a procedure's XML definition into a WinForms tree and then walks that tree to build the
 * procedure's model objects. Populate reads the XML from the plain file, or otherwise through
 * ReadEncryptedFile from the same path with ".s" appended. AddNode mirrors each child of the XML
 * document as a TreeNode whose Name carries the element name and its attributes as text.
 * GenerateClass then dispatches on those Name prefixes and recurses in document order. Forms,
 * panels, radios and checkboxes are held in fields as the current container, so later elements
 * attach to whichever was parsed most recently. GetSafeLabel and GetNodeAttribute read values back
 * out of the nodes' Text and Name strings.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Xml;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace SolVeML
{
    /// <summary>
    /// Derives from TreeView so the parsed structure is also the visible tree; each TreeNode keeps
    /// the data GenerateClass needs in its Name, its Text and, for text leaves, its Tag.
    /// </summary>
    public class SolVeML_TreeView : TreeView
    {
        /// <summary>
        /// Receives titles, flags, rules, config files and includes. It also supplies the
        /// variables, the active rule type and the logic, module and package folders used to
        /// resolve paths.
        /// </summary>
        private Procedure procedure;
        /// <summary>
        /// Path of the plain XML definition; when it does not exist, Populate reads the same path
        /// with ".s" appended instead.
        /// </summary>
        public System.IO.FileInfo File;
        /// <summary>
        /// Partition number handed to each Document and Media constructor in GenerateClass.
        /// </summary>
        private int _defaultPartition;
        /// <summary>
        /// Chooses between the offline notice panel and the online video panel for video elements.
        /// </summary>
        private bool Offline;
        /// <summary>
        /// Set in the constructor only after GenerateClasses returns, so it is false for the whole
        /// walk.
        /// </summary>
        public bool DoneGeneratingClasses = false;
        /// <summary>
        /// Current form page. Panels, textboxes, markdown and video panels, and form-level
        /// bookmarks, configdefns, docs and media attach to it. It starts as a default page, so
        /// elements seen before any form still have a target.
        /// </summary>
        private ActivityWizardPage _activityWizardPageBeingParsed = new ActivityWizardPage();
        /// <summary>
        /// Current panel; radios, checkboxes, links and questions attach to it, and textbox,
        /// htmlbox, markdown and video elements replace it.
        /// </summary>
        private Panel _panelBeingParsed = new Panel();
        /// <summary>
        /// Current radio: the target of bookmarks, configdefns, docs and media nested under a radio
        /// element. Each radio element replaces it.
        /// </summary>
        private Radio _radioBeingParsed = new Radio();
        /// <summary>
        /// Current checkbox, used like the current radio for elements nested under a checkbox
        /// element.
        /// </summary>
        private Checkbox _checkboxBeingParsed = new Checkbox();

        /// <summary>
        /// Order matters: Populate must fill the tree before GenerateClasses walks it, because the
        /// walk reads nothing but tree nodes.
        /// </summary>
        public SolVeML_TreeView(System.IO.FileInfo file, Procedure PROCEDURE, string encryptionKey, int defaultPartition, bool offline)
        {

            this.procedure = PROCEDURE;
            this.File = file;
            this.Offline = offline;
            this._defaultPartition = defaultPartition;
            this.Populate(encryptionKey);


#region Generate classes
            // Not wrapped in a try, so a FormatException or OverflowException from a numeric value
            // anywhere in the definition ends construction.
            this.GenerateClasses();

            this.DoneGeneratingClasses = true;

#endregion
        }

        /// <summary>
        /// Rebuilds the tree from scratch: one top node labelled PROCEDURE STRUCTURE, under which
        /// AddNode mirrors the children of the XML document itself.
        /// </summary>
        private void Populate(string encryptionKey)
        {
            XmlDocument xml_doc = new XmlDocument();
            // The plain file wins when it exists; otherwise ReadEncryptedFile reads FullName +
            // ".s" using the key converted by StringToBinArray. Both loads sit before the try, so
            // a missing or unreadable file throws to the caller instead of showing the message
            // box.
            if (this.File.Exists)
            {
                xml_doc.Load(this.File.FullName);
            }
            else
            {
                xml_doc.Load(
                    ValvaRen.Encryption.ReadEncryptedFile(
                        this.File.FullName + ".s"
                        , ValvaRen.Encryption.StringToBinArray(encryptionKey)));
            }

            try
            {
                this.Nodes.Clear();
                this.Nodes.Add(new TreeNode("PROCEDURE STRUCTURE"));
                TreeNode tn = new TreeNode();
                tn = this.Nodes[0];
                // SelectNodes("root") on the document finds the document element only when it is
                // named root. Its ParentNode is the XmlDocument, so AddNode starts one level up
                // and also mirrors the XML declaration and any top-level comments. With no root
                // element, Item(0) is null and the exception lands in the catch below.
                XmlNode inXml = xml_doc.SelectNodes("root").Item(0).ParentNode;
                this.AddNode(ref inXml, ref tn);
            }
            catch (Exception e)
            {
                // Any failure while building the tree ends here, including a missing root element.
                // The tree may be left partly filled, and GenerateClasses still runs on whatever
                // was added.
                MessageBox.Show("Error loading product configuration.", "Northwind Systems SolVe Desktop",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Depth-first copy of an XML subtree into tree nodes. An element with children becomes a
        /// node keyed by its name plus attributes. A text node becomes a leaf that carries its
        /// decoded value. Any other childless node, such as an empty element or a comment, becomes
        /// a leaf whose Name and Text are its raw markup.
        /// </summary>
        private void AddNode(ref XmlNode inXmlNode, ref TreeNode inTreeNode)
        {
            if (inXmlNode.HasChildNodes)
            {
                XmlNode xNode;
                TreeNode tNode;
                XmlNodeList nodeList = inXmlNode.ChildNodes;

                for (int i = 0; i <= nodeList.Count - 1; i++)
                {
                    xNode = inXmlNode.ChildNodes[i];
                    string label = xNode.Name;
                    string tag = xNode.Name;
                    // A child element named text also writes its whole InnerText onto the parent's
                    // Text, so a panel whose text is Start shows as panel: Start. Only Text
                    // changes; Name, which GenerateClass matches on, keeps the plain label.
                    if (xNode.Name == "text")
                    {
                        inTreeNode.Text = inTreeNode.Text + ": " + xNode.InnerText;
                    }
                    else
                    {
                        // Attributes is null for nodes that are not elements, such as text nodes
                        // and comments.
                        if (xNode.Attributes != null)
                        {
                            if (xNode.Attributes.Count > 0)
                            {
                                foreach (XmlAttribute attr in xNode.Attributes)
                                {
                                    // Builds the label in the form GetNodeAttribute later parses:
                                    // the name, then space-separated name="value" pairs using each
                                    // attribute's unescaped value. For <form id="f1"
                                    // label="Intro"> the label becomes form id="f1" label="Intro".
                                    // A text element skips this step, so its label is just text
                                    // even if it has attributes.
                                    label = label + " " + attr.Name + "=" + "\"" + attr.InnerText + "\"";
                                    tag = label;
                                }
                            }
                        }
                    }

                    // Add(key, text) puts the label in both Name and Text. Name serves lookups
                    // such as Nodes["text"] and the prefix matching in GenerateClass. For a
                    // childless element, the recursive call below replaces both with the raw
                    // markup.
                    inTreeNode.Nodes.Add(label, tag);
                    // Each pass adds exactly one node, and inTreeNode is always empty when AddNode
                    // is entered. So the i-th XML child and the i-th tree child stay aligned for
                    // this lookup.
                    tNode = inTreeNode.Nodes[i];
                    // Recurses for leaves too, because the leaf branches below set the final Name
                    // and Text.
                    this.AddNode(ref xNode, ref tNode);
                }
            }
            else if (inXmlNode.GetType() == typeof(System.Xml.XmlText))
            {
                // Name keeps the escaped markup; Text is the decoded value that GetSafeLabel reads.
                // Tag marks the node as text, so GenerateClass never takes it for an element.
                inTreeNode.Name = inXmlNode.OuterXml;
                inTreeNode.Text = inXmlNode.Value;
                inTreeNode.Tag = inXmlNode;
            }
            else
            {
                // Childless non-text nodes keep their markup, e.g. <configdefn attribute="a"
                // value="b" />. That is why GenerateClass checks for names starting with "<" when
                // it looks for empty elements, and why attribute values read from them stay
                // escaped.
                inTreeNode.Name = inXmlNode.OuterXml.Trim();
                inTreeNode.Text = inXmlNode.OuterXml.Trim();
            }
        }

        /// <summary>
        /// Starts the walk at the first top-level node only, the PROCEDURE STRUCTURE node from
        /// Populate; an empty tree makes this a no-op.
        /// </summary>
        private void GenerateClasses()
        {
            IEnumerator ieRoot = this.Nodes.GetEnumerator();
            if (ieRoot.MoveNext())
            {
                TreeNode tn = (TreeNode)ieRoot.Current;
                GenerateClass(tn);
            }
        }

        /// <summary>
        /// Visits tn's children in order, builds one model object per recognised element by the
        /// prefix of its Name, then descends into that child before moving to the next. The descent
        /// gives the *BeingParsed fields their meaning: a form is handled before its panels, a
        /// panel before its radios, a radio before its docs and bookmarks. Branches are tested top
        /// to bottom and the first match wins. Any name that begins with a keyword counts as that
        /// keyword.
        /// </summary>
        private void GenerateClass(TreeNode tn)
        {
            IEnumerator ie = tn.Nodes.GetEnumerator();
            // Set by branches that read their whole subtree themselves (rule, xmlconfigfile), so
            // the descent at the end of the loop skips that child.
            bool _childindexset = false;
            while (ie.MoveNext())
            {
                TreeNode ctn = (TreeNode)ie.Current;
                // A text leaf is an element's value, never an element of its own.
                if (ctn.Tag is System.Xml.XmlText)
                {
                    continue;
                }

                // Name rather than Text is matched, because Text may carry an appended ": value"
                // from a text child.
                if (ctn.Name.StartsWith("title"))
                {
                    // The title is the element's decoded content, taken from its first child
                    // through GetSafeLabel.
                    this.procedure.Title = GetSafeLabel(ctn);
                }
                else if (ctn.Name.StartsWith("defaultfilename"))
                {
                    this.procedure.DefaultFileName = GetSafeLabel(ctn);
                }
                else if (ctn.Name.StartsWith("notoc"))
                {
                    // Presence alone sets the flag; the element's content is not read.
                    this.procedure.Notoc = true;
                }
                else if (ctn.Name.ToLower().StartsWith("allowmodulerepeat"))
                {
                    // Only this check lowercases the name, so AllowModuleRepeat matches in any
                    // letter case.
                    this.procedure.AllowModuleRepeat = true;
                }
                else if (ctn.Name.StartsWith("include"))
                {
                    // The included file's name is resolved against the procedure's LogicFolder;
                    // Path.Combine returns the name unchanged if it is already rooted.
                    this.procedure.Include(new FileInfo(Path.Combine(this.procedure.LogicFolder.FullName, GetSafeLabel(ctn))));
                }
                else if (ctn.Name.Split(' ')[0].Equals("rule"))
                {
                    // A rule reads its own subtree here, because actions and criteria nest two
                    // levels down. The first word of the name must be exactly rule, so a name such
                    // as rules does not match.
                    DesktopRule currentRule = new DesktopRule();
                    // Empty when the rule has no kbsolutionID attribute; the value is lowercased
                    // before it reaches RuleAction.
                    string kbArticleID = GetNodeAttribute("kbsolutionID", ctn);
                    foreach (TreeNode tr_child in ctn.Nodes)
                    {
                        if (tr_child.Name.ToLower().StartsWith("description"))
                        {
                            currentRule.Description = GetSafeLabel(tr_child);
                        }
                        else if (tr_child.Name.ToLower().StartsWith("actions"))
                        {
                            foreach (TreeNode action in tr_child.Nodes)
                            {
                                // Actions with no child nodes are skipped, and that includes every
                                // empty element leaf.
                                if (action.Nodes.Count != 0)
                                {
                                    // Text, not Name, is compared as a whole, so this matches only
                                    // an action element with no attributes and no text child. A
                                    // sendtoengine action is kept only while one of the engine
                                    // rule types is active. Otherwise none of the three branches
                                    // accepts it, and it is dropped.
                                    if (action.Text.ToLower() == "sendtoengine" && RunningEngineRules())
                                    {
                                        currentRule.Actions.Add(new SendToEngineAction(action));
                                    }
                                    else if (action.Text.ToLower() == "opencca")
                                    {
                                        if (kbArticleID.ToLower() == "")
                                        {
                                            // Both non-engine branches build the same RuleAction
                                            // from the action's content and label, adding the
                                            // lowercased kbsolutionID only when one was given.
                                            currentRule.Actions.Add(new RuleAction(GetSafeLabel(action), action.Text));
                                        }
                                        else
                                        {
                                            currentRule.Actions.Add(
                                                new RuleAction(
                                                    GetSafeLabel(action),
                                                    action.Text,
                                                    kbArticleID.ToLower()
                                                )
                                            );
                                        }
                                    }
                                    else if (action.Text.ToLower() != "sendtoengine" && action.Text.ToLower() != "opencca")
                                    {
                                        if (kbArticleID.ToLower() == "")
                                        {
                                            currentRule.Actions.Add(new RuleAction(GetSafeLabel(action), action.Text));
                                        }
                                        else
                                        {
                                            currentRule.Actions.Add(
                                                new RuleAction(
                                                    GetSafeLabel(action),
                                                    action.Text,
                                                    kbArticleID.ToLower()
                                                )
                                            );
                                        }
                                    }
                                }
                            }
                        }
                        else if (tr_child.Name.ToLower().StartsWith("criteria"))
                        {
                            foreach (TreeNode condition in tr_child.Nodes)
                            {
                                // Each child of criteria becomes one condition. An attribute child
                                // sets its attribute and each value child appends a value, so one
                                // condition can hold several values.
                                CcaRuleCondition thisCondition = new CcaRuleCondition();
                                foreach (TreeNode tn_child in condition.Nodes)
                                {
                                    if (tn_child.Name.ToLower().StartsWith("attribute"))
                                    {
                                        thisCondition.Attribute = GetSafeLabel(tn_child);
                                    }
                                    else if (tn_child.Name.ToLower().StartsWith("value"))
                                    {
                                        thisCondition.Value.Add(GetSafeLabel(tn_child));
                                    }
                                }

                                // Conditions are added even when no attribute or value child was
                                // found.
                                currentRule.Conditions.Add(thisCondition);
                            }
                        }
                    }

                    // A rule with no surviving action is discarded, along with its conditions and
                    // description.
                    if (currentRule.Actions.Count > 0)
                    {
                        this.procedure.AllDesktopRules.Add(currentRule);
                    }

                    _childindexset = true;
                }
                else if (ctn.Name.StartsWith("xmlconfigfile"))
                {
                    // Reads the five fields from child elements matched by case-insensitive
                    // prefix; other children are ignored.
                    Xmlconfigfile thisConfigFile = new Xmlconfigfile();
                    foreach (TreeNode urtn_child in ctn.Nodes)
                    {
                        if (urtn_child.Name.ToLower().StartsWith("sourceid"))
                        {
                            // Dots are removed from the source id, so a.b.c is stored as abc.
                            thisConfigFile.Sourceid = GetSafeLabel(urtn_child).Replace(".", string.Empty);
                        }
                        else if (urtn_child.Name.ToLower().StartsWith("label"))
                        {
                            thisConfigFile.Label = GetSafeLabel(urtn_child);
                        }
                        else if (urtn_child.Name.ToLower().StartsWith("description"))
                        {
                            thisConfigFile.Description = GetSafeLabel(urtn_child);
                        }
                        else if (urtn_child.Name.ToLower().StartsWith("defaultname"))
                        {
                            thisConfigFile.DefaultName = GetSafeLabel(urtn_child);
                        }
                        else if (urtn_child.Name.ToLower().StartsWith("defaultextension"))
                        {
                            thisConfigFile.DefaultExtension = GetSafeLabel(urtn_child);
                        }
                    }

                    // The file is registered only if all five children were found. GetSafeLabel
                    // never returns null, so a child that is present but empty still passes its
                    // check.
                    if (thisConfigFile.Sourceid != null && thisConfigFile.Label != null &&
                        thisConfigFile.Description != null && thisConfigFile.DefaultName != null &&
                        thisConfigFile.DefaultExtension != null)
                    {
                        this.procedure.ConfigurationFiles.Add(thisConfigFile);
                    }

                    _childindexset = true;
                }
                else if (ctn.Name.StartsWith("form"))
                {
                    // Empty when the form has no id attribute.
                    string _formid = GetNodeAttribute("id", ctn);
                    // A form with id GENERATE creates no page, so its children, reached by the
                    // descent below, attach to the page that was current before it.
                    if (_formid != "GENERATE")
                    {
                        _activityWizardPageBeingParsed =
                        new ActivityWizardPage(
                            _formid,
                            this.procedure)
                        {
                            nextformid = GetNodeAttribute("nextformid", ctn),
                            Label = GetNodeAttribute("label", ctn),
                            treenode = ctn
                        };
                    }
                }
                else if (ctn.Name.StartsWith("panel"))
                {
                    // The caption is the content of the panel's text child. Nodes["text"] returns
                    // the first child keyed text, and a missing child yields an empty caption
                    // through GetSafeLabel's null check.
                    _panelBeingParsed = new Panel(
                        GetSafeLabel(ctn.Nodes["text"]),
                        _activityWizardPageBeingParsed);
                    // The flags are set only by yes in any letter case; any other value leaves
                    // them at the Panel defaults.
                    if (GetNodeAttribute("branches", ctn).ToLower() == "yes")
                    {
                        _panelBeingParsed.branches = true;
                    }
                    if (GetNodeAttribute("required", ctn).ToLower() == "yes")
                    {
                        _panelBeingParsed.required = true;
                    }

                    if (GetNodeAttribute("height", ctn).Length > 0)
                    {
                        _panelBeingParsed.PanelHeight = Convert.ToDouble(GetNodeAttribute("height", ctn));
                    }

                    if (GetNodeAttribute("width", ctn).Length > 0)
                    {
                        _panelBeingParsed.PanelWidth = Convert.ToDouble(GetNodeAttribute("width", ctn));
                    }

                    _panelBeingParsed.disablerof_string = GetNodeAttribute("disablerof", ctn);
                    _panelBeingParsed.treenode = ctn;
                }
                else if (ctn.Name.StartsWith("radio"))
                {
                    // Radios read most settings from child elements rather than attributes;
                    // disablerof is the only attribute read.
                    string _text = GetSafeLabel(ctn.Nodes["text"]);

                    _radioBeingParsed = new Radio(_text, _panelBeingParsed);

                    if (ctn.Nodes["branchformid"] != null)
                    {
                        _radioBeingParsed.Branchformid = GetSafeLabel(ctn.Nodes["branchformid"]);
                    }
                    if (ctn.Nodes["branchdependencies"] != null)
                    {
                        _radioBeingParsed.Branchdependencies = GetSafeLabel(ctn.Nodes["branchdependencies"]);
                    }

                    // checked and selected both work: either one equal to yes sets the default,
                    // and neither can clear it.
                    if (ctn.Nodes["checked"] != null)
                    {
                        if (GetSafeLabel(ctn.Nodes["checked"]).ToLower() == "yes")
                        {
                            _radioBeingParsed.CheckedByDefault = true;
                        }
                    }
                    if (ctn.Nodes["selected"] != null)
                    {
                        if (GetSafeLabel(ctn.Nodes["selected"]).ToLower() == "yes")
                        {
                            _radioBeingParsed.CheckedByDefault = true;
                        }
                    }

                    if (ctn.Nodes["tooltip"] != null)
                    {
                        _radioBeingParsed.AddToolTip(GetSafeLabel(ctn.Nodes["tooltip"]));
                    }
                    
                    if (ctn.Nodes["requires"] != null)
                    {
                        _radioBeingParsed.Requires = GetSafeLabel(ctn.Nodes["requires"]);
                    }
                    if (ctn.Nodes["securitypartition"] != null)
                    {
                        // The partition child must hold an integer; non-numeric or empty content
                        // makes Convert.ToInt32 throw FormatException out of the walk.
                        _radioBeingParsed.SecurityPartition = Convert.ToInt32(GetSafeLabel(ctn.Nodes["securitypartition"]));
                    }
                    if (ctn.Nodes["maxsecuritypartition"] != null)
                    {
                        _radioBeingParsed.MaxSecurityPartition = Convert.ToInt32(GetSafeLabel(ctn.Nodes["maxsecuritypartition"]));
                    }
                    foreach (TreeNode child in ctn.Nodes)
                    {
                        // A popup with content shows up as a node named popup. An empty popup
                        // element is a markup leaf whose Name starts with <popup. Both forms are
                        // accepted here, and the empty one gets an empty body.
                        if (child.Name.StartsWith("popup") || child.Name.StartsWith("<popup"))
                        {
                            string _title = GetNodeAttribute("title", child);
                            if (String.IsNullOrEmpty(_title))
                            {
                                // Title defaults to Unsupported Activity and action to close when
                                // the attributes are absent or empty.
                                _title = "Unsupported Activity";
                            }
                            string _action = GetNodeAttribute("action", child);
                            if (String.IsNullOrEmpty(_action))
                            {
                                _action = "close";
                            }
                            _radioBeingParsed.AddPopUp(GetSafeLabel(child), _title, _action);
                        }
                        else
                        {
                            // configdefn and xmlprepopulateboolean are handled here only as empty
                            // elements. A configdefn with content is reached by the descent
                            // instead and handled by the configdefn branch, with this radio as its
                            // parent.
                            if (child.Name.StartsWith("<configdefn"))
                            {
                                ConfigDefinition.AddConfigDefnToRadio(
                                    ref _radioBeingParsed,
                                    GetNodeAttribute("attribute", child),
                                    GetNodeAttribute("value", child)
                                );

                            }
                            else if (child.Name.StartsWith("<xmlprepopulateboolean"))
                            {
                                // A later xmlprepopulateboolean under the same radio replaces an
                                // earlier one.
                                _radioBeingParsed.PopulateFromHere = new XmlPrepopulateBoolean(
                                    sourceId: GetNodeAttribute("sourceid", child),
                                    xpath: GetNodeAttribute("xpath", child),
                                    action: GetNodeAttribute("action", child)
                                );
                            }
                        }
                    }

                    _radioBeingParsed.DisablerofString = GetNodeAttribute("disablerof", ctn);
                    _radioBeingParsed.Treenode = ctn;
                }
                else if (ctn.Name.StartsWith("checkbox"))
                {
                    string _text = GetSafeLabel(ctn.Nodes["text"]);
                    // disablerof is applied in the initializer here, while the radio branch sets
                    // it after reading its children.
                    _checkboxBeingParsed = new Checkbox(_text, _panelBeingParsed)
                    {
                        DisablerofString = GetNodeAttribute("disablerof", ctn)
                    };

                    if (ctn.Nodes["checked"] != null)
                    {
                        if (GetSafeLabel(ctn.Nodes["checked"]).ToLower() == "yes")
                        {
                            _checkboxBeingParsed.CheckedByDefault = true;
                        }
                    }
                    if (ctn.Nodes["selected"] != null)
                    {
                        if (GetSafeLabel(ctn.Nodes["selected"]).ToLower() == "yes")
                        {
                            _checkboxBeingParsed.CheckedByDefault = true;
                        }
                    }

                    if (ctn.Nodes["tooltip"] != null)
                    {
                        _checkboxBeingParsed.AddToolTip(GetSafeLabel(ctn.Nodes["tooltip"]));
                    }

                    if (ctn.Nodes["requires"] != null)
                    {
                        _checkboxBeingParsed.Requires = GetSafeLabel(ctn.Nodes["requires"]);
                    }
                    if (ctn.Nodes["securitypartition"] != null)
                    {
                        _checkboxBeingParsed.SecurityPartition = Convert.ToInt32(GetSafeLabel(ctn.Nodes["securitypartition"]));
                    }
                    if (ctn.Nodes["maxsecuritypartition"] != null)
                    {
                        _checkboxBeingParsed.MaxSecurityPartition = Convert.ToInt32(GetSafeLabel(ctn.Nodes["maxsecuritypartition"]));
                    }

                    foreach (TreeNode child in ctn.Nodes)
                    {
                        // Only popups with content match here; an empty popup element, whose Name
                        // starts with <popup, is not added to a checkbox.
                        if (child.Name.StartsWith("popup"))
                        {
                            string _title = GetNodeAttribute("title", child);
                            if (String.IsNullOrEmpty(_title))
                            {
                                _title = "Unsupported Activity";
                            }
                            string _action = GetNodeAttribute("action", child);
                            if (String.IsNullOrEmpty(_action))
                            {
                                _action = "close";
                            }
                            _checkboxBeingParsed.AddPopUp(GetSafeLabel(child), _title, _action);
                        }
                        else
                        {
                            if (child.Name.StartsWith("<configdefn"))
                            {
                                ConfigDefinition.AddConfigDefnToCheckbox(
                                    ref _checkboxBeingParsed,
                                    GetNodeAttribute("attribute", child),
                                    GetNodeAttribute("value", child)
                                );

                            }
                            else if (child.Name.StartsWith("<xmlprepopulateboolean"))
                            {
                                _checkboxBeingParsed.PopulateFromHere = new XmlPrepopulateBoolean(
                                    sourceId: GetNodeAttribute("sourceid", child),
                                    xpath: GetNodeAttribute("xpath", child),
                                    action: GetNodeAttribute("action", child)
                                );
                            }
                        }
                    }

                    _checkboxBeingParsed.Treenode = ctn;
                }
                else if (ctn.Name.StartsWith("link"))
                {
                    Link _link;
                    string url;
                    // Values starting with http or ftp, which includes https and ftps, are used as
                    // given; anything else is treated as relative to the package folder.
                    if (GetSafeLabel(ctn.Nodes["url"]).StartsWith("http") || GetSafeLabel(ctn.Nodes["url"]).StartsWith("ftp"))
                    {
                        url = GetSafeLabel(ctn.Nodes["url"]);
                    }
                    else
                    {
                        // Double quotes are stripped and the path is joined with a backslash:
                        // folder pkg and url guide.pdf give pkg\guide.pdf. A null PackageFolder
                        // yields a leading backslash, and a missing url child yields the folder
                        // followed by a backslash.
                        url = this.procedure.PackageFolder?.ToString() + "\\" + GetSafeLabel(ctn.Nodes["url"]).Replace("\"", "");
                    }

                    if (ctn.Nodes["terminates"] != null) 
                    {
                        // Only the exact lowercase string true makes the link terminate; True or
                        // yes do not.
                        if (GetSafeLabel(ctn.Nodes["terminates"]) == "true")
                        {
                            _link = new Link(url, GetSafeLabel(ctn.Nodes["text"]), true, _panelBeingParsed);
                        }
                        else
                        {
                            _link = new Link(url, GetSafeLabel(ctn.Nodes["text"]), false, _panelBeingParsed);
                        }

                    }
                    else
                    {
                        _link = new Link(url, GetSafeLabel(ctn.Nodes["text"]), false, _panelBeingParsed);
                    }

                    if (ctn.Nodes["tooltip"] != null)
                    {
                        _link.AddToolTip(GetSafeLabel(ctn.Nodes["tooltip"]));
                    }
                    if (ctn.Nodes["securitypartition"] != null)
                    {
                        _link.SecurityPartition = Convert.ToInt32(GetSafeLabel(ctn.Nodes["securitypartition"]));
                    }
                    if (ctn.Nodes["maxsecuritypartition"] != null)
                    {
                        _link.MaxSecurityPartition = Convert.ToInt32(GetSafeLabel(ctn.Nodes["maxsecuritypartition"]));
                    }
                    _link.Treenode = ctn;
                }
                else if (ctn.Name.StartsWith("bookmark"))
                {
                    SolVeML.bookmark _bookmark = null;
                    // The owner is chosen by the parent node's name, and the matching *BeingParsed
                    // field supplies it. That field holds the parent because the parent was
                    // dispatched just before its children were walked. A bookmark under any other
                    // element is ignored.
                    if (ctn.Parent.Name.StartsWith("radio"))
                    {
                        _bookmark = new bookmark(GetNodeAttribute("bookmarklabel", ctn), _radioBeingParsed);
                    }
                    else
                    {
                        if (ctn.Parent.Name.StartsWith("checkbox"))
                        {

                            _bookmark = new bookmark(GetNodeAttribute("bookmarklabel", ctn), _checkboxBeingParsed);

                        }
                        else
                        {
                            if (ctn.Parent.Name.StartsWith("form"))
                            {

                                _bookmark = new bookmark(GetNodeAttribute("bookmarklabel", ctn), _activityWizardPageBeingParsed);

                            }
                        }
                    }

                    if (_bookmark != null)
                    {
                        string _role = GetNodeAttribute("role", ctn);
                        _bookmark.requires = GetNodeAttribute("requires", ctn);
                        if (_role.Length > 0)
                        {
                            // An empty role attribute leaves whatever role the bookmark
                            // constructor set, and the switch tests that value.
                            _bookmark.role = Convert.ToString(_role);
                        }

                        // addtext stores the element's content as text; adddoc resolves it as a
                        // file under ModulesFolder; other roles take no content.
                        switch (_bookmark.role)
                        {
                            case "addtext":
                                _bookmark.textToInsert = GetSafeLabel(ctn);
                                break;
                            case "adddoc":
                                _bookmark.docToInsert = new FileInfo(
                                    this.procedure.ModulesFolder + "\\" + GetSafeLabel(ctn));
                                break;
                        }

                        string _partition = GetNodeAttribute("securitypartition", ctn);
                        if (_partition.Length > 0)
                        {
                            // Bookmark partitions go through Convert.ToInt16, so values outside
                            // -32768 to 32767 throw OverflowException, while other elements use
                            // 32-bit conversions.
                            _bookmark.SecurityPartition = Convert.ToInt16(_partition);
                        }
                        string _maxPartition = GetNodeAttribute("maxsecuritypartition", ctn);
                        if (_maxPartition.Length > 0)
                        {
                            _bookmark.MaxSecurityPartition = Convert.ToInt16(_maxPartition);
                        }

                        _bookmark.treenode = ctn;
                    }
                }
                else if (ctn.Name.StartsWith("configdefn"))
                {
                    // Reached only for configdefn elements with content, since empty ones become
                    // markup leaves whose Name starts with "<". The current object is passed by
                    // ref, so the callee may replace it. Under any parent other than radio,
                    // checkbox or form, the element is ignored.
                    if (ctn.Parent.Name.StartsWith("radio"))
                    {
                        ConfigDefinition.AddConfigDefnToRadio(
                            ref _radioBeingParsed,
                            GetNodeAttribute("attribute", ctn),
                            GetNodeAttribute("value", ctn)
                        );
                    }
                    else if (ctn.Parent.Name.StartsWith("checkbox"))
                    {
                        ConfigDefinition.AddConfigDefnToCheckbox(
                            ref _checkboxBeingParsed,
                            GetNodeAttribute("attribute", ctn),
                            GetNodeAttribute("value", ctn)
                        );
                    }
                    else if (ctn.Parent.Name.StartsWith("form"))
                    {
                        ConfigDefinition.AddConfigDefnToForm(
                            ref _activityWizardPageBeingParsed,
                            GetNodeAttribute("attribute", ctn),
                            GetNodeAttribute("value", ctn)
                        );
                    }
                }
                else if (ctn.Name.StartsWith("doc") || ctn.Name.StartsWith("docx"))
                {
                    SolVeML.Document _doc = null;
                    string relative_path_from_string = GetSafeLabel(ctn);
                    string file_name = "";
                    // The content may embed variables between % signs. Every segment except the
                    // last is looked up by Variable.Text and replaced by its Location; segments
                    // with no match are dropped; the last segment is appended as is. For
                    // MODS%sub\a.docx with a variable MODS whose Location is x\, the result is
                    // x\sub\a.docx. Without any %, the content is used unchanged.
                    string[] pathElement = relative_path_from_string.Split('%');
                    if (pathElement.Length > 1)
                    {
                        for (int i = 0; i < pathElement.Length - 1; i++)
                        {
                            // Matching uses AllVariables as it stands when this element is
                            // reached; if several variables share a Text, each Location is
                            // appended.
                            foreach (Variable variable in this.procedure.AllVariables)
                            {
                                if (pathElement[i] == variable.Text)
                                {
                                    file_name = file_name + variable.Location;
                                }
                            }
                        }
                    }
                    file_name = file_name + pathElement[pathElement.Length - 1];

                    // The owner follows the parent's name just as for bookmarks; a doc under any
                    // other element is not created.
                    if (ctn.Parent.Name.StartsWith("radio"))
                    {
                        // If FileInfo rejects the module path as too long, a message is shown and
                        // _doc stays null. The attributes below are then skipped and the walk goes
                        // on.
                        try
                        {
                            _doc = new Document(
                            new FileInfo(this.procedure.ModulesFolder + "\\" + file_name),
                            _defaultPartition,
                            _radioBeingParsed);
                        }
                        catch (PathTooLongException pe)
                        {
                            MessageBox.Show("The path is too long for the following module: " + this.procedure.ModulesFolder + "\\" + file_name);
                        }
                    }
                    else if (ctn.Parent.Name.StartsWith("checkbox"))
                    {
                        try
                        {
                            _doc = new Document(
                            new FileInfo(this.procedure.ModulesFolder + "\\" + file_name),
                            _defaultPartition,
                            _checkboxBeingParsed);
                        }
                        catch (PathTooLongException pe)
                        {
                            MessageBox.Show("The path is too long for the following module: " + this.procedure.ModulesFolder + "\\" + file_name);
                        }
                    }
                    else if (ctn.Parent.Name.StartsWith("form"))
                    {
                        try
                        {
                            _doc = new Document(
                            new FileInfo(this.procedure.ModulesFolder + "\\" + file_name),
                            _defaultPartition,
                            _activityWizardPageBeingParsed);
                        }
                        catch (PathTooLongException pe)
                        {
                            MessageBox.Show("The path is too long for the following module: " + this.procedure.ModulesFolder + "\\" + file_name);
                        }
                    }

                    // Attributes are applied only to a document that was created.
                    if (_doc != null)
                    {
                        string _sequence = GetNodeAttribute("seq", ctn);
                        if (_sequence.Length > 0)
                        {
                            // seq is parsed with Convert.ToSingle, so a fractional order such as
                            // 1.5 is allowed; non-numeric text throws.
                            _doc.seq = Convert.ToSingle(_sequence);
                        }
                        string _partition = GetNodeAttribute("securitypartition", ctn);
                        if (_partition.Length > 0)
                        {
                            _doc.securityPartition = Convert.ToInt32(_partition);
                        }
                        string _maxPartition = GetNodeAttribute("maxsecuritypartition", ctn);
                        if (_maxPartition.Length > 0)
                        {
                            _doc.maxsecurityPartition = Convert.ToInt32(_maxPartition);
                        }
                        _doc.requires = GetNodeAttribute("requires", ctn);
                        _doc.treenode = ctn;

                        _doc.PDFtext = GetNodeAttribute("PDFtext", ctn);
                        _doc.htmlzipfile = GetNodeAttribute("HTMLZip", ctn);
                        // The HTMLZip file is resolved under ModulesFolder, and disablelinks is
                        // read only alongside it. Boolean.TryParse accepts true or false in any
                        // case and leaves DisableLinks untouched for any other value.
                        if (_doc.htmlzipfile.Length > 0)
                        {
                            _doc.HTMLZip = new FileInfo(
                            this.procedure.ModulesFolder + "\\" + _doc.htmlzipfile);

                            if (Boolean.TryParse(GetNodeAttribute("disablelinks", ctn), out bool disablelinks))
                            {
                                _doc.DisableLinks = disablelinks;
                            }
                        }
                    }
                }
                else if (ctn.Name.StartsWith("media"))
                {
                    // Uses the doc branch's path resolution and owner choice. It has no
                    // too-long-path handling, so that error propagates out of the walk, and it has
                    // no HTMLZip support.
                    SolVeML.Media _med = null;
                    string relative_path_from_string = GetSafeLabel(ctn);
                    string file_name = "";
                    string[] pathElement = relative_path_from_string.Split('%');
                    if (pathElement.Length > 1)
                    {
                        for (int i = 0; i < pathElement.Length - 1; i++)
                        {
                            foreach (Variable variable in this.procedure.AllVariables)
                            {
                                if (pathElement[i] == variable.Text)
                                {
                                    file_name = file_name + variable.Location;
                                }
                            }
                        }
                    }
                    file_name = file_name + pathElement[pathElement.Length - 1];

                    if (ctn.Parent.Name.StartsWith("radio"))
                    {
                        _med = new Media(new FileInfo(this.procedure.ModulesFolder + "\\" + file_name),
                            _defaultPartition,
                            _radioBeingParsed);
                    }
                    else if (ctn.Parent.Name.StartsWith("checkbox"))
                    {
                        _med = new Media(new FileInfo(this.procedure.ModulesFolder + "\\" + file_name),
                            _defaultPartition,
                            _checkboxBeingParsed);
                    }
                    else if (ctn.Parent.Name.StartsWith("form"))
                    {
                        _med = new Media(new FileInfo(this.procedure.ModulesFolder + "\\" + file_name),
                            _defaultPartition,
                            _activityWizardPageBeingParsed);
                    }

                    if (_med != null)
                    {
                        string _sequence = GetNodeAttribute("seq", ctn);
                        if (_sequence.Length > 0)
                        {
                            _med.seq = Convert.ToSingle(_sequence);
                        }
                        string _partition = GetNodeAttribute("securitypartition", ctn);
                        if (_partition.Length > 0)
                        {
                            _med.securityPartition = Convert.ToInt32(_partition);
                        }
                        string _maxPartition = GetNodeAttribute("maxsecuritypartition", ctn);
                        if (_maxPartition.Length > 0)
                        {
                            _med.maxsecurityPartition = Convert.ToInt32(_maxPartition);
                        }
                        _med.requires = GetNodeAttribute("requires", ctn);
                        _med.treenode = ctn;
                        _med.PDFtext = GetNodeAttribute("PDFtext", ctn);

                    }
                }
                else if (ctn.Name.StartsWith("question"))
                {
                    // Questions count only when their direct parent is a panel element, and they
                    // attach to the current panel. A missing answerbookmark child gives an empty
                    // string.
                    if (ctn.Parent.Name.StartsWith("panel"))
                    {
                        Question _question = new Question(
                            GetSafeLabel(ctn.Nodes["text"]),
                            GetSafeLabel(ctn.Nodes["answerbookmark"]),
                            _panelBeingParsed);

                        foreach (TreeNode child in ctn.Nodes)
                        {
                            if (child.Name.StartsWith("tooltip"))
                            {
                                // Each tooltip child adds its own value.
                                _question.AddToolTip(GetSafeLabel(child));
                            }
                            else
                            {
                                // Only an empty xmlprepopulatestring element matches, because it
                                // must appear as a markup leaf; a later one replaces an earlier
                                // one.
                                if (child.Name.StartsWith("<xmlprepopulatestring"))
                                {
                                    _question.PopulateFromHere = new XmlPrepopulateString(
                                        sourceId: GetNodeAttribute("sourceid", child),
                                        xpath: GetNodeAttribute("xpath", child)
                                    );
                                }
                            }
                        }
                    }
                }
                else if (ctn.Name.StartsWith("path"))
                {

                    // Defines a path variable from its name and location children. The object is
                    // not stored here; the constructor receives the procedure. Later doc and media
                    // paths resolve their segments against AllVariables.
                    SolVeML.Variable _variable = new Variable(
                        GetSafeLabel(ctn.Nodes["name"]),
                        GetSafeLabel(ctn.Nodes["location"]),
                        procedure)
                    {
                        Treenode = ctn
                    };
                }
                else if (ctn.Name.StartsWith("textbox"))
                {
                    // Size and partitions default to 0 when their attributes are absent; present
                    // values are converted and throw if non-numeric.
                    double _height = 0;
                    if (GetNodeAttribute("height", ctn).Length > 0)
                    {
                        _height = Convert.ToDouble(GetNodeAttribute("height", ctn));
                    }
                    double _width = 0;
                    if (GetNodeAttribute("width", ctn).Length > 0)
                    {
                        _width = Convert.ToDouble(GetNodeAttribute("width", ctn));
                    }
                    int _partition = 0;
                    if (GetNodeAttribute("securitypartition", ctn).Length > 0)
                    {
                        _partition = Convert.ToInt32(GetNodeAttribute("securitypartition", ctn));
                    }
                    int _maxpartition = 0;
                    if (GetNodeAttribute("maxsecuritypartition", ctn).Length > 0)
                    {
                        _maxpartition = Convert.ToInt32(GetNodeAttribute("maxsecuritypartition", ctn));
                    }
                    // The new panel replaces the current one, so the radios, checkboxes and links
                    // that follow attach to it. Its content file is the element's text joined to
                    // ModulesFolder.
                    _panelBeingParsed = new SolVeML.Panel(GetNodeAttribute("label", ctn),
                        new System.IO.FileInfo(Path.Combine(this.procedure.ModulesFolder.ToString(),
                            GetSafeLabel(ctn))),
                        _height,
                        _width,
                        _partition,
                        _maxpartition,
                        _activityWizardPageBeingParsed)
                    {
                        treenode = ctn
                    };

                    _panelBeingParsed.PanelType = PanelType.texbox;
                }
                else if (ctn.Name.StartsWith("htmlbox"))
                {
                    double _height = 0;
                    if (GetNodeAttribute("height", ctn).Length > 0)
                    {
                        _height = Convert.ToDouble(GetNodeAttribute("height", ctn));
                    }
                    double _width = 0;
                    if (GetNodeAttribute("width", ctn).Length > 0)
                    {
                        _width = Convert.ToDouble(GetNodeAttribute("width", ctn));
                    }
                    // htmlbox, the markdown panels and the video panels pass the tree node itself
                    // instead of a file, together with the package folder string. PackageFolder
                    // must be set here, since ToString is called on it directly.
                    _panelBeingParsed = new SolVeML.Panel(
                        GetNodeAttribute("label", ctn),
                        ctn,
                        _height,
                        _width,
                        _activityWizardPageBeingParsed,
                        this.procedure.PackageFolder.ToString(),
                        PanelType.htmlbox)
                    {
                        treenode = ctn
                    };

                    _panelBeingParsed.PanelType = PanelType.htmlbox;
                }
                else if (ctn.Name.StartsWith("externalmarkdown"))
                {
                    int _partition = 0;
                    if (GetNodeAttribute("securitypartition", ctn).Length > 0)
                    {
                        _partition = Convert.ToInt32(GetNodeAttribute("securitypartition", ctn));
                    }
                    int _maxpartition = 0;
                    if (GetNodeAttribute("maxsecuritypartition", ctn).Length > 0)
                    {
                        _maxpartition = Convert.ToInt32(GetNodeAttribute("maxsecuritypartition", ctn));
                    }
                    // Same as textbox, except the size is fixed at 0 by 0.
                    _panelBeingParsed = new SolVeML.Panel(GetNodeAttribute("label", ctn),
                        new System.IO.FileInfo(Path.Combine(this.procedure.ModulesFolder.ToString(),
                            GetSafeLabel(ctn))),
                        0,
                        0,
                        _partition,
                        _maxpartition,
                        _activityWizardPageBeingParsed)
                    {
                        treenode = ctn
                    };

                    _panelBeingParsed.PanelType = PanelType.externalmarkdown;

                }
                else if (ctn.Name.StartsWith("inlinemarkdown"))
                {
                    // Unlike externalmarkdown, partitions are applied as properties after
                    // construction.
                    _panelBeingParsed = new SolVeML.Panel(
                        GetNodeAttribute("label", ctn),
                        ctn,
                        0,
                        0,
                        _activityWizardPageBeingParsed,
                        this.procedure.PackageFolder.ToString(),
                        PanelType.inlinemarkdown)
                    {
                        treenode = ctn
                    };

                    _panelBeingParsed.PanelType = PanelType.inlinemarkdown;
                    if (GetNodeAttribute("securitypartition", ctn).Length > 0)
                    {
                        _panelBeingParsed.SecurityPartition = Convert.ToInt32(GetNodeAttribute("securitypartition", ctn));
                    }
                    if (GetNodeAttribute("maxsecuritypartition", ctn).Length > 0)
                    {
                        _panelBeingParsed.MaxSecurityPartition = Convert.ToInt32(GetNodeAttribute("maxsecuritypartition", ctn));
                    }
                }
                else if (ctn.Name.StartsWith("video") && ctn.Parent.Name.StartsWith("form"))
                {
                    // Only videos directly under a form reach here. Offline, the panel keeps the
                    // label attribute and shows a fixed markdown notice in place of the video;
                    // online, the label is empty. Both read partitions from child elements, not
                    // attributes.
                    if (Offline)
                    {
                        // Offline mode
                        _panelBeingParsed = new Panel(
                            GetNodeAttribute("label", ctn),
                            ctn,
                            0,
                            0,
                            _activityWizardPageBeingParsed,
                            this.procedure.PackageFolder.ToString(),
                            PanelType.offlinevideo)
                        {
                            treenode = ctn
                        };

                        _panelBeingParsed.markdown = "## Video content unavailable" + Environment.NewLine +
                                                     "### Video content is currently unavailable as SolVe Desktop does not have an active internet connection." + Environment.NewLine + "### Resolve network connectivity issue and restart SolVe Desktop to view content.";
                        if (ctn.Nodes["securitypartition"] != null)
                        {
                            _panelBeingParsed.SecurityPartition = Convert.ToInt32(GetSafeLabel(ctn.Nodes["securitypartition"]));
                        }
                        if (ctn.Nodes["maxsecuritypartition"] != null)
                        {
                            _panelBeingParsed.MaxSecurityPartition = Convert.ToInt32(GetSafeLabel(ctn.Nodes["maxsecuritypartition"]));
                        }
                    }
                    else
                    {
                        // Online mode

                        _panelBeingParsed = new Panel(
                            "",
                            ctn,
                            0,
                            0,
                            _activityWizardPageBeingParsed,
                            this.procedure.PackageFolder.ToString(),
                            PanelType.video)
                        {
                            treenode = ctn
                        };

                        if (ctn.Nodes["securitypartition"] != null)
                        {
                            _panelBeingParsed.SecurityPartition = Convert.ToInt32(GetSafeLabel(ctn.Nodes["securitypartition"]));
                        }
                        if (ctn.Nodes["maxsecuritypartition"] != null)
                        {
                            _panelBeingParsed.MaxSecurityPartition = Convert.ToInt32(GetSafeLabel(ctn.Nodes["maxsecuritypartition"]));
                        }
                    }


                }

                // GetNodeCount(true) > 0 simply means the child has children. The descent runs
                // after the child's own branch, which lets its nested elements see the current
                // form, panel, radio and checkbox. rule and xmlconfigfile skip it because they
                // already read their subtree.
                if (ctn.GetNodeCount(true) > 0 && _childindexset == false)
                {
                    this.GenerateClass(ctn);
                }
                else
                {
                    // Resetting in the same iteration keeps the skip from carrying over to the
                    // next sibling.
                    _childindexset = false;
                }
            }
        }

        /// <summary>
        /// Rebuilds markup from a subtree: a leaf returns its Text, and an inner node becomes
        /// &lt;Text&gt;, then its children, then a closing tag named by the first word of Text. A
        /// node labelled p class="x" with a leaf Hi gives &lt;p class="x"&gt;Hi&lt;/p&gt;. Text
        /// leaves add decoded values, so &amp; is not escaped again, and empty elements add their
        /// original markup. A ": value" appended from a text child ends up inside the opening tag.
        /// </summary>
        private string GetHTMLfrom(TreeNode ctn)
        {
            string _htmlBeingConstructed = "";
            if (ctn.Nodes.Count == 0)
            {
                return ctn.Text;
            }
            else
            {
                _htmlBeingConstructed = _htmlBeingConstructed + "<" + ctn.Text + ">";
                foreach (TreeNode child in ctn.Nodes)
                {
                    _htmlBeingConstructed += GetHTMLfrom(child);
                }
                // Attribute pairs follow the first space, so only the element name goes into the
                // closing tag.
                if (ctn.Text.Contains(" "))
                {
                    _htmlBeingConstructed = _htmlBeingConstructed + "</" + ctn.Text.Substring(0, ctn.Text.IndexOf(' ')) + ">";
                }
                else
                {
                    _htmlBeingConstructed = _htmlBeingConstructed + "</" + ctn.Text + ">";
                }

                return _htmlBeingConstructed;
            }
        }

        #region "Helpers"

        /// <summary>
        /// True only for the CCA5 rule type.
        /// </summary>
        private bool RunningCCA5Rules()
        {
            return this.procedure.ActiveRules ==
                   SharedTypes.ActiveRuleType.CCA5;
        }

        /// <summary>
        /// True for any of the four engine rule types; GenerateClass uses it to decide whether
        /// sendtoengine actions are kept.
        /// </summary>
        private bool RunningEngineRules()
        {
            return this.procedure.ActiveRules == SharedTypes.ActiveRuleType.SolVeEngineTest
                   || this.procedure.ActiveRules ==
                   SharedTypes.ActiveRuleType.SolVeEngineTraining
                   || this.procedure.ActiveRules == SharedTypes.ActiveRuleType.SolVeEngineProd
                   || this.procedure.ActiveRules == SharedTypes.ActiveRuleType.SolVeEngineTestB;
        }


        /// <summary>
        /// Returns an element's value as the Text of its first child node, which for plain content
        /// is the decoded text leaf, so A &amp;amp; B becomes A &amp; B. A null node, a childless
        /// node (every empty element leaf is one) or an empty first child gives an empty string,
        /// never null. With mixed content the first child may be an element, and its label is
        /// returned instead.
        /// </summary>
        private static string GetSafeLabel(TreeNode ctn)
        {
            if (ctn == null || ctn.Nodes.Count == 0 || ctn.Nodes[0].Text == string.Empty)
            {
                return "";
            }
            return ctn.Nodes[0].Text;
        }

        /// <summary>
        /// Reads an attribute back out of a node's Name, the string AddNode built, and returns an
        /// empty string when the attribute is absent. Matching is case-sensitive. Values from
        /// elements with children come back unescaped, while values from empty element leaves keep
        /// their markup escaping.
        /// </summary>
        public string GetNodeAttribute(string attribute, TreeNode node)
        {
            string _value = "";
            // Both the space in the Contains test and the \s in the pattern require whitespace
            // before the name, so a lookup of securitypartition does not match
            // maxsecuritypartition=.
            string sPattern = ".*\\s" + attribute + "=\"(.*)\".*$";
            if (node.Name.Contains(" " + attribute + "="))
            {
                string s = node.Name;
                Match m = Regex.Match(s, sPattern);
                // The capture is greedy and runs to the last quote in the Name, so it is cut at
                // its first quote. For form id="f1" nextformid="f2" and attribute id, the capture
                // is f1" nextformid="f2 and the result is f1.
                if (m.Success)
                {
                    if (m.Groups[1].ToString().Contains("\""))
                    {
                        _value = m.Groups[1].ToString().Remove(m.Groups[1].ToString().IndexOf("\""));
                    }
                    else
                    {
                        _value = m.Groups[1].ToString();
                    }
                }
            }

            return _value;
        }

        #endregion
    }
}
