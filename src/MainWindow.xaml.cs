/*
 * Lists the .xml files in the working directory and loads the chosen one into _AppList, one
 * AppEntry per Application element, along with the root's VMName and OutputPath attributes. The
 * user then edits entries in the grid, picks folders and flips Enabled. Saving rebuilds the whole
 * file from _AppList and the two text boxes, overwrites the file last loaded, and reloads it. A
 * run saves and reloads the same way, then hands the file name and both attributes to a
 * StartRun_Holder. Save and Run stay disabled until a load succeeds, because the save target comes
 * from that load.
 */
using Gat.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Collections.ObjectModel;

namespace WpfApp1
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {


        /// <summary>
        /// Source of the grid. AppEntry raises no change events, so every handler that changes an
        /// entry calls MiddleDisplay.Items.Refresh to make the grid show the change.
        /// </summary>
        public ObservableCollection<AppEntry> _AppList = new ObservableCollection<AppEntry>();
        /// <summary>
        /// Set from the selection before the file is opened, and passed to a run as ConfigFile.
        /// </summary>
        public string sFilename;
        public string sVMName;
        public string sOutputPath;
        /// <summary>
        /// Set only at the end of a load that got through the whole file. Save_File_Action writes
        /// to this path.
        /// </summary>
        public string Loaded_Filename;
        /// <summary>
        /// Read and post-incremented by each StartRun_Holder to number its run, so runs count up
        /// from 0.
        /// </summary>
        public int Run_SerialNumber;
        /// <summary>
        /// Keeps a reference to each run that has been started.
        /// </summary>
        public List<StartRun_Holder> StartRun_BackgroundWorkers = new List<StartRun_Holder>();

        public MainWindow()
        {
            InitializeComponent();
            // Editing buttons start hidden and Save disabled, because nothing is loaded yet.
            SetDisplayEditingMode(false);
            Populate_FileList();
        }

        private void Populate_FileList()
        {
            var CurDir = Directory.GetCurrentDirectory();
            var di = new DirectoryInfo(CurDir);
            foreach (var fi in di.EnumerateFiles())
            {
                // Only the working directory itself is scanned. The extension test ignores case,
                // so both .xml and .XML match, and each file is listed by its full path.
                if(fi.Extension.ToUpper().Equals(".XML"))
                {
                    FileSelectionList.Items.Add(fi.FullName);
                }
            }
        }


        /// <summary>
        /// Reads one Application subtree into an AppEntry, or returns null when no AppName was
        /// read, so the caller drops that entry. Child names match in any case, and a repeated
        /// element overwrites the earlier value. Unknown elements are passed over, but their
        /// children are still visited, so a known name nested inside one is read too.
        /// </summary>
        private AppEntry ParseApplication(XmlReader xR)
        {
            AppEntry Entry = new AppEntry();
            bool hasApp = false;
            // Set after a field is read, when the reader already stands on the next node.
            bool onNextNode = false;
            // When onNextNode is true the || short-circuits and Read is not called. The loop ends
            // when the subtree reader runs out at the end of Application.
            while (onNextNode || xR.Read())
            {
                onNextNode = false;
                switch (xR.NodeType)
                {
                    case XmlNodeType.Element:
                        switch (xR.Name.ToUpper())
                        {
                            // The subtree's first node is the Application element itself, which
                            // carries nothing to read.
                            case "APPLICATION":
                                break;
                            case "APPNAME":
                                try
                                {
                                    // ReadElementContentAsString moves the reader past the end
                                    // tag, onto the next node, which the loop must not skip. If it
                                    // fails, the property stays null and reading goes on, unless
                                    // the file is malformed there: that error goes up to the load.
                                    Entry.AppName = xR.ReadElementContentAsString();
                                    hasApp = true;
                                    onNextNode = true;
                                }
                                catch when (xR.ReadState != ReadState.Error)
                                {

                                }
                                break;
                            case "CUSTOMSCRIPTFOLDER":
                                try
                                {
                                    Entry.CustomScriptFolder = xR.ReadElementContentAsString();
                                    onNextNode = true;
                                }
                                catch when (xR.ReadState != ReadState.Error)
                                {

                                }
                                break;
                            case "INSTALLERFOLDER":
                                try
                                {
                                    Entry.InstallerFolder = xR.ReadElementContentAsString();
                                    onNextNode = true;
                                }
                                catch when (xR.ReadState != ReadState.Error)
                                {

                                }
                                break;
                            case "INSTALLER":
                                try
                                {
                                    Entry.Installer = xR.ReadElementContentAsString();
                                    onNextNode = true;
                                }
                                catch when (xR.ReadState != ReadState.Error)
                                {

                                }
                                break;
                            case "INSTALLEROPTIONS":
                                try
                                {
                                    Entry.InstallerOptions = xR.ReadElementContentAsString();
                                    onNextNode = true;
                                }
                                catch when (xR.ReadState != ReadState.Error)
                                {

                                }
                                break;
                            case "PACKAGE":
                                try
                                {
                                    Entry.Package = xR.ReadElementContentAsString();
                                    onNextNode = true;
                                }
                                catch when (xR.ReadState != ReadState.Error)
                                {

                                }
                                break;
                            case "TIMEOUTINMINUTES":
                                try
                                {
                                    Entry.TimeoutInMinutes = xR.ReadElementContentAsString();
                                    onNextNode = true;
                                }
                                catch when (xR.ReadState != ReadState.Error)
                                {

                                }
                                break;
                            case "CMDLET":
                                try
                                {
                                    // Cmdlet and Enabled are lowercased as they are read, so
                                    // "TRUE" is stored as "true".
                                    Entry.Cmdlet = xR.ReadElementContentAsString().ToLower();
                                    onNextNode = true;
                                }
                                catch when (xR.ReadState != ReadState.Error)
                                {

                                }
                                break;
                            case "ENABLED":
                                try
                                {
                                    Entry.Enabled = xR.ReadElementContentAsString().ToLower();
                                    onNextNode = true;
                                }
                                catch when (xR.ReadState != ReadState.Error)
                                {

                                }
                                break;
                        }
                        break;

                    case XmlNodeType.Attribute:
                        break;

                    case XmlNodeType.Whitespace:
                        break;

                    case XmlNodeType.EndElement:
                        break;
                }
            }
            // An entry whose AppName was never read successfully yields null here, even if other
            // fields were filled.
            if (hasApp)
            {
                return Entry;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Writes an optional newline and then the given number of tab characters. For example, CR
        /// true with tabs 2 writes "\n\t\t". Save calls it once with (true, 0), which puts a single
        /// newline after the XML declaration.
        /// </summary>
        public void XmlWriteWhiteSpace(XmlWriter xW, bool CR, uint tabs)
        {
            string WhiteSpace = "";
            if (CR)
            {
                WhiteSpace += "\n";
            }
            for (uint i = 0; i < tabs; i++)
            {
                WhiteSpace += "\t";
            }
            xW.WriteWhitespace(WhiteSpace);
        }

        /// <summary>
        /// With true, shows the Enable all and Disable all buttons and enables Save; with false,
        /// hides those buttons and disables Save.
        /// </summary>
        private void SetDisplayEditingMode(bool onoff)
        {
            Visibility vis = Visibility.Collapsed;
            bool enableSave = false;
            if (onoff)
            {
                vis = Visibility.Visible;
                enableSave = true;
            }
            EnableAll.Visibility = vis;
            DisableAll.Visibility = vis;
            FileSave.IsEnabled = enableSave;
        }



        private void Load_File(object sender, RoutedEventArgs e)
        {
            Load_File_Action();
        }

        /// <summary>
        /// Reads whichever file is selected in FileSelectionList, so callers that want a given file
        /// set the selection first. Any exception other than XmlException is swallowed. When it
        /// comes before the file opens, as with no selection (ToString on a null SelectedValue) or
        /// a missing file, the grid keeps what it showed.
        /// </summary>
        private void Load_File_Action()
        {
            try
            {
                // Reset first so that attributes the new file lacks do not carry over from the
                // previous file.
                sVMName = "";
                sOutputPath = "";
                string inFileName = FileSelectionList.SelectedValue.ToString();
                if (inFileName != null && inFileName.Length > 0)
                {
                    sFilename = inFileName;

                    // Disposing the XmlReader below also closes this stream, because CloseInput is
                    // set.
                    StreamReader inStream = new StreamReader(inFileName);

                    using (XmlReader xR = XmlReader.Create(inStream, new XmlReaderSettings { CloseInput = true }))
                    {
                        // Cleared inside the using block, only after the file has opened, so a
                        // reload replaces the list instead of appending to it, and the boxes show
                        // only this file's attributes.
                        _AppList.Clear();
                        VMName.Text = "";
                        OutputPath.Text = "";
                        while (xR.Read())
                        {
                            switch (xR.NodeType)
                            {
                                case XmlNodeType.Element:
                                    switch (xR.Name.ToUpper())
                                    {
                                        case "APPLICATIONS":
                                            if (xR.HasAttributes)
                                            {
                                                try
                                                {
                                                    // Element names are matched in any case, but these
                                                    // attribute names must match exactly. An absent
                                                    // attribute gives null, which keeps Run disabled
                                                    // below.
                                                    sVMName = xR.GetAttribute("VMName");
                                                    VMName.Text = sVMName;
                                                }
                                                catch
                                                {

                                                }
                                                try
                                                {
                                                    sOutputPath = xR.GetAttribute("OutputPath");
                                                    OutputPath.Text = sOutputPath;
                                                }
                                                catch
                                                {

                                                }
                                            }
                                            break;
                                        case "APPLICATION":
                                            // we want to dig into this tree separately
                                            AppEntry Entry = ParseApplication(xR.ReadSubtree());
                                            if(Entry!=null)
                                            {
                                                _AppList.Add(Entry);
                                            }
                                            break;
                                    }
                                    break;

                                case XmlNodeType.Attribute:
                                    break;

                                case XmlNodeType.Whitespace:
                                    break;

                                case XmlNodeType.EndElement:
                                    break;
                            }
                        }
                        // we have to wait to close the file until we are all done.
                        Loaded_Filename = inFileName;
                        MiddleDisplay.ItemsSource = _AppList;
                        L_VMName.IsEnabled = true;
                        VMName.IsEnabled = true;
                        L_OutputPath.IsEnabled = true;
                        OutputPath.IsEnabled = true;
                        // Run is enabled from the file's own attributes. For example, a file with
                        // VMName set but OutputPath missing or empty leaves Run disabled.
                        if (sVMName != null && sVMName.Length > 0 && sOutputPath != null && sOutputPath.Length > 0)
                        {
                            RunButton.IsEnabled = true;
                        }
                        else
                        {
                            RunButton.IsEnabled = false;
                        }
                        // Runs after ItemsSource is set, so the grid and the count label both
                        // reflect the newly loaded list.
                        MiddleDisplay.Items.Refresh();
                        UpdatePkgCountInfo();
                        MiddleDisplay.Visibility = Visibility.Visible;
                        EnableAll.IsEnabled = true;
                        DisableAll.IsEnabled = true;
                        SetDisplayEditingMode(true);
                    }
                }
            }
            catch (XmlException ex)
            {
                // A list that is malformed partway is not kept in part, so it cannot be saved or run.
                _AppList.Clear();
                UpdatePkgCountInfo();
                RunButton.IsEnabled = false;
                SetDisplayEditingMode(false);
                MessageBox.Show(ex.Message, "ERROR in AutoSequencerXmlEditor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {

            }
        }

        private void UpdatePkgCountInfo()
        {
            // With 5 entries of which 3 have Enabled "true", the label reads "There are 5 package
            // definitions; 3 enabled."
            ApplicationCount.Content = "There are " + _AppList.Count.ToString() + " package definitions; " + CountEnabled().ToString() + " enabled.";
        }
        /// <summary>
        /// Counts entries whose Enabled is "true" in any case. Null, empty or any other text, such
        /// as "yes", is not counted.
        /// </summary>
        private int CountEnabled()
        {
            int retVal = 0;
            foreach (var element in _AppList)
            {
                if (element.Enabled != null && element.Enabled.ToLower().Equals("true"))
                {
                    retVal++;
                }
            }
            return retVal;
        }




        /// <summary>
        /// Sets the selected row's CustomScriptFolder with the Gat.Controls folder chooser. The
        /// chooser starts at the current value, or at the working directory when that value is
        /// empty. SelectedIndex indexes _AppList directly, so grid rows are taken to be in _AppList
        /// order; with no selection (-1) the handler does nothing.
        /// </summary>
        private void But_Dependency(object sender, RoutedEventArgs e)
        {
            int iLoop = MiddleDisplay.SelectedIndex;
            if (iLoop == -1)
            {
                return;
            }
            string curFolder;
            var openFolder = new OpenDialogView();
            var vm = (OpenDialogViewModel)openFolder.DataContext;
            vm.IsDirectoryChooser = true;
            vm.Caption = "Selectfolder that contains run.cmd and any additional dependency installers.";
            vm.ExtraComment = "You may type \"\\\\servername\" in the field above and hit enter to enumerate shares on that server. Then expand server on left.";
            vm.FileNameText = "Folder:";
            curFolder = _AppList[iLoop].CustomScriptFolder;
            if (curFolder != null && curFolder.Length > 0)
            {
                openFolder.AddFolderToInitializedList(curFolder);
            }
            else
            {
                openFolder.AddFolderToInitializedList(Directory.GetCurrentDirectory());
            }


            var dialogResult = vm.Show();
            if (dialogResult == true)
            {
                var selectedFolder = vm.SelectedFolder;
                // A confirmed dialog with no folder chosen leaves the field as it was, though the
                // grid is still refreshed.
                if (selectedFolder != null)
                {
                    _AppList[iLoop].CustomScriptFolder = vm.SelectedFolder.Path;
                }
                MiddleDisplay.Items.Refresh();
            }

        }

        /// <summary>
        /// Stores a folder chosen with the Windows Forms folder browser as the selected row's
        /// Package. The browser starts at the current value or at the working directory, and
        /// cancelling changes nothing.
        /// </summary>
        private void But_Upgrade(object sender, RoutedEventArgs e)
        {
            int iLoop = MiddleDisplay.SelectedIndex;
            if (iLoop == -1)
            {
                return;
            }
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            string curFolder;
            curFolder = _AppList[iLoop].Package;
            if (curFolder != null && curFolder.Length > 0)
            {
                folderDialog.SelectedPath = curFolder;
            }
            else
            {
                folderDialog.SelectedPath = Directory.GetCurrentDirectory();
            }
            folderDialog.ShowNewFolderButton = false;
            folderDialog.Description = "Select folder TODO, should be App-V file!";

            if (System.Windows.Forms.DialogResult.OK == folderDialog.ShowDialog())
            {
                _AppList[iLoop].Package = folderDialog.SelectedPath;
                MiddleDisplay.Items.Refresh();
            }
        }

        /// <summary>
        /// Same pattern as But_Upgrade, but it sets the selected row's InstallerFolder.
        /// </summary>
        private void But_Install(object sender, RoutedEventArgs e)
        {
            int iLoop = MiddleDisplay.SelectedIndex;
            if (iLoop == -1)
            {
                return;
            }
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            string curFolder;
            curFolder = _AppList[iLoop].InstallerFolder;
            if (curFolder != null && curFolder.Length > 0)
            {
                folderDialog.SelectedPath = curFolder;
            }
            else
            {
                folderDialog.SelectedPath = Directory.GetCurrentDirectory();
            }
            folderDialog.ShowNewFolderButton = false;
            folderDialog.Description = "Select folder that contains the primary installers.";

            if (System.Windows.Forms.DialogResult.OK == folderDialog.ShowDialog())
            {
                _AppList[iLoop].InstallerFolder = folderDialog.SelectedPath;
                MiddleDisplay.Items.Refresh();
            }
        }



        private void Save_File(object sender, RoutedEventArgs e)
        {
            // Reloading the saved file after the save makes the grid show what was actually
            // written. This includes lowercased values and dropping entries that have no AppName.
            // A failed save keeps the edits on screen.
            if (Save_File_Action())
            {
                // Reselects the file that was just written, so Load_File_Action reloads it even if
                // the list selection has changed since the load.
                FileSelectionList.SelectedItem = Loaded_Filename;
                Load_File_Action();
            }
        }
        /// <summary>
        /// Builds the XML from the VMName and OutputPath boxes and _AppList, and reports success.
        /// On any exception it shows the message and returns false. An exception while building
        /// leaves the file on disk untouched, because bytes reach the disk only at the end. The box
        /// values are copied into sVMName and sOutputPath first, even if the write later fails.
        /// </summary>
        private bool Save_File_Action()
        {
            try
            {
                sVMName = VMName.Text;
                sOutputPath = OutputPath.Text;
                XmlWriterSettings outSettings = new XmlWriterSettings();
                outSettings.Encoding = Encoding.UTF8;
                outSettings.Indent = true;
                outSettings.IndentChars = "\t";
                outSettings.NewLineOnAttributes = false;
                // Overwrites the file that was last loaded, once the whole list is written.
                // Loaded_Filename is set only by a load that succeeded.
                MemoryStream outStream = new MemoryStream();
                using (XmlWriter xW = XmlWriter.Create(outStream, outSettings))
                {
                    xW.WriteStartDocument();
                    XmlWriteWhiteSpace(xW, true, 0);
                    xW.WriteStartElement("Applications");
                    // Empty attributes and empty fields are left out rather than written as empty
                    // elements, so they read back as null.
                    if (sVMName != null && sVMName.Length > 0)
                    {
                        xW.WriteAttributeString("VMName", sVMName);
                    }
                    if (sOutputPath != null && sOutputPath.Length > 0)
                    {
                        xW.WriteAttributeString("OutputPath", sOutputPath);
                    }

                    foreach (var Entry in _AppList)
                    {
                        xW.WriteStartElement("Application");

                        // An entry without AppName is still written, but ParseApplication returns
                        // null for it on reload.
                        if (Entry.AppName != null && Entry.AppName.Length > 0)
                        {
                            xW.WriteElementString("AppName", Entry.AppName);
                        }
                        if (Entry.CustomScriptFolder != null && Entry.CustomScriptFolder.Length > 0)
                        {
                            xW.WriteElementString("CustomScriptFolder", Entry.CustomScriptFolder);
                        }
                        if (Entry.InstallerFolder != null && Entry.InstallerFolder.Length > 0)
                        {
                            xW.WriteElementString("InstallerFolder", Entry.InstallerFolder);
                        }
                        if (Entry.Installer != null && Entry.Installer.Length > 0)
                        {
                            xW.WriteElementString("Installer", Entry.Installer);
                        }
                        if (Entry.InstallerOptions != null && Entry.InstallerOptions.Length > 0)
                        {
                            xW.WriteElementString("InstallerOptions", Entry.InstallerOptions);
                        }
                        if (Entry.Package != null && Entry.Package.Length > 0)
                        {
                            xW.WriteElementString("Package", Entry.Package);
                        }
                        if (Entry.TimeoutInMinutes != null && Entry.TimeoutInMinutes.Length > 0)
                        {
                            xW.WriteElementString("TimeoutInMinutes", Entry.TimeoutInMinutes);
                        }
                        if (Entry.Cmdlet != null && Entry.Cmdlet.Length > 0)
                        {
                            // Cmdlet and Enabled are lowercased again on write, matching what the
                            // parser stores.
                            xW.WriteElementString("Cmdlet", Entry.Cmdlet.ToLower());
                        }
                        if (Entry.Enabled != null && Entry.Enabled.Length > 0)
                        {
                            xW.WriteElementString("Enabled", Entry.Enabled.ToLower());
                        }

                        xW.WriteEndElement();
                    }
                    xW.WriteEndElement();

                    xW.WriteEndDocument();
                    // Close flushes the writer, so outStream holds every byte before ToArray is
                    // called below.
                    xW.Close();
                }
                // Loaded_Filename is null before any successful load; WriteAllBytes then throws
                // and the catch reports the error.
                File.WriteAllBytes(Loaded_Filename, outStream.ToArray());
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERROR in AutoSequencerXmlEditor", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }





        private void Run_Button_Click(object sender, RoutedEventArgs e)
        {
            // The run reads the file from disk, so the edits are saved and the saved file reloaded
            // first. The reload also refreshes sFilename, sVMName and sOutputPath from the file.
            if (!Save_File_Action())
            {
                return;
            }
            FileSelectionList.SelectedItem = Loaded_Filename;
            Load_File_Action();
            // The holder starts its background run in its own constructor. This message box
            // appears as soon as the run starts; the outcome arrives later in a separate box from
            // the holder.
            StartRun_Holder srh = new StartRun_Holder(sFilename,sVMName,sOutputPath);
            StartRun_BackgroundWorkers.Add(srh);
            MessageBox.Show("AutoSequencing Started.", "AutoSequencerXmlEditor");
        }

        private void Exit_Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Sets every entry to lowercase "true", the value CountEnabled counts and Save writes back
        /// unchanged.
        /// </summary>
        private void But_EnableAll(object sender, RoutedEventArgs e)
        {
            foreach (var entry in _AppList)
            {
                entry.Enabled = "true";
            }
            MiddleDisplay.Items.Refresh();
            UpdatePkgCountInfo();
        }

        /// <summary>
        /// Sets every entry to "false", so CountEnabled then reports 0 enabled.
        /// </summary>
        private void But_DisableAll(object sender, RoutedEventArgs e)
        {
            foreach (var entry in _AppList)
            {
                entry.Enabled = "false";
            }
            MiddleDisplay.Items.Refresh();
            UpdatePkgCountInfo();
        }

        /// <summary>
        /// Recounts from the entries' current Enabled values and redraws the grid so the label and
        /// rows agree.
        /// </summary>
        private void Item_Enabled_CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            MiddleDisplay.Items.Refresh();
            UpdatePkgCountInfo();
        }

    }
}
