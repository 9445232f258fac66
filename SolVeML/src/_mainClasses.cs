using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using SolVeML;
using HtmlToXamlConverter;
using System.Windows.Navigation;
using Markdig;
using ValvaRen;
using System.Windows.Forms;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using TreeNode = System.Windows.Forms.TreeNode;
using UserControl = System.Windows.Controls.UserControl;


// most of the code have directly derived from the other elements and have mainly been left here for backward compatability 
namespace SolVeML
{

    public class Document : IComparable<Document>
    {
        public FileInfo file;
        public int appendixnumber { get; set; }
        public string requires;
        /// <summary>
        /// Sorting compares only seq. Documents that keep the default of 2 compare as equal, so
        /// List.Sort may order them arbitrarily.
        /// </summary>
        public float seq = 2;
        public string PDFtext;
        public string htmlzipfile;
        public FileInfo HTMLZip;
        public string HTMLzipLang { get; set; }
        public string language;
        public Boolean DisableLinks;
        public int securityPartition { get; set; }
        public int maxsecurityPartition { get; set; }
        public TreeNode treenode; //used to store the TreeNode sent by the IDE, for later modification
        public Radio ParentRadio; //the Radio this Document belongs to
        public Checkbox ParentCheckbox; //the Checkbox this Document belongs to
        public ActivityWizardPage ParentForm;


        public Document(FileInfo HTMLFile, Boolean disableLinks)
        {
            HTMLZip = HTMLFile;
            DisableLinks = disableLinks;
        }

        public Document(FileInfo File, int sp, Radio Parent_Radio)
        {
            file = File;
            ParentRadio = Parent_Radio;
            securityPartition = sp;
            // The document adds itself to the parent's Docs, so the parent must not be null.
            // Building it twice lists it twice.
            ParentRadio.Docs.Add(this);
        }

        public Document(FileInfo File, int sp, Checkbox Parent_Checkbox)
        {
            file = File;
            ParentCheckbox = Parent_Checkbox;
            securityPartition = sp;
            ParentCheckbox.Docs.Add(this);
        }

        public Document(FileInfo File, int sp, ActivityWizardPage Parent_Form)
        {
            file = File;
            ParentForm = Parent_Form;
            securityPartition = sp;
            ParentForm.docs.Add(this);
        }

        /// <summary>
        /// Appendix documents are not registered with any parent.
        /// </summary>
        public Document(FileInfo AppendixFile, int AppendixNumber)
        {
            file = AppendixFile;
            appendixnumber = AppendixNumber;
        }

        public int CompareTo(Document doc)
        {
                return (this.seq.CompareTo(doc.seq));
        }
    }

    //this is to allow documentation to sit side by side with radios and checkboxes
    // if a panel has no checkboxes or radios then it is stacked on top of items below
    public class Panel : StackPanel
    {
        public int row; //used stacking side by side
        public int column; //used stacking side by side
        public bool branches;
        public bool required;
        public string disablerof_string;
        public List<Panel> disablerof; // to list all the radios and checkboxes this panel is disabling
        public List<Radio> radios; //to keep a list of all the radios for easier UI updating
        public List<Checkbox> checkboxes; //to keep a list of all the checkboxes for easier UI updating
        public List<ListboxItem> listboxes; //to keep a list of all the checkboxes for easier UI updating
        public List<Question> questions; //to keep a list of all the questions for easier UI updating
        public List<bookmark> bookmarks;
        public List<Link> links;
        public List<TextBox> textboxes;
        public TreeNode treenode; //used to store the TreeNode sent by the IDE, for later modification
        public ActivityWizardPage ParentForm;  //the Form this Panel belongs to
        public string Filename;  //if no panel is passed then the file name is used to create both the actual panel and the highlevel panel used to stack and add in
        public string rawHTML;
        public string markdown;
        public double PanelHeight;
        public double PanelWidth;
        public Radio SelectedRadio;
        public List<Checkbox> SelectedCheckboxes;
        public string Label;
        public List<ConfigDefinition> configurationdefinitions;
        public string HomeFolder;
        public int SecurityPartition;
        public int MaxSecurityPartition;
        public PanelType PanelType;

        /// <summary>
        /// This is prepended to htmlbox content in Render so that the command, output and heading
        /// spans produced by formatList get their fonts.
        /// </summary>
        private const string CSSbase =
            @"<style>

            html {
            color: black;
            font-family:""Segoe UI"";
            font-size:14.5
            }

            a {
            color: blue;
            }

            .command {
            font-family: ""Courier New"", Courier, monospace;
            font-weight: bold;
            font-size:16
            }

            .heading {
            font-family:""Segoe UI"";
            font-size:14.5;
            font-weight: bold;
            }

            .output {
            font-family: ""Courier New"", Courier, monospace;
            font-size:16
            }

