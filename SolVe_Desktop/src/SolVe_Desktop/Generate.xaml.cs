/*
 * Code-behind for a WPF page that produces the final output for the procedure chosen in
 * MainWindow. It lists the title and selections, proposes a numbered file path on the desktop that
 * is not yet taken, and lets the user change that path through a save dialog. The generate button
 * either runs the procedure's Generate on a background thread or, when the procedure resolves to
 * media files, copies the first media file on one; meanwhile the UI thread pumps messages with
 * DoEvents until the worker ends. The path in _outputFilePath is shared by the constructor, the
 * dialog, the label and both workers. After a run outside developer mode, a feedback packet
 * describing the engagement and the installed content keys is sent asynchronously, or stored as
 * XML in the outbox if sending fails, and the page navigates away.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SLVMessage;
using SolVeML;
#region SolVe
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using FeedbackPacketTypes;
using SolVe_Desktop___External_Authorization;
using ContentKey = SolVe_Desktop___External_Authorization.ContentKey;

#endregion


namespace SolVe_Desktop
{
  /// <summary>
  ///   Interaction logic for Generate.xaml
  /// </summary>
  public partial class Generate : Page
  {
    /// <summary>
    /// Target file for the output: set to the first free numbered name in the constructor, possibly
    /// replaced by the save dialog, and read by the location label, the worker threads and the
    /// dialog.
    /// </summary>
    private FileInfo _outputFilePath;

    public Generate()
    {
      InitializeComponent();

      if (MainWindow.DeveloperMode)
      {
        button2.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
        button2.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.AliceBlue);
        button2.Width = 150;
        button2.Height = 20;
      }


      // The list box holds the title, a blank entry, then one entry per selection, so index 2
      // below is the first selection; the clipboard handlers copy this same list.
      SelectionsListBox.Items.Add(MainWindow.SelectedProcedure.Title);
      SelectionsListBox.Items.Add("");
      string outputFilename = String.Empty;
      char[] invalidFileNameChars = { '%', '|', '\\', '/', ':', '?', '<', '>', '*', '"' };

      foreach (string line in MainWindow.SelectedProcedure.Selections())
      {
        SelectionsListBox.Items.Add(line);
      }

      outputFilename = SelectionsListBox.Items.GetItemAt(2).ToString();
      // Each character that is not allowed in a file name becomes a dash, in the selection here
      // and in the title below, so "A:B/C" turns into "A-B-C" and "a:/b" into "a--b".
      string[] items = outputFilename.Split(invalidFileNameChars);
      outputFilename =   string.Join("-",items);
      // Tries numbered names until one does not exist: with package "P", title "T", first
      // selection "S" and extension ".pdf", it tries "P_T-S-1.pdf", then "P_T-S-2.pdf" and so on,
      // in Desktop\SolVe Desktop Output\P.
      for (int i = 1; i < 500; i++)
      {
        string tempFilename = MainWindow.SelectedPackage.name + "_" + string.Join("-", (MainWindow.SelectedProcedure.Title ?? string.Empty).Split(invalidFileNameChars)) + "-" + outputFilename
                              + "-" + i + OutputExtension();

        _outputFilePath = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
          "SolVe Desktop Output", MainWindow.SelectedPackage.name, tempFilename).Normalize());
        // If numbers 1 to 499 are all taken, the loop ends holding the candidate for 499, which
        // already exists.
        if (!_outputFilePath.Exists) break;
      }

      if (_outputFilePath.DirectoryName != null)
      {
        // Creating the package folder here means the save dialog and the workers can assume it
        // exists; Create does nothing if it is already there.
        new DirectoryInfo(_outputFilePath.DirectoryName).Create();
      }

      ProcedureGenerationProgressBar.Minimum = 0;
      ProcedureGenerationProgressBar.Maximum = 100;
      ProcedureGenerationProgressBar.IsIndeterminate = false;
      ProcedureGenerationProgressBar.Value = 0;
      LocationLabel();
    }

    private string OutputExtension()
    {
      // A media file decides the extension from its name's last dot onward, so "clip.final.mp4"
      // gives ".mp4"; the Word setting is consulted only when there is no media.
      if (MainWindow.SelectedProcedure.FinalMediaList().Count > 0)
      {
        return MainWindow.SelectedProcedure.FinalMediaList()[0].file.Name
          .Substring(MainWindow.SelectedProcedure.FinalMediaList()[0].file.Name.LastIndexOf('.'));
      }
      else if (Procedure.WordOutput)
      {
        return ".docx";
      }
      else
      {
        return ".pdf";
      }
    }


    private void GenerateThreadWorks()
    {
      // Runs on the worker thread started by CreateProcedure and reads _outputFilePath at that
      // moment, so a path chosen in the dialog beforehand is honoured.
      MainWindow.SelectedProcedure.Generate(_outputFilePath, MainWindow.ExternalBasicUniv);
    }

    private void GenerateButtonClick(object sender, RoutedEventArgs e)
    {
      // Procedures without media files are generated as documents; otherwise the first media file
      // is copied as the output.
      if (MainWindow.SelectedProcedure.FinalMediaList().Count == 0)
      {
        CreateProcedure();
      }
      else
      {
        CreateMediaFile();
      }

      // release the lock on the output filename
      Procedure.LockDownOutputFilename = false;
    }

    /// <summary>
    ///   This method kicks off a thread to turn the ML into a procedure,
    ///   monitors that thread,
    ///   updates the progress bar, if possible, while it's waiting,
    ///   and sends metrics when it's done.
    /// </summary>
    private void CreateProcedure()
    {
      try
      {
        // button1 is re-enabled only in the catch; on success the page navigates away instead.
        button1.IsEnabled = false;
        Thread procedureCreator = new Thread(GenerateThreadWorks);

        MainWindow.LogActivity("Preparing for content generation");

        // Preparation runs on the UI thread before the worker starts, so Generate sees the
        // prepared state.
        MainWindow.SelectedProcedure.PrepareForGeneration();

        MainWindow.LogActivity("Ready to generate");


        // launch the procedure creation thread to do the actual work
        procedureCreator.IsBackground = true;
        MainWindow.LogActivity("Commencing content generation at " + DateTime.Now);
        procedureCreator.Start();


        // Busy loop: DoEvents keeps the window repainting and responsive while the worker thread
        // is alive, and the progress bar is updated on every pass.
        while (procedureCreator.IsAlive)
        {
          System.Windows.Forms.Application.DoEvents();

          // Each pass blends the current progress into the bar: with BuildProcedureProgress 3, bar
          // value 0 and 10 PDF pages the value becomes (3*33+0)/10 = 9.9; a later pass with the
          // same progress gives (99+9.9)/10 = 10.89.
          if (MainWindow.SelectedProcedure.IsPDF && MainWindow.SelectedProcedure.PDFPages > 0)
          {
            // This code already runs on the UI thread, so Dispatcher.Invoke executes the lambda
            // synchronously.
            Application.Current.Dispatcher.Invoke(new Action(() => { ProcedureGenerationProgressBar.Value = (MainWindow.SelectedProcedure.BuildProcedureProgress * 33 + ProcedureGenerationProgressBar.Value) / MainWindow.SelectedProcedure.PDFPages; }));
          }
          else if (MainWindow.SelectedProcedure.IsDoc || MainWindow.SelectedProcedure.IsHTML)
          {
            Application.Current.Dispatcher.Invoke(new Action(() => { ProcedureGenerationProgressBar.Value = (MainWindow.SelectedProcedure.BuildProcedureProgress * 33 + ProcedureGenerationProgressBar.Value) / MainWindow.SelectedProcedure.CalculatedFinalDocList.Count; }));
          }
          else
          {
            // With no page or document count to divide by, the bar is simply held at 1.
            ProcedureGenerationProgressBar.Value = 1;
          }
        }

        MainWindow.LogActivity("Completed content generation at " + DateTime.Now);

       
        if (!MainWindow.DeveloperMode)
        {
          SendMetrics();
        }

        // The catch below covers only exceptions raised on this thread, such as from
        // PrepareForGeneration or navigation; exceptions inside the worker thread do not reach it.
        NavigationService.GetNavigationService(this).Navigate(new Uri("ProductMenuPage.xaml", UriKind.Relative));

        ProcedureGenerationProgressBar.IsIndeterminate = false;
      }
      catch (Exception ex)
      {
        button1.IsEnabled = true;
        SolVeMessageBox.Show("Error occurred during generation: " + ex.Message,
          "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Error);
      }
    }

    /// <summary>
    /// Runs on the worker thread started by CreateMediaFile.
    /// </summary>
    private void CopyFile()
    {
      // An existing target was confirmed for overwriting in the save dialog. The copy is then
      // opened with the shell's associated program.
      File.Copy(MainWindow.SelectedProcedure.CalculatedFinalMediaList[0].file.FullName, _outputFilePath.FullName, true);
      Process.Start(new ProcessStartInfo(_outputFilePath.FullName) {UseShellExecute = true});
    }

    private void CreateMediaFile()
    {
      try
      {
        button1.IsEnabled = false;
        Thread fileCreator = new Thread(CopyFile);

        MainWindow.LogActivity("Preparing for content generation");

        MainWindow.SelectedProcedure.PrepareForGeneration();

        MainWindow.LogActivity("Ready to generate");

        // launch the procedure creation thread to do the actual work
        fileCreator.IsBackground = true;
        MainWindow.LogActivity("Commencing content generation");
        fileCreator.Start();
        MainWindow.LogActivity("Commenced content generation");
        // The copy reports no progress, so the bar is switched to indeterminate while waiting.
        ProcedureGenerationProgressBar.IsIndeterminate = true;
        while (fileCreator.IsAlive)
        {
          System.Windows.Forms.Application.DoEvents();

        }

        MainWindow.LogActivity("Completed content generation");

        if (!MainWindow.DeveloperMode)
        {
          SendMetrics();
        }


        // Media output returns to ProductList.xaml, whereas document generation goes to
        // ProductMenuPage.xaml.
        NavigationService.GetNavigationService(this).Navigate(new Uri("ProductList.xaml", UriKind.Relative));

        ProcedureGenerationProgressBar.IsIndeterminate = false;
      }
      catch (Exception ex)
      {
        button1.IsEnabled = true;
        SolVeMessageBox.Show("Error occured during generation: " + ex.Message,
          "Torritix Technologies SolVe Desktop", SolVeMessageBoxButton.OK, SolVeMessageBoxImage.Error);
      }
    }

    private void SendMetrics()
    {
      // The ID is the user GUID followed by the local time as yyyyMMddHHmmss reversed, so the
      // digits "12345678901234" become "43210987654321"; two sends in the same second give the
      // same ID.
      string feedbackID = MainWindow.ActiveKeyChain.UserGUID +
                          new string(DateTime.Now.ToString("yyyyMMddHHmmss").ToCharArray().Reverse().ToArray());

      FeedbackPacketTypes.Type1 type1 = BuildType1Packet(feedbackID);

      FeedbackPacketTypes.SolVeFeedbackEnvelope feedbackEnvelope =
        new FeedbackPacketTypes.SolVeFeedbackEnvelope
        {
          MessageID = feedbackID,
          MessageType = "Type1Immediate",
          Sender = MainWindow.ActiveKeyChain.UserGUID,
          TimeStamp = DateTime.UtcNow,
          Message = type1.SerializeAndCompress()
        };

      // The send runs on the thread pool and its task is registered in MainWindow's shared task
      // list rather than awaited, so navigation continues without waiting for the network.
      MainWindow.TasksThatNeedToBeTerminatedProperly.Add(
        Task.Run(() => QueueFeedbackForTransmissionAsync(feedbackEnvelope)));
    }

    private static FeedbackPacketTypes.Type1 BuildType1Packet(string feedbackId)
    {
      FeedbackPacketTypes.Type1 type1 = new Type1(feedbackId)
      {
        FeedbackWasUserInitiated = false,
        UserInfo = {SolVeDesktopVersion = MainWindow.GetSolVeVersion(), LastAuthorized = MainWindow.ActiveKeyChain.TimeStamp}
      };

      // The whole activity log collected so far travels with the packet.
      type1.UserInfo.SolVeLog.AddRange(MainWindow.ActivityDetailedList);

      type1.EngagementDetails.ActiveSolVeML = MainWindow.SelectedProcedure.ActiveSolVeMLFile.Name;
      type1.EngagementDetails.Product = MainWindow.SelectedPackage.name;
      type1.EngagementDetails.ProductVersion = MainWindow.SelectedPackage.version;
      type1.EngagementDetails.SelectedProcedureTitle = MainWindow.SelectedProcedure.Title;
      type1.EngagementDetails.Selections = MainWindow.SelectedProcedure.TwoDimensionalSelections();

      // Each active content key becomes one installed-product entry, taken as up to date unless a
      // newer key chain disagrees.
      foreach (ContentKey contentKey in MainWindow.ActiveKeyChain.ContentSpecificKeys)
      {
        FeedbackPacketTypes.SolVeDesktopProduct product =
          new SolVeDesktopProduct
          {
            ProductName = contentKey.ContentType,
            keyIndex = contentKey.KeyIndex,
            Partition = contentKey.Partition,
            UpToDate = true
          };

        if (MainWindow.NewKeyChain != null && MainWindow.NewKeyChain.ContentSpecificKeys != null)
        {
          foreach (ContentKey newKey in MainWindow.NewKeyChain.ContentSpecificKeys)
          {
            if (newKey.ContentType == product.ProductName)
            {
              // A key of the same content type in the new chain with a different index marks the
              // product out of date, e.g. active index 3 against new index 4; if several keys
              // match, the last one decides.
              product.UpToDate = newKey.KeyIndex == product.keyIndex;
            }
          }
        }

        type1.UserInfo.InstalledProducts.Add(product);
      }

      return type1;
    }

    private async Task QueueFeedbackForTransmissionAsync(FeedbackPacketTypes.SolVeFeedbackEnvelope envelope)
    {
      // The size is logged in whole kB with integer division, so a length of 1500 logs 1 kB and
      // anything under 1024 logs 0.
      if (await MainWindow.secureConnection.SendFeedbackAsync(MainWindow.FeedbackEndpoint, envelope))
      {
        // successful transmission ends here
        MainWindow.LogActivity($"Feedback sent. ({envelope.Message.Length / 1024} kB)");
      }
      else
      {
        // send the transmission to the outbox for transmission when the connection is live
        MainWindow.LogActivity("Feedback unable to be sent.");
        // Failed sends are kept as files in the outbox folder instead of being retried here.
        DumpToDisk(envelope);
      }
    }

    private void DumpToDisk(FeedbackPacketTypes.SolVeFeedbackEnvelope envelope)
    {
      // dump the call to the outbox folder as an XML serialization

      XmlSerializer serializer = new XmlSerializer(envelope.GetType());
      using (MemoryStream memory = new MemoryStream())
      {
        // Serialization happens outside the try, so only a failure to write the file is caught and
        // logged.
        serializer.Serialize(memory, envelope);

        try
        {
          // The file is named after the message ID with an .sdu extension; WriteAllBytes
          // overwrites an earlier file with the same ID.
          File.WriteAllBytes(Path.Combine(MainWindow.OutBoxFolder.FullName, envelope.MessageID + ".sdu"), memory.ToArray());
          MainWindow.LogActivity("Feedback stored for future transmission.");
        }
        catch (Exception)
        {
          MainWindow.LogActivity("Error storing feedback for future transmission.");
          // failing to store for later is NOT a huge issue.
        }
      }
    }

    private void DisplayFileBrowseDialog()
    {
      string extension;
      string filter = null;
      // A media file decides the extension as in OutputExtension; otherwise the Word setting does.
      if (MainWindow.SelectedProcedure.FinalMediaList().Count > 0)
      {
        extension = OutputExtension();
        // The filter offers only the media's own extension, e.g. "Media files|*.mp4".
        filter = "Media files|*" + extension;
      }
      else if (Procedure.WordOutput)
      {
        extension = ".docx";
        filter = "Microsoft Word documents|*.docx";
      }
      else
      {
        extension = ".pdf";
        filter = "PDF documents|*.pdf";
      }

      Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
      {
        InitialDirectory = _outputFilePath.DirectoryName,   // initial directory put up as where this last went
        FileName = _outputFilePath.FullName,                // initial file name to save as - the full name works for long path names
        DefaultExt = extension,                             //  Default file extension
        AddExtension = true,                                // Add extension automatically
        Filter = filter,
      };

      // Show save file dialog box
      Nullable<bool> result = saveFileDialog.ShowDialog();

      // Process save file dialog box results
      if (result == true)
      {
        // Cancelling the dialog leaves the previous path in place; the label is refreshed in
        // either case.
        _outputFilePath = new FileInfo(saveFileDialog.FileName); // Save document
      }

      LocationLabel();

    }

    private void RevealSelectionsClick(object sender, RoutedEventArgs e)
    {
      Selections selectionsWindow = new Selections();

      // The report lists modules, media files, bookmarks, advice rules and abort rules, each
      // section led by its count; the Environment.NewLine entries act as blank separators.
      List<string> listOfFiles = new List<string> {MainWindow.SelectedProcedure.FinalDocList().Count + " modules"};

      foreach (Document doc in MainWindow.SelectedProcedure.FinalDocList())
      {
        // Modules unpacked from an HTML zip also name that zip.
        if (string.IsNullOrEmpty(doc.htmlzipfile))
        {
          listOfFiles.Add(doc.seq.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": " + doc.file.Name);
        }
        else
        {
          listOfFiles.Add(doc.seq.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": " + doc.file.Name + " from "+ doc.htmlzipfile);
        }
      }

      listOfFiles.Add(Environment.NewLine);
      listOfFiles.Add(MainWindow.SelectedProcedure.FinalMediaList().Count + " media files");

      foreach (Media media in MainWindow.SelectedProcedure.FinalMediaList())
      {
        listOfFiles.Add(media.seq.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": " + media.file.Name);
      }

      listOfFiles.Add(Environment.NewLine);
      listOfFiles.Add(MainWindow.SelectedProcedure.FinalBookmarkList().Count + " bookmarks");

      foreach (bookmark bk in MainWindow.SelectedProcedure.FinalBookmarkList())
      {
        // Bookmarks with other roles are counted in the header but get no line of their own.
        switch (bk.role)
        {
          case "adddoc":
            listOfFiles.Add("Bookmark: adddoc " + bk.docToInsert.Name + " at " + bk.bookmarkName);
            break;
          case "addtext":
            listOfFiles.Add("Bookmark: addtext at " + bk.bookmarkName);
            break;
          case "hidetext":
            listOfFiles.Add("Bookmark: hidetext at " + bk.bookmarkName);
            break;
          case "hidewithoutdeleting":
            listOfFiles.Add("Bookmark: hidewithoutdeleting at " + bk.bookmarkName);
            break;
          case "show":
            listOfFiles.Add("Bookmark: show at " + bk.bookmarkName);
            break;
        }
      }

      listOfFiles.Add(Environment.NewLine);
      // MatchedRules is evaluated again for each count and list.
      listOfFiles.Add(MainWindow.SelectedProcedure.AdviceRules(MainWindow.SelectedProcedure.MatchedRules()).Count + " advice rules");
      listOfFiles.AddRange(MainWindow.SelectedProcedure.AdviceRules(MainWindow.SelectedProcedure.MatchedRules()));
      listOfFiles.Add(Environment.NewLine);
      listOfFiles.Add(MainWindow.SelectedProcedure.AbortRules(MainWindow.SelectedProcedure.MatchedRules()).Count + " abort rules");
      listOfFiles.AddRange(MainWindow.SelectedProcedure.AbortRules(MainWindow.SelectedProcedure.MatchedRules()));

      // In developer mode the report is also written to a fixed .txt name in the package's output
      // folder, replacing any earlier report.
      string tempFilename = MainWindow.SelectedPackage.name + "_" + MainWindow.SelectedProcedure.DefaultFileName + ".txt";
      FileInfo outputFilePath = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        "SolVe Desktop Output", MainWindow.SelectedPackage.name, tempFilename));

      if (MainWindow.DeveloperMode)
      {
        if (!outputFilePath.Directory.Exists)
          outputFilePath.Directory.Create();


        using (StreamWriter outputFile = new StreamWriter(outputFilePath.FullName))
        {
          // The try covers only the writing of lines; failing to open the file is not caught here.
          try
          {
            foreach (string line in listOfFiles)
            {
              outputFile.WriteLine(line);
            }
          }
          catch (Exception)
          {
            MainWindow.LogActivity("Error writing list of files.");
          }

          outputFile.Close();
        }
      }

      selectionsWindow.Display(listOfFiles);
    }

    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
      GoBack();
    }

    private void GoBack()
    {
      NavigationService navigationService = NavigationService.GetNavigationService(this);
      if (navigationService != null)
      {
        // Unless the procedure skips the engine integration page, the newest back entry is removed
        // first, so GoBack lands one page further back.
        if (!MainWindow.SelectedProcedure.SkipEngineIntegrationPage)
        {
          navigationService.RemoveBackEntry();
        }
        // Leaving the page releases the output filename lock, as generating does.
        Procedure.LockDownOutputFilename = false;
        navigationService.GoBack();
      }
    }

    private void BrowseEllipsis_OnClick(object sender, RoutedEventArgs e)
    {
      DisplayFileBrowseDialog();
    }

    private void LocationLabel()
    {
      // Called after the constructor picks a path and after the save dialog, so the label always
      // shows the current _outputFilePath.
      label5.Content = "Your generated procedure will be located at " + _outputFilePath.FullName;
    }

    private void SelectionsListBox_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      // Copies every list entry, title and blank line included, to the clipboard as
      // newline-separated text, both on mouse down and on keyboard focus.
      System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, SelectionsListBox.Items.OfType<string>()));
    }

    private void SelectionsListBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
      System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, SelectionsListBox.Items.OfType<string>()));
    }
  }
}
