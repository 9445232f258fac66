#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Logger;
using System.Diagnostics;
using Aspose.Words;
using Aspose.Words.Fields;
using Ionic.Zip;
using Aspose.Words.Drawing;
using System.Drawing;
using System.Xml;
using Aspose.Pdf;
using Markdig.Wpf;
using Point = System.Drawing.Point;
using Markdig;
using Ionic.Zlib;
using System.Xml.Linq;

namespace SolVeML
{
	public class Procedure
	{
		/// <summary>
		/// Read by Generate to set IsDoc and IsPDF; the saved format itself is chosen by the output
		/// file's extension.
		/// </summary>
		public static bool WordOutput = false;
		/// <summary>
		/// Static and read when an instance is built: the constructor picks the update header
		/// template from it, and gennotupdated copies its value at creation.
		/// </summary>
		public static bool GenHasUpdate = false;
		/// <summary>
		/// Prefix to which ConfigureTop10 appends the product name and a fixed phrase to build the
		/// address of its search hyperlink.
		/// </summary>
		public static string SearchSupportURL = "https://support.example/search/en-us?#q=";
		public static string Language = "";
		public static bool LockDownOutputFilename = false;

		/// <summary>
		/// Resolved once per process from the running executable's path; AssetFolder, and so every
		/// template and carrier document, hangs off it.
		/// </summary>
		public static DirectoryInfo EXEfolder = new DirectoryInfo(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
		/// <summary>
		/// Header templates, universal basic modules and carrier documents are all looked up by
		/// file name in this folder.
		/// </summary>
		public static DirectoryInfo AssetFolder = new DirectoryInfo(Path.Combine(EXEfolder.FullName, "assets"));

		public bool DebugMode;
		public Logger.Logger Log;
		public string Title;
		public string DefaultFileName;
		public bool Notoc;
		public bool AllowModuleRepeat;
		public bool LoadFullScreen;
		public ObservableCollection<Xmlconfigfile> ConfigurationFiles { get; set; }
		/// <summary>
		/// The parser for the main file; the constructor does not continue until its
		/// DoneGeneratingClasses flag is set.
		/// </summary>
		public SolVeML_TreeView TreeView;
		public FileInfo ActiveSolVeMLFile;
		/// <summary>
		/// Filled by PrepareForGeneration. Generate reads only the Calculated lists, so selections
		/// changed afterwards do not reach the output until PrepareForGeneration runs again.
		/// </summary>
		public List<Document> CalculatedFinalDocList;
		public List<Media> CalculatedFinalMediaList;
		public List<bookmark> CalculatedFinalBookmarkList;
		public string CalculatedSelectionString;
		public bool OfferEngineIntegration;
		public bool DeveloperMode;
		public bool ReadyToGenerate;
		public bool DoneParsing;
		public bool DisplayProcedure;
		public bool Aborted;
		public ActivityWizardPage LastForm;
		public bool GeneratePDF;
		public bool TerminatingLink;
		public string TerminatingLinkURL;
		public string Panel;
		public string Control;
		public bool GenerateFormCreated;
		/// <summary>
		/// Within this class it is compared only in TriggeredSendToEngineRules; security filtering
		/// of controls, modules and bookmarks uses ProductPartition.
		/// </summary>
		public int UserPartition;
		/// <summary>
		/// Compared with each control's, document's, media file's and bookmark's security
		/// partition: an item is kept only when this value is at least the item's partition.
		/// </summary>
		public int ProductPartition;
		public string encryptionkey;
		public string ReleaseDate;
		public string EngineActivityID;
		public SharedTypes.ActiveRuleType ActiveRules;
		public bool SkipEngineIntegrationPage;
		public bool OfflineMode;
		/// <summary>
		/// Static, so setting it affects every instance; Generate then opens the sample header
		/// template instead of UniversalHeader.
		/// </summary>
		public static bool IsSample;
		public bool EmptyPanel;
		public bool SupermanMode;
		public DirectoryInfo ModulesFolder;
		public DirectoryInfo LogicFolder;
		public DirectoryInfo PackageFolder;
		public FileInfo UniversalHeader;
		public FileInfo SampleUniversalHeader;
		public FileInfo IntUniversalBasic;
		public FileInfo ExtUniversalBasic;
		public FileInfo SolVeTitleModule;
		public FileInfo SolVeBasicModule;
		public bool UpdateFields = true;
		public string ProductName;
		public string VersionNumber;
		public string WordVersion;
		/// <summary>
		/// Searched by id in GetFormByID and RenderForm and walked by the path lookups; its order
		/// decides which match comes first when a path matches on several forms.
		/// </summary>
		public List<ActivityWizardPage> Forms = new List<ActivityWizardPage>();
		public List<Document> Docs = new List<Document>();
		public List<Media> MediaList = new List<Media>();
		public List<Radio> AllRadios = new List<Radio>();
		public List<Checkbox> AllCheckboxes = new List<Checkbox>();
		public List<ListboxItem> AllListboxes = new List<ListboxItem>();
		public List<Question> AllQuestions = new List<Question>();
		public List<Link> AllLinks = new List<Link>();
		/// <summary>
		/// Radios and checkboxes in these lists, and every control of DisabledPanels, are disabled
		/// and unchecked by Disable_DisabledObjects.
		/// </summary>
		public List<Radio> DisabledRadios = new List<Radio>();
		public List<Checkbox> DisabledCheckboxes = new List<Checkbox>();
		public List<Panel> DisabledPanels = new List<Panel>();
		public List<Panel> AllPanels = new List<Panel>();
		/// <summary>
		/// Only panels listed here contribute to Selections and TwoDimensionalSelections.
		/// </summary>
		public List<Panel> DisplayedPanels = new List<Panel>();
		public List<TextBox> AllTextBoxes = new List<TextBox>();
		/// <summary>
		/// Candidate bookmark actions; FinalBookmarkList filters them and adds one addtext action
		/// for each active question.
		/// </summary>
		public List<bookmark> Bookmarks = new List<bookmark>();
		public List<Variable> AllVariables = new List<Variable>();
		public List<DesktopRule> AllDesktopRules = new List<DesktopRule>();
		public List<ConfigDefinition> AllConfigDefinitions = new List<ConfigDefinition>();
		public List<string> RuleWarningsAlreadyDisplayed = new List<string>();
		/// <summary>
		/// Set by Generate to the number of PDF modules; zero tells ModuleInsertIfPDF to insert
		/// every module at the builder's cursor.
		/// </summary>
		public int PDFcount = 0;
		public string TempCopy;
		/// <summary>
		/// Grows by the whole document's page count after each carrier insert, not by the inserted
		/// module's pages alone.
		/// </summary>
		public int WhatDocPage;
		/// <summary>
		/// Page count of the Word document at the moment the latest PDF module was met;
		/// ModuleInsertIfPDF compares it with the current count to decide on a page break.
		/// </summary>
		public int WhatPDFPage;
		public float DocSeq;
		/// <summary>
		/// The seq of the first PDF module in the sorted final list; modules with a higher seq are
		/// appended at the document end.
		/// </summary>
		public float PDFSeq;
		IDictionary<string, Aspose.Words.Document> appendixdic = new Dictionary<string, Aspose.Words.Document>();
		/// <summary>
		/// Loaded HTML pages keyed by zip name, a slash and page name, so a page is parsed once per
		/// instance and reused by later inserts and later Generate calls.
		/// </summary>
		IDictionary<string, Aspose.Words.Document> htmldocsdic = new Dictionary<string, Aspose.Words.Document>();
		/// <summary>
		/// Bookmark in the header template where Generate writes ProductName; when the template
		/// lacks it, nothing is written.
		/// </summary>
		public object UniversalHeaderProductNameInsertPoint = "PG_name";
		public object UniversalHeaderFooterDisclaimer = "pg_IsConfidential";
		/// <summary>
		/// Heading range for the table of contents: with these values the field switch becomes \o
		/// "1-3", listing heading levels 1 to 3.
		/// </summary>
		public object Upperheading = "1";
		public object Lowerheading = "3";
		public bool IsPDF;
		public bool IsDoc;
		public bool IsHTML;
		/// <summary>
		/// Page count after each module in Generate, replaced by the final PDF page count when PDF
		/// modules are spliced in.
		/// </summary>
		public int PDFPages;
		/// <summary>
		/// Counts modules handled by Generate, including ones whose insert failed; reset to zero at
		/// the start of each run.
		/// </summary>
		public int BuildProcedureProgress;

		/// <summary>
		/// Copies GenHasUpdate when the instance is created; when false, ConfigureTop10 strips the
		/// Genhasupdate bookmark and its text.
		/// </summary>
		bool gennotupdated = GenHasUpdate;

		/// <summary>
		/// Leaves Log, TreeView and the template paths unset, so any method that logs or reads them
		/// needs those fields assigned first.
		/// </summary>
		public Procedure()
		{

		}
		/// <summary>
		/// Parses smlFile synchronously: stores the settings, picks the templates, builds the tree
		/// view over this instance, waits for it, and only then resolves disabler links, because
		/// CalculateDisablerof looks controls up in Forms and the All lists. DoneParsing is set
		/// last, after all of that has finished.
		/// </summary>
		public Procedure(FileInfo smlFile, string defaultFileName, DirectoryInfo modulesFolder, DirectoryInfo logicFolder, string packageFolder, Logger.Logger logObject, bool updateFields, FileInfo solVeTitleModule, FileInfo solVeBasicModule, string versionNumber,
			int userPartition, string encryptionkey, string releaseDate, int productPartition, SharedTypes.ActiveRuleType activeRules, bool offerEngineIntegration, bool developerMode, bool Superman, bool offline)
		{
			Log = logObject;
			UpdateFields = updateFields;
			SolVeTitleModule = solVeTitleModule;
			SolVeBasicModule = solVeBasicModule;
			VersionNumber = versionNumber;
			UserPartition = userPartition;
			ProductPartition = productPartition;
			ActiveSolVeMLFile = smlFile;
			ModulesFolder = modulesFolder;
			LogicFolder = logicFolder;
			ReleaseDate = releaseDate;
			OfferEngineIntegration = false;
			DeveloperMode = developerMode;
			PackageFolder = new DirectoryInfo(packageFolder);

			// The update header is used while the static GenHasUpdate is set; the sample header
			// path is kept separately and chosen in Generate through IsSample.
			if (GenHasUpdate)
			{
				gennotupdated = GenHasUpdate;
				UniversalHeader = new FileInfo(Path.Combine(AssetFolder.FullName, "GenUpdateHeaderUniv.dotx"));
			}
			else
			{
				UniversalHeader = new FileInfo(Path.Combine(AssetFolder.FullName, "HeaderUniv.dotx"));
			}

			SampleUniversalHeader = new FileInfo(Path.Combine(AssetFolder.FullName, "SampleHeaderUniv.dotx"));
			IntUniversalBasic = new FileInfo(Path.Combine(AssetFolder.FullName, "InternalBasicUniv.docx"));
			ExtUniversalBasic = new FileInfo(Path.Combine(AssetFolder.FullName, "ExternalBasicUniv.docx"));
			SupermanMode = Superman;
			OfflineMode = offline;
			DefaultFileName = defaultFileName;
			this.encryptionkey = encryptionkey;
			ConfigurationFiles = new ObservableCollection<Xmlconfigfile>();
			TempCopy = null;
			ActiveRules = activeRules;
			Log.Write("Attempting to parse SolVeML file " + ActiveSolVeMLFile.FullName);

			// The tree view receives this instance and encryptionkey; control passes on only once
			// it reports DoneGeneratingClasses below.
			TreeView = new SolVeML_TreeView(ActiveSolVeMLFile, this, encryptionkey, ProductPartition, OfflineMode);

			// Both licenses are set here, before any Word or PDF document is opened by this
			// instance.
			Aspose.Words.License wordsLicense = new Aspose.Words.License();
			wordsLicense.SetLicense("SolVeML.AsposeLicense.Aspose.Words.NET.lic");

			Aspose.Pdf.License pdfLicense = new Aspose.Pdf.License();
			pdfLicense.SetLicense("SolVeML.AsposeLicense.Aspose.PDF.NET.lic");

			// Spins on the calling thread with no sleep until the tree view sets its flag; the
			// constructor does not return before then.
			do { } while (!TreeView.DoneGeneratingClasses);
			// Run once per instance: Disablerof lists are only appended to, so a second run would
			// add every disabler again.
			CalculateDisablerof();
			Log.Write("Done parsing " + ActiveSolVeMLFile.FullName);
			DoneParsing = true;
		}

		/// <summary>
		/// Parses another file into this same instance with offline mode off and waits the same way
		/// as the constructor; unlike the constructor it does not call CalculateDisablerof.
		/// </summary>
		public void Include(FileInfo SML_File)
		{
			Log.Write("Attempting to parse included SolVeML file " + SML_File.FullName);
			SolVeML_TreeView includedTreeView = new SolVeML_TreeView(SML_File, this, encryptionkey, ProductPartition, false);
			do { } while (!includedTreeView.DoneGeneratingClasses);
			Log.Write("Done parsing included " + SML_File.FullName);
		}

		/// <summary>
		/// Must run before Generate, which reads these cached lists instead of recomputing them.
		/// Each Final call evaluates requirements and writes log lines, so calling this again
		/// repeats that work.
		/// </summary>
		public void PrepareForGeneration()
		{
			CalculatedFinalDocList = FinalDocList();
			CalculatedFinalMediaList = FinalMediaList();
			CalculatedFinalBookmarkList = FinalBookmarkList();
			CalculatedSelectionString = SelectionString();
		}

		/// <summary>
		/// Builds one row per selection from DisplayedPanels: two cells for a radio or checkbox,
		/// three for an active question. The verbatim @"\n" is a backslash and an n, not a newline,
		/// so a label written as Disk\nType becomes "DiskType", and radio "SSD" gives the row
		/// "Panel: DiskType", "Selected radio button: SSD".
		/// </summary>
		public List<List<string>> TwoDimensionalSelections()
		{

			List<List<string>> selections = new List<List<string>>();
			foreach (Panel displayedPanel in DisplayedPanels)
			{//we want selections made on panels currently "displayed"
				if (displayedPanel.SelectedRadio != null)
				{
					// Content?.ToString() gives null for a radio with no content; concatenation
					// turns that into nothing, so the cell ends after the colon and space.
					selections.Add(new List<string>() { "Panel: " + displayedPanel.Label.Replace(@"\n", ""), "Selected radio button: " + displayedPanel.SelectedRadio.Content?.ToString() });
				}
				if (displayedPanel.SelectedCheckboxes != null)
				{
					foreach (Checkbox box in displayedPanel.SelectedCheckboxes)
					{
						selections.Add(new List<string>() { "Panel: " + displayedPanel.Label.Replace(@"\n", ""), "Selected checkbox: " + box.Content?.ToString() });
					}
				}
				if (displayedPanel.questions != null) //don't care if the question got hidden
				{
					foreach (Question q in displayedPanel.questions)
					{
						if (q.Active)
						{
							selections.Add(new List<string>() { "Panel: " + displayedPanel.Label.Replace(@"\n", ""), "Question: " + q.QuestionText, "Answer: " + q.AnswerText });
						}
					}
				}
			}
			return selections;
		}
		/// <summary>
		/// Flat form of the same walk: each entry is the cleaned panel label, a colon and the
		/// choice; a question entry joins its text and answer with one space, as in "Setup: Serial
		/// number? 42".
		/// </summary>
		public List<string> Selections()
		{
			List<string> selections = new List<string>();
			foreach (Panel displayedPanel in DisplayedPanels)
			{//we want selections made on panels currently "displayed"
				if (displayedPanel.SelectedRadio != null)
				{
					selections.Add(displayedPanel.Label.Replace(@"\n", "") + ": " + displayedPanel.SelectedRadio.Content?.ToString());
				}
				if (displayedPanel.SelectedCheckboxes != null)
				{
					foreach (Checkbox box in displayedPanel.SelectedCheckboxes)
					{
						selections.Add(displayedPanel.Label.Replace(@"\n", "") + ": " + box.Content?.ToString());
					}
				}
				if (displayedPanel.questions != null) //don't care if the question got hidden
				{
					foreach (Question q in displayedPanel.questions)
					{
						if (q.Active)
						{
							selections.Add(displayedPanel.Label.Replace(@"\n", "") + ": " + q.QuestionText + " " + q.AnswerText);
						}
					}
				}
			}
			return selections;
		}
		/// <summary>
		/// Appends Environment.NewLine after every entry, the last one included; with no displayed
		/// selections the result is "".
		/// </summary>
		public string SelectionString()
		{
			string selectionText = "";
			foreach (string selection in Selections())
			{
				selectionText = selectionText + selection + Environment.NewLine;
			}
			return selectionText;
		}
		/// <summary>
		/// Returns the first form whose id equals ID exactly, case included, or null after logging
		/// the miss; the path lookups call it several times per path, and each miss writes its own
		/// log line.
		/// </summary>
		public ActivityWizardPage GetFormByID(string ID)
		{
			ActivityWizardPage foundForm = Forms.Find(form => form.id == ID);
			if (foundForm == null)
			{
				Log.Write("Unable to find form with ID " + ID);
			}
			return foundForm;
		}

		#region //Calculated functions
		/// <summary>
		/// Resolves the disabler text into objects. For radios and checkboxes each "::" part longer
		/// than 6 characters is looked up as a radio or checkbox path, so a two-segment path such
		/// as "(a)(b)", exactly 6 characters, is ignored. For panels every part is tried as a bare
		/// panel label, as a radio path and as a checkbox path.
		/// </summary>
		private void CalculateDisablerof()
		{
			foreach (Radio r in AllRadios)
			{
				if (r.DisablerofString != null && r.DisablerofString.Length > 6)
				{
					List<string> disablerText = new List<string>(Regex.Split(r.DisablerofString, "::"));
					foreach (string disablerTextString in disablerText)
					{
						if (disablerTextString.Length > 6)
						{
							foreach (object dynSelectable in FindSelectableObject(disablerTextString))
							{
								r.Disablerof.Add(dynSelectable);
							}
						}
					}
				}
			}
			foreach (Checkbox c in AllCheckboxes)
			{
				if (c.DisablerofString != null && c.DisablerofString.Length > 6)
				{
					List<string> disablerText = new List<string>(Regex.Split(c.DisablerofString, "::"));
					foreach (string disablerTextString in disablerText)
					{
						if (disablerTextString.Length > 6)
						{
							foreach (object dynSelectable in FindSelectableObject(disablerTextString))
							{
								c.Disablerof.Add(dynSelectable);
							}
						}
					}
				}
			}
			foreach (Panel p in AllPanels)
			{
				// Panels use IsNullOrWhiteSpace and no length limit, unlike the radio and checkbox
				// passes above.
				if (!string.IsNullOrWhiteSpace(p.disablerof_string))
				{
					List<string> disablerText = new List<string>(Regex.Split(p.disablerof_string, "::"));
					foreach (string disablerTextString in disablerText)
					{
						// FindPanel matches the whole part as panel text without stripping
						// parentheses, so a part written as a path matches only through FindRadio
						// and FindCheckbox.
						foreach (Panel disablerPanel in FindPanel(disablerTextString))
						{
							p.disablerof.Add(disablerPanel);
						}
						foreach (Radio disablerRadio in FindRadio(disablerTextString))
						{
							disablerRadio.Disablerof.Add(disablerRadio);
							// DisabledByDesign makes Disable_DisabledObjects disable and uncheck
							// the radio whenever it is inside its security range; the checkbox
							// loop below does the same for checkboxes.
							disablerRadio.DisabledByDesign = true;
						}
						foreach (Checkbox disablerCheckbox in FindCheckbox(disablerTextString))
						{
							disablerCheckbox.Disablerof.Add(disablerCheckbox);
							disablerCheckbox.DisabledByDesign = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Radios are listed before checkboxes; callers that test only matches[0], such as
		/// RequiredOptionsSelected, see a radio whenever a path matches both kinds.
		/// </summary>
		private List<object> FindSelectableObject(string objectPath)
		{
			List<object> selectables = new List<object>();
			selectables.AddRange(FindRadio(objectPath).ToArray());
			selectables.AddRange(FindCheckbox(objectPath).ToArray());
			if (selectables.Count == 0)
			{
				Log.Write("No selectable object was found for path " + objectPath);
			}
			return selectables;
		}

		/// <summary>
		/// Accepts "(form)(panel)(radio)" or "(panel)(radio)". Splitting on ")(" and trimming the
		/// outer parentheses turns "(F1)(Disk)(SSD)" into form ID "F1", panel "Disk" and radio
		/// "SSD". Any other segment count leaves every part null and returns an empty list.
		/// </summary>
		private List<Radio> FindRadio(string radioPath)
		{
			List<Radio> radios = new List<Radio>();
			string radioFormID = null;
			string radioPanelText = null;
			string radioText = null;

			string radioWithoutFormIDPanelText = null;
			string radioWithoutFormIDTitleOrRadioText = null;
			string[] splits = Regex.Split(radioPath, @"\)\(");
			switch (splits.Length)
			{
				// With two segments both readings are tried later: panel and radio text on every
				// form, then form ID and panel text, so one path can return radios from several
				// forms or a whole panel's radios.
				case 2:
					radioWithoutFormIDPanelText = (splits[0].StartsWith("(") ? splits[0].Substring(1) : splits[0]);
					radioWithoutFormIDTitleOrRadioText = (splits[1].EndsWith(")") ? splits[1].Substring(0, splits[1].Length - 1) : splits[1]);
					break;
				case 3:
					radioFormID = splits[0].StartsWith("(") ? splits[0].Substring(1, splits[0].Length - 1) : splits[0];
					radioPanelText = splits[1];
					radioText = (splits[2].EndsWith(")") ? splits[2].Substring(0, splits[2].Length - 1) : splits[2]);
					break;
			}
			// Three-part lookup; a missing form or panel adds nothing, beyond GetFormByID's own
			// log line, and exceptions are logged with the path.
			if (radioFormID != null && radioPanelText != null && radioText != null)
			{
				try
				{
					if (GetFormByID(radioFormID) != null && GetFormByID(radioFormID).GetPanelByText(radioPanelText) != null)
					{
						Radio thisradio = GetFormByID(radioFormID).GetPanelByText(radioPanelText).GetRadioByText(radioText);
						if (thisradio != null)
						{
							radios.Add(thisradio);
						}
						else
						{
							Log.Write("Query for Radio path " + radioPath + " returned null");
						}
					}
				}
				catch (Exception ex)
				{
					Log.Write("Query for Radio path " + radioPath + " returned null" + Environment.NewLine + ex.Message);
				}
			}
			if (radioWithoutFormIDPanelText != null && radioWithoutFormIDTitleOrRadioText != null)
			{
				// Exceptions are swallowed per form, so one failing form does not stop the search
				// of the rest; radios are added in Forms order.
				foreach (ActivityWizardPage form in Forms)
				{
					try
					{
						if (form != null && form.GetPanelByText(radioWithoutFormIDPanelText) != null && form.GetPanelByText(radioWithoutFormIDPanelText).GetRadioByText(radioWithoutFormIDTitleOrRadioText) != null)
						{
							Radio thisradio = form.GetPanelByText(radioWithoutFormIDPanelText).GetRadioByText(radioWithoutFormIDTitleOrRadioText);
							if (thisradio != null)
							{
								radios.Add(thisradio);
							}
						}
					}
					catch
					{
					}
				}
				// Second reading: "(F1)(Disk)" returns every non-null radio on panel Disk of form
				// F1. GetFormByID is called with what may be a panel label, so a two-part path
				// that names no form ID also writes an "Unable to find form" log line.
				try
				{
					if (GetFormByID(radioWithoutFormIDPanelText) != null && GetFormByID(radioWithoutFormIDPanelText).GetPanelByText(radioWithoutFormIDTitleOrRadioText) != null)
					{
						if (GetFormByID(radioWithoutFormIDPanelText).GetPanelByText(radioWithoutFormIDTitleOrRadioText).radios != null)
						{
							foreach (Radio thisradio in GetFormByID(radioWithoutFormIDPanelText).GetPanelByText(radioWithoutFormIDTitleOrRadioText).radios)
							{
								if (thisradio != null)
								{
									radios.Add(thisradio);
								}
							}
						}
					}
				}
				catch
				{
				}
			}
			return radios;
		}

		/// <summary>
		/// Collects, in Forms order, each form's panel whose text equals panelPath, as
		/// GetPanelByText returns it.
		/// </summary>
		private IEnumerable<Panel> FindPanel(string panelPath)
		{
			List<Panel> panels = new List<Panel>();
			foreach (ActivityWizardPage form in Forms)
			{
				Panel thisPanel = form.GetPanelByText(panelPath);
				if (thisPanel != null)
				{
					panels.Add(thisPanel);
				}
			}
			return panels;
		}

		/// <summary>
		/// Same path grammar and the same two readings as FindRadio, applied to checkboxes through
		/// GetCheckboxByText.
		/// </summary>
		private List<Checkbox> FindCheckbox(string checkboxPath)
		{
			List<Checkbox> checkboxes = new List<Checkbox>();
			string checkboxFormID = null;
			string checkboxPanelText = null;
			string checkboxText = null;

			string checkboxWithoutFormIDPanelText = null;
			string checkboxWithoutFormIDTitleOrCheckboxText = null;
			string[] splits = Regex.Split(checkboxPath, @"\)\(");
			switch (splits.Length)
			{
				case 2:
					checkboxWithoutFormIDPanelText = (splits[0].StartsWith("(") ? splits[0].Substring(1) : splits[0]);
					checkboxWithoutFormIDTitleOrCheckboxText = (splits[1].EndsWith(")") ? splits[1].Substring(0, splits[1].Length - 1) : splits[1]);
					break;
				case 3:
					checkboxFormID = (splits[0].StartsWith("(") ? splits[0].Substring(1) : splits[0]);
					checkboxPanelText = splits[1];
					checkboxText = (splits[2].EndsWith(")") ? splits[2].Substring(0, splits[2].Length - 1) : splits[2]);
					break;
			}

			if (checkboxFormID != null && checkboxPanelText != null && checkboxText != null)
			{
				try
				{
					if (GetFormByID(checkboxFormID) != null && GetFormByID(checkboxFormID).GetPanelByText(checkboxPanelText) != null)
					{
						Checkbox thisCheckbox = GetFormByID(checkboxFormID).GetPanelByText(checkboxPanelText).GetCheckboxByText(checkboxText);
						if (thisCheckbox != null)
						{
							checkboxes.Add(thisCheckbox);
						}
						else
						{
							Log.Write("Query for Checkbox path " + checkboxText + " returned null");
						}
					}
				}
				catch (Exception ex)
				{
					Log.Write("Query for Checkbox path " + checkboxText + " returned null\n" + ex.Message);
				}
			}
			if (checkboxWithoutFormIDPanelText != null && checkboxWithoutFormIDTitleOrCheckboxText != null)
			{
				foreach (ActivityWizardPage form in Forms)
				{
					try
					{
						if (form != null && form.GetPanelByText(checkboxWithoutFormIDPanelText) != null && form.GetPanelByText(checkboxWithoutFormIDPanelText).GetCheckboxByText(checkboxWithoutFormIDTitleOrCheckboxText) != null)
						{
							Checkbox thisCheckbox = form.GetPanelByText(checkboxWithoutFormIDPanelText).GetCheckboxByText(checkboxWithoutFormIDTitleOrCheckboxText);
							if (thisCheckbox != null)
							{
								checkboxes.Add(thisCheckbox);
							}
						}
					}
					catch
					{
					}
				}
			}
			// Reads the two segments as form ID and panel text and adds every non-null checkbox of
			// that panel; errors here are swallowed.
			try
			{
				if (GetFormByID(checkboxWithoutFormIDPanelText) != null && GetFormByID(checkboxWithoutFormIDPanelText).GetPanelByText(checkboxWithoutFormIDTitleOrCheckboxText) != null)
				{
					foreach (Checkbox thischeckbox in GetFormByID(checkboxWithoutFormIDPanelText).GetPanelByText(checkboxWithoutFormIDTitleOrCheckboxText).checkboxes)
					{
						if (thischeckbox != null)
						{
							checkboxes.Add(thischeckbox);
						}
					}
				}
			}
			catch
			{
			}
			return checkboxes;
		}

		/// <summary>
		/// File names from a fresh FinalDocList call, so requirements are evaluated and logged
		/// again rather than read from CalculatedFinalDocList.
		/// </summary>
		public List<string> FinalDocListStrings()
		{
			List<string> docstrings = new List<string>();
			foreach (Document doc in FinalDocList())
			{
				docstrings.Add(doc.file.Name);
			}
			return docstrings;
		}

		/// <summary>
		/// Keeps a document when ProductPartition is at least its securityPartition and
		/// RequiredOptionsSelected passes, and then only if its parent radio or checkbox is enabled
		/// or it has a parent form. IsEnabled is tested, not IsChecked; checked state enters only
		/// through the requires expression.
		/// </summary>
		public List<Document> FinalDocList()
		{
			List<Document> finaldoclist = new List<Document>();
			foreach (Document doc in Docs)
			{
				if (ProductPartition >= doc.securityPartition && RequiredOptionsSelected(doc))
				{//some logic to help make sure the correct doc gets put into the final output
					if (doc.ParentRadio != null && doc.ParentRadio.IsEnabled)
					{
						if (AllowModuleRepeat == false)
						{
							// With repeat off, the first document in Docs order with a given full
							// path wins, and later ones with the same path are dropped even if
							// they carry a different seq or parent.
							if (!finaldoclist.Exists(d => doc.file.FullName == d.file.FullName))
							{
								//if we're not in "repeat" mode and the final doc list doesn't already contain this doc name, add it
								finaldoclist.Add(doc);
							}
						}
						else
						{
							//if this is repeat mode, just add it and move on to the next document without doing any deduping
							finaldoclist.Add(doc);
						}
					}
					else if (doc.ParentCheckbox != null && doc.ParentCheckbox.IsEnabled)
					{
						if (AllowModuleRepeat == false)
						{
							if (!finaldoclist.Exists(d => { if (doc.file.FullName == d.file.FullName) { return true; } return false; }))
							{
								finaldoclist.Add(doc);
							}
						}
						else
						{
							//if this is repeat mode, just add it and move on to the next document without doing any deduping
							finaldoclist.Add(doc);
						}
					}
					else if (doc.ParentForm != null)
					{
						//Documents on panels with no radio or checkbox will populate here
						if (AllowModuleRepeat == false)
						{
							if (!finaldoclist.Exists(d => { if (doc.file.FullName == d.file.FullName) { return true; } return false; }))
							{
								finaldoclist.Add(doc);
							}
						}
						else
						{
							//if this is repeat mode, just add it and move on to the next document without doing any deduping
							finaldoclist.Add(doc);
						}
					}
				}
			}
			// Sort uses Document's own comparison, so the final order is not Docs order; Generate,
			// PDFSeq and the PDF page positions all follow this order.
			finaldoclist.TrimExcess();
			finaldoclist.Sort();
			if (finaldoclist.Count == 0)
			{
				Log.Write("No documents made it to the final procedure.");
			}
			Log.Write("Final Document List:");
			string logtext = "";
			// All names go into one log entry, separated by "\n".
			foreach (Document onedoc in finaldoclist)
			{
				logtext = logtext + onedoc.file.Name + "\n";
			}
			Log.Write(logtext);
			return finaldoclist;
		}

		/// <summary>
		/// Same filter, dedupe by full path and sort as FinalDocList, applied to MediaList with
		/// each media file's securityPartition.
		/// </summary>
		public List<Media> FinalMediaList()
		{
			List<Media> finalmedialist = new List<Media>();
			foreach (Media media in MediaList)
			{
				if (ProductPartition >= media.securityPartition && RequiredOptionsSelected(media))
				{//some logic to help make sure the correct media file gets put into the final output
					if (media.ParentRadio != null && media.ParentRadio.IsEnabled)
					{
						if (AllowModuleRepeat == false)
						{
							if (!finalmedialist.Exists(d => media.file.FullName == d.file.FullName))
							{
								//if we're not in "repeat" mode and the final list doesn't already contain this file name, add it
								finalmedialist.Add(media);
							}
						}
						else
						{
							//if this is repeat mode, just add it and move on to the next document without doing any deduping
							finalmedialist.Add(media);
						}
					}
					else if (media.ParentCheckbox != null && media.ParentCheckbox.IsEnabled)
					{
						if (AllowModuleRepeat == false)
						{
							if (!finalmedialist.Exists(d => media.file.FullName == d.file.FullName))
							{
								finalmedialist.Add(media);
							}
						}
						else
						{
							//if this is repeat mode, just add it and move on to the next document without doing any deduping
							finalmedialist.Add(media);
						}
					}
					else if (media.ParentForm != null)
					{
						//Documents on panels with no radio or checkbox will populate here

						if (AllowModuleRepeat == false)
						{
							if (!finalmedialist.Exists(d => { if (media.file.FullName == d.file.FullName) { return true; } return false; }))
							{
								finalmedialist.Add(media);
							}
						}
						else
						{
							//if this is repeat mode, just add it and move on to the next document without doing any deduping
							finalmedialist.Add(media);
						}
					}
				}
			}

			finalmedialist.TrimExcess();
			finalmedialist.Sort();
			if (finalmedialist.Count == 0)
			{
				Log.Write("No media files made it to the final procedure.");
			}
			Log.Write("Final Document List:");
			string logtext = "";
			foreach (Media onedoc in finalmedialist)
			{
				logtext = logtext + onedoc.file.Name + "\n";
			}
			Log.Write(logtext);
			return finalmedialist;
		}

		public List<string> FinalBookmarkListStrings()
		{
			List<string> bmstrings = new List<string>();
			foreach (bookmark bm in FinalBookmarkList())
			{
				bmstrings.Add("Bookmark " + bm.bookmarkName + ", role " + bm.role);
			}
			return bmstrings;
		}
		/// <summary>
		/// Same requirement, security and parent tests as the document list but with no dedupe and
		/// no sort, so actions keep Bookmarks order and a repeated action is applied again.
		/// </summary>
		public List<bookmark> FinalBookmarkList()
		{
			List<bookmark> finalbmlist = new List<bookmark>();
			foreach (bookmark thisbookmark in Bookmarks)
			{
				// Requirements are checked before the partition here, so they are evaluated and
				// logged even for bookmarks whose partition is too high.
				if (RequiredOptionsSelected(thisbookmark) && thisbookmark.SecurityPartition <= ProductPartition)
				{//some logic to help make sure the correct doc gets put into the final output
					if (thisbookmark.ParentRadio != null && thisbookmark.ParentRadio.IsEnabled)
					{
						finalbmlist.Add(thisbookmark);
					}
					else if (thisbookmark.ParentCheckbox != null && thisbookmark.ParentCheckbox.IsEnabled)
					{
						finalbmlist.Add(thisbookmark);
					}
					else if (thisbookmark.ParentForm != null)
					{
						//Bookmarks with no checkbox and no radio
						finalbmlist.Add(thisbookmark);
					}
				}
			}
			// Each active question becomes an addtext action that writes its answer at
			// BookmarkLabel, tied to its panel or else to its form; a question with neither is
			// skipped. These come after all Bookmarks entries, so ApplyBookmark runs them last.
			foreach (Question q in AllQuestions)
			{
				if (q.Active)
				{
					if (q.ParentPanel != null)
					{
						bookmark thisbookmark = new bookmark(q.BookmarkLabel, q.ParentPanel);
						thisbookmark.role = "addtext";
						thisbookmark.textToInsert = q.AnswerText;
						finalbmlist.Add(thisbookmark);
					}
					else if (q.ParentForm != null)
					{
						bookmark thisbookmark = new bookmark(q.BookmarkLabel, q.ParentForm);
						thisbookmark.role = "addtext";
						thisbookmark.textToInsert = q.AnswerText;
						finalbmlist.Add(thisbookmark);
					}
				}
			}
			finalbmlist.TrimExcess();
			if (finalbmlist.Count == 0)
			{
				Log.Write("No bookmarks made it to the final procedure.");
			}
			Log.Write("Final Bookmark List:\r");
			string logtext = "";
			// Only the five known roles are logged; an action with any other role is still
			// returned, just without a log line.
			foreach (bookmark onebm in finalbmlist)
			{
				if (onebm.role == "addtext")
				{
					logtext = "Writing '";
					logtext = logtext + onebm.textToInsert;
					logtext = logtext + "' to bookmark location ";
					logtext = logtext + onebm.bookmarkName;
					logtext = logtext + "\r";
					Log.Write(logtext);
				}
				else if (onebm.role == "adddoc")
				{
					logtext = "Inserting document ";
					logtext = logtext + onebm.docToInsert;
					logtext = logtext + " to bookmark location ";
					logtext = logtext + onebm.bookmarkName;
					logtext = logtext + "\r";
					Log.Write(logtext);
				}
				else if (onebm.role == "hidetext")
				{
					logtext = "Hiding text at bookmark ";
					logtext = logtext + onebm.bookmarkName;
					logtext = logtext + "\r";
					Log.Write(logtext);
				}
				else if (onebm.role == "hidewithoutdeleting")
				{
					logtext = "Hiding (without deleting) text at bookmark ";
					logtext = logtext + onebm.bookmarkName;
					logtext = logtext + "\r";
					Log.Write(logtext);
				}
				else if (onebm.role == "show")
				{
					logtext = "Showing text at bookmark ";
					logtext = logtext + onebm.bookmarkName;
					logtext = logtext + "\r";
					Log.Write(logtext);
				}
			}
			return finalbmlist;
		}

		/// <summary>
		/// Chains MatchedRules, CCARules and GetRuleActionMessages, giving the text of every
		/// RuleAction of each matched rule that has an openCCA action, not only the openCCA
		/// actions.
		/// </summary>
		public string CCARequirements()
		{
			var triggeredRuleIDs = CCARules(MatchedRules());
			return GetRuleActionMessages(triggeredRuleIDs);
		}

		/// <summary>
		/// "::" separates terms that must all hold; a term with "||" holds when the first match of
		/// any alternative is checked. A plain term fails when its path matches nothing or its
		/// first match is unchecked. hadrequirements records any failure and never returns to true,
		/// so one failed term decides the result. For "(F1)(Disk)(SSD)::(F1)(Os)(A)||(F1)(Os)(B)"
		/// the result is true only with SSD checked and A or B checked. Null requires, or requires
		/// of 6 characters or fewer, pass.
		/// </summary>
		private bool RequiredOptionsSelected(Document doc)
		{
			bool selectedbyrule = true;
			bool hadrequirements = true;

			if (doc.requires != null && doc.requires.Length > 6)
			{
				foreach (string oneRequirement in new List<string>(Regex.Split(doc.requires, "::")))
				{
					if (oneRequirement.Contains("||"))
					{
						bool foundsomethingselected = false;
						foreach (string oneOrRequirement in new List<string>(Regex.Split(oneRequirement, "\\|\\|")))
						{
							// An alternative that resolves to nothing counts as unselected; it
							// does not fail the term on its own.
							List<object> matches = FindSelectableObject(oneOrRequirement);
							if (matches.Count > 0)
							{
								if (matches[0] is Radio)
								{
									// IsChecked is a nullable bool, and null counts as unchecked.
									if (((Radio)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
								else if (matches[0] is Checkbox)
								{
									if (((Checkbox)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
							}
						}
						if (foundsomethingselected == false)
						{
							selectedbyrule = false;
							hadrequirements = false;
						}
					}
					else
					{
						// Reset to false first, so a term whose path matches nothing leaves the
						// result false.
						selectedbyrule = false;

						List<object> matches = FindSelectableObject(oneRequirement);
						if (matches.Count > 0)
						{
							if (matches[0] is Radio)
							{
								if (((Radio)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
							else if (matches[0] is Checkbox)
							{
								if (((Checkbox)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
						}
						else
						{
							hadrequirements = false;
						}
					}
				}
			}
			// Both flags must still be true; this is where a failure in an earlier term outweighs
			// a later plain term that passed.
			if (selectedbyrule && hadrequirements != false)
			{
				Log.Write("Document " + doc.file.Name + " had its required options selected. Requirements:" + doc.requires);
			}
			else
			{
				selectedbyrule = false;
				Log.Write("Document " + doc.file.Name + " did not have all its required options selected. Requirements:" + doc.requires);
			}
			return selectedbyrule;
		}
		/// <summary>
		/// Same evaluation as the Document overload, applied to the media file's requires; only the
		/// log text differs.
		/// </summary>
		private bool RequiredOptionsSelected(Media m)
		{
			bool selectedbyrule = true;
			bool hadrequirements = true;

			if (m.requires != null && m.requires.Length > 6)
			{
				foreach (string oneRequirement in new List<string>(Regex.Split(m.requires, "::")))
				{
					if (oneRequirement.Contains("||"))
					{
						bool foundsomethingselected = false;
						foreach (string oneOrRequirement in new List<string>(Regex.Split(oneRequirement, "\\|\\|")))
						{
							List<object> matches = FindSelectableObject(oneOrRequirement);
							if (matches.Count > 0)
							{
								if (matches[0] is Radio)
								{
									if (((Radio)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
								else if (matches[0] is Checkbox)
								{
									if (((Checkbox)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
							}
						}
						if (foundsomethingselected == false)
						{
							// Like a failed plain term, this holds for the whole check.
							selectedbyrule = false;
							hadrequirements = false;
						}
					}
					else
					{
						selectedbyrule = false;

						List<object> matches = FindSelectableObject(oneRequirement);
						if (matches.Count > 0)
						{
							if (matches[0] is Radio)
							{
								if (((Radio)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
							else if (matches[0] is Checkbox)
							{
								if (((Checkbox)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
						}
						else
						{
							hadrequirements = false;
						}
					}
				}
			}
			if (selectedbyrule && hadrequirements != false)
			{
				Log.Write("Media file " + m.file.Name + " had its required options selected. Requirements:" + m.requires);
			}
			else
			{
				selectedbyrule = false;
				Log.Write("Media file " + m.file.Name + " did not have all its required options selected. Requirements:" + m.requires);
			}
			return selectedbyrule;
		}
		/// <summary>
		/// Same evaluation as the Document overload over the bookmark's requires, with the bookmark
		/// name in the log.
		/// </summary>
		private bool RequiredOptionsSelected(bookmark thisbookmark)
		{
			bool selectedbyrule = true;
			bool hadrequirements = true;

			if (thisbookmark.requires != null && thisbookmark.requires.Length > 6)
			{
				foreach (string oneRequirement in new List<string>(Regex.Split(thisbookmark.requires, "::")))
				{
					//if at least one "or" these can be true
					if (oneRequirement.Contains("||"))
					{
						bool foundsomethingselected = false;
						foreach (string oneOrRequirement in new List<string>(Regex.Split(oneRequirement, "\\|\\|")))
						{
							List<object> matches = FindSelectableObject(oneOrRequirement);

							if (matches.Count > 0)
							{
								if (matches[0] is Radio)
								{
									if (((Radio)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
								else if (matches[0] is Checkbox)
								{
									if (((Checkbox)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
							}
						}
						if (foundsomethingselected == false)
						{
							// Like a failed plain term, this holds for the whole check.
							selectedbyrule = false;
							hadrequirements = false;
						}
					}
					else
					{
						selectedbyrule = false;
						List<object> matches = FindSelectableObject(oneRequirement);
						if (matches.Count > 0)
						{
							if (matches[0] is Radio)
							{
								if (((Radio)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
							else if (matches[0] is Checkbox)
							{
								if (((Checkbox)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
						}
						else
						{
							hadrequirements = false;
						}
					}
				}
			}
			if (selectedbyrule && hadrequirements != false)
			{
				Log.Write("Bookmark " + thisbookmark.bookmarkName.ToString() + " had its required options selected. Requirements:" + thisbookmark.requires);
			}
			else
			{
				selectedbyrule = false;
				Log.Write("Bookmark " + thisbookmark.bookmarkName.ToString() + " did not have all its required options selected. Requirements:" + thisbookmark.requires);
			}
			return selectedbyrule;
		}

		/// <summary>
		/// Same evaluation over the radio's Requires; the radio's own checked state plays no part
		/// in the result.
		/// </summary>
		public bool RequiredOptionsSelected(Radio thisradio)
		{
			bool selectedbyrule = true;
			bool hadrequirements = true;
			if (thisradio.Requires != null && thisradio.Requires.Length > 6)
			{
				foreach (string oneRequirement in new List<string>(Regex.Split(thisradio.Requires, "::")))
				{
					//if at least one "or" these can be true
					if (oneRequirement.Contains("||"))
					{
						bool foundsomethingselected = false;
						foreach (string oneOrRequirement in new List<string>(Regex.Split(oneRequirement, "\\|\\|")))
						{
							List<object> matches = FindSelectableObject(oneOrRequirement);
							if (matches.Count > 0)
							{
								if (matches[0] is Radio)
								{
									if (((Radio)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
								else if (matches[0] is Checkbox)
								{
									if (((Checkbox)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
							}
						}
						if (foundsomethingselected == false)
						{
							// Like a failed plain term, this holds for the whole check.
							selectedbyrule = false;
							hadrequirements = false;
						}
					}
					else
					{
						selectedbyrule = false;

						List<object> matches = FindSelectableObject(oneRequirement);
						if (matches.Count > 0)
						{
							if (matches[0] is Radio)
							{
								if (((Radio)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
							else if (matches[0] is Checkbox)
							{
								if (((Checkbox)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
						}
						else
						{
							hadrequirements = false;
						}
					}
				}
			}
			if (selectedbyrule && hadrequirements != false)
			{
				Log.Write("Radio " + thisradio.Content?.ToString() + " had its required options selected. Requirements:" + thisradio.Requires);
			}
			else
			{
				selectedbyrule = false;
				Log.Write("Radio " + thisradio.Content?.ToString() + " did not have all its required options selected. Requirements:" + thisradio.Requires);
			}

			return selectedbyrule;
		}

		/// <summary>
		/// Same evaluation over the checkbox's Requires; the checkbox's own checked state plays no
		/// part in the result.
		/// </summary>
		public bool RequiredOptionsSelected(Checkbox thischeckbox)
		{
			bool selectedbyrule = true;
			bool hadrequirements = true;
			if (thischeckbox.Requires != null && thischeckbox.Requires.Length > 6)
			{
				foreach (string oneRequirement in new List<string>(Regex.Split(thischeckbox.Requires, "::")))
				{
					//if at least one "or" these can be true
					if (oneRequirement.Contains("||"))
					{
						bool foundsomethingselected = false;
						foreach (string oneOrRequirement in new List<string>(Regex.Split(oneRequirement, "\\|\\|")))
						{
							List<object> matches = FindSelectableObject(oneOrRequirement);
							if (matches.Count > 0)
							{
								if (matches[0] is Radio)
								{
									if (((Radio)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
								else if (matches[0] is Checkbox)
								{
									if (((Checkbox)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
							}
						}
						if (foundsomethingselected == false)
						{
							// Like a failed plain term, this holds for the whole check.
							selectedbyrule = false;
							hadrequirements = false;
						}
					}
					else
					{
						selectedbyrule = false;

						List<object> matches = FindSelectableObject(oneRequirement);
						if (matches.Count > 0)
						{
							if (matches[0] is Radio)
							{
								if (((Radio)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
							else if (matches[0] is Checkbox)
							{
								if (((Checkbox)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
						}
						else
						{
							hadrequirements = false;
						}
					}
				}
			}
			if (selectedbyrule && hadrequirements != false)
			{
				Log.Write("Checkbox " + thischeckbox.Content?.ToString() + " had its required options selected. Requirements:" + thischeckbox.Requires);
			}
			else
			{
				selectedbyrule = false;
				Log.Write("Checkbox " + thischeckbox.Content?.ToString() + " did not have all its required options selected. Requirements:" + thischeckbox.Requires);
			}

			return selectedbyrule;
		}

		/// <summary>
		/// Same evaluation over Branchdependencies; a radio with none passes, and the log names the
		/// radio's Branchformid rather than its content.
		/// </summary>
		public bool BranchDependeciesMet(Radio radio)
		{
			bool selectedbyrule = true;
			bool hadrequirements = true;
			if (radio.Branchdependencies != null && radio.Branchdependencies.Length > 6)
			{
				foreach (string oneRequirement in new List<string>(Regex.Split(radio.Branchdependencies, "::")))
				{
					//if at least one "or" these can be true
					if (oneRequirement.Contains("||"))
					{
						bool foundsomethingselected = false;
						foreach (string oneOrRequirement in new List<string>(Regex.Split(oneRequirement, "\\|\\|")))
						{
							List<object> matches = FindSelectableObject(oneOrRequirement);
							if (matches.Count > 0)
							{
								if (matches[0] is Radio)
								{
									if (((Radio)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
								else if (matches[0] is Checkbox)
								{
									if (((Checkbox)matches[0]).IsChecked == true)
									{
										foundsomethingselected = true;
									}
								}
							}
						}
						if (foundsomethingselected == false)
						{
							// Like a failed plain term, this holds for the whole check.
							selectedbyrule = false;
							hadrequirements = false;
						}
					}
					else
					{
						selectedbyrule = false;

						List<object> matches = FindSelectableObject(oneRequirement);
						if (matches.Count > 0)
						{
							if (matches[0] is Radio)
							{
								if (((Radio)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
							else if (matches[0] is Checkbox)
							{
								if (((Checkbox)matches[0]).IsChecked == true)
								{
									selectedbyrule = true;
								}
								else
								{
									selectedbyrule = false;
									hadrequirements = false;
								}
							}
						}
						else
						{
							hadrequirements = false;
						}
					}
				}
			}
			if (selectedbyrule && hadrequirements != false)
			{
				Log.Write("Branchformid " + radio.Branchformid + " had its required options selected. Requirements:" + radio.Branchdependencies);
			}
			else
			{
				selectedbyrule = false;
				Log.Write("Branchformid " + radio.Branchformid + " did not have all its required options selected. Requirements:" + radio.Branchdependencies);
			}

			return selectedbyrule;
		}
		#endregion

		#region Rendering...
		/// <summary>
		/// "GENERATE" is a reserved ID: instead of a form it records the previous form in LastForm,
		/// sets ReadyToGenerate and returns null, so callers treat null as the end of the wizard.
		/// Otherwise the target form's PreviousForm is set to the calling form before the form is
		/// returned.
		/// </summary>
		public ActivityWizardPage ShowFormByID(string ID, ActivityWizardPage PreviousForm)
		{
			if (ID == "GENERATE")
			{
				LastForm = PreviousForm;
				ReadyToGenerate = true;
				Log.Write("Next Form'd ID is GENERATE.  Ready to Generate");
				return null;
			}
			else
			{
				GetFormByID(ID).PreviousForm = PreviousForm;
				return GetFormByID(ID);
			}
		}
		#endregion

		#region Generation...
		/// <summary>
		/// Builds the procedure document from what PrepareForGeneration computed and saves it to
		/// output, as .docx or .pdf by its extension. Runs on a worker thread: failures are logged.
		/// </summary>
		public void Generate(FileInfo output, bool externalBasicUniv)
		{
			// IsPDF is read by ModuleInsertIfPDF for page breaks; the saved format follows
			// output's extension at Save.
			IsDoc = WordOutput;
			IsPDF = !WordOutput;
			IsHTML = CalculatedFinalDocList.Exists(d => d.HTMLZip != null);
			// Counters are reset so repeated calls on the same instance start from zero.
			BuildProcedureProgress = 0;
			PDFPages = 0;
			WhatPDFPage = 0;
			try
			{
				Log.Write("Generating " + output.FullName);
				// The opened template is the base document everything else is added to.
				Aspose.Words.Document WordDoc = new Aspose.Words.Document((IsSample ? SampleUniversalHeader : UniversalHeader).FullName);
				DocumentBuilder builder = new DocumentBuilder(WordDoc);
				// MoveToBookmark returns false when the template lacks the bookmark, and then
				// ProductName is not written anywhere.
				if (builder.MoveToBookmark(UniversalHeaderProductNameInsertPoint.ToString()))
				{
					builder.Write(ProductName);
				}
				// Everything after the header goes in after the template's content.
				builder.MoveToDocumentEnd();

				if (SolVeTitleModule != null && SolVeTitleModule.Exists)
				{
					builder.InsertDocument(new Aspose.Words.Document(SolVeTitleModule.FullName), ImportFormatMode.UseDestinationStyles);
				}
				// An existing SolVeBasicModule wins; otherwise externalBasicUniv chooses between
				// the external and internal universal basic documents.
				FileInfo basicModule = SolVeBasicModule != null && SolVeBasicModule.Exists ? SolVeBasicModule : externalBasicUniv ? ExtUniversalBasic : IntUniversalBasic;
				builder.InsertDocument(new Aspose.Words.Document(basicModule.FullName), ImportFormatMode.UseDestinationStyles);

				if (!Notoc)
				{
					builder.InsertTableOfContents("\\o \"" + Upperheading + "-" + Lowerheading + "\" \\h \\z \\u");
				}

				// PDF modules are final documents without an HTML zip whose extension is ".pdf" in
				// any case; they never go into the Word document and are spliced into the saved
				// PDF afterwards.
				List<Document> pdfModules = CalculatedFinalDocList.FindAll(d => d.HTMLZip == null && d.file.Extension.ToLower() == ".pdf");
				PDFcount = pdfModules.Count;
				if (PDFcount > 0)
				{
					// The list keeps the sorted order, so this is the seq of the first PDF module.
					PDFSeq = pdfModules[0].seq;
				}
				List<PDFtoInsert> pdfsToInsert = new List<PDFtoInsert>();
				foreach (Document doc in CalculatedFinalDocList)
				{
					// Each module has its own try, so one bad file is logged and skipped without
					// stopping the rest.
					try
					{
						if (doc.HTMLZip != null)
						{
							InsertHTMLZip(builder, doc);
						}
						else if (pdfModules.Contains(doc))
						{
							// Records the current page count: if the Word document has 12 pages
							// when a PDF module is met, that module's pages later go after page
							// 12.
							WhatPDFPage = WordDoc.PageCount;
							pdfsToInsert.Add(new PDFtoInsert { PDFfilename = doc.file.FullName, PageNumberToInsertAt = WhatPDFPage });
							Log.Write("PDF module " + doc.file.Name + " goes after page " + WhatPDFPage);
						}
						else
						{
							InsertModule(builder, doc, new Aspose.Words.Document(doc.file.FullName), doc.file.Name, null);
						}
					}
					catch (Exception ex)
					{
						Log.Write("Failed inserting module " + doc.file.Name + " due to error:" + ex.Message);
					}
					BuildProcedureProgress++;
					// Updated after every module, failed ones included.
					PDFPages = WordDoc.PageCount;
				}

				// Bookmark actions run after all modules are in, so bookmarks that arrive with
				// inserted modules can be found; list order is the order they apply.
				foreach (bookmark bm in CalculatedFinalBookmarkList)
				{
					ApplyBookmark(WordDoc, builder, bm);
				}

				// Updating fields also fills the table of contents; with UpdateFields off, the
				// fields are saved without a refresh.
				if (UpdateFields)
				{
					WordDoc.UpdateFields();
				}
				WordDoc.Save(output.FullName);
				// PDF modules reach only PDF output; for any other extension they are dropped with
				// a log line.
				if (output.Extension.ToLower() == ".pdf")
				{
					InsertPDFModules(output, pdfsToInsert);
				}
				else if (pdfsToInsert.Count > 0)
				{
					Log.Write(pdfsToInsert.Count + " PDF modules cannot go into a Word document and were left out.");
				}
				Log.Write("Saved " + output.FullName);
			}
			catch (Exception ex)
			{
				// Any failure outside the per-module and per-bookmark handlers ends generation
				// here; the caller gets no exception and learns of it only from the log.
				Log.Write("Generation failed.");
				Log.ExceptionWrite(ex);
			}
		}

		/// <summary>
		/// Extracts the document's HTML zip into a temporary folder and inserts its page named by
		/// the document, or, when the zip has no such page, all its pages in name order.
		/// </summary>
		private void InsertHTMLZip(DocumentBuilder builder, Document doc)
		{
			DirectoryInfo tempFolder;
			using (ZipFile zip = ZipFile.Read(doc.HTMLZip.FullName))
			{
				// Folder name is the zip name without extension plus the suffix from cleanup,
				// under a fixed subfolder of the user's temp path; files already there are
				// overwritten.
				tempFolder = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "SolVeML", Path.GetFileNameWithoutExtension(doc.HTMLZip.Name) + cleanup(zip)));
				zip.ExtractAll(tempFolder.FullName, ExtractExistingFileAction.OverwriteSilently);
			}
			// Only the first toc.xml found anywhere in the extracted tree is flattened, and that
			// happens before the pages are listed.
			FileInfo toc = tempFolder.GetFiles("toc.xml", SearchOption.AllDirectories).FirstOrDefault();
			if (toc != null)
			{
				Flatten(toc.DirectoryName, toc.Name);
			}
			// "*.htm*" takes .htm and .html files from all subfolders, ordered by file name alone,
			// not by folder.
			List<FileInfo> pages = tempFolder.GetFiles("*.htm*", SearchOption.AllDirectories).OrderBy(f => f.Name).ToList();
			// When the zip holds a page with the document's own file name, only pages of that name
			// are inserted; otherwise every page is.
			if (pages.Exists(f => f.Name == doc.file.Name))
			{
				pages = pages.FindAll(f => f.Name == doc.file.Name);
			}
			foreach (FileInfo page in pages)
			{
				string dickey = doc.HTMLZip.Name + "/" + page.Name;
				// Pages are cached by zip and page name; a later insert with the same key reuses
				// the loaded document instead of reading the file again.
				if (!htmldocsdic.ContainsKey(dickey))
				{
					htmldocsdic.Add(dickey, new Aspose.Words.Document(page.FullName));
				}
				InsertModule(builder, doc, htmldocsdic[dickey], page.Name, doc.HTMLZip.Name);
			}
			// Runs after all pages are loaded into memory; a failed delete is logged and otherwise
			// ignored.
			DeleteTempFolder(tempFolder);
		}

		/// <summary>
		/// Labels the module in developer mode, unlinks its local links when the document asks for
		/// it, and inserts it through ModuleInsertIfPDF.
		/// </summary>
		private void InsertModule(DocumentBuilder builder, Document doc, Aspose.Words.Document doctoadd, string name, string zip)
		{
			// Developer mode writes an 8-point line naming the module, and its zip, before the
			// module's content.
			if (DeveloperMode)
			{
				insertdocname(builder, name, zip);
			}
			if (doc.DisableLinks)
			{
				// Unlinking edits doctoadd itself, so for cached HTML pages the change stays in
				// htmldocsdic for later inserts.
				DisableLinkFont(builder, doctoadd);
			}
			ModuleInsertIfPDF(builder, doc, doctoadd);
			Log.Write("Inserted module " + name + (zip == null ? "" : " from " + zip));
		}

		/// <summary>
		/// adddoc inserts docToInsert at the bookmark, addtext writes textToInsert there, hidetext
		/// removes the bookmark's text, hidewithoutdeleting writes it back hidden and show writes
		/// it back visible.
		/// </summary>
		private void ApplyBookmark(Aspose.Words.Document WordDoc, DocumentBuilder builder, bookmark bm)
		{
			// Looked up by name over the whole document, including content from inserted modules.
			Aspose.Words.Bookmark target = WordDoc.Range.Bookmarks[bm.bookmarkName];
			if (target == null)
			{
				Log.Write("Bookmark " + bm.bookmarkName + " is not in the document.");
				return;
			}
			try
			{
				switch (bm.role)
				{
					case "adddoc":
						// MoveToBookmark with only a name puts the cursor just after the bookmark
						// start, so inserted content goes inside the bookmark, ahead of its
						// existing text.
						builder.MoveToBookmark(bm.bookmarkName);
						builder.InsertDocument(new Aspose.Words.Document(bm.docToInsert.FullName), ImportFormatMode.UseDestinationStyles);
						break;
					case "addtext":
						builder.MoveToBookmark(bm.bookmarkName);
						builder.Write(bm.textToInsert);
						break;
					case "hidetext":
						// Clearing Text removes the enclosed content while the bookmark itself
						// stays.
						target.Text = "";
						break;
					case "hidewithoutdeleting":
					case "show":
						// Only the plain text is carried over: it is read, the bookmark emptied,
						// and the text rewritten just inside the bookmark start in the builder's
						// current font, hidden for hidewithoutdeleting and visible for show.
						string text = target.Text;
						target.Text = "";
						builder.MoveToBookmark(bm.bookmarkName, true, true);
						builder.Font.Hidden = bm.role == "hidewithoutdeleting";
						builder.Write(text);
						// Reset so later writes through this shared builder are not hidden.
						builder.Font.Hidden = false;
						break;
				}
			}
			catch (Exception ex)
			{
				Log.Write("Failed applying bookmark " + bm.bookmarkName + " due to error:" + ex.Message);
			}
		}

		/// <summary>
		/// Puts the pages of each PDF module into the saved PDF after the page it stood at.
		/// </summary>
		private void InsertPDFModules(FileInfo output, List<PDFtoInsert> pdfsToInsert)
		{
			// With no PDF modules the saved file is left exactly as Word saved it.
			if (pdfsToInsert.Count == 0)
			{
				return;
			}
			// The file is read into memory first, so Save below can overwrite the same path while
			// the document is open.
			using (PdfSharp.Pdf.PdfDocument procedure = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(File.ReadAllBytes(output.FullName)), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
			{
				int inserted = 0;
				foreach (PDFtoInsert pdf in pdfsToInsert)
				{
					// Import mode is what PdfSharp needs for pages that are added to another
					// document.
					using (PdfSharp.Pdf.PdfDocument module = PdfSharp.Pdf.IO.PdfReader.Open(pdf.PDFfilename, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
					{
						// Recorded page numbers come from the Word layout before any splice, so
						// earlier inserts shift later ones. With PDFs recorded at 5 and 9 and the
						// first holding 3 pages, the first goes in at index 5, after page 5, and
						// the second at 9 + 3 = 12. Positions past the end are clamped, so those
						// pages are appended.
						int at = Math.Min(pdf.PageNumberToInsertAt + inserted, procedure.PageCount);
						foreach (PdfSharp.Pdf.PdfPage page in module.Pages)
						{
							procedure.Pages.Insert(at++, page);
							inserted++;
						}
					}
				}
				PDFPages = procedure.PageCount;
				procedure.Save(output.FullName);
			}
		}

		#region Miscellaneous

		/// <summary>
		/// Writes the label at 8 points and restores the previous size, so later writes through the
		/// builder keep their size.
		/// </summary>
		private static void insertdocname(Aspose.Words.DocumentBuilder builder, string dickey, string zip)
		{
			double fontsize = builder.Font.Size;

			builder.Font.Size = 8;
			if (zip != null)
			{
				builder.Writeln(dickey + " in " + zip);
			}
			else
			{
				builder.Writeln(dickey);
			}
			builder.Font.Size = fontsize;

		}
		/// <summary>
		/// Builds a folder-name suffix from the first entry whose name starts with "GUID": split on
		/// '-', parts 3, 1 and 4 are joined, so "GUIDx-11-22-33-44" gives "331144". No such entry,
		/// or fewer than five parts, yields "", leaving the folder named after the zip alone.
		/// </summary>
		private static string cleanup(ZipFile newzip)
		{
			string filename = "";
			try
			{
				string[] names = (newzip.Entries.First(name => name.FileName.StartsWith("GUID")).FileName).Split('-');
				filename = names[3] + names[1] + names[4];
			}
			catch (Exception)
			{
				return filename;
			}
			return filename;
		}
		private static void DisableLinkFont(Aspose.Words.DocumentBuilder builder, Aspose.Words.Document doctoadd)
		{
			foreach (Aspose.Words.Fields.Field field in doctoadd.Document.Range.Fields)
			{
				if (field.Type == FieldType.FieldHyperlink)
				{
					FieldHyperlink hyperlink = (FieldHyperlink)field;
					if (hyperlink.SubAddress == null && !hyperlink.Address.ToLower().StartsWith("http") && !hyperlink.Address.ToLower().StartsWith("www.") && !hyperlink.Address.Contains("/") && !hyperlink.Address.ToLower().Contains(".com"))
					{
						string UnkLink = hyperlink.DisplayResult;

						hyperlink.Result = "";
						builder.Font.ClearFormatting();
						hyperlink.Result = UnkLink;
						hyperlink.Unlink();

					}
				}
			}
		}
		/// <summary>
		/// Places one module relative to where the PDF modules sit in the sorted list; the two
		/// conditions below are exact complements, so each module is added exactly once.
		/// </summary>
		private void ModuleInsertIfPDF(Aspose.Words.DocumentBuilder builder, Document doc, Aspose.Words.Document doctoadd)
		{
			ImportFormatOptions importoptions = new ImportFormatOptions();
			// Keeps each module's own list numbering instead of merging it with lists already in
			// the document.
			importoptions.KeepSourceNumbering = true;
			// Modules ordered up to the PDF sequence, or all modules when there are no PDFs, go
			// in at the builder's cursor. Later modules are appended to the end of the document.
			if (PDFcount == 0 || doc.seq <= PDFSeq)
			{
				// In a PDF, the first module after a PDF module begins on a new page, so that the
				// PDF module's pages go in between.
				if (IsPDF && WhatPDFPage > 0 && WhatPDFPage == builder.Document.PageCount)
				{
					// With a PDF module recorded at page 12 and the document still at 12 pages,
					// the break makes this module start on page 13, so the PDF pages go between.
					builder.InsertBreak(BreakType.PageBreak);
				}
				builder.InsertDocument(doctoadd, ImportFormatMode.UseDestinationStyles, importoptions);
			}
			if (doc.seq > PDFSeq && PDFcount != 0)
			{
				// AppendDocument adds the module as new sections at the end of the document
				// without moving the builder's cursor.
				builder.Document.AppendDocument(doctoadd, ImportFormatMode.UseDestinationStyles, importoptions);
			}
		}

		#endregion

		#region File manipulations

		/// <summary>
		/// Flattens nested topics by editing text: inside each childTopics element, nested
		/// childTopics tags and closing topic tags are removed and every "&gt;" becomes "/&gt;",
		/// with "//&gt;" folded back. An inner XML of &lt;topic id="a"&gt;&lt;topic
		/// id="b"&gt;&lt;/topic&gt;&lt;/topic&gt; becomes &lt;topic id="a"/&gt;&lt;topic
		/// id="b"/&gt;. The file is saved in place.
		/// </summary>
		private void Flatten(string dirName, string fileName)
		{
			var toc = new XmlDocument();
			// With no resolver, DTDs and external entities named in the file are not fetched while
			// loading.
			toc.XmlResolver = null;
			toc.Load(Path.Combine(dirName, fileName));

			XmlNodeList childTopics = toc.GetElementsByTagName("childTopics");
			for (int k = 0; k < childTopics.Count; k++)
			{
				childTopics[k].InnerXml = childTopics[k].InnerXml.Replace("<childTopics>", "").Replace("</childTopics>", "").Replace("</topic>", "").Replace(">", "/>").Replace("//>", "/>");
			}
			toc.Save(Path.Combine(dirName, fileName));
		}
		#endregion

		#region Document manipulations
		/// <summary>
		/// When the KB insert bookmark exists and its carrier document is in the assets folder, it
		/// removes the Genhasupdate bookmark if gennotupdated is false, then fills the solutions
		/// list from triggered advice rules or removes the solutions table bookmark. In every case
		/// it replaces the top-10 bookmark with a styled search hyperlink for productname.
		/// </summary>
		private void ConfigureTop10(string productname, object KBDocInsertPoint, object KBSolutionsDocBookmark, object KBSolutionTable1, object KBSolutionsHeader, object Top10SolutionsDocBookmark, string KBSolutionsDocName, string KBSolutionURLPrefix, Aspose.Words.Document WordDoc, DocumentBuilder builder)
		{
			Aspose.Words.Bookmark solutionstable = (WordDoc.Range.Bookmarks[KBSolutionTable1.ToString()]);
			Aspose.Words.Bookmark MACHINEINERRORBeacon = (WordDoc.Range.Bookmarks["Genhasupdate"]);
			if (builder.MoveToBookmark(KBDocInsertPoint.ToString()) && new System.IO.FileInfo(Path.Combine(AssetFolder.FullName, KBSolutionsDocName)).Exists)
			{
				if (gennotupdated == false)
				{
					MACHINEINERRORBeacon.Text = "";
					MACHINEINERRORBeacon.Remove();
				}
				if (TriggeredAdviceRules())
				{
					InsertAdviceCarrierModuleWithKBURLs(KBSolutionsDocBookmark, KBSolutionsHeader, KBSolutionURLPrefix, WordDoc);
				}
				else
				{
					solutionstable.Text = "";
					solutionstable.Remove();
				}
			}
			Aspose.Words.Bookmark top10solutionsdocbm = (WordDoc.Range.Bookmarks[Top10SolutionsDocBookmark.ToString()]);
			// The cursor is placed at the bookmark before the bookmark is emptied and removed, so
			// the hyperlink lands where its text was.
			builder.MoveToBookmark(top10solutionsdocbm.Name);
			SetHyperlinkFont(builder);
			top10solutionsdocbm.Text = "";
			top10solutionsdocbm.Remove();
			// The address is SearchSupportURL followed by the product name and a fixed phrase,
			// spaces included as written.
			builder.InsertHyperlink(productname + " Top Service Topics", SearchSupportURL + productname + " Top Service Topic", false);

		}
		/// <summary>
		/// For each advice rule ID, every rule with that ID contributes through its first
		/// RuleAction only, since each branch ends with break. A KB id gives a KB hyperlink line;
		/// an advice action without one, on a rule with a description, gives the rule's bullet
		/// list; any other first RuleAction, advice or not, gives one bullet of its description.
		/// </summary>
		private void InsertAdviceCarrierModuleWithKBURLs(object KBSolutionsDocBookmark, object KBSolutionsHeader, string KBSolutionURLPrefix, Aspose.Words.Document WordDoc)
		{
			string id = null; string description = null; string body = null;
			List<string> adviceRuleIds = AdviceRules(MatchedRules());


			foreach (var thisRuleId in adviceRuleIds)
			{
				foreach (var desktopRule in AllDesktopRules)
				{
					if (desktopRule.ruleID == thisRuleId)
					{

						foreach (object oneAction in desktopRule.Actions)
						{
							if (oneAction.GetType() != typeof(RuleAction))
							{
								//skip punching this out to the screen
							}
							else
							{
								RuleAction thisruleaction = (RuleAction)oneAction;
								if (thisruleaction.Type == "advice" && thisruleaction.KBsolutionId != null && desktopRule.Description != null)
								{
									id = thisruleaction.KBsolutionId;
									// The text after the link is ": ", the trimmed rule
									// description, a newline, the trimmed action description and a
									// newline.
									description = ": " + desktopRule.Description.Trim() + Environment.NewLine + thisruleaction.Description.Trim() + Environment.NewLine;
									PopulateCarrierModuleWithKBHyperlink(WordDoc, KBSolutionsDocBookmark, KBSolutionsHeader, id, KBSolutionURLPrefix, description);
									break;
								}
								else if (thisruleaction.Type == "advice" && thisruleaction.KBsolutionId != null && desktopRule.Description == null)
								{
									id = thisruleaction.KBsolutionId;
									description = ": " + thisruleaction.Description.Trim() + Environment.NewLine;
									PopulateCarrierModuleWithKBHyperlink(WordDoc, KBSolutionsDocBookmark, KBSolutionsHeader, id, KBSolutionURLPrefix, description);
									break;
								}
								else if (thisruleaction.Type == "advice" && desktopRule.Description != null)
								{
									// Each rule's carrier text holds its own bullets, one for each
									// RuleAction; other actions, such as sending to the engine,
									// have no text of their own.
									body = string.Empty;
									foreach (RuleAction additionalBody in desktopRule.Actions.OfType<RuleAction>())
									{
										body = body + "• " + additionalBody.Description.Trim() + Environment.NewLine;
									}

									PopulateCarrierModule(WordDoc, KBSolutionsDocBookmark, KBSolutionsHeader, body.Trim());
									break;
								}
								else
								{
									description = "• " + thisruleaction.Description.Trim() + Environment.NewLine;
									PopulateCarrierModule(WordDoc, KBSolutionsDocBookmark, KBSolutionsHeader, description);
									break;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes BookmarkContent just inside the bookmark start through a fresh builder, so each
		/// later call places its text ahead of text written by earlier calls.
		/// </summary>
		private void PopulateCarrierModule(Aspose.Words.Document WordDoc, object BookmarkName, object KBSolutionsHeader, string BookmarkContent)
		{
			Aspose.Words.DocumentBuilder builder = new Aspose.Words.DocumentBuilder(WordDoc);
			Aspose.Words.Bookmark KBSolutionsparent = (WordDoc.Range.Bookmarks[BookmarkName.ToString()]);
			Aspose.Words.Bookmark KBSolutionsHeaderbm = (WordDoc.Range.Bookmarks[KBSolutionsHeader.ToString()]);
			try
			{
				if (builder.MoveToBookmark(BookmarkName.ToString()))
				{
					builder.MoveToBookmark(BookmarkName.ToString(), true, true);
					builder.Write(BookmarkContent);
				}
				if (builder.MoveToBookmark(KBSolutionsHeader.ToString()))
				{
					builder.MoveToBookmark(KBSolutionsHeader.ToString(), true, false);
					builder.Font.Hidden = false;
				}
			}
			catch (System.Exception ex)
			{
				Log.Write("Failed inserting content due to error:" + ex.Message);
			}
		}
		/// <summary>
		/// Moves after the bookmark end, replaces the bookmark's text with URL, and inserts a link
		/// to URL with fixed display text at the cursor.
		/// </summary>
		private void PopulateCarrierModuleWithHyperlink(Aspose.Words.Document WordDoc, object BookmarkName, string URL)
		{
			Aspose.Words.DocumentBuilder builder = new Aspose.Words.DocumentBuilder(WordDoc);
			Aspose.Words.Bookmark KBSolutionsparent = (WordDoc.Range.Bookmarks[BookmarkName.ToString()]);
			try
			{
				if (builder.MoveToBookmark(BookmarkName.ToString()))
				{
					builder.MoveToBookmark(BookmarkName.ToString(), false, true);
					KBSolutionsparent.Text = URL;
					builder.InsertHyperlink("Open SolVe Engine", URL, false);
				}
			}
			catch (System.Exception ex)
			{
				Log.Write("Failed inserting content due to error:" + ex.Message);
			}
		}
		/// <summary>
		/// Each call inserts its link, description and line break just before the bookmark start,
		/// so successive entries stack in call order. The link shows URL and points at URLlocation
		/// with URL appended: URLlocation "P" and URL "123" give the address "P123".
		/// </summary>
		private void PopulateCarrierModuleWithKBHyperlink(Aspose.Words.Document WordDoc, object BookmarkName, object KBSolutionsHeader, string URL, string URLlocation, string BookmarkContent)
		{
			Aspose.Words.DocumentBuilder builder = new Aspose.Words.DocumentBuilder(WordDoc);
			Aspose.Words.Bookmark KBSolutionsparent = (WordDoc.Range.Bookmarks[BookmarkName.ToString()]);
			Aspose.Words.Bookmark KBSolutionsHeaderbm = (WordDoc.Range.Bookmarks[KBSolutionsHeader.ToString()]);
			try
			{
				URLlocation += URL;

				if (builder.MoveToBookmark(BookmarkName.ToString()))
				{
					builder.MoveToBookmark(BookmarkName.ToString(), true, false);
					SetHyperlinkFont(builder);
					builder.InsertHyperlink(URL, URLlocation, false);
					// Clears the blue underline so the description after the link is written
					// plain.
					builder.Font.ClearFormatting();
					builder.Write(BookmarkContent);
					builder.InsertBreak(BreakType.LineBreak);
				}
				if (builder.MoveToBookmark(KBSolutionsHeader.ToString()))
				{
					builder.MoveToBookmark(KBSolutionsHeader.ToString(), true, false);
					builder.Font.Hidden = false;
				}
			}
			catch (System.Exception ex)
			{
				Log.Write("Failed inserting content due to error:" + ex.Message);
			}
		}
		/// <summary>
		/// The color and underline stay on the builder until its font is cleared, as
		/// PopulateCarrierModuleWithKBHyperlink does after its link.
		/// </summary>
		private static void SetHyperlinkFont(Aspose.Words.DocumentBuilder builder)
		{
			// Change the formatting of the hyperlink
			builder.Font.Color = System.Drawing.Color.Blue;
			builder.Font.Underline = Underline.Single;
		}

		/// <summary>
		/// Inserts the named assets document just before the bookmark start. WhatDocPage then grows
		/// by the whole document's page count; failures, such as a missing file, are logged and not
		/// rethrown.
		/// </summary>
		private void InsertAdviceCarrierModule(Aspose.Words.Document WordDoc, object KBDocInsertPoint, string KBSolutionsDocName, object missing)
		{
			Aspose.Words.DocumentBuilder builder = new Aspose.Words.DocumentBuilder(WordDoc);
			try
			{
				builder.MoveToBookmark(KBDocInsertPoint.ToString(), true, false);
				builder.InsertDocument(new Aspose.Words.Document(Path.Combine(AssetFolder.FullName, KBSolutionsDocName)), ImportFormatMode.UseDestinationStyles);
				WhatDocPage += builder.Document.PageCount;
			}
			catch (System.Exception ex)
			{
				Log.Write("Failed inserting KB doc due to error:" + ex.Message);
			}
		}
		/// <summary>
		/// Same insert-before-bookmark pattern for any assets module named by ModuleName, whose
		/// name is logged on failure.
		/// </summary>
		private void InsertCarrierModule(Aspose.Words.Document WordDoc, object ModuleInsertPoint, string ModuleName, object missing)
		{
			Aspose.Words.DocumentBuilder builder = new Aspose.Words.DocumentBuilder(WordDoc);
			try
			{
				builder.MoveToBookmark(ModuleInsertPoint.ToString(), true, false);
				builder.InsertDocument(new Aspose.Words.Document(Path.Combine(AssetFolder.FullName, ModuleName)), ImportFormatMode.UseDestinationStyles);
				WhatDocPage += builder.Document.PageCount;
			}
			catch (System.Exception ex)
			{
				Log.Write("Failed inserting module " + ModuleName + " due to error:" + ex.Message);
			}
		}
		/// <summary>
		/// Replaces the bookmark's content with the CCA requirement text, a newline and the advice
		/// action text, both from fresh rule matching at call time.
		/// </summary>
		private void PopulateCCACarrierModule(Aspose.Words.Document WordDoc, object CCADocBulletList)
		{
			Aspose.Words.DocumentBuilder builder = new Aspose.Words.DocumentBuilder(WordDoc);
			Aspose.Words.Bookmark CCARequirementsparent = (WordDoc.Range.Bookmarks[CCADocBulletList.ToString()]);
			try
			{
				if (builder.MoveToBookmark(CCADocBulletList.ToString()))
				{
					builder.MoveToBookmark(CCADocBulletList.ToString(), false, true);
					CCARequirementsparent.Text = CCARequirements() + "\n" + AdviceRulesActions(AdviceRules(MatchedRules()));
				}
			}
			catch (System.Exception ex)
			{
				Log.Write("Failed inserting CCA list at bookmark due to error:" + ex.Message);
			}
		}

		/// <summary>
		/// Same insert-before-bookmark pattern for the CCA document, with its own log text.
		/// </summary>
		private void InsertCCACarrierModule(Aspose.Words.Document WordDoc, object CCADocInsertPoint, string CCADocName, object missing)
		{
			Aspose.Words.DocumentBuilder builder = new Aspose.Words.DocumentBuilder(WordDoc);
			try
			{
				builder.MoveToBookmark(CCADocInsertPoint.ToString(), true, false);
				builder.InsertDocument(new Aspose.Words.Document(Path.Combine(AssetFolder.FullName, CCADocName)), ImportFormatMode.UseDestinationStyles);
				WhatDocPage += builder.Document.PageCount;
			}
			catch (System.Exception ex)
			{
				Log.Write("Failed inserting CCA doc due to error:" + ex.Message);
			}
		}

		/// <summary>
		/// Same insert-before-bookmark pattern for the pre-activity document.
		/// </summary>
		private void InsertRuleCarrierModule(Aspose.Words.Document WordDoc, object PreActivityBookmark, string PreActivityDoc, ref object missing)
		{
			Aspose.Words.DocumentBuilder builder = new Aspose.Words.DocumentBuilder(WordDoc);
			try
			{
				builder.MoveToBookmark(PreActivityBookmark.ToString(), true, false);
				builder.InsertDocument(new Aspose.Words.Document(Path.Combine(AssetFolder.FullName, PreActivityDoc)), ImportFormatMode.UseDestinationStyles);
				WhatDocPage += builder.Document.PageCount;
			}
			catch (System.Exception ex)
			{
				Log.Write("Failed inserting PreActivity doc due to error:" + ex.Message);
			}
		}

		/// <summary>
		/// Users below partition 50 never trigger send-to-engine rules; otherwise the result is
		/// true when any matched rule holds a SendToEngineAction. MatchedRules runs twice here,
		/// once for each call.
		/// </summary>
		private bool TriggeredSendToEngineRules()
		{
			int SecurityPartitionIR = 50;
			if (UserPartition < SecurityPartitionIR)
			{
				return false;
			}
			return (SendToEngineRules(MatchedRules()) != null && SendToEngineRules(MatchedRules()).Count > 0);
		}

		/// <summary>
		/// True when at least one matched rule has an advice RuleAction; MatchedRules runs twice
		/// here as well.
		/// </summary>
		private bool TriggeredAdviceRules()
		{
			return (AdviceRules(MatchedRules()) != null && AdviceRules(MatchedRules()).Count > 0);
		}

		/// <summary>
		/// True when at least one matched rule has an openCCA RuleAction.
		/// </summary>
		private bool TriggeredCCARules()
		{
			return (CCARules(MatchedRules()) != null && CCARules(MatchedRules()).Count > 0);
		}
		/// <summary>
		/// Locks the aspect ratio and multiplies height and width by 0.7 each; any failure is
		/// logged.
		/// </summary>
		private void SetupPDFIcon(Shape thisShape)
		{
			try
			{
				thisShape.AspectRatioLocked = true;
				thisShape.Height = thisShape.Height * .7;
				thisShape.Width = thisShape.Width * .7;
			}
			catch (Exception ex)
			{
				Log.Write("Unable to re-format PDF: " + ex.Message);
			}
		}
		#endregion
		#endregion
		#region Disable Objects
		/// <summary>
		/// Applies security ranges and disabled lists to the controls. A control is out of range
		/// when ProductPartition is below its SecurityPartition or above a non-zero
		/// MaxSecurityPartition: with ProductPartition 30, SecurityPartition 20 and Max 25 it is
		/// out. Out-of-range controls are disabled, unchecked and collapsed, except in
		/// SupermanMode, which only restyles them and adds a tooltip. The DisabledPanels pass runs
		/// afterwards and overrides any enabling done before it.
		/// </summary>
		public void Disable_DisabledObjects()
		{
			foreach (Radio r in AllRadios)
			{
				// SupermanMode applies to both the minimum test and the maximum test, as in the
				// panel check below. A MaxSecurityPartition of 0 means there is no upper bound.
				if ((ProductPartition < r.SecurityPartition || ProductPartition > r.MaxSecurityPartition && r.MaxSecurityPartition != 0) && !SupermanMode)
				{
					r.IsEnabled = false;
					r.IsChecked = false;
					r.Visibility = System.Windows.Visibility.Collapsed;
				}
				else if ((ProductPartition < r.SecurityPartition || ProductPartition > r.MaxSecurityPartition && r.MaxSecurityPartition != 0) && SupermanMode)
				{
					r.FontStyle = System.Windows.FontStyles.Italic;
					r.FontWeight = System.Windows.FontWeights.ExtraLight;
					r.ToolTip = "This button has a maxsecurity of " + r.MaxSecurityPartition.ToString();
				}
				else if (r.DisabledByDesign || DisabledRadios.Contains(r))
				{
					// In-range radios marked DisabledByDesign or listed in DisabledRadios are
					// disabled and unchecked but stay visible.
					r.IsEnabled = false;
					r.IsChecked = false;
				}
				else
				{
					// Every other radio is re-enabled and made visible, which undoes a collapse
					// from an earlier pass.
					r.IsEnabled = true;
					r.Visibility = System.Windows.Visibility.Visible;
					r.IsTabStop = true;
					r.TabIndex = 1;
				}
			}
			foreach (Checkbox c in AllCheckboxes)
			{
				if ((ProductPartition < c.SecurityPartition || ProductPartition > c.MaxSecurityPartition && c.MaxSecurityPartition != 0) && !SupermanMode)
				{
					c.IsEnabled = false;
					c.IsChecked = false;
					c.Visibility = System.Windows.Visibility.Collapsed;
				}
				else if ((ProductPartition < c.SecurityPartition || ProductPartition > c.MaxSecurityPartition && c.MaxSecurityPartition != 0) && SupermanMode)
				{
					c.FontStyle = System.Windows.FontStyles.Italic;
					c.FontWeight = System.Windows.FontWeights.ExtraLight;
					c.ToolTip = "This checkbox has a maxsecurity of " + c.MaxSecurityPartition.ToString();
				}
				else if (c.DisabledByDesign || DisabledCheckboxes.Contains(c))
				{
					c.IsEnabled = false;
					c.IsChecked = false;
				}
				else
				{
					c.IsEnabled = true;
					c.Visibility = System.Windows.Visibility.Visible;//in the case of a new version and admin users have synced files from both versions, this stays on "collapsed"
				}
			}
			// Links only get the out-of-range handling; in-range links keep whatever state they
			// already have.
			foreach (Link l in AllLinks)
			{
				if ((ProductPartition < l.SecurityPartition || ProductPartition > l.MaxSecurityPartition && l.MaxSecurityPartition != 0) && !SupermanMode)
				{
					l.IsEnabled = false;
					l.Visibility = System.Windows.Visibility.Collapsed;
				}
				else if ((ProductPartition < l.SecurityPartition || ProductPartition > l.MaxSecurityPartition && l.MaxSecurityPartition != 0) && SupermanMode)
				{
					l.FontWeight = System.Windows.FontWeights.ExtraLight;
					l.ToolTip = "This link has a maxsecurity of " + l.MaxSecurityPartition.ToString();

				}
			}


			DisabledRadios.TrimExcess();
			DisabledCheckboxes.TrimExcess();
			foreach (Panel disabledPanel in DisabledPanels)
			{
				foreach (Radio r in disabledPanel.radios)
				{
					r.IsChecked = false;
					r.IsEnabled = false;
				}
				foreach (Checkbox c in disabledPanel.checkboxes)
				{
					c.IsChecked = false;
					c.IsEnabled = false;
				}
			}
			// Out of range without SupermanMode clears the panel's Filename instead of hiding it;
			// with SupermanMode the panel is disabled and its label gets the maxsecurity note.
			foreach (Panel p in AllPanels)
			{
				// As in the radio, checkbox and link checks above, SupermanMode applies to both
				// the minimum test and the maximum test.
				if ((ProductPartition < p.SecurityPartition || ProductPartition > p.MaxSecurityPartition && p.MaxSecurityPartition != 0) && !SupermanMode)
				{
					p.Filename = null;
				}
				else if ((ProductPartition < p.SecurityPartition || ProductPartition > p.MaxSecurityPartition && p.MaxSecurityPartition != 0) && SupermanMode)
				{
					p.IsEnabled = false;
					p.Label = p.Label + " (this textbox has a maxsecurity of " + p.MaxSecurityPartition.ToString() + ")";
				}
			}
		}
		#endregion
		#region Render
		/// <summary>
		/// A missing ID shows an error box and ends the process with exit code 0, so the return
		/// after it is never reached. A found form gets its title from Label and this instance as
		/// parentWindow, and is rendered before being returned.
		/// </summary>
		public System.Windows.Controls.Page RenderForm(string ID, ref NavigationService ns)
		{
			ActivityWizardPage returnform = Forms.Find(form => form.id == ID);
			if (returnform == null)
			{
				Log.Write("Unable to find form with ID " + ID);
				System.Windows.Forms.MessageBox.Show(
					"The form you are branching to → " + ID + " ← cannot be found.\nIt is located in: \n" + ActiveSolVeMLFile.FullName + "\n \n → Send a screenshot of this error to feedback@vendor.example. \n \n Terminating SolVe Desktop.",
					"SolVe Desktop", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				System.Environment.Exit(0);
				return null;
			}
			returnform.Title = returnform.Label;
			returnform.parentWindow = this;
			returnform.RenderForm();
			if (DeveloperMode)
			{
				returnform.ToolTip = "Form ID: " + ID;
			}
			return returnform;
		}
		#endregion
		#region Rule Interogation functions
		/// <summary>
		/// Returns the description of the last rule with this ID, or the fixed not-found text when
		/// no rule matches.
		/// </summary>
		public string GetRuleMessage(string ruleID)
		{
			string ruledescription = "Rule content not found";
			foreach (DesktopRule rule in AllDesktopRules)
			{
				if (rule.ruleID == ruleID)
				{
					ruledescription = rule.Description;
				}
			}
			return ruledescription;
		}

		/// <summary>
		/// Joins a bullet for every abort RuleAction of all rules with this ID, prefixed "KB
		/// &lt;id&gt;: " when the id is non-empty, each ending with a newline; null when there are
		/// none.
		/// </summary>
		public string GetRuleActionMessage(string ruleID)
		{
			string ruleaction = null;
			foreach (DesktopRule rule in AllDesktopRules)
			{
				if (rule.ruleID == ruleID)
				{
					foreach (object actiontype in rule.Actions)
					{
						if (actiontype.GetType() != typeof(RuleAction))
						{
							//skip punching this out to the screen
						}
						else
						{
							RuleAction thisruleaction = (RuleAction)actiontype;
							if (thisruleaction.Type == "abort" && !string.IsNullOrEmpty(thisruleaction.KBsolutionId))
							{
								ruleaction = ruleaction + "• KB " + thisruleaction.KBsolutionId + ": " + thisruleaction.Description.Trim() + Environment.NewLine;
							}
							else if (thisruleaction.Type == "abort")
							{
								ruleaction = ruleaction + "• " + thisruleaction.Description.Trim() + Environment.NewLine;
							}
						}
					}
				}
			}
			return ruleaction;
		}
		/// <summary>
		/// Concatenates the KB ids of abort actions with no separator, so ids "12" and "34" give
		/// "1234"; null when the rule has no abort action.
		/// </summary>
		public string GetRuleActionMessageKBID(string ruleID)
		{
			string ruleaction = null;
			foreach (DesktopRule rule in AllDesktopRules)
			{
				if (rule.ruleID == ruleID)
				{
					foreach (object actiontype in rule.Actions)
					{
						if (actiontype.GetType() != typeof(RuleAction))
						{
							//skip punching this out to the screen
						}
						else
						{
							RuleAction thisruleaction = (RuleAction)actiontype;
							if (thisruleaction.Type == "abort")
							{
								ruleaction += thisruleaction.KBsolutionId;
							}
						}
					}
				}
			}
			return ruleaction;
		}

		/// <summary>
		/// Collects a bullet for every RuleAction of each listed rule, of any type, with a KB
		/// prefix when KBsolutionId is not null. A single entry is returned as is; otherwise
		/// duplicates are dropped and entries joined by a blank line, and an empty input gives "".
		/// </summary>
		public string GetRuleActionMessages(List<string> ruleIDs)
		{
			List<string> ruleaction = new List<string>();
			foreach (string ruleid in ruleIDs)
			{
				foreach (DesktopRule rule in AllDesktopRules)
				{
					if (rule.ruleID == ruleid)
					{
						foreach (object actiontype in rule.Actions)
						{
							if (actiontype.GetType() != typeof(RuleAction))
							{
								//skip punching this out to the screen
							}
							else
							{
								RuleAction thisruleaction = (RuleAction)actiontype;

								if (thisruleaction.KBsolutionId != null)
								{
									ruleaction.Add("• KB " + thisruleaction.KBsolutionId + ": " + thisruleaction.Description.Trim());
								}
								else
								{
									ruleaction.Add("• " + thisruleaction.Description.Trim());
								}
							}
						}
					}
				}
			}
			if (ruleaction.Count == 1)
			{
				return ruleaction[0];
			}

			string ruleactionstring = "";
			// Duplicate texts, such as the same action on two matched rules, collapse to one
			// entry.
			ruleaction = new HashSet<string>(ruleaction).ToList<string>();
			for (int i = 0; i < ruleaction.Count; i++)
			{
				ruleactionstring += ruleaction[i];
				if (i < ruleaction.Count - 1)
				{
					ruleactionstring = ruleactionstring + Environment.NewLine + Environment.NewLine;
				}

			}
			return ruleactionstring;
		}
		/// <summary>
		/// Same collection for SendToEngineAction user instructions, one bullet per instruction,
		/// joined by single newlines.
		/// </summary>
		public string GetSendToEngineActionMessages(List<string> ruleIDs)
		{
			List<string> ruleaction = new List<string>();

			foreach (string ruleid in ruleIDs)
			{
				foreach (DesktopRule rule in AllDesktopRules)
				{
					if (rule.ruleID == ruleid)
					{
						foreach (object actiontype in rule.Actions)
						{
							if (actiontype.GetType() != typeof(SendToEngineAction))
							{
								//skip punching this out to the screen
							}
							else
							{
								SendToEngineAction thisruleaction = (SendToEngineAction)actiontype;
								ruleaction.AddRange(thisruleaction.userInstructions.Select(x => "• " + x));

							}
						}
					}
				}
			}
			if (ruleaction.Count == 1)
			{
				return ruleaction[0];
			}

			string ruleactionstring = "";
			ruleaction = new HashSet<string>(ruleaction).ToList<string>();
			for (int i = 0; i < ruleaction.Count; i++)
			{
				ruleactionstring += ruleaction[i];
				if (i < ruleaction.Count - 1)
				{
					ruleactionstring = ruleactionstring + Environment.NewLine;
				}

			}
			return ruleactionstring;
		}
		/// <summary>
		/// One ID per abort action, so a rule with two abort actions appears twice; unlike
		/// AdviceRules, the result is not deduplicated.
		/// </summary>
		public List<string> AbortRules(List<DesktopRule> MatchedCCARules)
		{
			List<string> abortRules = new List<string>();
			foreach (DesktopRule rule in MatchedCCARules)
			{
				foreach (object actiontype in rule.Actions)
				{
					if (actiontype.GetType() != typeof(RuleAction))//no point in trying to insert it into the table if it's not the type we're looking for
					{
					}
					else
					{
						RuleAction thisruleaction = (RuleAction)actiontype;
						if (thisruleaction.Type == "abort")
						{//Hey - this rule is an "abort" rule - We want our custom app to produce a "abort" window when it sees this.
							abortRules.Add(rule.ruleID);
						}
					}
				}
			}
			return abortRules;
		}

		/// <summary>
		/// Same as AbortRules for the "verboseabort" type, also without deduplication.
		/// </summary>
		public List<string> VerboseAbortRules(List<DesktopRule> MatchedCCARules)
		{
			List<string> abortRules = new List<string>();
			foreach (DesktopRule rule in MatchedCCARules)
			{
				foreach (object actiontype in rule.Actions)
				{
					if (actiontype.GetType() != typeof(RuleAction))//no point in trying to insert it into the table if it's not the type we're looking for
					{
					}
					else
					{
						RuleAction thisruleaction = (RuleAction)actiontype;
						if (thisruleaction.Type == "verboseabort")
						{
							abortRules.Add(rule.ruleID);
						}
					}
				}
			}
			return abortRules;
		}

		/// <summary>
		/// Distinct IDs of the given rules that have at least one advice action.
		/// </summary>
		public List<string> AdviceRules(List<DesktopRule> MatchedCCARules)
		{
			List<string> adviceRules = new List<string>();

			foreach (DesktopRule rule in MatchedCCARules)
			{
				foreach (object actiontype in rule.Actions)
				{
					if (actiontype.GetType() != typeof(RuleAction))//no point in trying to insert it into the table if it's not the type we're looking for
					{
					}
					else
					{
						RuleAction thisruleaction = (RuleAction)actiontype;
						if (thisruleaction.Type == "advice")
						{
							adviceRules.Add(rule.ruleID);
						}
					}
				}
			}
			return new List<string>(new HashSet<string>(adviceRules));
		}

		/// <summary>
		/// Any SendToEngineAction counts; its contents are not inspected.
		/// </summary>
		public List<string> SendToEngineRules(List<DesktopRule> MatchedCCARules)
		{
			List<string> sendToEngineRules = new List<string>();

			foreach (DesktopRule rule in MatchedCCARules)
			{
				foreach (object actiontype in rule.Actions)
				{
					if (actiontype.GetType() != typeof(SendToEngineAction))//no point in trying to insert it into the table if it's not the type we're looking for
					{
					}
					else
					{
						sendToEngineRules.Add(rule.ruleID);
					}
				}
			}
			return new List<string>(new HashSet<string>(sendToEngineRules));
		}

		/// <summary>
		/// One bullet per ID from the first rule with that ID; IDs with no rule are skipped, and an
		/// empty list gives null.
		/// </summary>
		public string AdviceRulesList(List<string> AdviceRules)
		{
			string returntext = null;
			foreach (string advicerule in AdviceRules)
			{
				foreach (DesktopRule drule in AllDesktopRules)
				{
					if (drule.ruleID == advicerule)
					{
						returntext = returntext + "• " + drule.Description + Environment.NewLine;
						break;
					}
				}
			}
			return returntext;
		}

		/// <summary>
		/// For the first rule with each ID, adds one entry per RuleAction, each entry after the
		/// first preceded by a newline. A KB advice action on a described rule gives "• KB id: "
		/// with the rule description and the action description on the next line; other advice on a
		/// described rule joins both descriptions; anything else gives the action description
		/// alone.
		/// </summary>
		public string AdviceRulesActions(List<string> AdviceRules)
		{
			string returntext = null;

			foreach (string advicerule in AdviceRules)
			{
				foreach (DesktopRule drule in AllDesktopRules)
				{
					if (drule.ruleID == advicerule)
					{
						foreach (object actiontype in drule.Actions)
						{
							if (actiontype.GetType() != typeof(RuleAction))//no point in trying to insert it into the table if it's not the type we're looking for
							{
							}
							else
							{
								RuleAction thisruleaction = (RuleAction)actiontype;
								if (returntext != null)
								{//a break between entries, none after the last one
									returntext += Environment.NewLine;
								}
								if (thisruleaction.Type == "advice" && thisruleaction.KBsolutionId != null && drule.Description != null)
								{
									returntext = returntext + "• KB " + thisruleaction.KBsolutionId + ": " + drule.Description.Trim() + Environment.NewLine + thisruleaction.Description.Trim();
								}
								else if (thisruleaction.Type == "advice" && drule.Description != null)
								{
									returntext = returntext + "• " + drule.Description.Trim() + thisruleaction.Description.Trim();
								}
								else
								{
									returntext = returntext + "• " + thisruleaction.Description.Trim();
								}
							}
						}
						break;
					}
				}
			}
			return returntext;
		}

		/// <summary>
		/// Distinct non-empty KB ids across every RuleAction of the given rules, whatever the
		/// action type.
		/// </summary>
		public List<string> KBIDs(List<DesktopRule> MatchedCCARules)
		{
			List<string> ccaKbArticles = new List<string>();
			foreach (DesktopRule rule in MatchedCCARules)
			{
				foreach (object actiontype in rule.Actions)
				{
					if (actiontype.GetType() != typeof(RuleAction))//no point in trying to insert it into the table if it's not the type we're looking for
					{
					}
					else
					{
						RuleAction thisruleaction = (RuleAction)actiontype;
						if (!string.IsNullOrEmpty(thisruleaction.KBsolutionId))
						{
							ccaKbArticles.Add(thisruleaction.KBsolutionId);
						}
					}
				}
			}
			return new List<string>(new HashSet<string>(ccaKbArticles));
		}

		/// <summary>
		/// Distinct IDs of the given rules that have an openCCA action.
		/// </summary>
		public List<string> CCARules(List<DesktopRule> TriggeredDesktopRules)
		{
			List<string> ccaRuleIds = new List<string>();
			foreach (DesktopRule rule in TriggeredDesktopRules)
			{
				foreach (object actiontype in rule.Actions)
				{
					if (actiontype.GetType() != typeof(RuleAction))//no point in trying to insert it into the table if it's not the type we're looking for
					{
					}
					else
					{
						RuleAction thisruleaction = (RuleAction)actiontype;
						if (thisruleaction.Type == "openCCA")
						{//Hey - this rule is an cca rule - We want our custom app to produce a "PreActivity" module cca when it sees this.
							ccaRuleIds.Add(rule.ruleID);
						}
					}
				}
			}
			return new List<string>(new HashSet<string>(ccaRuleIds));
		}

		/// <summary>
		/// A rule matches when each of its conditions finds a config definition with the same
		/// Attribute whose Value matches at least one of the condition's patterns. Regex.Match
		/// finds a pattern anywhere unless it is anchored: values "^Linux" and "BSD" are met by
		/// "FreeBSD 13" through the second. A rule with no conditions always matches; an invalid
		/// pattern throws out of this method.
		/// </summary>
		public List<DesktopRule> MatchedRules()
		{//Evaluate the regex patterns associated with each configuration item versus the configuration definitions given to us by the admin
			List<DesktopRule> rules = new List<DesktopRule>();
			foreach (DesktopRule rule in AllDesktopRules)
			{
				//start presuming all conditions are met. The below foreach loop will look for conditions that DON'T casue us to trigger the rule
				bool isMatch = true;
				foreach (CcaRuleCondition condition in rule.Conditions)
				{
					bool thisConditionMet = false;
					foreach (ConfigDefinition config in AllConfigDefinitions)
					{//find a common configuration between the CCAPatterns.xml file and the Admin configuration.  If present in both, compare them.
						if (condition.Attribute == config.Attribute)
						{
							foreach (var conditionValue in condition.Value)
							{
								//if none of the conditions are met, this configuration item does not cause the rule to trigger
								Regex regex = new Regex(conditionValue);
								// A new Regex is built from each pattern on every test, so
								// patterns are parsed again on every call.
								Match match = regex.Match(config.Value);
								if (match.Success)
								{
									thisConditionMet = true;
								}
							}
						}
					}
					if (thisConditionMet == false)
					{
						isMatch = false;
					}
				}
				if (isMatch)
				{
					rules.Add(rule);
				}
			}
			return rules;
		}
		#endregion

		#region Helper Functions

		/// <summary>
		/// Refresh re-reads the folder so Exists reflects the disk now. Deletion is recursive; any
		/// failure is logged and returns false, which InsertHTMLZip ignores.
		/// </summary>
		bool DeleteTempFolder(DirectoryInfo tempfolder)
		{
			tempfolder.Refresh();
			try
			{
				if (tempfolder.Exists)
				{
					tempfolder.Delete(true);
				}
				return true;
			}
			catch (Exception) { Log.Write("Problem deleting HTML temp folder."); return false; } //folder either did not exist or it was still locked by a system process
		}
		#endregion
	}

}
#pragma warning restore 1591