            </style>";

        /// <summary>
        /// Each entry gives the source element name, the replacement open tag and the replacement
        /// close tag. The class names must match the rules in CSSbase.
        /// </summary>
        private List<string[]> formatList = new List<string[]>{
            new string[] { "command", "span class=\"command\"", "span" },
            new string[] { "output", "span class=\"output\"", "span" },
            new string[] { "head", "span class=\"heading\"", "span" }
        };

        public Panel() { }

        public Panel(string text, ActivityWizardPage parentForm)
        {
            radios = new List<Radio>();
            checkboxes = new List<Checkbox>();
            links = new List<Link>();
            questions = new List<Question>();
            bookmarks = new List<bookmark>();
            SelectedCheckboxes = new List<Checkbox>();
            disablerof = new List<Panel>();
            Label = text;
            ParentForm = parentForm;
            Filename = null;
            Margin = new Thickness(10);
            Background = Brushes.Transparent;
            // Registration happens in the constructor, so every constructed panel appears in both
            // the form's panels and the procedure's AllPanels.
            ParentForm.panels.Add(this);
            ParentForm.ParentProcedure.AllPanels.Add(this);
        }

        /// <summary>
        /// Returns how many characters of the line starting at pos fit in max before breaking. It
        /// looks at text[pos + max], the first character past a full-width line, so pos + max must
        /// be a valid index. WordWrap only calls it when the line is longer than max. Example:
        /// "hello world", pos 0, max 8: the scan stops at the space at index 5, steps back over it
        /// and returns 5, which gives "hello". With no whitespace it returns max and the word is
        /// split.
        /// </summary>
        static int BreakLine(string text, int pos, int max)
        {
            // Find last whitespace in line
            int i = max;
            while (i >= 0 && !Char.IsWhiteSpace(text[pos + i])) { i--; }

            // If no whitespace found, break at maximum length
            if (i < 0) { return max; }

            // Find start of whitespace
            while (i >= 0 && Char.IsWhiteSpace(text[pos + i])) { i--; }

            // Return length of text before whitespace
            return i + 1;
        }

        /// <summary>
        /// Wraps each line to at most width characters, breaking at whitespace where possible.
        /// Example with width 5: "ab cdefgh" becomes "ab", "cdefg", "h". Every output line ends
        /// with Environment.NewLine, including the last one. Empty input returns "", and a width
        /// below 1 returns the text unchanged.
        /// </summary>
        public static string WordWrap(string text, int width)
        {
            int pos, next;
            var sb = new System.Text.StringBuilder();

            if (width < 1)
                return text;

            for (pos = 0; pos < text.Length; pos = next)
            {
                // Find end of line
                int eol = text.IndexOf(Environment.NewLine, pos, StringComparison.Ordinal);

                // Only Environment.NewLine counts as a line end, so a lone "\n" stays inside the
                // line. next skips past the separator, while eol marks where this line's text
                // stops.
                if (eol == -1)
                    next = eol = text.Length;
                else
                    next = eol + Environment.NewLine.Length;

                // Copy this line of text, breaking into smaller lines as needed
                if (eol > pos)
                {
                    do
                    {
                        int len = eol - pos;

                        if (len > width)
                            len = BreakLine(text, pos, width);

                        sb.Append(text, pos, len);
                        sb.Append(Environment.NewLine);

                        // Trim whitespace following break
                        pos += len;

                        // Whitespace at the break is dropped so the next wrapped line does not
                        // start with a space. It never runs past eol, so the following line is
                        // left untouched.
                        while (pos < eol && Char.IsWhiteSpace(text[pos]))
                            pos++;

                    } while (eol > pos);
                }
                else sb.Append(Environment.NewLine); // Empty line
            }

            return sb.ToString();
        }

        public Panel(string label, FileInfo filename, double panelHeight, double panelWidth, int securityPartition, int maxsecurityPartition, ActivityWizardPage parentForm)
        {
            radios = new List<Radio>();
            checkboxes = new List<Checkbox>();
            links = new List<Link>();
            questions = new List<Question>();
            bookmarks = new List<bookmark>();
            SelectedCheckboxes = new List<Checkbox>();
            Filename = filename.FullName;
            rawHTML = null;
            Label = label;
            PanelHeight = panelHeight;
            PanelWidth = panelWidth;
            SecurityPartition = securityPartition;
            MaxSecurityPartition = maxsecurityPartition;
            ParentForm = parentForm;
            ParentForm.panels.Add(this);
            ParentForm.ParentProcedure.AllPanels.Add(this);
        }

