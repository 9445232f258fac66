/*
 * Runs one page of a step-by-step wizard: it lays out the form's panels above Home, Back, Reset
 * and Next buttons, tracks the user's radio, checkbox and text answers, and decides where Next
 * leads. Each change updates lists shared with the parent Procedure, such as disabled items,
 * documents, media and bookmarks, and then calls ProcessNextButton. That method shows new rule
 * messages once, unlocks required panels in order and enables Next. RenderForm builds the page on
 * first use. Later calls restore items a Reset removed and reload values from XML data files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Xml.XPath;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = SolVeML.Panel;
using TextBox = SolVeML.TextBox;

namespace SolVeML
{
    /// <summary>
    /// Interaction logic for ActivityWizardPage.xaml
    /// </summary>
    public partial class ActivityWizardPage : Page
    {

        public string Label { get; set; }
        public Procedure parentWindow { get; set; }

        private readonly Button button_Next;
        private readonly Button button_Clear;
        private readonly Button button_Home;
        /// <summary>
        /// Required panels in the order DrawWPFObjects met them. ProcessNextButton walks this order
        /// to unlock them one at a time.
        /// </summary>
        private readonly List<Panel> RequiredPanels = new List<Panel>();
        /// <summary>
        /// Required panels that currently hold an answer, a checked radio or a checked checkbox.
        /// ProcessNextButton compares this list against RequiredPanels to decide whether Next may
        /// be enabled.
        /// </summary>
        private readonly List<Panel> RequiredPanelsWithSelection = new List<Panel>();
        /// <summary>
        /// Branch form IDs from checked radios whose dependencies were met. NextButtonClicked
        /// follows the last one added, ahead of nextformid.
        /// </summary>
        private readonly List<string> SelectedBranchFormIDs = new List<string>();
        public List<ConfigDefinition> configdefinitions = new List<ConfigDefinition>();
        /// <summary>
        /// True until the first RenderForm finishes. The Add...AssociatedWithForm methods read it,
        /// so it is cleared only after they have run.
        /// </summary>
        private bool FirstTimeLoad = true;
        public List<bookmark> bookmarks = new List<bookmark>();
        public List<Document> docs = new List<Document>();
        public List<Media> MediaList = new List<Media>();
        public List<Panel> panels = new List<Panel>();
        public List<TextBox> textboxes = new List<TextBox>();
        public int Checkboxes;
        /// <summary>
        /// These three flags are set when ClearSelections takes the form's bookmarks, documents or
        /// media off the procedure. Each is cleared again when its items are added back.
        /// </summary>
        private bool FormBookmarksWereRemoved;
        private bool FormDocsWereRemoved;
        private bool FormMediaWereRemoved;
        public bool Genhasupdate;
        /// <summary>
        /// DrawWPFPanel overwrites this for each panel with children, so it holds the result for
        /// the last such panel. While it is true, ProcessNextButton counts every required panel as
        /// answered, as long as at least one required panel has a selection.
        /// </summary>
        public bool EmptyPanel;
        public Procedure ParentProcedure;
        public ActivityWizardPage PreviousForm;
        public int Questions;
        public int Radios;
        public List<Radio> DisabledRadios = new List<Radio>();
        public WrapPanel SecondLevelControlWrapPanel;
        public Grid TopLevelControlGrid;
        private Button button_Back;
        public string id;
        /// <summary>
        /// ID of the form that Next opens when no branch was chosen. The value "GENERATE" sends the
        /// user to the generate step instead, and an empty string leaves Next doing nothing.
        /// </summary>
        public string nextformid;
        public TreeNode treenode;
        /// <summary>
        /// These values are compared with ParentProcedure.UserPartition. GoToGenerate switches on
        /// them, and ProcessSendToEngineRules ignores any partition below PartnerPartition, such as
        /// 30.
        /// </summary>
        private const int EmployeePartition = 80;
        private const int PartnerPartition = 50;
        private const int CustomerPartition = 30;

        public string SearchSupportURL = "https://support.example/search/en-us?#q=";

        public ActivityWizardPage() { }

        /// <summary>
        /// Registers this page in the procedure's Forms list before any UI is built. It then
        /// creates a two-row grid: a star-sized scrolling row holding the wrap panel where
        /// DrawWPFPanel places the panels, and a fixed 50-pixel button row split into four equal
        /// columns.
        /// </summary>
        public ActivityWizardPage(string ID, Procedure parentProcedure)
        {
            id = ID;
            ParentProcedure = parentProcedure;
            ParentProcedure.Forms.Add(this);

            InitializeComponent();
            TopLevelControlGrid = new Grid();
            Content = TopLevelControlGrid;
            var hwbCheck = new Button();
            AddVisualChild(hwbCheck);

            var controlRow = new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            };
            TopLevelControlGrid.RowDefinitions.Add(controlRow);
            TopLevelControlGrid.Background = Brushes.Transparent;

            var _scrollViewer = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            TopLevelControlGrid.Children.Add(_scrollViewer);
            Grid.SetRow(_scrollViewer, 0);
            // The scroll viewer spans all four columns, so the panels use the full width above the
            // buttons.
            Grid.SetColumnSpan(_scrollViewer, 4);

            // Horizontal wrapping lets panels flow into as many rows as the width needs. Vertical
            // scrolling is handled by the viewer around the panel.
            SecondLevelControlWrapPanel = new WrapPanel(){
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Background = Brushes.Transparent
            };
            _scrollViewer.Content = SecondLevelControlWrapPanel;

            //button bar
            var buttonRow = new RowDefinition
            {
                Height = new GridLength(50),
            };
            TopLevelControlGrid.RowDefinitions.Add(buttonRow);


            for (var i = 0; i < 4; i++)
            {
                var column = new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star),
                };
                TopLevelControlGrid.ColumnDefinitions.Add(column);
            }

            // The underscore in each button's text marks its access key, so Alt with N, H, B or R
            // presses that button. Next sits in the last column; Home, Back and Reset take columns
            // 0, 1 and 2.
            button_Next = new Button
            {
                TabIndex = 100,
                IsTabStop = true,
                Width = 130,
                Height = 23,
                Padding = new Thickness(1),
                Margin = new Thickness(0, 12, 12, 12),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Content = "_Next"
            };
            button_Next.Click += new RoutedEventHandler(button_Next_Click);


            TopLevelControlGrid.Children.Add(button_Next);
            KeyboardNavigation.GetIsTabStop(button_Next);
            KeyboardNavigation.GetTabIndex(button_Next);
            KeyboardNavigation.SetAcceptsReturn(button_Next, true);
            KeyboardNavigation.SetIsTabStop(button_Next, true);
            Grid.SetRow(button_Next, 1);
            Grid.SetColumn(button_Next, 3);

            button_Home = new Button
            {
                Width = 130,
                Height = 23,
                Padding = new Thickness(1),
                Margin = new Thickness(12, 12, 0, 12),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Content = "_Home"
            };
            button_Home.Click += new RoutedEventHandler(button_Home_Click);
            TopLevelControlGrid.Children.Add(button_Home);
            Grid.SetRow(button_Home, 1);
            Grid.SetColumn(button_Home, 0);

            button_Back = new Button
            {
                Width = 130,
                Height = 23,
                Padding = new Thickness(1),
                Margin = new Thickness(12, 12, 0, 12),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Content = "_Back"
            };
            button_Back.Click += new RoutedEventHandler(Button_Back_Click);
            TopLevelControlGrid.Children.Add(button_Back);
            Grid.SetRow(button_Back, 1);
            Grid.SetColumn(button_Back, 1);
            
            button_Clear = new Button
            {
                Width = 130,
                Height = 23,
                Padding = new Thickness(1),
                Margin = new Thickness(12, 12, 0, 12),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Content = "_Reset Selections"
            };
            button_Clear.Click += new RoutedEventHandler(button_Clear_Click);
            TopLevelControlGrid.Children.Add(button_Clear);
            Grid.SetRow(button_Clear, 1);
            Grid.SetColumn(button_Clear, 2);
            
        }

        /// <summary>
        /// Does nothing when the page is not hosted by a navigation service.
        /// </summary>
        private void Button_Back_Click(object sender, RoutedEventArgs e)
        {
            var nav = NavigationService.GetNavigationService(this);

            if (nav != null)
            {
                // Genhasupdate is cleared, and the page left drops its choices, before going back.
                Genhasupdate = false;
                ClearSelections();
                nav.GoBack();
            }
        }

        /// <summary>
        /// Goes to the product list without clearing this page's selections or the procedure's
        /// shared lists.
        /// </summary>
        private void button_Home_Click(object sender, RoutedEventArgs e)
        {
            var nav = NavigationService.GetNavigationService(this);

            if (nav != null)
            {
                nav.Navigate(new Uri("ProductList.xaml", UriKind.Relative));
            }
        }

        /// <summary>
        /// Resets to the default selections and refills answers from the XML data files. It then
        /// disables Next whatever the refill's ProcessNextButton calls decided, so the user must
        /// change a selection before moving on.
        /// </summary>
        private void button_Clear_Click(object sender, RoutedEventArgs e)
        {
            ClearSelections();
            ParseAnyXmlDataFiles();
            button_Next_dis();
        }

        /// <summary>
        /// Runs the same reset sequence as button_Clear_Click, but only while the Return key is
        /// down on the given keyboard device.
        /// </summary>
        private void button_Clear_KeyEnter(object sender, KeyboardDevice e)
        {
            if (e.IsKeyDown(Key.Return))
            {
                ClearSelections();
                ParseAnyXmlDataFiles();
                button_Next_dis();
            }
        }

        /// <summary>
        /// Only disables Next and removes the bold. The green background set by ProcessNextButton
        /// is left as it is.
        /// </summary>
        private void button_Next_dis()
        {
            button_Next.IsEnabled = false;
            button_Next.FontWeight = FontWeights.Regular;
        }

        /// <summary>
        /// Returns the last panel bound to the node when several match. With no match, indexing the
        /// empty result throws ArgumentOutOfRangeException.
        /// </summary>
        public Panel GetPanelByTreenode(TreeNode node)
        {
            var matches = panels.FindAll(pan => pan.treenode == node);
            return matches[matches.Count - 1];
        }

        /// <summary>
        /// Matches on the document's file Name and returns the last match. An empty result throws,
        /// as in GetPanelByTreenode.
        /// </summary>
        public Document GetDocByShortName(string docShortName, bool returnLastMatch)
        {
            var matches = docs.FindAll(doc => doc.file.Name == docShortName);
            return matches[matches.Count - 1];
        }

        /// <summary>
        /// Returns the last document tied to the node, and throws when none matches.
        /// </summary>
        public Document GetDocByTreenode(TreeNode node)
        {
            var matches = docs.FindAll(doc => doc.treenode == node);
            return matches[matches.Count - 1];
        }

        /// <summary>
        /// Hands the clicked link's text to Process.Start, so the system opens it with whatever it
        /// associates with that text.
        /// </summary>
        protected void Link_Clicked(object sender, LinkClickedEventArgs e)
        {
            Process.Start(e.LinkText);
        }

        /// <summary>
        /// On the first call it applies the procedure's disabled objects, draws every panel,
        /// registers the panels with the procedure, and adds this form's documents, media and
        /// bookmarks. Later calls re-add those items only if a Reset removed them. Both paths then
        /// reload data-file values and re-evaluate Next, and the page itself is returned for
        /// navigation.
        /// </summary>
        public Page RenderForm()
        {
            if (FirstTimeLoad)
            {
                ParentProcedure.Disable_DisabledObjects();
                DrawWPFObjects();
                AddDisplayedPanels();
                AddDocumentsAssociatedWithForm();
                AddMediaAssociatedWithForm();
                AddBookmarksAssociatedWithForm();
            }
            else
            {
                // Only the document flag is tested here. ClearSelections sets all three removal
                // flags together, and each Add method still checks its own flag.
                if (FormDocsWereRemoved)
                {
                    AddDocumentsAssociatedWithForm();
                    AddMediaAssociatedWithForm();
                    AddBookmarksAssociatedWithForm();
                }
            }

            // Cleared only after the Add calls above, because they need FirstTimeLoad to be true
            // to run on the first pass.
            FirstTimeLoad = false;

            ParseAnyXmlDataFiles();

            ProcessNextButton();
            return this;
        }

        /// <summary>
        /// For every question, radio and checkbox that names a data source, finds a configuration
        /// file with the same Sourceid. If that file's path is non-empty and the file exists, the
        /// control is filled from it. Controls with no matching source or a missing file are left
        /// unchanged.
        /// </summary>
        public void ParseAnyXmlDataFiles()
        {
            foreach (var p in panels)
            {
                foreach (var q in p.questions)
                {
                    if (q.PopulateFromHere != null)
                    {
                        string fileName = null;
                        // The first matching configuration file is used; any later ones with the
                        // same Sourceid are ignored.
                        foreach (var configurationFile in ParentProcedure.ConfigurationFiles)
                        {
                            if (configurationFile.Sourceid == q.PopulateFromHere.SourceId)
                            {
                                fileName = configurationFile.PathToDataFile;
                                break;
                            }
                        }
                        // GetValue loads the file again for each control that uses it.
                        if (fileName != null && fileName != "" && System.IO.File.Exists(fileName))
                            GetValue(fileName, q);
                    }
                }
                foreach (var r in p.radios)
                {
                    if (r.PopulateFromHere != null)
                    {
                        string fileName = null;
                        foreach (var configurationFile in ParentProcedure.ConfigurationFiles)
                        {
                            if (configurationFile.Sourceid == r.PopulateFromHere.SourceId)
                            {
                                fileName = configurationFile.PathToDataFile;
                                break;
                            }
                        }
                        if (fileName != null && fileName != "" && System.IO.File.Exists(fileName))
                            GetValue(fileName, r);
                    }
                }
                foreach (var c in p.checkboxes)
                {
                    if (c.PopulateFromHere != null)
                    {
                        string fileName = null;
                        foreach (var configurationFile in ParentProcedure.ConfigurationFiles)
                        {
                            if (configurationFile.Sourceid == c.PopulateFromHere.SourceId)
                            {
                                fileName = configurationFile.PathToDataFile;
                                break;
                            }
                        }
                        if (fileName != null && fileName != "" && System.IO.File.Exists(fileName))
                            GetValue(fileName, c);
                    }
                }
            }
        }

        /// <summary>
        /// Compiles the XPath only to learn its result type. For a node-set, each node's value is
        /// written in turn, so the last node wins, and an empty set leaves Text untouched. Every
        /// other type is evaluated and converted with ToString, so a boolean becomes "True" or
        /// "False" and a number such as 3 becomes "3". Question_Text_Changed then runs, because the
        /// text was set in code.
        /// </summary>
        private void GetValue(string fileName, Question tb)
        {
            var doc = new XPathDocument(fileName);
            var nav = doc.CreateNavigator();
            var xPath = tb.PopulateFromHere.Xpath;
            var expr = nav.Compile(xPath);
            var type = expr.ReturnType;
            switch (type)
            {
                case XPathResultType.Number:
                    tb.Text = nav.Evaluate(xPath).ToString();
                    break;
                case XPathResultType.String:
                    tb.Text = nav.Evaluate(xPath).ToString();
                    break;
                case XPathResultType.Boolean:
                    tb.Text = nav.Evaluate(xPath).ToString();
                    break;
                case XPathResultType.NodeSet:
                    foreach (XPathNavigator node in nav.Select(expr))
                    {
                        tb.Text = node.Value;
                    }
                    break;
                case XPathResultType.Any:
                    tb.Text = nav.Evaluate(xPath).ToString();
                    break;
                default:
                    tb.Text = nav.Evaluate(xPath).ToString();
                    break;
            }
            Question_Text_Changed(tb);
        }

        /// <summary>
        /// Acts only when the XPath returns a boolean. checkiftrue and checkiffalse set the radio
        /// on the named result; cleariftrue and cleariffalse clear it. The other result, or any
        /// other action name, leaves the radio as it was. For example, with cleariftrue and an
        /// expression that is false, a checked radio stays checked.
        /// </summary>
        private void GetValue(string fileName, Radio r)
        {
            var doc = new XPathDocument(fileName);
            var nav = doc.CreateNavigator();
            var xPath = r.PopulateFromHere.Xpath;
            var type = nav.Compile(xPath).ReturnType;
            if (type == XPathResultType.Boolean)
            {
                switch (r.PopulateFromHere.Action)
                {
                    case "checkiftrue":
                        if ((bool)nav.Evaluate(xPath))
                            r.IsChecked = true;
                        break;
                    case "checkiffalse":
                        if (!(bool)nav.Evaluate(xPath))
                            r.IsChecked = true;
                        break;
                    case "cleariftrue":
                        if ((bool)nav.Evaluate(xPath))
                            r.IsChecked = false;
                        break;
                    case "cleariffalse":
                        if (!(bool)nav.Evaluate(xPath))
                            r.IsChecked = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Applies the same boolean-only rules as the radio overload, to a checkbox.
        /// </summary>
        private void GetValue(string fileName, Checkbox c)
        {
            var doc = new XPathDocument(fileName);
            var nav = doc.CreateNavigator();
            var xPath = c.PopulateFromHere.Xpath;
            var type = nav.Compile(xPath).ReturnType;
            if (type == XPathResultType.Boolean)
            {
                switch (c.PopulateFromHere.Action)
                {
                    case "checkiftrue":
                        if ((bool)nav.Evaluate(xPath))
                            c.IsChecked = true;
                        break;
                    case "checkiffalse":
                        if (!(bool)nav.Evaluate(xPath))
                            c.IsChecked = true;
                        break;
                    case "cleariftrue":
                        if ((bool)nav.Evaluate(xPath))
                            c.IsChecked = false;
                        break;
                    case "cleariffalse":
                        if (!(bool)nav.Evaluate(xPath))
                            c.IsChecked = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns radios and checkboxes to their defaults and marks questions inactive. It also
        /// takes this form's documents, media and bookmarks off the procedure, setting the flags
        /// that let RenderForm and the Add methods put them back. Next is re-evaluated last.
        /// </summary>
        public void ClearSelections()
        {
            UncheckAllRadios();
            UncheckAllCheckboxes();
            ClearAllQuestions();
            RemoveDocumentsAssociatedWithForm();
            RemoveMediaAssociatedWithForm();
            RemoveBookmarksAssociatedWithForm();
            ProcessNextButton();
        }

        /// <summary>
        /// Runs only from the first RenderForm, so the panels are added to the procedure once.
        /// </summary>
        private void AddDisplayedPanels()
        {
            ParentProcedure.DisplayedPanels.AddRange(panels);
        }

        /// <summary>
        /// Required panels are collected here in panel order, and ProcessNextButton unlocks them in
        /// that same order.
        /// </summary>
        public void DrawWPFObjects()
        {
            foreach (var p in panels)
            {
                if (p.required) RequiredPanels.Add(p);
                DrawWPFPanel(p);
            }
        }

        /// <summary>
        /// Each call sets the page's font size to 14, renders the panel and frames it: gray and 2
        /// wide normally, black and 4 wide for required panels. Panels backed by a file are always
        /// shown. A panel without a file is shown only when it has children and at least one of
        /// them is not an empty-looking control.
        /// </summary>
        public void DrawWPFPanel(Panel panel)
        {
            FontSize = 14;
            panel.Render();
            var panelBorder = new Border
            {
                BorderThickness = new Thickness(2),
                BorderBrush =
                    new SolidColorBrush(Colors.Gray),
                Margin = new Thickness(6),
                CornerRadius = new CornerRadius(5)
            };
            if (panel.required)
            {
                panelBorder.BorderBrush = new SolidColorBrush(Colors.Black);
                panelBorder.BorderThickness = new Thickness(4);
            }

            // Web-page files ending in .mht, .htm or .html go straight into the border, with no
            // scroll viewer.
            if (panel.Filename != null)
            {
                if (panel.Filename.EndsWith(".mht") || panel.Filename.EndsWith(".htm") || panel.Filename.EndsWith(".html"))
                {
                    panelBorder.Child = panel;
                    SecondLevelControlWrapPanel.Children.Add(panelBorder);
                    return;
                }
            }

            // Any other panel backed by a file is wrapped in a scroll viewer.
            if (panel.Filename != null)
            {
                var sv = new ScrollViewer
                {
                    Content = panel,
                };
                panelBorder.Child = sv;

                SecondLevelControlWrapPanel.Children.Add(panelBorder);
                return;
            }
            // EmptyPanel starts true. It turns false on the first enabled Radio, Checkbox or Link,
            // or on any child whose exact type is none of these and not the WPF TextBox; because
            // types are matched exactly, a subclass counts as another child. A panel holding only
            // WPF TextBoxes and disabled choices is not added, and neither is a panel with no
            // children and no file.
            if (panel.Children.Count > 0)
            {
                EmptyPanel = true;

                foreach (object child in panel.Children)
                {
                    if (child.GetType() == typeof(Radio))
                    {
                        if (((Radio)child).IsEnabled)
                            EmptyPanel = false;
                    }
                    else if (child.GetType() == typeof(Checkbox))
                    {
                        if (((Checkbox)child).IsEnabled)
                            EmptyPanel = false;
                    }

                    else if (child.GetType() == typeof(Link))
                    {
                        if (((Link)child).IsEnabled)
                            EmptyPanel = false;
                    }
                    else if (child.GetType() != typeof(System.Windows.Controls.TextBox))
                        EmptyPanel = false;
                }

                if (EmptyPanel == false)
                {
                    var sv = new ScrollViewer
                    {
                        Content = panel,
                    };
                    sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    panelBorder.Child = sv;

                    SecondLevelControlWrapPanel.Children.Add(panelBorder);
                }
                return;
            }
        }

        private void button_Next_Click(object sender, EventArgs e)
        {
            NextButtonClicked();
        }

        /// <summary>
        /// Locks the output file name, then chooses the next page. With no send-to-engine rules
        /// matched, it goes straight to Generate as a non-sample. Otherwise customers skip the
        /// integration page, and partners and employees without OfferEngineIntegration are asked
        /// whether to open an external approval page before going to Generate as a sample. Everyone
        /// else, including any partition value not listed, goes to the integration page.
        /// </summary>
        private void GoToGenerate()
        {
            // LockDownOutputFilename and IsSample are set through the Procedure type, so they are
            // static and shared by every procedure instance.
            Procedure.LockDownOutputFilename = true;

            var nav = NavigationService.GetNavigationService(this);

            // Rules are matched again here, so the choice reflects the selections at the moment
            // Next is pressed.
            if (ParentProcedure.SendToEngineRules(ParentProcedure.MatchedRules()).Count == 0)
            {
                ParentProcedure.SkipEngineIntegrationPage = true;
                Procedure.IsSample = false; // not engine
                nav.Navigate(new Uri("Generate.xaml", UriKind.Relative));
                return;
            }

            ParentProcedure.SkipEngineIntegrationPage = false;
            switch (ParentProcedure.UserPartition)
            {
                case CustomerPartition: //Customer
                    ParentProcedure.SkipEngineIntegrationPage = true;
                    break;
                case PartnerPartition: //Field
                case EmployeePartition: //Employee
                    if (!ParentProcedure.OfferEngineIntegration)
                    {
                        if (MessageBoxResult.Yes == MessageBox.Show("The activity specified requires SolVe Engine approval. Open Solve Engine now?", "Torritix Technologies SolVe Desktop", MessageBoxButton.YesNo, MessageBoxImage.Information))
                            Process.Start(new ProcessStartInfo("https://engine.example/SLVWeb/index.do") { UseShellExecute = true });
                        ParentProcedure.SkipEngineIntegrationPage = true;
                        Procedure.IsSample = true; // sample/implicit
                    }
                    break;
            }
            if (ParentProcedure.SkipEngineIntegrationPage)
                nav.Navigate(new Uri("Generate.xaml", UriKind.Relative));
            else
                nav.Navigate(new Uri("EngineIntegration.xaml", UriKind.Relative));
        }

        /// <summary>
        /// A branch chosen by a checked radio takes priority over nextformid, and only the most
        /// recently added branch is followed. "GENERATE" in either place leads to GoToGenerate.
        /// Otherwise the procedure renders the target form, and the navigation service shows it.
        /// </summary>
        private void NextButtonClicked()
        {
            var nav = NavigationService.GetNavigationService(this);

            if (SelectedBranchFormIDs.Count > 0)
            {
                //this stuff is for the special generate page
                if (SelectedBranchFormIDs[SelectedBranchFormIDs.Count - 1] == "GENERATE")
                {
                    GoToGenerate();
                    return;
                }

                nav.Navigate(ParentProcedure.RenderForm(
                    SelectedBranchFormIDs[SelectedBranchFormIDs.Count - 1], ref nav));
            }
            else if (nextformid == "GENERATE")
            {
                GoToGenerate();
                return;
            }
            else if (nextformid != "")
            {
                nav.Navigate(ParentProcedure.RenderForm(nextformid, ref nav));
            }
        }

        /// <summary>
        /// Copies the text into AnswerText. Empty text makes the question inactive and drops its
        /// required panel from the answered list. Any other text makes it active and adds the panel
        /// once. Next is re-evaluated either way.
        /// </summary>
        public void Question_Text_Changed(Question thisQuestion)
        {
            thisQuestion.AnswerText = thisQuestion.Text;
            if (thisQuestion.Text == "")
            {
                thisQuestion.Active = false;
                if (thisQuestion.ParentPanel.required)
                {
                    RequiredPanelsWithSelection.Remove(thisQuestion.ParentPanel);
                }
            }
            else
            {
                thisQuestion.Active = true;
                if (thisQuestion.ParentPanel.required)
                {
                    if (!RequiredPanelsWithSelection.Contains(thisQuestion.ParentPanel))
                        RequiredPanelsWithSelection.Add(thisQuestion.ParentPanel);
                }
            }
            ProcessNextButton();
        }

        /// <summary>
        /// When the radio has a popup and is checked, the page is disabled while the modal box
        /// shows. A popup action of "close" then returns to the product list; any other action
        /// re-enables the page.
        /// </summary>
        public void RadioCheckChanged(Radio radio)
        {
            if (radio.PopUp != null)
            {
                if (radio.IsChecked == true)
                {
                    IsEnabled = false;
                    MessageBox.Show(radio.PopUp, radio.PopUpTitle, MessageBoxButton.OK);
                    if (radio.PopUpAction == "close")
                        Close();
                    else IsEnabled = true;
                }
            }
            // Checking records the radio as its panel's selection. It then pushes the radio's
            // effects onto the procedure's shared lists: the items it disables, the panels its
            // panel disables, and its documents, media, bookmarks and config definitions. The
            // required panel is added here without a duplicate check.
            if (radio.IsChecked == true)
            {
                radio.ParentPanel.SelectedRadio = radio;

                if (radio.ParentPanel.required)
                {
                    RequiredPanelsWithSelection.Add(radio.ParentPanel);
                }
                if (!string.IsNullOrEmpty(radio.Branchformid))
                {
                    if (ParentProcedure.BranchDependeciesMet(radio))
                        SelectedBranchFormIDs.Add(radio.Branchformid);
                }
                // TrimExcess only shrinks the list's capacity; its items are unchanged.
                radio.Disablerof.TrimExcess();
                if (radio.Disablerof.Count > 0)
                {
                    foreach (object disableItem in radio.Disablerof)
                    {
                        if (disableItem is Radio)
                        {
                            ParentProcedure.DisabledRadios.Add((Radio)disableItem);
                        }
                        else if (disableItem is Checkbox)
                        {
                            ParentProcedure.DisabledCheckboxes.Add((Checkbox)disableItem);
                        }
                    }

                }

                if (radio.ParentPanel.disablerof.Count > 0)
                {
                    foreach (Panel disabledPanel in radio.ParentPanel.disablerof)
                    {
                        ParentProcedure.DisabledPanels.Add(disabledPanel);
                    }
                }

                ParentProcedure.Docs.AddRange(radio.Docs);
                ParentProcedure.MediaList.AddRange(radio.MediaList);
                ParentProcedure.Bookmarks.AddRange(radio.Bookmarks);
                ParentProcedure.AllConfigDefinitions.AddRange(radio.configdefinitions);

                // Next is re-evaluated only on this checked path; the unchecked path below ends
                // without calling ProcessNextButton.
                ProcessNextButton();
            }
            else
            {
                // Unchecking undoes each effect of checking, removing one occurrence of each item
                // from the procedure's lists.
                radio.ParentPanel.SelectedRadio = null;
                if (radio.ParentPanel.required)
                {
                    RequiredPanelsWithSelection.Remove(radio.ParentPanel);
                }
                if (!string.IsNullOrEmpty(radio.Branchformid))
                {
                    if (ParentProcedure.BranchDependeciesMet(radio))
                    {
                        // The branch is removed only while the dependency check still counts it as
                        // met.
                        if (SelectedBranchFormIDs.Count > 0)
                            SelectedBranchFormIDs.RemoveAt(SelectedBranchFormIDs.IndexOf(radio.Branchformid));
                    }
                }

                if (radio.Disablerof.Count > 0)
                {
                    foreach (object disableItem in radio.Disablerof)
                    {
                        if (disableItem is Radio)
                        {
                            ParentProcedure.DisabledRadios.Remove((Radio)disableItem);
                        }
                        else if (disableItem is Checkbox)
                        {
                            ParentProcedure.DisabledCheckboxes.Remove((Checkbox)disableItem);
                        }
                    }
                }

                if (radio.ParentPanel.disablerof.Count > 0)
                {
                    foreach (Panel disablePanel in radio.ParentPanel.disablerof)
                    {
                        ParentProcedure.DisabledPanels.Remove(disablePanel);
                    }
                }

                foreach (Document doc in radio.Docs)
                {
                    ParentProcedure.Docs.Remove(doc);
                }

                foreach (Media media in radio.MediaList)
                {
                    ParentProcedure.MediaList.Remove(media);
                }

                foreach (bookmark bookMark in radio.Bookmarks)
                {
                    ParentProcedure.Bookmarks.Remove(bookMark);
                }

                foreach (ConfigDefinition config in radio.configdefinitions)
                {
                    ParentProcedure.AllConfigDefinitions.Remove(config);
                }
            }
            // After either path, the procedure applies the updated disabled lists to the controls.
            ParentProcedure.Disable_DisabledObjects();
        }

        /// <summary>
        /// Matches rules once and derives every rule category from that single list. New advice,
        /// approval and send-to-engine messages are shown, and then all current rules are stored as
        /// already displayed, so the same messages do not appear again. Abort rules take precedence
        /// over verbose abort rules, and either one disables Next. With neither, required panels
        /// are checked in order.
        /// </summary>
        private void ProcessNextButton()
        {
            var allCurrentRules = ParentProcedure.MatchedRules();
            var allCurrentAdvice = ParentProcedure.AdviceRules(allCurrentRules);
            var allKBIDs = ParentProcedure.KBIDs(allCurrentRules);
            var allCurrentAbortRules = ParentProcedure.AbortRules(allCurrentRules);
            var allCurrentVerboseAbortRules = ParentProcedure.VerboseAbortRules(allCurrentRules);
            var allCurrentCCARules = ParentProcedure.CCARules(allCurrentRules);
            var allCurrentSendToEngineRules = ParentProcedure.SendToEngineRules(allCurrentRules);

            ProcessAdviceRules(allCurrentAdvice, allKBIDs);
            ProcessRules(allCurrentCCARules);
            ProcessSendToEngineRules(allCurrentSendToEngineRules);

            // The advice list itself becomes the displayed-rules record, so the AddRange calls
            // below also grow allCurrentAdvice.
            ParentProcedure.RuleWarningsAlreadyDisplayed = allCurrentAdvice;
            ParentProcedure.RuleWarningsAlreadyDisplayed.AddRange(allCurrentCCARules);
            ParentProcedure.RuleWarningsAlreadyDisplayed.AddRange(allCurrentAbortRules);
            ParentProcedure.RuleWarningsAlreadyDisplayed.AddRange(allKBIDs);
            ParentProcedure.RuleWarningsAlreadyDisplayed.AddRange(allCurrentSendToEngineRules);


            if (allCurrentAbortRules.Count != 0)
            {
                button_Next_dis();

                // KB IDs from each abort rule are appended one after another with no separator,
                // starting from null. With no IDs, the string stays null or empty, and the message
                // without a search link is used.
                string abortKbIds = null;
                string abortmsg = "There are known issues with this activity: " + Environment.NewLine + Environment.NewLine;
                abortmsg += ParentProcedure.GetRuleActionMessages(allCurrentAbortRules) + Environment.NewLine;
                foreach (string ruleid in allCurrentAbortRules)
                    abortKbIds += ParentProcedure.GetRuleActionMessageKBID(ruleid);

                if (!string.IsNullOrEmpty(abortKbIds))
                {
                    abortmsg += "You will not be able to proceed further down this path in the generator.  Click OK to view KB " + abortKbIds + " for more information.";
                    MessageBox.Show(abortmsg, "Torritix Technologies SolVe Desktop", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    OpenSupportDotRenrilioDotComBrowserAbort(abortKbIds);
                }
                else
                {

                    abortmsg += Environment.NewLine + "You will not be able to proceed further down this path in the generator.";
                    MessageBox.Show(abortmsg, "Torritix Technologies SolVe Desktop", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            else if (allCurrentVerboseAbortRules.Count != 0)
            {

                // Verbose abort messages are listed one per line, with no other text around them.
                button_Next_dis();

                string abortmsg = "";
                foreach (string ruleid in allCurrentVerboseAbortRules)
                    abortmsg += ParentProcedure.GetRuleActionMessage(ruleid) + Environment.NewLine;
                MessageBox.Show(abortmsg, "Torritix Technologies SolVe Desktop", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // Worked example: RequiredPanels is [A, B, C] and only A is answered. At p=0, A
                // matches and the position becomes 1; since 1 equals the answered count and 3
                // differs from it, B is enabled. At p=1, the position equals p, so B is not
                // disabled, but it is unanswered. At p=2, C is disabled. Not every panel is
                // filled, so Next stays off. With no required panels at all, Next depends only on
                // a branch or nextformid.
                var allPanelsRequiredFilledIn = true;
                var noDisabledPanelsAreOn = true;
                var lastRequiredPanelPosition = 0;
                for (int p = 0; p < RequiredPanels.Count; p++)
                {
                    var requiredPanel = RequiredPanels[p];
                    if (p != 0 &&
                        lastRequiredPanelPosition != p)
                    {
                        RequiredPanels[p].IsEnabled = false;
                    }

                    var foundMatchingPanel = false;
                    for (int pr = 0; pr < RequiredPanelsWithSelection.Count; pr++)
                    {
                        var requiredPanelWithSelection = RequiredPanelsWithSelection[pr];
                        // When EmptyPanel is true, a required panel counts as answered only if the
                        // answered list is not empty, since this inner loop must run at least
                        // once.
                        if (requiredPanel == requiredPanelWithSelection || EmptyPanel)
                        {
                            foundMatchingPanel = true;
                        }
                    }

                    if (!foundMatchingPanel)
                    {
                        allPanelsRequiredFilledIn = false;
                    }
                    else
                    {
                        lastRequiredPanelPosition++;
                        if ((lastRequiredPanelPosition == RequiredPanelsWithSelection.Count)
                            && RequiredPanels.Count != RequiredPanelsWithSelection.Count)
                        {
                            RequiredPanels[lastRequiredPanelPosition].IsEnabled =
                                true;
                        }
                    }
                }
                // Once every required panel is answered, a checked radio in an answered panel that
                // the procedure has disabled triggers ClearSelections and sets the flag false for
                // that radio.
                if (allPanelsRequiredFilledIn)
                {
                    for (var pr = 0; pr < RequiredPanelsWithSelection.Count; pr++)
                    {
                        var requiredPanelWithSelection =
                            RequiredPanelsWithSelection[pr];
                        foreach (var radio in requiredPanelWithSelection.radios)
                        {
                            if (ParentProcedure.DisabledRadios.Contains(radio)
                                && radio.IsChecked == true)
                            {
                                ClearSelections();
                                noDisabledPanelsAreOn = false;
                            }
                            else
                            {
                                noDisabledPanelsAreOn = true;
                            }
                        }
                    }

                }
                // Next needs all required panels answered, no disabled radio left checked, and
                // somewhere to go: a branch or a non-empty nextformid. The same condition turns
                // the button green and bold.
                button_Next.IsEnabled =
                    (allPanelsRequiredFilledIn && noDisabledPanelsAreOn && SelectedBranchFormIDs.Count > 0)
                    || (allPanelsRequiredFilledIn && noDisabledPanelsAreOn && !string.IsNullOrEmpty(nextformid));
                if ((allPanelsRequiredFilledIn && noDisabledPanelsAreOn && SelectedBranchFormIDs.Count > 0)
                    || (allPanelsRequiredFilledIn && noDisabledPanelsAreOn && !string.IsNullOrEmpty(nextformid)))
                {
                    button_Next.Background = Brushes.LightGreen;
                    button_Next.FontWeight = FontWeights.Bold;
                }
            }
        }

        /// <summary>
        /// Shows the approval notice when at least one rule is new. The message lists the action
        /// messages of all current rules, including those shown before.
        /// </summary>
        private void ProcessRules(List<string> allCurrentRules)
        {
            var unknownRuleWarningsToDisplay = new List<string>();

            foreach (var x in allCurrentRules)
            {
                if (!ParentProcedure.RuleWarningsAlreadyDisplayed.Contains(x))
                {
                    unknownRuleWarningsToDisplay.Add(x);
                }
            }

            if (unknownRuleWarningsToDisplay.Count != 0)
            {
                var currentActionMessages = ParentProcedure.GetRuleActionMessages(allCurrentRules);


                MessageBox.Show("An approved SolVe Engine Activity is required and must include the following information:" +
                                Environment.NewLine + Environment.NewLine +
                                currentActionMessages +
                                Environment.NewLine + Environment.NewLine +
                                "Prior to going onsite, a SolVe Engine Activity must be completed AND approved for this procedure.",
                                "Torritix Technologies SolVe Desktop", MessageBoxButton.OK, MessageBoxImage.Exclamation);

            }
        }

        /// <summary>
        /// Partitions below PartnerPartition return early. A new rule brings up one of two notices:
        /// a detailed one when the procedure returns action text, or a shorter one when it returns
        /// an empty string.
        /// </summary>
        private void ProcessSendToEngineRules(List<string> allCurrentRules)
        {
            if (ParentProcedure.UserPartition < PartnerPartition) return; //operates at the SE level, ignore for customer

            var unknownRuleWarningsToDisplay = new List<string>();

            foreach (var x in allCurrentRules)
            {
                if (!ParentProcedure.RuleWarningsAlreadyDisplayed.Contains(x))
                {
                    unknownRuleWarningsToDisplay.Add(x);
                }
            }

            if (unknownRuleWarningsToDisplay.Count != 0)
            {
                var currentActionMessages = ParentProcedure.GetSendToEngineActionMessages(allCurrentRules);
                if (currentActionMessages.Length > 0)
                {
                    MessageBox.Show("Before you execute this procedure, you must submit a SolVe Engine activity request that includes the following required information:" + Environment.NewLine + Environment.NewLine +
                                    currentActionMessages +
                                    Environment.NewLine + Environment.NewLine +
                                    "You MUST have an approved SolVe Engine activity prior to going on site and executing this procedure.",
                                    "Torritix Technologies SolVe Desktop", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    MessageBox.Show(
                        "Before you go on site to execute this procedure, you MUST submit a SolVe Engine activity request and have it approved.",
                        "Torritix Technologies SolVe Desktop", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }

        /// <summary>
        /// Null entries and rules already displayed are filtered out of both lists, and nothing is
        /// shown unless new advice remains. The count of new KB IDs then picks the wording: two or
        /// more gives a plural Yes/No prompt, one gives a singular prompt, and none gives a plain
        /// notice. Answering Yes opens the search with every current KB ID, not only the new ones.
        /// </summary>
        private void ProcessAdviceRules(List<string> allCurrentAdviceRules, List<string> allCurrentKBIDs)
        {
            var adviceRulesToDisplay = new List<string>();
            var kbidsToDisplay = new List<string>();

            foreach (var x in allCurrentAdviceRules)
            {
                if (x != null)
                {
                    if (!ParentProcedure.RuleWarningsAlreadyDisplayed.Contains(x))
                    {
                        adviceRulesToDisplay.Add(x);
                    }
                }
            }
            foreach (var x in allCurrentKBIDs)
            {
                if (x != null)
                {
                    if (!ParentProcedure.RuleWarningsAlreadyDisplayed.Contains(x))
                    {
                        kbidsToDisplay.Add(x);
                    }
                }
            }

            if (adviceRulesToDisplay.Count != 0)
            {
                var currentActionMessages = ParentProcedure.GetRuleActionMessages(adviceRulesToDisplay);
                if (kbidsToDisplay.Count > 1)
                {
                    var question = "The following cautions, warnings, notes, and knowledgebase solutions apply to this activity: ";
                    question = question + Environment.NewLine + Environment.NewLine + currentActionMessages;
                    question = question + Environment.NewLine + Environment.NewLine + "Do you want to view all the knowledgebase solutions?";
                    if (MessageBoxResult.Yes == MessageBox.Show(question, "Torritix Technologies SolVe Desktop", MessageBoxButton.YesNo, MessageBoxImage.Exclamation))
                        { OpenSupportDotRenrilioDotComBrowser(allCurrentKBIDs); }
                }
                else if (kbidsToDisplay.Count == 1)
                {
                    var question = "The following caution, warning, note, or knowledgebase solution applies to this activity: ";
                    question = question + Environment.NewLine + Environment.NewLine + currentActionMessages;
                    question = question + Environment.NewLine + Environment.NewLine + "Do you want to view the knowledgebase solution?";
                    if (MessageBoxResult.Yes == MessageBox.Show(question, "Torritix Technologies SolVe Desktop", MessageBoxButton.YesNo, MessageBoxImage.Exclamation))
                        { OpenSupportDotRenrilioDotComBrowser(allCurrentKBIDs); }
                }

                else
                {
                    MessageBox.Show("The following cautions, warnings, or notes apply to this activity: " + Environment.NewLine +
                                    currentActionMessages, "Torritix Technologies SolVe Desktop", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }

        /// <summary>
        /// Builds one search query from the non-null KB IDs. The first ID is appended as it is, and
        /// each later one after %2C%20, the URL-encoded comma and space. For ["A", null, "B"], the
        /// query ends q=A%2C%20B. If the browser fails to start, the failure is reported in a
        /// message box rather than thrown.
        /// </summary>
        private static void OpenSupportDotRenrilioDotComBrowser(List<string> allCurrentKBIDs)
        {
            var openBrowserString = "https://support.example/search#q=";


            var first = true;
            foreach (var kbid in allCurrentKBIDs)
            {
                if (first && kbid != null)
                {
                    openBrowserString += kbid;
                    first = false;
                }
                else if (kbid != null) openBrowserString += "%2C%20" + kbid;
            }

            try
            {
                Process.Start(new ProcessStartInfo(openBrowserString) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                MessageBox.Show("Unable to open" + openBrowserString + ": " + e.Message, "Torritix Technologies SolVe Desktop", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Appends the already-joined abort KB string to the search query unchanged and opens it.
        /// Any failure to start is reported in a message box.
        /// </summary>
        private static void OpenSupportDotRenrilioDotComBrowserAbort(string allCurrentKBIDs)
        {
            var openBrowserString = "https://support.example/search#q=";


            openBrowserString += allCurrentKBIDs;


            try
            {
                Process.Start(new ProcessStartInfo(openBrowserString) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                MessageBox.Show("Unable to open" + openBrowserString + ": " + e.Message, "Torritix Technologies SolVe Desktop", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles popups the same way as RadioCheckChanged. Checking adds the box to its panel's
        /// selected set, adds the required panel only if it is absent, and pushes the box's
        /// disabling and content effects onto the procedure; unchecking removes them. The required
        /// panel leaves the answered list only when its last checked box is cleared.
        /// </summary>
        public void ChecboxCheckedChanged(Checkbox checkbox)
        {
            if (checkbox.PopUp != null)
            {
                if (checkbox.IsChecked == true)
                {
                    IsEnabled = false;
                    MessageBox.Show(checkbox.PopUp, checkbox.PopUpTitle, MessageBoxButton.OK);
                    if (checkbox.PopUpAction == "close")
                        Close();
                    else IsEnabled = true;
                }
            }
            if (checkbox.IsChecked == true)
            {
                checkbox.ParentPanel.SelectedCheckboxes.Add(checkbox);

                if (checkbox.ParentPanel.required
                    && !RequiredPanelsWithSelection.Contains(checkbox.ParentPanel))
                {
                    RequiredPanelsWithSelection.Add(checkbox.ParentPanel);
                }

                if (checkbox.Disablerof.Count > 0)
                {
                    foreach (object disableItem in checkbox.Disablerof)
                    {
                        if (disableItem is Radio)
                        {
                            ParentProcedure.DisabledRadios.Add((Radio)disableItem);
                        }
                        else if (disableItem is Checkbox)
                        {
                            ParentProcedure.DisabledCheckboxes.Add((Checkbox)disableItem);
                        }
                    }

                }

                if (checkbox.ParentPanel.disablerof.Count > 0)
                {
                    foreach (Panel disabledPanel in checkbox.ParentPanel.disablerof)
                    {
                        ParentProcedure.DisabledPanels.Add(disabledPanel);
                    }
                }
                ParentProcedure.Docs.AddRange(checkbox.Docs);
                ParentProcedure.MediaList.AddRange(checkbox.MediaList);
                ParentProcedure.Bookmarks.AddRange(checkbox.Bookmarks);
                ParentProcedure.AllConfigDefinitions.AddRange(checkbox.configdefinitions);
            }
            else
            {
                checkbox.ParentPanel.SelectedCheckboxes.Remove(checkbox);
                if (checkbox.ParentPanel.required)
                {
                    if (checkbox.ParentPanel.SelectedCheckboxes.Count < 1)
                        RequiredPanelsWithSelection.Remove(checkbox.ParentPanel);
                }
                if (checkbox.Disablerof.Count > 0)
                {
                    foreach (object disableItem in checkbox.Disablerof)
                    {
                        if (disableItem is Radio)
                        {
                            ParentProcedure.DisabledRadios.Remove((Radio)disableItem);
                        }
                        else if (disableItem is Checkbox)
                        {
                            ParentProcedure.DisabledCheckboxes.Remove((Checkbox)disableItem);
                        }
                    }
                }

                if (checkbox.ParentPanel.disablerof.Count > 0)
                {
                    foreach (Panel disablePanel in checkbox.ParentPanel.disablerof)
                    {
                        ParentProcedure.DisabledPanels.Remove(disablePanel);
                    }
                }
                foreach (Document doc in checkbox.Docs)
                {
                    ParentProcedure.Docs.Remove(doc);
                }

                foreach (Media media in checkbox.MediaList)
                {
                    ParentProcedure.MediaList.Remove(media);
                }

                foreach (bookmark bookMark in checkbox.Bookmarks)
                {
                    ParentProcedure.Bookmarks.Remove(bookMark);
                }

                foreach (ConfigDefinition config in checkbox.configdefinitions)
                {
                    ParentProcedure.AllConfigDefinitions.Remove(config);
                }
            }
            // Unlike the radio handler, this re-evaluates Next on both paths.
            ParentProcedure.Disable_DisabledObjects();
            ProcessNextButton();
        }

        /// <summary>
        /// Returns the first panel whose Label equals the text, or null when none does.
        /// </summary>
        public Panel GetPanelByText(string PanelText) =>
            panels.Find(panel => panel.Label == PanelText);

        /// <summary>
        /// Only the Active flag is cleared; Text and AnswerText keep their values.
        /// </summary>
        private void ClearAllQuestions()
        {
            foreach (var pnl in panels)
            {
                foreach (var q in pnl.questions)
                {
                    q.Active = false;
                }
            }
        }

        /// <summary>
        /// Each of the form's documents is removed once from the procedure's list.
        /// </summary>
        private void RemoveDocumentsAssociatedWithForm()
        {
            foreach (var doc in docs)
            {
                ParentProcedure.Docs.Remove(doc);
            }
            FormDocsWereRemoved = true;
        }

        private void RemoveMediaAssociatedWithForm()
        {
            foreach (var doc in MediaList)
            {
                ParentProcedure.MediaList.Remove(doc);
            }
            FormMediaWereRemoved = true;
        }

        private void RemoveBookmarksAssociatedWithForm()
        {
            foreach (var nextBookmark in bookmarks)
            {
                ParentProcedure.Bookmarks.Remove(nextBookmark);
            }
            FormBookmarksWereRemoved = true;
        }

        /// <summary>
        /// Each radio returns to its default state. A required panel leaves the answered list when
        /// any of its enabled radios ends up unchecked.
        /// </summary>
        private void UncheckAllRadios()
        {
            foreach (var pnl in panels)
            {
                if (pnl.radios.Count > 0)
                {
                    foreach (var r in pnl.radios)
                    {

                        r.IsChecked = r.CheckedByDefault;
                        if (r.ParentPanel.required)
                        {
                            if ((bool)r.IsChecked != true
                                && r.IsEnabled)
                            {
                                RequiredPanelsWithSelection.Remove(r.ParentPanel);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same reset and removal rule as UncheckAllRadios, to checkboxes.
        /// </summary>
        private void UncheckAllCheckboxes()
        {
            foreach (var pnl in panels)
            {
                if (pnl.checkboxes.Count > 0)
                {
                    foreach (var c in pnl.checkboxes)
                    {
                        c.IsChecked = c.CheckedByDefault;
                        if (c.ParentPanel.required)
                        {
                            if ((bool)c.IsChecked != true
                                && c.IsEnabled)
                            {
                                RequiredPanelsWithSelection.Remove(c.ParentPanel);
                            }
                        }
                    }
                }
            }
        }

        public void AddDocumentsAssociatedWithForm()
        {
            // Adds run only on first load or after a Reset removed the form's items, and clear
            // that flag again, which keeps each item on the procedure at most once.
            if (FormDocsWereRemoved || FirstTimeLoad)
            {
                ParentProcedure.Docs.AddRange(docs);
                FormDocsWereRemoved = false;
            }
        }

        /// <summary>
        /// Uses its own media flag, with the same re-add rule as documents.
        /// </summary>
        public void AddMediaAssociatedWithForm()
        {
            if (FormMediaWereRemoved || FirstTimeLoad)
            {
                ParentProcedure.MediaList.AddRange(MediaList);
                FormMediaWereRemoved = false;
            }
        }

        /// <summary>
        /// Bookmarks follow the same rule, with their own flag.
        /// </summary>
        public void AddBookmarksAssociatedWithForm()
        {
            if (FormBookmarksWereRemoved || FirstTimeLoad)
            {
                ParentProcedure.Bookmarks.AddRange(bookmarks);
                FormBookmarksWereRemoved = false;
            }
        }

        /// <summary>
        /// Used when a popup's action is "close". It returns to the product list, and does nothing
        /// when the page is not hosted by a navigation service.
        /// </summary>
        internal void Close()
        {
            var nav = NavigationService.GetNavigationService(this);

            if (nav != null)
                nav.Navigate(new Uri("ProductList.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Returns true when any abort rule matches. Otherwise, a next form ID, a link in any
        /// panel, or a radio with a branch ID means the wizard can go on, so the result is false;
        /// with none of these, the page is the last step. For example, a page with no nextformid
        /// and only plain radios returns true.
        /// </summary>
        public bool IsEndpoint()
        {
            if (ParentProcedure.AbortRules(ParentProcedure.MatchedRules()).Count != 0)
                return true;
            if (!string.IsNullOrEmpty(nextformid))
                return false;

            foreach (var p in panels)
            {
                if (p.links.Count != 0)
                    return false;
                if (p.radios.Any(r => !string.IsNullOrEmpty(r.Branchformid)))
                    return false;
            }
            return true;
        }
    }
}