        public Panel(string label, TreeNode htmlNode, double panelHeight, double panelWidth, ActivityWizardPage parentForm, String homeFolder, PanelType panelType)
        {
            radios = new List<Radio>();
            checkboxes = new List<Checkbox>();
            links = new List<Link>();
            questions = new List<Question>();
            bookmarks = new List<bookmark>();
            SelectedCheckboxes = new List<Checkbox>();
            Filename = null;
            HomeFolder = homeFolder;
            PanelType = panelType;
            switch (panelType)
            {
                case PanelType.htmlbox:
                    TreeNode n = htmlNode.Nodes["content"].FirstNode;
                    XmlDocument d = new XmlDocument();
                    // The node name holds escaped markup. Wrapping it in a root and taking
                    // InnerText decodes it back into HTML, and the root allows several top-level
                    // elements. ApplyStyleSheet parses the result again as XML, so the HTML must
                    // be well-formed or LoadXml throws.
                    d.LoadXml("<root>" + n.Name + "</root>");
                    rawHTML = ApplyStyleSheet(d.InnerText);
                    break;
                case PanelType.inlinemarkdown:
                    List<string> lineSeparators = new List<string> { "\r\n" };
                    // The CDATA markers are stripped, and the text is split on CRLF with empty
                    // entries removed. Each line is then trimmed, so blank lines and leading
                    // indentation do not survive.
                    string[] markdownSplit = htmlNode.FirstNode.Text.Replace("<![CDATA[", "").Replace("]]>", "").Split(lineSeparators.ToArray(), StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < markdownSplit.Length; i++)
                    {
                        markdownSplit[i] = markdownSplit[i].Trim();
                    }
                    markdown = String.Join(Environment.NewLine, markdownSplit);
                    break;
                case PanelType.video:
                    // For video panels the node text is used directly as the address the browser
                    // navigates to.
                    rawHTML = htmlNode.FirstNode.Text;
                    break;
            }

            Label = label;
            PanelHeight = panelHeight;
            PanelWidth = panelWidth;
            ParentForm = parentForm;
            ParentForm.panels.Add(this);
            ParentForm.ParentProcedure.AllPanels.Add(this);
        }

        private string ApplyStyleSheet(string htmlSource)
        {
            var textResult = htmlSource;

            string
                rootXmlString = "<root>" + textResult + "</root>";

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(rootXmlString);

            // Process the children
            return ProcessNode(xmlDoc.DocumentElement);
        }

        /// <summary>
        /// Rebuilds an element as HTML text. Elements named in formatList are swapped for styled
        /// spans. The result keeps the outer root wrapper.
        /// </summary>
        private string ProcessNode(XmlElement xmlElement)
        {
            // An element with no children comes out self-closing with its attributes. For
            // example, an image stays '<img src="a.png" />'.
            if (xmlElement.ChildNodes.Count == 0)
                return xmlElement.OuterXml;

            var retStr = "";

            var attributes = " ";
            foreach (XmlAttribute attribute in xmlElement.Attributes)
            {
                attributes = attributes + attribute.Name + "=\"" + System.Net.WebUtility.HtmlEncode(attribute.Value) + "\" ";
            }
            var openTag = "<" + xmlElement.Name + attributes + ">";
            var closeTag = "</" + xmlElement.Name + ">";


            foreach (string[] sa in formatList)
            {
                // Names are matched case-insensitively. On a match the original attributes are
                // dropped and the class from CSSbase is used instead.
                if (String.Compare(xmlElement.Name, sa[0], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    openTag = "<" + sa[1] + ">";
                    closeTag = "</" + sa[2] + ">";
                }
            }


            retStr += openTag;

            foreach (var child in xmlElement.ChildNodes)
            {
                // This is an exact type check, so only elements and plain text nodes are kept.
                // CDATA sections, comments and processing instructions are dropped.
                if (child.GetType() == typeof(XmlElement))
                    retStr += ProcessNode((XmlElement)child);
                else if (child.GetType() == typeof(XmlText))
                {
                    var xmlText = (XmlText)child;
                    retStr += System.Net.WebUtility.HtmlEncode(xmlText.Value);
                }
            }

            retStr += closeTag;

            return retStr;
        }

        #region methods

        public Radio GetRadioByText(string radioText)
        {
            // Compares against the displayed Content, which has any "[DISABLED]_" removed. It
            // returns the first match, or null if there is none.
            return radios.Find(radio => (string)radio.Content == radioText);
        }

        public Checkbox GetCheckboxByText(string checkboxText)
        {
            return checkboxes.Find(checkbox => (string)checkbox.Content == checkboxText);
        }

        #endregion methods

        //this prevents links from opening within the browser
        // I've left this here as the browser is still used in MHT rendering
        void browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // The panel's own content loads in place: content set from a string has no address,
            // and an .mht file is navigated to by its own path.
            if (e.Uri == null || (Filename != null && e.Uri.IsFile &&
                string.Equals(e.Uri.LocalPath, new FileInfo(Filename).FullName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            // Any other in-control navigation is cancelled and the address is handed to the
            // default shell handler.
            e.Cancel = true;
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }

        
        private string GetHTMLfrom(TreeNode ctn)
        {
            //this just gets the node text for the node with no children
            if (ctn.Nodes.Count == 0)
            {
                return ctn.Text;
            }

            var retStr = "";

            var openTag = "";

            if (ctn.Text.Contains("HOMEDIR"))
            {
                openTag = "<" + ctn.Text.Replace("HOMEDIR", HomeFolder) + ">";
            }
            else
            {
                openTag = "<" + ctn.Text + ">";
            }

            var closeTag = "";
            if (ctn.Text.Contains(" "))
            {
                closeTag = closeTag + "</" + ctn.Text.Substring(0, ctn.Text.IndexOf(' ')) + ">";
            }
            else
            {
                closeTag = closeTag + "</" + ctn.Text + ">";                
            }


            foreach (string[] sa in formatList)
            {
                if (String.Compare(ctn.Text, sa[0], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    openTag = "<" + sa[1] + ">";
                    closeTag = "</" + sa[2] + ">";
                }
            }

            retStr += openTag;
     
            foreach (TreeNode child in ctn.Nodes)
            {
                retStr += GetHTMLfrom(child);               
            }

            retStr += closeTag;

            return retStr;
        }

        #region layout
        public void Render()
        {

            // Exactly one content control is chosen: a file-backed panel by its extension,
            // otherwise by PanelType. After that, radios, checkboxes, links and questions are
            // appended in that order, and the label goes on top. A PanelWidth or PanelHeight of 0
            // means the size is not set.
            if (Filename != null)
            {
                try
                {
                    //if a filename is present then the panel has not come from XML and is loaded from file
                    if (Filename.EndsWith(".rtf"))
                    {
                        // The extension checks are case-sensitive. A file whose extension matches
                        // none of them adds no content control, and the panel's own size is not
                        // set either.
                        using (FileStream fs = File.OpenRead(Filename))
                        {
                            System.Windows.Controls.RichTextBox rtb = new System.Windows.Controls.RichTextBox();

                            rtb.Selection.Load(fs, System.Windows.Forms.DataFormats.Rtf);
                            rtb.Background = Brushes.Transparent;
                            rtb.IsReadOnly = true;
                            if (!PanelWidth.Equals(0))
                            {
                                rtb.Width = PanelWidth;
                            }
                            if (!PanelHeight.Equals(0))
                            {
                                rtb.Height = PanelHeight;
                            }
                            Children.Add(rtb);
                        }
                    }
                    else if (Filename.EndsWith(".mht"))
                    {
                        System.Windows.Controls.WebBrowser browser = new System.Windows.Controls.WebBrowser();

                        // WebBrowser.Navigate needs an absolute location, which FullName provides.
                        browser.Navigate(new FileInfo(Filename).FullName);

                        if (!PanelWidth.Equals(0))
                        {
                            browser.Width = PanelWidth;
                        }
                        if (!PanelHeight.Equals(0))
                        {
                            browser.Height = PanelHeight;
                        }

                        Children.Add(browser);

                        // Links clicked inside the browser are sent through browser_Navigating to
                        // the shell instead of opening in the panel.
                        browser.Navigating += new NavigatingCancelEventHandler(browser_Navigating);
                    }
                    else if (Filename.EndsWith(".htm") || Filename.EndsWith(".html"))
                    {

                        HtmlToFlowDocConverter html = new HtmlToFlowDocConverter();

                        System.Windows.Controls.FlowDocumentScrollViewer fdsv = new System.Windows.Controls.FlowDocumentScrollViewer()
                        {

                            Document = (System.Windows.Documents.FlowDocument)html.Convert(File.ReadAllText(Filename), null, null, null)
                        };

                        if (!PanelWidth.Equals(0))
                        {
                            fdsv.Width = PanelWidth;
                        }

                        // For HTML files the height is capped at 400 with a scrollbar that is
                        // always visible. PanelHeight is not used here.
                        fdsv.MaxHeight = 400;
                        fdsv.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible;
                        Children.Add(fdsv);
                    }
                    else if (PanelType == PanelType.externalmarkdown && Filename.EndsWith(".md"))
                    {
                        string markdownString = Markdown.ToHtml(File.ReadAllText(Filename));
                        System.Windows.Controls.WebBrowser browser = new System.Windows.Controls.WebBrowser();
                        browser.NavigateToString(markdownString);
                        
                        if (!PanelWidth.Equals(0))
                        {
                            browser.Width = PanelWidth;
                        }
                        if (!PanelHeight.Equals(0))
                        {
                            browser.Height = PanelHeight;
                        }

                        Children.Add(browser);

                        browser.Navigating += new NavigatingCancelEventHandler(browser_Navigating);
                    }
                }
                catch (Exception e)
                {
                    //if the file cannot be found we close the proogram
                    MessageBox.Show(e.Message, "Northwind Guide Viewer",
                           System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    // Any failure while loading a file-backed panel shows the message and then
                    // ends the whole process with exit code 0.
                    Environment.Exit(0);
                }

            }
            else if (rawHTML != null && PanelType == PanelType.htmlbox)
            {
                HtmlToFlowDocConverter html = new HtmlToFlowDocConverter();

                System.Windows.Controls.FlowDocumentScrollViewer fdsv = new System.Windows.Controls.FlowDocumentScrollViewer();

                // The style block is placed in front so the converter sees it together with the
                // content.
                fdsv.Document = (System.Windows.Documents.FlowDocument)html.Convert(CSSbase + rawHTML, null, null, null);

 
                if (!PanelWidth.Equals(0))
                {
                    fdsv.Width = PanelWidth;
                }
                if (!PanelHeight.Equals(0))
                {
                    fdsv.Height = PanelHeight;
                }

                fdsv.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto;
                Children.Add(fdsv);
            }
            else if (markdown != null && PanelType == PanelType.inlinemarkdown)
            {
                global::Markdig.Wpf.MarkdownViewer markdownViewer = new global::Markdig.Wpf.MarkdownViewer
                {
                    Markdown = markdown
                };
                Children.Add(markdownViewer);

            }
            else if (rawHTML != null && PanelType == PanelType.video)
            {
                // 533 by 300 is about 16:9, since 533 / 300 ≈ 1.78.
                System.Windows.Controls.WebBrowser browser = new System.Windows.Controls.WebBrowser { Height = 300, Width = 533 };

                browser.Navigate(rawHTML);

                Children.Add(browser);

                System.Windows.Controls.Button viewByURLButton = new System.Windows.Controls.Button { Padding = new Thickness(10), Margin = new Thickness(5), Content = "Open video in browser" };
                // The URL is stored on the button itself so that one shared handler can read it
                // from the sender.
                viewByURLButton.Resources.Add("url", rawHTML);
                viewByURLButton.Click += BOnClick;

                Children.Add(viewByURLButton);
            }

            else if (markdown != null && this.PanelType == SolVeML.PanelType.offlinevideo)
            {
                System.Windows.Controls.WebBrowser browser = new System.Windows.Controls.WebBrowser { Height = 250 };
                browser.NavigateToString(Markdown.ToHtml(markdown));
                Children.Add(browser);
                
            }

            else
            {
                // With no content control, the panel itself takes the configured size, so a panel
                // holding only controls still keeps its layout slot.
                if (!PanelWidth.Equals(0))
                {
                    Width = PanelWidth;
                }
                if (!PanelHeight.Equals(0))
                {
                    Height = PanelHeight;
                }
            }


            //if the Panel has any radios attached then they are added to the panels display
            foreach (Radio radio in radios)
            {
                // Setting IsChecked raises Checked. For radios built with text and a panel, this
                // notifies the form while the page is still being rendered.
                if (radio.CheckedByDefault)
                    radio.IsChecked = true;

                // Each control is added to Children and counted on the form here. Render is
                // therefore meant to run once per panel, because WPF rejects an element that
                // already has a visual parent.
                Children.Add(radio);
                ParentForm.Radios++;
            }

            //if the panel has any checkboxes then they are added to the panel
            foreach (Checkbox checkbox in checkboxes)
            {
                if (checkbox.CheckedByDefault)
                    checkbox.IsChecked = true;

                Children.Add(checkbox);
                ParentForm.Checkboxes++;
            }

            foreach (var link in links)
            {
                Children.Add(link);
            }

            //if the panel has any questions then they are added along with thier labels
            foreach (Question question in questions)
            {
                System.Windows.Controls.Label label = new System.Windows.Controls.Label();
                label.Content = question.QuestionText;
                Children.Add(label);
                Children.Add(question);
                ParentForm.Questions++;
            }


            // The label is only added when something else was added first. It is inserted at index
            // 0 so it sits above the content.
            if (Children.Count > 0)
            {
                //if there is a panel label add one here
                if (!String.IsNullOrEmpty(Label))
                {
                    System.Windows.Controls.TextBox panelLabel = new System.Windows.Controls.TextBox { IsReadOnly = true, Focusable = false, Text = Label, TextWrapping = TextWrapping.Wrap, Background = Brushes.Transparent, FontWeight = FontWeights.Bold, BorderBrush = Brushes.Transparent };

                    Children.Insert(0, panelLabel);
                }
            }
        }

        private void BOnClick(object sender, RoutedEventArgs e)
        {
            // Reads the address stored under "url" by Render and opens it with the shell's default
            // handler.
            Process.Start(new ProcessStartInfo(((System.Windows.Controls.Button) sender).Resources["url"].ToString())
                { UseShellExecute = true });
        }

        //to stop an odd visual behaviour.  the Height is adjusted to mataching the aspect ratio
        // of the 16:9 video that is loaded
        private void Wb_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            System.Windows.Controls.WebBrowser browser = (System.Windows.Controls.WebBrowser)sender;
            browser.Height = browser.ActualWidth / 1.8;
        }

        #endregion layout

    }

    //this is the radio class that contains all the information related to the actual radio button
    //including links, the what the radio button is disabling, links (that work around the way WPF handles them
    // whether the radio button is connected to the preface or not, if it has popups (which should change to toolips), 
    // and the attached section of the platform it is intended to run against
    public class Radio : RadioButton
    {
        public string Branchdependencies;
        public string Branchformid;
        public bool CheckedByDefault;
        public bool DisabledByDesign;
        public string DisablerofString;
        public Panel ParentPanel;
        public XmlPrepopulateBoolean PopulateFromHere; //dont want to clash with #prepopulatefromhere
        public int SecurityPartition;
        public int MaxSecurityPartition;
        public bool UncheckedByBackButton;
        public string PopUp;
        public string PopUpAction;
        public string PopUpTitle; //for the label at the top of the popup
        public string Requires;
        public List<bookmark> Bookmarks = new List<bookmark>();
        public List<ConfigDefinition> configdefinitions = new List<ConfigDefinition>();
        public List<object> Disablerof = new List<object>();
        public List<Document> Docs = new List<Document>();
        public List<Media> MediaList = new List<Media>();
        public string Tooltip;

        public TreeNode Treenode; //used to store the TreeNode sent by the IDE, for later modification


        public Radio()
        {
        }

        public Radio(string text, Panel parentPanel)
        {
            Initialize();
            Tooltip = null;
            PopUp = null;
            Docs = new List<Document>();
            MediaList = new List<Media>();
            // Every "[DISABLED]_" is removed from the shown text, but the radio is only disabled
            // when the text starts with it. Example: "[DISABLED]_Reboot" shows "Reboot" and is
            // disabled.
            Content = text.Replace("[DISABLED]_", "");
            if (text.StartsWith("[DISABLED]_"))
            {
                DisabledByDesign = true;
                IsEnabled = false;
            }
            ParentPanel = parentPanel;
            ParentPanel.radios.Add(this);
            ParentPanel.ParentForm.ParentProcedure.AllRadios.Add(this);
        }

        //this has been done to allow enter to be used to select the next page
        private void Initialize()
        {
            // Both Checked and Unchecked go to the same handler, so the form is told about both
            // changes and has to read IsChecked itself.
            Checked += Radio_CheckedChanged;
            Unchecked += Radio_CheckedChanged;
            KeyDown += PreviewKeyDown;
        }
        
        //this has been done to allow enter to be used to select the next page   
        private void PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Pressing Return checks the radio, which raises Checked and notifies the form. If the
            // radio is already checked, no event is raised.
            if (e.Key == Key.Return)
                IsChecked = true;
        }

        //i've done this instead of having a prebuilt tooltip, so any new mark up that needs to be add
        // should in one (to manage) instead of many
        public void AddToolTip(string tip)
        {
            ToolTip = tip;
        }

        public void AddPopUp(string message, string title, string action)
        {
            // Only a backslash followed by CR LF is removed, which joins the two lines. A plain CR
            // LF is kept.
            PopUp = message.Replace("\\" + char.ConvertFromUtf32(13) + char.ConvertFromUtf32(10), "");
            PopUpTitle = title;
            PopUpAction = action;
        }
        
        
        private void Radio_CheckedChanged(object sender, EventArgs e)
        {
            // The panel only relays the change. The form decides what it means.
            ParentPanel.ParentForm.RadioCheckChanged((Radio)sender);
            
         
        }
    }

    //this is the Question type which can have instructions attached to it, although there is no Language Setting to pull in 
    // interpolated language objects - this was removed before full release because at the time the code was not operating
    // in a stable way - but the bones of the information used to pull in (and store language in the solution) are there
    public class Question : System.Windows.Controls.TextBox
    {
        public Panel ParentPanel;
        public TreeNode Treenode; //used to store the TreeNode sent by the IDE, for later modification
        public string BookmarkLabel;
        public ActivityWizardPage ParentForm;
        public string QuestionText;
        public string AnswerText;
        public Boolean Active;
        public string Tooltip;
        public XmlPrepopulateString PopulateFromHere; //dont want to clash with prepopulatefromhere

        public Question()
        {
        }

        public Question(string questionText, string bookmark, Panel parentPanel)
        {
            Tooltip = null;
            QuestionText = questionText;
            BookmarkLabel = bookmark;
            ParentPanel = parentPanel;
            // Any change to Text, including one made by code, is passed on to the form.
            TextChanged += Question_Text_Changed;
            ParentPanel.questions.Add(this);
            ParentPanel.ParentForm.ParentProcedure.AllQuestions.Add(this);
        }

        public void AddToolTip(String tip)
        {
            ToolTip = tip;
            Tooltip = tip;
        }

        // the actual question text box does the notification, but the form logic handles the action caused
        private void Question_Text_Changed(object sender, EventArgs e)
        {
            ParentPanel.ParentForm.Question_Text_Changed((Question)sender);
        }
    }

    //The object container for the details about the action which is what occurs after a radio/checkbox has been selected
    // it is used to add GUI detailed messages as well as files that need to be replaced/updated and updates of components in 
    // system environment settings like variables, systempath,  registry etc.
    // all actions are stored within the package xml and sent to the engine for exection correctionss made at
    // engine level can be revert on a package level.
    public class SendToEngineAction
    {
        public string product { get; set; }
        public string componentName { get; set; }
        public string changeType { get; set; }
        public List<Parameter> parameters { get; set; }
        public List<string> userInstructions { get; set; }
        public List<EngineFile> engineFiles { get; set; }

        // the sendProcedour will send the whole procedure in HTML if requeed by the customer
        public bool sendProcedure { get; set; }
        public string sendProcedureLabel { get; set; }

        public SendToEngineAction(TreeNode tn)
        {
            parameters = new List<Parameter>();
            userInstructions = new List<string>();
            engineFiles = new List<EngineFile>();
            sendProcedure = false;

            // Child node names are matched on a lowercased prefix, so "parameter1" and
            // "parameter2" both add a Parameter. Names that match no prefix are ignored. For
            // component, product and changetype the last node wins, while list entries keep node
            // order.
            foreach (TreeNode newTn in tn.Nodes)
            {
                if (newTn.Name.ToLower().StartsWith("component"))
                {
                    componentName = GetSafeLabel(newTn);
                }
                else if (newTn.Name.ToLower().StartsWith("product"))
                {
                    product = GetSafeLabel(newTn);
                }
                else if (newTn.Name.ToLower().StartsWith("changetype"))
                {
                    changeType = GetSafeLabel(newTn);
                }
                else if (newTn.Name.ToLower().StartsWith("parameter"))
                {
                    parameters.Add(new Parameter(newTn));
                }
                else if (newTn.Name.ToLower().StartsWith("userinstruction"))
                {
                    userInstructions.Add(GetSafeLabel(newTn));
                }
                else if (newTn.Name.ToLower().StartsWith("fileattachment"))
                {
                    engineFiles.Add(new EngineFile(newTn));
                }
                else if (newTn.Name.ToLower().StartsWith("sendprocedureas"))
                {
                    sendProcedure = true;
                    sendProcedureLabel = GetSafeLabel(newTn);
                }
            }
        }

        /// <summary>
        /// Returns the text of the first child node. It returns "" when the node is null, has no
        /// children or has empty text.
        /// </summary>
        static string GetSafeLabel(TreeNode ctn)
        {
            if (ctn != null && ctn.Nodes.Count > 0 && ctn.Nodes[0].Text != String.Empty)
            {
                return ctn.Nodes[0].Text;
            }

            return "";
        }
    }

    //The object container for the details about the rule that has been created during the xml build process
    // rules are either Client Compliance Assistant (CCA) or Client Compliance Agent (CCP) - the actions are taken out of 
    // Send to Engine if the tagged object is found to be there - because multiple rules aare defined within a procedure the
    // package has to wait until all the rules and actions are gathered in order to pass them all to the Procedure Container
    public class RuleAction
    {
        public String Type { get; set; }

        public String Description { get; set; }

        public String KBsolutionId { get; set; }

        public RuleAction(string description, string type)
        {
            Description = description;
            Type = type;
            KBsolutionId = null;
        }

        public RuleAction(string description, string type, string kbsolutionID)
        {
            Description = description;
            Type = type;
            KBsolutionId = kbsolutionID;
        }
    }

    //The object container for the details about the condition that will make the rule evaluate to true, there can be multiple conditions that all have to be true
    // for the rule to evaluate to true
    public class CcaRuleCondition
    {
        public string Attribute { get; set; }
        public List<string> Value { get; set; }

        public CcaRuleCondition()
        {
            Value = new List<string>();
        }
    }

    // the container object for Desktop Rules to be turned into XML, the ruleId is a guid that is defined at runtime
    // unless it is tied with a KBSolution, description are used in the CCA OverLay Window, which if not defined is auto
    // generated by the conditions that have been named (based on predefined labels) there
    public class DesktopRule
    {
        public TreeNode Treenode; //used to store the TreeNode sent by the IDE, for later modification
        public string Description { get; set; }
        public string ruleID { get; set; }

        public List<object> Actions { get; set; }
        public List<CcaRuleCondition> Conditions { get; set; }


        public DesktopRule(string description, string kbsolution)
        {

            Description = description;
            // The KB solution value becomes the rule id. Actions and Conditions are not created
            // here, so callers must assign them before adding to them.
            ruleID = kbsolution;
        }

        public DesktopRule()
        {
            // Without a KB solution the rule gets a fresh GUID each time it is built.
            this.ruleID = Guid.NewGuid().ToString();
            this.Actions = new List<object>();
            this.Conditions = new List<CcaRuleCondition>();
        }
    }

    // the Configuration Defintion object is the grouping of an attribute (from the predefined list) and a value to tie
    // that to in order that the engine can startup in PRODUCTION mode and run against the real target systems
    public class ConfigDefinition
    {
        public string Attribute { get; set; }
        public string Value { get; set; }


        public ConfigDefinition()
        {
        }

        public ConfigDefinition(string newAttribute, string newValue)
        {
            Attribute = newAttribute;
            Value = newValue;
        }
        
        public static void AddConfigDefnToRadio(ref Radio parentRadio, string newAttribute, string newValue)
        {
            parentRadio.configdefinitions.Add(new ConfigDefinition(newAttribute, newValue));
        }

        public static void AddConfigDefnToCheckbox(ref Checkbox parentCheckbox, string newAttribute, string newValue)
        {
            parentCheckbox.configdefinitions.Add(new ConfigDefinition(newAttribute, newValue));
        }

        public static void AddConfigDefnToForm(ref ActivityWizardPage parentActivityWizardPage, string newAttribute, string newValue)
        {
            parentActivityWizardPage.configdefinitions.Add(new ConfigDefinition(newAttribute, newValue));
        }

    }


    public class TextBox : System.Windows.Forms.RichTextBox
    {
        public ActivityWizardPage ParentForm { get; set; }

        public TreeNode Treenode { get; set; }

        public TextBox()
        {
        }

        public TextBox(string text, ActivityWizardPage Parent_Form)
        {
            // This wraps at 20 characters using the same algorithm as Panel.WordWrap. Example:
            // "restart the service" becomes "restart the" and "service".
            Text = WordWrap(text, 20);
            AutoSize = true;
            ParentForm = Parent_Form;
            ParentForm.textboxes.Add(this);
        }
        
        private static int BreakLine(string text, int pos, int max)
        {
            // Find last whitespace in line
            int i = max;
            while (i >= 0 && !Char.IsWhiteSpace(text[pos + i]))
                i--;

            // If no whitespace found, break at maximum length
            if (i < 0)
                return max;

            // Find start of whitespace
            while (i >= 0 && Char.IsWhiteSpace(text[pos + i]))
                i--;

            // Return length of text before whitespace
            return i + 1;
        }

        public static string WordWrap(string text, int width)
        {
            int pos, next;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (width < 1)
                return text;

            for (pos = 0; pos < text.Length; pos = next)
            {
                // Find end of line
                int eol = text.IndexOf(Environment.NewLine, pos, System.StringComparison.Ordinal);

                if (eol == -1)
                    next = eol = text.Length;
                else
                    next = eol + Environment.NewLine.Length;

                // Copy this line of text, breaking into smaller lines as needed
                if (eol > pos)
                {
                    do
                    {
                        int len = eol - pos;

                        if (len > width)
                            len = BreakLine(text, pos, width);

                        sb.Append(text, pos, len);
                        sb.Append(Environment.NewLine);

                        // Trim whitespace following break
                        pos += len;

                        while (pos < eol && Char.IsWhiteSpace(text[pos]))
                            pos++;

                    } while (eol > pos);
                }
                else sb.Append(Environment.NewLine); // Empty line
            }

            return sb.ToString();
        }
    }

    public class Variable
    {
        public string Text;
        //this is the the value the user has input when asked during executing a procedure
        // it is the shortheand replacement for #OBJECTINPUT

        public string Location;
        //this is a string about where the value for the Text is located
        //it is used to look up values when executing procedures

        public TreeNode Treenode; //used to store the TreeNode sent by the IDE, for later modification

        public Variable()
        {
        }

        public Variable(string text, string location, Procedure mainProcedure)
        {
            Text = text;
            Location = location;
            // The variable registers itself with the procedure, so mainProcedure must not be null.
            mainProcedure.AllVariables.Add(this);
        }
    }
}
