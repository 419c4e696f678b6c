/*
 * Restores a Hyper-V virtual machine from a backup description that the user loads from an XML
 * file. The user picks which virtual disks to keep and where the restore goes, and the restore
 * then runs on a background thread. A local restore copies the files on this machine, rewrites
 * paths in the VM configuration and calls HyperVClass.RestoreFromBackup. A remote restore uploads
 * the files through a WCF duplex client and asks the service to start the restore. The expected
 * order is openFileButton_Click, then choosing a target, then btnStartRecovery_Click. The UI
 * handlers and the worker share m_hyperVinfo, sourceManPath, m_shadowCopyString, serverAddress,
 * port and the error fields, and status events come back through NotifyEvent.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonLogic.Components;
using CommonLogic.Objects;
using CommonLogic.Objects.ClassessUtils;
using ServiceLogic;
using System.ServiceModel;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;
using Virtualization.HyperV;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Text;
using CommonLogic.Components.FileSystem;


namespace App.LogViewer
{
    /// <summary>
    /// Interactiebepaling voor RestoreWindow.xaml
    /// </summary>
    public sealed partial class RestoreWindow : Window, INotifyPropertyChanged, UraniumServiceClientCallback
    {

        #region internal vars
         /// <summary>
         /// Captured in the constructor, which runs on the UI thread. The service callbacks
         /// NotifyStatus, NotifyAlert, NotifyError and NotifyEvent post their work to it.
         /// </summary>
         private SynchronizationContext m_syncContext;
         /// <summary>
         /// Backing delegate for the PropertyChanged event. It is updated only by the
         /// compare-and-swap accessors below and invoked by RaisePropertyChanged.
         /// </summary>
         private  PropertyChangedEventHandler m_PropertyChanged;
         /// <summary>
         /// Set by the worker and by error status events in NotifyEvent. It is reset at the start
         /// of backuThreadStart and in btnStartRecovery_Click, and the remote path checks it at
         /// several points to stop early.
         /// </summary>
         private  bool errorOccurred;
         /// <summary>
         /// Gathers error text from status events and exceptions. btnStartRecovery_Click creates a
         /// new instance for each run, and the remote path clears it after showing it.
         /// </summary>
         private  StringBuilder errorString;
         /// <summary>
         /// ipaddr is the host part of a UNC backup path, set in btnSetDomain_Click. The three
         /// inputs hold credentials returned by CredentialsWindow, and btnStartRecovery_Click
         /// authenticates with them again before each run.
         /// </summary>
         private  string ipaddr = string.Empty,
        serverDomainInput = string.Empty,
        serverUserInput = string.Empty,
        serverPassInput = string.Empty;
         /// <summary>
         /// True while no custom credentials are stored. btnStartRecovery_Click skips
         /// re-authentication in that case, and the value is passed to CredentialsWindow as its
         /// locked state.
         /// </summary>
         private  bool isAuthDefault = true;
         /// <summary>
         /// serverAddress and port are filled from DiskSelectWindow in getBackupPath. port stays -1
         /// until then. The remote path may replace port with the value returned by
         /// GetServicePortNumber.
         /// </summary>
         private  string serverAddress = string.Empty;
         private  int port = -1;
         /// <summary>
         /// Remote target folder chosen in DiskSelectWindow. The worker appends a trailing
         /// backslash, prefixes every upload path with it and passes it to StartRestore.
         /// </summary>
         private string m_shadowCopyString = string.Empty;
         /// <summary>
         /// These two fields hold the other radio button's locationTextBox text, so switching back
         /// and forth between the radios restores what was typed before.
         /// </summary>
         private string defaultLocationText = string.Empty;
         private string customLocationText = string.Empty;

         /// <summary>
         /// The last percentage written to the progress bar. OnProgressChanged compares against it,
         /// so the bar and the log only update when the whole-number value changes.
         /// </summary>
         private double lastSetProgress;

         /// <summary>
         /// Obtained from Logger in the constructor and released in Window_Closing.
         /// Logger_StatusEvent forwards only events that carry this id, and the local path hands it
         /// to HyperVClass so its events reach this window.
         /// </summary>
         public  string uniqueId = string.Empty; //popup window handle teh ID via the logger
         /// <summary>
         /// Created by StartRestoreWorker, then configured and started by btnStartRecovery_Click.
         /// </summary>
         private Thread startThread;
        //setup connection Data
         private string m_disposibleToken = string.Empty;
         /// <summary>
         /// Opens WCF service clients, resolves the service port and creates the file-stream client
         /// used for uploads.
         /// </summary>
         private BackupServiceProxy m_backupManager = new BackupServiceProxy();
         /// <summary>
         /// Server-generated value that is combined with the public key to request an access token.
         /// </summary>
         private string m_generatedString = string.Empty;
         /// <summary>
         /// Backup description loaded by openFileButton_Click. Both restore paths remove deselected
         /// disks from its fileList for good, and getBackupPath swaps that list only for the length
         /// of a size calculation.
         /// </summary>
         private HyperVBackupInformation m_hyperVinfo = new HyperVBackupInformation();
         /// <summary>
         /// Folder of the loaded description file. Every source file path of the restore is built
         /// from it.
         /// </summary>
         private string sourceManPath = string.Empty;
        #endregion

         #region constructor

        /// <summary>
        /// Sets DataContext to the window so XAML bindings resolve against its properties, captures
        /// the UI synchronization context, applies translated captions, binds the drive list and
        /// registers for logger status events.
        /// </summary>
        public RestoreWindow()
            {
                this.DataContext = this;
                // Must run on the UI thread, because posts made later from WCF callback threads
                // have to land back here.
                m_syncContext = SynchronizationContext.Current;
                InitializeComponent();
                titleLabel.Content = Translator.GetTrad("labelSelectBigrrInstructions");
                // The second argument is a fixed sample mapping that is formatted into the
                // translated sub-instruction text.
                versionLabel.Content = String.Format(Translator.GetTrad("labelSubInstructions"), "\\\\HOST01\\VHDs\\SERVER01(2022-11-09).VHDX = D:");
                openFileButton.Content = Translator.GetTrad("buttonStartRecovery");

                introLabel.Content = Translator.GetTrad("labelIpAddr");
                backupNameLabel.Content = Translator.GetTrad("labelAuthInformation");
                settingsPathLabel.Content = Translator.GetTrad("labelUserName");

                driveNameColumn.Header = Translator.GetTrad("columnDrive");

                locationLabel.Content = Translator.GetTrad("labelRestoreTargetFolder");
                selectFolderButton.Content = Translator.GetTrad("buttonStartRecovery");
                restoreOptionCheckBox.Content = Translator.GetTrad("checkDestDifferentServer");

                sourceLabel.Content = Translator.GetTrad("labelSource") + ":";
                customLocationRadio.Content = Translator.GetTrad("radioStartLocalBrowse");
                defaultLocationRadio.Content = Translator.GetTrad("radioStartLocal");
                optionsLabel.Content = Translator.GetTrad("labelOptions");
                startButton.Content = Translator.GetTrad("MigrationWindowVMStart");
                // Assigned through the loadedVMs setter, which raises PropertyChanged. ItemsSource
                // points at the same collection, so the list view shows the entries that
                // openFileButton_Click adds later.
                loadedVMs = new ObservableCollection<SelectableDrive>();
                driveListView.ItemsSource = loadedVMs;

                // Registers a logger id for this window. The handler below forwards only events
                // tagged with it.
                uniqueId = Logger.getUniqueID("MigraineWindow");
                // The subscription is removed again in Window_Closing, together with the id.
                Logger.StatusEvent += Logger_StatusEvent;

            }

        /// <summary>
        /// Logger raises StatusEvent for every registered id, so this filter keeps other windows'
        /// events out.
        /// </summary>
        private void Logger_StatusEvent(object sender, Logger.StatusEventArgs eventArgs)
            {
                if (eventArgs.IdString == uniqueId)
                {
                    NotifyEvent(eventArgs);
                }
            }

         #endregion

            #region INotify

        /// <summary>
        /// Lock-free event accessors. Each one reads the current delegate, builds a new combined
        /// one and publishes it with CompareExchange only if no other thread changed the field in
        /// the meantime.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
            {
                add
                {
                    // Snapshot of the current invocation list, used as the comparand for the first
                    // attempt.
                    PropertyChangedEventHandler PropertyChanged2 = m_PropertyChanged;
                    PropertyChangedEventHandler PropertyChanged3;
                    do
                    {
                        PropertyChanged3 = PropertyChanged2;
                        PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)Delegate.Combine(PropertyChanged3, value);
                        // CompareExchange returns the value it found. If another thread added a
                        // handler first, that value differs from PropertyChanged3 and the loop
                        // combines again against the newer list, so no subscription is lost.
                        PropertyChanged2 = Interlocked.CompareExchange(ref m_PropertyChanged, value2, PropertyChanged3);
                    }
                    while (PropertyChanged2 != PropertyChanged3);
                }
                remove
                {
                    PropertyChangedEventHandler PropertyChanged2 = m_PropertyChanged;
                    PropertyChangedEventHandler PropertyChanged3;
                    do
                    {
                        PropertyChanged3 = PropertyChanged2;
                        // Same retry scheme as add. Delegate.Remove drops the last matching
                        // occurrence and returns null when the list becomes empty.
                        PropertyChangedEventHandler value2 = (PropertyChangedEventHandler)Delegate.Remove(PropertyChanged3, value);
                        PropertyChanged2 = Interlocked.CompareExchange(ref m_PropertyChanged, value2, PropertyChanged3);
                    }
                    while (PropertyChanged2 != PropertyChanged3);
                }
            }

        /// <summary>
        /// Notifies bindings that the named property changed. It does nothing when nobody has
        /// subscribed.
        /// </summary>
        public void RaisePropertyChanged(string info)
            {
                 if (m_PropertyChanged != null)
                {
                    m_PropertyChanged(this, new PropertyChangedEventArgs(info));
                }
            }

            #endregion

        #region elements

        /// <summary>
        /// Public storage for loadedVMs. Assigning it directly raises no change notification,
        /// unlike assigning through loadedVMs.
        /// </summary>
        public ObservableCollection<SelectableDrive> _loadedVMs { get; set; }

        public ObservableCollection<SelectableDrive> loadedVMs
            {
                get
                {
                    return _loadedVMs;
                }
                set
                {
                    _loadedVMs = value;
                    // Bindings on "loadedVMs" refresh after a new collection is assigned. Adding
                    // or removing items is reported by the ObservableCollection itself.
                    RaisePropertyChanged("loadedVMs");
                }
            }

        #endregion
        #region logger event handling
        /// <summary>
        /// Eventhandler voor status updates
        /// </summary>
        /// <param name="e"></param>
        private void NotifyEvent(Logger.StatusEventArgs e)
        {
            // Turns a status event into UI feedback. Fatal and success events set the status
            // label, error events only append to errorString for the worker to show later, and
            // failure events show a message box. Other statuses are logged. It is called from
            // Logger_StatusEvent and from the NotifyEvent service callback, so it can run on any
            // thread.
            try
            {
                switch (e.Status)
                {
                    case CommonLogic.Const.ServiceEvent.fatal:
                        // Dispatcher.Invoke marshals the label update to the UI thread, because
                        // the event may come from the worker or a WCF thread.
                        this.statusLabel.Dispatcher.Invoke(new Action(() => this.statusLabel.Content = Translator.GetTrad(e.ErrorText)));
                    break;
                    case CommonLogic.Const.ServiceEvent.error:
                        // The UI is not touched here. The worker checks errorOccurred and shows
                        // the collected text at its next check point.
                        this.errorString.AppendLine(Translator.GetTrad(e.ErrorText));
                        this.errorOccurred = true;
                    break;
                    case CommonLogic.Const.ServiceEvent.success:
                        this.statusLabel.Dispatcher.Invoke(new Action(() => statusLabel.Content = Translator.GetTrad("MIGButtonLabelText") + ": " + Translator.GetTrad(e.ErrorText)));
                        break;
                    case CommonLogic.Const.ServiceEvent.failure:
                        this.statusLabel.Dispatcher.Invoke(new Action(() => this.statusLabel.Content = Translator.GetTrad("MIGButtonFailureText")));
                        // Shown directly on the calling thread, with no owner window.
                        System.Windows.MessageBox.Show(Translator.GetTrad("MIGButtonFailureText"), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        break;
                    case CommonLogic.Const.ServiceEvent.message:
                    // Message events and any status not listed fall through to a log entry.
                    default:
                        Logger.alert("GUI Event: " + e.Status.ToString() + " " + e.IdString);
                    break;
                }

            }
            catch (Exception objException)
            {
                // Exceptions are only logged, so a failing UI update does not propagate into the
                // code that raised the event.
                Logger.error("Status Error: " + objException.Message);
            }
        } //notify Event
        #endregion

        #region startBackupFunctions

        /// <summary>
        /// Prepares the worker thread that runs the restore
        /// </summary>
        public void StartRestoreWorker()
            {
                // The thread is only created here. The caller must set the apartment state and
                // start it, and each call replaces the field with a new thread.
                startThread = new Thread(new ThreadStart(
                    () =>
                    {
                        backuThreadStart();
                    }
                ));
            }

        /// <summary>
        /// Worker body. It reads defaultLocationRadio to choose between a local and a remote
        /// restore, and touches every control only through Dispatcher.Invoke. Each early exit
        /// resets the progress bar and start button, or calls Errorhandling, so the user can try
        /// again.
        /// </summary>
        private void backuThreadStart() {
            // Cleared so that flags left from a previous run do not end this one.
            errorOccurred = false;
            bool machineOverride = false;
            // Dispatcher.Invoke blocks until the lambda has run on the UI thread, so
            // machineOverride holds the radio state when the next line reads it.
            this.defaultLocationRadio.Dispatcher.Invoke(new Action(() =>
            {
                if (defaultLocationRadio.IsChecked == true)
                    machineOverride = true;
            }));

            #region local
            // The local branch runs when defaultLocationRadio is checked.
            if (machineOverride)
            {
                // A local restore needs Hyper-V on this machine, so the run stops here without it.
                if (!HyperVClass.IsHyperVInstalled())
                {
                    // A fixed word is removed from the translated message before the
                    // "MIGButtonText" line is appended.
                    System.Windows.MessageBox.Show(Translator.GetTrad("migNoHyperV").Replace("UraniumBackup",
                   "") + Environment.NewLine + Translator.GetTrad("MIGButtonText"), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

                    return;
                }

                //initialization
                string tmpBackupFolder = string.Empty;
                #region preparation
                HyperVClass objHyperV = new HyperVClass();
                // With the window's logger id, events that objHyperV raises are routed back
                // through Logger_StatusEvent into NotifyEvent.
                objHyperV.uniqueID = uniqueId;
                lastSetProgress = 0.0;

                // The text box is read on the UI thread. An empty value means each file goes back
                // under its original folder.
                this.locationTextBox.Dispatcher.Invoke(new Action(() => tmpBackupFolder = this.locationTextBox.Text));

                // A trailing backslash is needed because later paths are joined by plain
                // concatenation. For example, "D:\Restore" becomes "D:\Restore\", and
                // "D:\Restore\VM1\disk.vhdx" is then built by appending.
                if (tmpBackupFolder.Length > 0 && !tmpBackupFolder.EndsWith("\\"))
                    tmpBackupFolder = tmpBackupFolder + "\\";
                try
                {
                    // The folder is created only when one was given and does not exist yet. The
                    // inner catch handles a failed create, and the outer catch handles errors
                    // thrown by the existence check.
                    if (tmpBackupFolder.Length != 0 && !System.IO.Directory.Exists(tmpBackupFolder))
                    {
                        try
                        {
                            // CreateDirectory also creates any missing parent folders.
                            System.IO.Directory.CreateDirectory(tmpBackupFolder);
                        }
                        catch (Exception Exc)
                        {
                            Logger.alert("Migration Test folder " + tmpBackupFolder + " could not be created: " + Exc.Message);
                            System.Windows.MessageBox.Show(Translator.GetTrad("SINFORestorationLocation") + Environment.NewLine + Translator.GetTrad("MIGButtonText"), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            this.startButton.Dispatcher.Invoke(new Action(() => this.startButton.IsEnabled = true));
                            this.progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.Value = 0));
                            this.statusLabel.Dispatcher.Invoke(new Action(() => this.statusLabel.Content = Translator.GetTrad("SINFORestorationLocation")));
                            return;
                        }
                    }
                }
                catch (Exception folderExc)
                {
                    // Same reporting as the inner catch: log, message box, re-enable Start, zero
                    // the progress bar and set the status label.
                    Logger.alert("Migration folder " + tmpBackupFolder + " could not be created: " + folderExc.Message);
                    System.Windows.MessageBox.Show(Translator.GetTrad("SINFORestorationLocation") + Environment.NewLine + Translator.GetTrad("MIGButtonText"), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    this.startButton.Dispatcher.Invoke(new Action(() => this.startButton.IsEnabled = true));
                    this.progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.Value = 0));
                    this.statusLabel.Dispatcher.Invoke(new Action(() => this.statusLabel.Content = Translator.GetTrad("SINFORestorationLocation")));
                    return;
                }
                #endregion preparation

                #region Local_Preparation
                string NewTgt = string.Empty;
                string newPath = string.Empty;
                string subPathValue = String.Empty;
                string xmlFilePath = string.Empty;
                //Remove Unselected Disks;
                HyperVBackupInformation localHyperVInfo = m_hyperVinfo;
                // localHyperVInfo refers to the same object as m_hyperVinfo, so the name and paths
                // typed by the user are written into the loaded description.
                this.backupNameTextBox.Dispatcher.Invoke(new Action(() => localHyperVInfo.name = this.backupNameTextBox.Text));
                this.snapshotPathTextBox.Dispatcher.Invoke(new Action(() => localHyperVInfo.snapshotPath = this.snapshotPathTextBox.Text));
                this.settingsPathTextBox.Dispatcher.Invoke(new Action(() => localHyperVInfo.settingsPath = this.settingsPathTextBox.Text));


                // Only elements with a driveType appear in the disk list, so only they can be
                // deselected. The matching elements are gathered first and removed afterwards,
                // because removing from a List while enumerating it throws.
                List<HyperVElement> remList1 = new List<HyperVElement>();
                foreach (var item in localHyperVInfo.fileList)
                {
                    if (item.driveType.Length > 0)
                    {
                        bool isInList = false;
                        //have to do this to deal with thread locking with objects
                        foreach (var cbx in loadedVMs)
                        {
                            // An element counts as deselected when a list entry has the same
                            // fileName, a filePath equal to its destPath, and selectedForBackup
                            // cleared.
                            if (cbx.fileName == item.fileName && cbx.filePath == item.destPath && cbx.selectedForBackup == false)
                            {
                                isInList = true;
                            }


                        }
                        if (isInList)
                        {
                            remList1.Add(item);
                        }
                    }
                }
                foreach (var item in remList1)
                {
                    // This changes m_hyperVinfo.fileList itself, so a later run starts from the
                    // reduced list.
                    localHyperVInfo.fileList.Remove(item);
                }
                remList1.Clear();

                #endregion

                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver set, Load and LoadXml do not fetch external DTDs or entities.
                xmlDoc.XmlResolver = null;
                int lastIndex = 0;
                #region XML

                try
                {
                    // Position of the last backslash in the original configuration path. The
                    // substring below then keeps only "\name.xml". Without a backslash the index
                    // becomes 0 and the whole path is kept.
                    lastIndex = localHyperVInfo.xmlPath.LastIndexOf('\\');
                }
                catch
                {
                }
                if (lastIndex == -1)
                    lastIndex = 0;

                // Example: sourceManPath "E:\Backups", Originalname "VM1" and xmlPath
                // "C:\VMs\cfg\ABC.xml" give "E:\Backups\VM1\ABC.xml", because the substring keeps
                // its leading backslash.
                xmlFilePath = this.sourceManPath + "\\" + localHyperVInfo.Originalname + localHyperVInfo.xmlPath.Substring(lastIndex);
                // Without the configuration file in the backup nothing can be restored, so the run
                // stops before any file is copied.
                if (!System.IO.File.Exists(xmlFilePath))
                {
                    String debugMessage = "File path: " + xmlFilePath + " does not exist! <b>VM " + localHyperVInfo.name + " could not be restored</b>";
                    Logger.error(debugMessage);
                    debugMessage = Translator.GetTrad("SINFORestorationFileNExist") + " " + localHyperVInfo.xmlPath.Substring(localHyperVInfo.xmlPath.LastIndexOf('\\')) + " " + Translator.GetTrad("MIGButtonText");
                    System.Windows.MessageBox.Show(debugMessage, Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    this.startButton.Dispatcher.Invoke(new Action(() => this.startButton.IsEnabled = true));
                    this.progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.Value = 0));
                    this.statusLabel.Dispatcher.Invoke(new Action(() => this.statusLabel.Content = Translator.GetTrad("SINFORestorationFileNExist") + " " + localHyperVInfo.xmlPath.Substring(localHyperVInfo.xmlPath.LastIndexOf('\\')) + "."));
                    return;
                }


                // On systems other than Windows 10 the configuration is loaded as XML so file
                // paths can be rewritten. On Windows 10 it is copied unchanged further down.
                if (MachineInfo.currentOS != MachineInfo.OsVersion.Windows10)
                {
                    xmlDoc.Load(xmlFilePath);
                }

                // First pass: it computes every destination path and creates the folders, and
                // stops if any destination file already exists. No data is copied before this
                // check has passed for the whole list.
                foreach (var item in localHyperVInfo.fileList)
                {
                    // Configuration files (.VMCX, .XML, .VMCRS) go straight into the VM folder.
                    // Other files go into a subfolder named after the last part of destPath, so
                    // destPath "C:\VMs\Disks" gives "Disks\".
                    if (item.fileName.ToUpperInvariant().EndsWith(".VMCX") || item.fileName.ToUpperInvariant().EndsWith(".XML") || item.fileName.ToUpperInvariant().EndsWith(".VMCRS"))
                        subPathValue = String.Empty;
                    else
                        subPathValue = item.destPath.Substring(item.destPath.LastIndexOf("\\") + 1) + "\\";

                    if (item.driveType.Length > 0)
                    {
                        // Source path inside the backup. Elements with a driveType sit in a
                        // subfolder of that name, for example "E:\Backups\VM1\C\disk.vhdx".
                        NewTgt = sourceManPath + "\\" + localHyperVInfo.Originalname + "\\" + item.driveType + "\\" + item.fileName;
                    }
                    else
                    {
                        NewTgt = sourceManPath + "\\" + localHyperVInfo.Originalname + "\\" + item.fileName;
                    }
                    if (tmpBackupFolder.Length == 0)
                    {
                        // With no target folder the file goes back beside the original:
                        // originalPath\<sanitized VM name>\<sub>\file, for example "C:\VMs\VM1
                        // (restored)\Disks\disk.vhdx".
                        newPath = item.originalPath + "\\" + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue + item.fileName;
                        if (!System.IO.Directory.Exists((item.originalPath + "\\" + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue)))
                        {
                            System.IO.Directory.CreateDirectory((item.originalPath + "\\" + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue));
                        }
                    }
                    else
                    {
                        // With a target folder: "D:\Restore\" + "VM1 (restored)" + "\" + "Disks\"
                        // + "disk.vhdx" gives "D:\Restore\VM1 (restored)\Disks\disk.vhdx".
                        newPath = tmpBackupFolder + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue + item.fileName;
                        if (!System.IO.Directory.Exists(tmpBackupFolder + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue))
                        {
                            System.IO.Directory.CreateDirectory(tmpBackupFolder + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue);
                        }
                    }
                    // An existing destination file stops the whole restore, so nothing is
                    // overwritten.
                    if (System.IO.File.Exists(newPath))
                    {
                        // Logs a fixed identifier string.
                        Logger.alert("mK02J4Aoq6Z");
                        System.Windows.MessageBox.Show(Translator.GetTrad("SINFORestorationLocation") + Environment.NewLine + Translator.GetTrad("MIGButtonText"), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        this.startButton.Dispatcher.Invoke(new Action(() => this.startButton.IsEnabled = true));
                        this.progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.Value = 0));
                        this.statusLabel.Dispatcher.Invoke(new Action(() => statusLabel.Content = Translator.GetTrad("SINFORestorationLocation")));
                        return;
                    }
                }

                // Holds the configuration XML text, in which each original file path is replaced
                // by its new path during the second pass.
                string xmlContent = string.Empty;
                if (MachineInfo.currentOS != MachineInfo.OsVersion.Windows10)
                {
                    xmlContent = xmlDoc.InnerXml;
                }
                string configTargetPath = string.Empty;
                string configSourcePath = string.Empty;
                bool isConfigFile = false;
                // Second pass: it copies the data files, remembers where the configuration file
                // comes from and where it goes, and rewrites the paths in xmlContent.
                // Configuration files are not copied inside this loop.
                foreach (var item in localHyperVInfo.fileList)
                {
                    isConfigFile = false;
                    if (item.fileName.ToUpperInvariant().EndsWith(".VMCX") || item.fileName.ToUpperInvariant().EndsWith(".XML") || item.fileName.ToUpperInvariant().EndsWith(".VMCRS"))
                    {
                        subPathValue = String.Empty;
                        isConfigFile = true;
                        if (item.fileName.ToUpperInvariant().EndsWith(".XML"))
                        {
                            // Preliminary value for .XML files. The branch further down in this
                            // iteration replaces it with the backup-side path NewTgt.
                            configSourcePath = System.IO.Path.Combine(item.destPath, item.fileName);
                        }
                    }
                    else
                        subPathValue = item.destPath.Substring(item.destPath.LastIndexOf("\\") + 1) + "\\";

                    if (item.driveType.Length > 0)
                    {
                        NewTgt = sourceManPath + "\\" + localHyperVInfo.Originalname + "\\" + item.driveType + "\\" + item.fileName;
                    }
                    else
                    {
                        NewTgt = sourceManPath + "\\" + localHyperVInfo.Originalname + "\\" + item.fileName;
                    }
                    try
                    {
                        // Same destination rules as the first pass. The folders exist by now, so
                        // the existence checks only matter if something removed them in between.
                        if (tmpBackupFolder.Length == 0)
                        {
                            newPath = item.originalPath + "\\" + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue + item.fileName;
                            if (!System.IO.Directory.Exists((item.originalPath + "\\" + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue)))
                            {
                                System.IO.Directory.CreateDirectory((item.originalPath + "\\" + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue));
                            }
                        }
                        else
                        {
                            newPath = tmpBackupFolder + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue + item.fileName;
                            if (!System.IO.Directory.Exists(tmpBackupFolder + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue))
                            {
                                System.IO.Directory.CreateDirectory(tmpBackupFolder + FSHelper.ValidateStringForPath(localHyperVInfo.name) + "\\" + subPathValue);
                            }
                        }
                        // Only data files are streamed here. Configuration files are written after
                        // the loop.
                        if (!isConfigFile)
                        {
                            Logger.message("Copying file: " + item.fileName);
                            // The source is opened through Alphaleonis.Win32.Filesystem and
                            // wrapped in ProgressStream, whose ProgressChanged events drive the
                            // progress bar. setMsToWait gets 1000 here and 300 for remote uploads.
                            ProgressStream source = new ProgressStream(Alphaleonis.Win32.Filesystem.File.Open(NewTgt, Alphaleonis.Win32.Filesystem.FileMode.Open, Alphaleonis.Win32.Filesystem.FileAccess.Read));
                            System.IO.FileStream target = null;
                            try
                            {
                                // The first pass already rejected existing files. This delete
                                // covers a file that appeared after that check.
                                if (System.IO.File.Exists(newPath))
                                {
                                    System.IO.File.Delete(newPath);
                                }
                                target = System.IO.File.Create(newPath);
                                source.setMsToWait(1000);
                                source.ProgressChanged += OnProgressChanged;
                                // The read starts at byte 0 before CopyTo.
                                source.Seek(0, System.IO.SeekOrigin.Begin);
                                this.statusLabel.Dispatcher.Invoke(new Action(() => statusLabel.Content = "Transferring: " + item.fileName));
                                source.CopyTo(target);
                            }
                            finally
                            {
                                // Both streams are closed even when CopyTo throws. The outer catch
                                // then reports the error and ends the run, leaving files already
                                // copied in place.
                                if (target != null)
                                    target.Close();
                                source.Close();
                            }
                        }
                        else if (item.fileName.ToUpperInvariant().EndsWith(".VMCX") || item.fileName.ToUpperInvariant().EndsWith(".XML"))
                        {
                            configSourcePath = NewTgt;
                            configTargetPath = newPath;
                        }
                        // Plain ordinal replace of the full original path. For example,
                        // "C:\VMs\Disks\disk.vhdx" becomes "D:\Restore\VM1
                        // (restored)\Disks\disk.vhdx" wherever it occurs. It runs for every
                        // element, configuration files included.
                        xmlContent = xmlContent.Replace(item.originalPath + "\\" + item.fileName, newPath);
                    }
                    catch (Exception ex)
                    {
                        Logger.alert("Error copying files of VM " + localHyperVInfo.name + " failed: " + ex.Message);
                        this.startButton.Dispatcher.Invoke(new Action(() => this.startButton.IsEnabled = true));
                        this.progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.Value = 0));
                        this.statusLabel.Dispatcher.Invoke(new Action(() => this.statusLabel.Content = Translator.GetTrad("MIGWindowError") + Environment.NewLine + ex.Message));
                        return;
                    }
                }
                try
                {
                    if (MachineInfo.currentOS == MachineInfo.OsVersion.Windows10)
                    {

                        // File.Copy without overwrite throws if the target exists, and the catch
                        // below reports it.
                        System.IO.File.Copy(configSourcePath, configTargetPath);


                        // The companion file is found by swapping the extension. For example,
                        // "...\ABC.vmcx" becomes "...\ABC.VMCRS" on both the source and the target
                        // side.
                        System.IO.File.Copy(System.IO.Path.ChangeExtension(configSourcePath, ".VMCRS"), System.IO.Path.ChangeExtension(configTargetPath, ".VMCRS"));

                    }
                    else //Win 7 or 8
                    {
                        // On other systems the rewritten XML text is parsed again and saved to the
                        // configuration target path.
                        this.statusLabel.Dispatcher.Invoke(new Action(() => statusLabel.Content = "Adapting paths for Xml file"));

                        // LoadXml replaces the document loaded earlier, so xmlDoc now holds the
                        // rewritten paths. It is then passed to RestoreFromBackup.
                        xmlDoc.LoadXml(xmlContent);
                        xmlDoc.Save(configTargetPath);
                    }
                }
                catch (Exception ex)
                {
                    Logger.error("mK02J4Aoq6Y" + localHyperVInfo.name + " failed: " + ex.Message);
                    this.startButton.Dispatcher.Invoke(new Action(() => this.startButton.IsEnabled = true));
                    this.progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.Value = 0));
                    this.statusLabel.Dispatcher.Invoke(new Action(() => this.statusLabel.Content = Translator.GetTrad("MIGWindowError") + Environment.NewLine + ex.Message));
                    return;
                }
                #endregion

                // The bar is reset and then set to indeterminate while Hyper-V imports the VM,
                // because the import reports no percentage.
                this.progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.Value = 0));
                Logger.message("Start Hyper V Configuration");
                this.statusLabel.Dispatcher.Invoke(new Action(() => statusLabel.Content = Translator.GetTrad("MIGButtonLabelText")));

                this.progressBar.Dispatcher.Invoke(new Action(() => progressBar.IsIndeterminate = true));

                bool restoreOnly = false;
                // Checkbox state read on the UI thread. It is passed to RestoreFromBackup as
                // restoreOnly.
                this.restoreOptionCheckBox.Dispatcher.Invoke(new Action(() =>
                {
                    if (restoreOptionCheckBox.IsChecked == true)
                        restoreOnly = true;
                }));
                bool openLogOnFailure = false;

                try
                {
                    // On Windows 10, xmlDoc is still the empty document created above, because
                    // only the non-Windows 10 branches load it. A false return is treated as a
                    // failure, just like an exception.
                    if (!objHyperV.RestoreFromBackup(xmlDoc, localHyperVInfo, tmpBackupFolder, restoreOnly))
                    {
                        Logger.error("VM " + localHyperVInfo.name + " Restore inside of RestoreFromBackup() happened that throws false");
                        this.statusLabel.Dispatcher.Invoke(new Action(() => statusLabel.Content = Translator.GetTrad("SINFOCouldNotBeAdded")));

                        errorOccurred = true;
                    }
                    else //succesfull
                    {
                        this.statusLabel.Dispatcher.Invoke(new Action(() => statusLabel.Content = Translator.GetTrad("MIGSucced")));
                        Logger.message("the VM has been backup'ed Local");
                    }
                }
                catch (Exception err)
                {
                    // This Hyper-V error text is recognised by substring. The user gets a
                    // translated explanation, and a help page opens after the error dialog.
                    if (err.Message.Contains("The operation on the current virtual machine is not allowed because the virtual machine is not in a valid state"))
                    {
                        errorOccurred = true;
                        errorString.Append(Translator.GetTrad("SINFOInvalidVirtualMachineState"));
                        openLogOnFailure = true;
                    }
                    else
                    {
                        errorOccurred = true;
                        errorString.Append(err.Message);
                    }
                }

                #region local_Finished
                // The combined error text is shown on the UI thread with this window as owner.
                // errorString also contains any error events received during the restore.
                if (errorOccurred)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        System.Windows.MessageBox.Show(this, Translator.GetTrad("SINFOCouldNotBeAdded") + Environment.NewLine + errorString.ToString().Trim(), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        if (openLogOnFailure)
                        {
                            // Opens a fixed help page in the default browser.
                            Process.Start("https://www.backupvendor.example/hypervredirect.html");
                        }
                    }));
                    this.progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.Value = 0));
                }
                else
                {
                    this.progressBar.Dispatcher.Invoke(new Action(() =>
                    {
                        progressBar.IsIndeterminate = false;
                        progressBar.Value = 100;
                    }));
                    this.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(this, Translator.GetTrad("MIGSucced"), Translator.GetTrad("MIGSucced"), MessageBoxButton.OK, MessageBoxImage.Information)));

                    // On success the window closes, and Window_Closing then releases the logger id
                    // and the network authentication.
                    this.Dispatcher.Invoke(new Action(() => Close()));
                }
                // Runs after both the failure and the success branch, so the bar ends at 0 in
                // either case.
                this.progressBar.Dispatcher.Invoke(new Action(() =>
                {
                    this.progressBar.IsIndeterminate = false;
                    this.progressBar.Value = 0;
                }));
                Logger.message("Local backup finished");
                this.startButton.Dispatcher.Invoke(new Action(() => this.startButton.IsEnabled = true));
                return;

                #endregion
            }
            #endregion
            #region remote Backup
            else //remote Backup
            {
                // Remote restore: connect to the service, get a token, subscribe for callbacks,
                // send the restore description, upload the files and then ask the service to start
                // the restore.
                UraniumServiceClientClient uraniumClient = null;
                this.progressBar.Dispatcher.Invoke(new Action(() =>
                {
                    this.progressBar.IsIndeterminate = true;
                    this.progressBar.Value = 0;
                }));
                Logger.message("Connecting to: " + serverAddress);

                try
                {
                    // The first attempt uses the port chosen in DiskSelectWindow. If that fails,
                    // the service port is looked up and the connection is tried once more.
                    uraniumClient = m_backupManager.OpenServiceClient(serverAddress, port.ToString(), new InstanceContext(this), 1);
                }
                catch (Exception exc1)
                {
                    try
                    {
                        Logger.message("Connection failed, retrying");
                        if (port != 0)
                        {
                            Console.WriteLine("Service port " + Translator.GetTrad("MIGErrorTextReason"));
                        }
                        new ServiceHelper();
                        // The port reported by the lookup replaces the stored one. A result of 0
                        // rethrows the original connection error inside this try, so the catch
                        // below reports it.
                        port = m_backupManager.GetServicePortNumber(serverAddress, new InstanceContext(this));
                        if (port == 0)
                        {
                            throw exc1;
                        }
                    }
                    catch (Exception serErr)
                    {
                        // Shows the address and the error, then Errorhandling re-enables the
                        // inputs.
                        string tmpErrStr = Translator.GetTrad("MIGErrorTextPort") + " " + serverAddress + Environment.NewLine + serErr.Message;
                        Logger.error(tmpErrStr);
                        System.Windows.MessageBox.Show(tmpErrStr, Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        Errorhandling(Translator.GetTrad("MIGErrorTextPort") + " " + serverAddress);
                        return;
                    }
                    try
                    {
                        // Second and last attempt, now with the resolved port.
                        uraniumClient = m_backupManager.OpenServiceClient(serverAddress, port.ToString(), new InstanceContext(this), 1);
                    }
                    catch (Exception secondErr)
                    {
                        string tmpErrStr = Translator.GetTrad("MIGErrorTextPort") + " " + serverAddress + Environment.NewLine + secondErr.Message;
                        Logger.error(tmpErrStr);
                        System.Windows.MessageBox.Show(tmpErrStr, Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        Errorhandling(Translator.GetTrad("MIGErrorTextPort") + " " + serverAddress);
                        return;
                    }
                }
                //now generator Code

                string tokenValue = string.Empty;
                // Token exchange: the server supplies a generated string, the local public key
                // bytes are decoded with Encoding.Default, and Token.CallServiceForToken combines
                // the two for GetToken. The decoded reply is used as tokenValue in FileExists,
                // Upload and StartRestore.
                m_generatedString = uraniumClient.GenerateString();
                string pubKey = Encoding.Default.GetString(KeyProvider.njd());
                tokenValue = Token.DecodeToken(uraniumClient.GetToken(Token.CallServiceForToken(pubKey, m_generatedString)));
                // These two reply values mean the token request was refused.
                if (tokenValue == "InvalidKey" || tokenValue == "NoPermission")
                {
                    throw new Exception(Translator.GetTrad("MIGButtonFailureText"));
                }
                Logger.message("Renewed the generation of the string");


                try
                {
                    // The id returned by GetUID serves as the subscription token. The NotifyEvent
                    // callback compares incoming ids against it, and a reconnect subscribes again
                    // with the same value.
                    m_disposibleToken = uraniumClient.GetUID("MIGWiz");

                    uraniumClient.Subscribe(m_disposibleToken);
                    // The values are written straight into m_hyperVinfo, because the remote path
                    // works on the field rather than on a local alias.
                    this.backupNameTextBox.Dispatcher.Invoke(new Action(() => m_hyperVinfo.name = this.backupNameTextBox.Text));

                    this.snapshotPathTextBox.Dispatcher.Invoke(new Action(() => m_hyperVinfo.snapshotPath = this.snapshotPathTextBox.Text));
                    this.settingsPathTextBox.Dispatcher.Invoke(new Action(() => m_hyperVinfo.settingsPath = this.settingsPathTextBox.Text));
                    RemoteHyperVBackupInformation hyperVInformation = new RemoteHyperVBackupInformation();
                    // The instance created on the line above is replaced by the converted copy.
                    hyperVInformation = HyperVClass.ConvertToRemoteBackupInfo(m_hyperVinfo);

                    // The restore description is sent before any file is uploaded.
                    uraniumClient.SetRestore(hyperVInformation, m_disposibleToken);
                }
                catch (Exception exc)
                {
                    Logger.error("Error during Hyper-V Information Retrieving: " + exc.Message);
                    System.Windows.MessageBox.Show(exc.Message, Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    try
                    {
                        // Close errors are ignored, because the run ends here anyway.
                        uraniumClient.Close();
                    }
                    catch { }
                    Errorhandling(exc.Message);
                    return;
                }
                // Error events received during the calls above may have set the flag. If so, the
                // collected text is shown once and cleared.
                if (errorOccurred)
                {
                    this.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(this, Translator.GetTrad("MIGWindowError") + Environment.NewLine + errorString.ToString().Trim(), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error)));
                    this.progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.Value = 0));
                    Errorhandling(errorString.ToString().Trim());
                    this.errorString.Clear();
                    return;
                }

                #region prepareFileSend
                // The bar switches from indeterminate to determinate, since uploads report
                // percentages.
                this.progressBar.Dispatcher.Invoke(new Action(() =>
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Value = 0;
                }));

                Logger.message("Preparing file transfer");
                try
                {
                    // Same deselection rule as the local path, applied to m_hyperVinfo.fileList
                    // directly, so the removal persists.
                    List<HyperVElement> remList1 = new List<HyperVElement>();
                    foreach (var item in m_hyperVinfo.fileList)
                    {
                        if (item.driveType.Length > 0)
                        {
                            bool isInList = false;
                            foreach (var cbx in loadedVMs)
                            {
                                if (cbx.fileName == item.fileName && cbx.filePath == item.destPath && cbx.selectedForBackup == false)
                                {
                                    isInList = true;
                                }
                            }
                            if (isInList)
                            {
                                remList1.Add(item);
                            }
                        }
                    }
                    foreach (var item in remList1)
                    {
                        m_hyperVinfo.fileList.Remove(item);
                    }
                    // Uploads go through a separate stream client on the same address and port.
                    ServiceFileStreamClient clientBackupData = m_backupManager.CreateFileStreamClient(serverAddress, port);

                    bool filecopyOK = false;
                    string backupFolder = string.Empty;
                    string newPath = string.Empty;
                    string configSourcePath = string.Empty;
                    string configTargetPath = string.Empty;
                    bool fileExists = false;
                    // Pairs of original full path and remote path. They are used later to rewrite
                    // file references in an XML configuration.
                    List<DoubleString> renamedFileList = new List<DoubleString>();
                    XmlDocument modifiedXmlDoc = new XmlDocument();
                    modifiedXmlDoc.XmlResolver = null;
                    bool uploadFile = false;

                    foreach (var item in m_hyperVinfo.fileList)
                    {
                        // Checked before each file. Error events, or a failed previous iteration,
                        // stop the loop with one combined message.
                        if (errorOccurred)
                        {
                            this.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(this, Translator.GetTrad("MIGWindowError") + Environment.NewLine + errorString.ToString().Trim(), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error)));
                            this.progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.Value = 0));
                            Errorhandling(errorString.ToString().Trim());

                            this.errorString.Clear();

                            return;
                        }
                        filecopyOK = false;
                        if (item.driveType.Length > 0)
                        {
                            // Source path in the backup folder. Note that there is no Originalname
                            // segment here, for example "E:\Backups\C\disk.vhdx".
                            backupFolder = sourceManPath + "\\" + item.driveType + "\\" + item.fileName;
                        }
                        else
                        {
                            backupFolder = sourceManPath + "\\" + item.fileName;
                        }

                        // Normalised once. The field itself keeps the trailing backslash
                        // afterwards.
                        if (!m_shadowCopyString.EndsWith("\\"))
                            m_shadowCopyString = m_shadowCopyString + '\\';
                        if (item.driveType.Length > 0)
                        {
                            // Remote target: shadow folder + sanitized VM name [+ driveType] +
                            // file name, for example "F:\Restore\VM1 (restored)\C\disk.vhdx".
                            newPath = m_shadowCopyString + FSHelper.ValidateStringForPath(m_hyperVinfo.name) + "\\" + item.driveType + "\\" + item.fileName;
                        }
                        else
                        {
                            newPath = m_shadowCopyString + FSHelper.ValidateStringForPath(m_hyperVinfo.name) + "\\" + item.fileName;
                        }
                        // .VMCX and .XML uploads are held back until after the loop. .VMCRS files
                        // take the normal upload branch.
                        if (item.fileName.ToUpperInvariant().EndsWith(".VMCX") || item.fileName.ToUpperInvariant().EndsWith(".XML"))
                        {
                            configSourcePath = backupFolder;
                            configTargetPath = newPath;
                        }
                        else
                        {
                            try
                            {
                                // Asks the server whether the target already exists. The user then
                                // chooses between overwriting (Yes) and skipping (No). A skipped
                                // file counts as transferred.
                                fileExists = uraniumClient.FileExists(tokenValue, newPath);
                                uploadFile = false;
                                if (fileExists)
                                {
                                    // This prompt is shown from the worker thread, without an
                                    // owner window.
                                    MessageBoxResult result = System.Windows.MessageBox.Show(string.Format(Translator.GetTrad("MIGFileExistAlreadyText"), item.fileName), Translator.GetTrad("MIGFileExistAlreadyTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                                    if (result == MessageBoxResult.Yes)
                                    {
                                        uploadFile = true;
                                    }
                                    else
                                    {
                                        Logger.message("file:" + item.fileName + " is in the system! skipping");
                                        filecopyOK = true;
                                    }
                                }
                                else
                                {
                                    uploadFile = true;
                                }

                                if (uploadFile)
                                {
                                    using (ProgressStream source = new ProgressStream(Alphaleonis.Win32.Filesystem.File.Open(backupFolder, Alphaleonis.Win32.Filesystem.FileMode.Open, Alphaleonis.Win32.Filesystem.FileAccess.Read)))
                                    {
                                        source.setMsToWait(300);
                                        source.ProgressChanged += OnProgressChanged;
                                        source.Seek(0, System.IO.SeekOrigin.Begin);

                                        #region sendingFile

                                        this.statusLabel.Dispatcher.Invoke(new Action(() => statusLabel.Content = "Transferring: " + item.fileName));

                                        // Upload returns whether the server accepted the file. The
                                        // using block disposes the source stream when the upload
                                        // ends, whether it succeeds or fails.
                                        filecopyOK = clientBackupData.Upload(newPath, tokenValue, source);

                                        #endregion
                                    }
                                    Logger.message("file:" + item.fileName + " has been send");
                                }

                                // A failed upload resets the UI and ends the run.
                                if (!filecopyOK)
                                {
                                    Logger.error("Issue transferring Drive");
                                    Errorhandling(Translator.GetTrad("FeedBackMigrationWindowVMCreatedError"));
                                    return;
                                }

                                // Recorded for skipped files too, so the rewritten XML still
                                // points at the remote copy.
                                renamedFileList.Add(new DoubleString(System.IO.Path.Combine(item.originalPath, item.fileName), newPath));
                            }
                            catch (Exception ex)
                            {
                                // The error is recorded and the UI reset. The loop moves to the
                                // next element, where the errorOccurred check shows the collected
                                // text and returns.
                                errorString.AppendLine(ex.Message);

                                errorOccurred = true;
                                Errorhandling(ex.Message);
                                Logger.error("Transfer error: " + ex.Message);
                                System.Windows.MessageBox.Show(ex.Message, Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            }
                        }
                        fileExists = false;
                    }

                    string fileSourceDupXmlPath = string.Empty;
                    string dupAuthTempDir = string.Empty;
                    //and the XML File
                    if (configSourcePath.ToUpperInvariant().EndsWith(".XML"))
                    {

                        // An XML configuration gets its file paths rewritten with renamedFileList
                        // and is saved to a temporary folder before upload.
                        Logger.message("Copy XML file and translate");
                        modifiedXmlDoc.Load(configSourcePath);
                        string newXmlDoc = modifiedXmlDoc.InnerXml;
                        foreach (DoubleString dStr in renamedFileList)
                        {
                            // Each original path is replaced by its remote path. For example,
                            // "C:\VMs\disk.vhdx" becomes "F:\Restore\VM1 (restored)\C\disk.vhdx".
                            newXmlDoc = newXmlDoc.Replace(dStr.first, dStr.second);
                        }

                        modifiedXmlDoc = new XmlDocument();
                        modifiedXmlDoc.XmlResolver = null;
                        // The rewritten text is parsed again before saving, so malformed output
                        // throws into the outer catch.
                        modifiedXmlDoc.LoadXml(newXmlDoc);
                        dupAuthTempDir = FolderManager.GetTempDirectory();
                        // The temporary copy keeps the original file name.
                        fileSourceDupXmlPath = System.IO.Path.Combine(dupAuthTempDir, configSourcePath.Substring(configSourcePath.LastIndexOf('\\') + 1));

                        modifiedXmlDoc.Save(fileSourceDupXmlPath);
                    }
                    else
                    {
                        // A .VMCX configuration, or an empty path when no configuration was found,
                        // is uploaded as it is.
                        fileSourceDupXmlPath = configSourcePath;
                    }

                    //now upload the edited file
                    fileExists = uraniumClient.FileExists(tokenValue, configTargetPath);
                    // Same existing-file prompt as for the data files, this time for the
                    // configuration.
                    uploadFile = false;
                    if (fileExists)
                    {
                        MessageBoxResult result = System.Windows.MessageBox.Show(string.Format(Translator.GetTrad("MIGFileExistAlreadyText"), configSourcePath.Substring(configSourcePath.LastIndexOf('\\'))), Translator.GetTrad("MIGFileExistAlreadyTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (result == MessageBoxResult.Yes)
                        {
                            uploadFile = true;
                        }
                        else
                        {
                            Logger.message("file:" + configSourcePath.Substring(configSourcePath.LastIndexOf('\\')) + " is in the system! skipping");
                        }
                    }
                    else
                    {
                        uploadFile = true;
                    }

                    if (uploadFile)
                    {
                        // The configuration goes through the same upload client and token as the
                        // data files.
                        using (System.IO.Stream source = new System.IO.FileStream(fileSourceDupXmlPath, System.IO.FileMode.Open))
                        {
                            filecopyOK = clientBackupData.Upload(configTargetPath, tokenValue, source);
                        }
                        Logger.message("file:" + configSourcePath.Substring(configSourcePath.LastIndexOf('\\')) + " has been send");
                    }

                    // filecopyOK now reflects the configuration upload if it ran. Otherwise it
                    // keeps the value left by the loop.
                    if (!filecopyOK)
                    {
                        Logger.error("issue transferring XML");
                        Errorhandling(Translator.GetTrad("FeedBackMigrationWindowVMCreatedError"));
                        return;
                    }
                    //remove temp directory if exists
                    try
                    {
                        // The temporary folder exists only when an XML configuration was
                        // rewritten. Cleanup errors are ignored.
                        if (dupAuthTempDir != string.Empty)
                        {
                            System.IO.File.Delete(fileSourceDupXmlPath);
                            FSHelper.SafeDeleteDirectory(dupAuthTempDir, true);
                        }
                    }
                    catch { }
                }
                catch (Exception exc)
                {
                    // Any exception in the transfer section shows its message, closes the client
                    // and resets the inputs.
                    Logger.error("Faile with exception: " + exc.Message);
                    System.Windows.MessageBox.Show(exc.Message, Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    try
                    {
                        uraniumClient.Close();
                    }
                    catch { }
                    Errorhandling(exc.Message);
                    return;
                }
                #endregion prepareFileSend


                Logger.message("Files complete, prepare restore");

                this.statusLabel.Dispatcher.Invoke(new Action(() => this.statusLabel.Content = Translator.GetTrad("MIGButtonLabelText")));

                // The checkbox is read and then locked on the UI thread, so it cannot change while
                // the server runs the restore.
                bool restoreOnly = false;
                this.restoreOptionCheckBox.Dispatcher.Invoke(new Action(() =>
                {
                    if (restoreOptionCheckBox.IsChecked == true)
                        restoreOnly = true;
                    restoreOptionCheckBox.IsEnabled = false;
                }));

                // Indeterminate while the server-side restore runs.
                this.progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.IsIndeterminate = true));

                //attempt a ping before server side restoration
                try
                {
                    // A heartbeat call. If it throws, the client is closed and a new one is opened
                    // with the same address and port, and it subscribes again with the same token
                    // so status callbacks still match.
                    uraniumClient.SendBeat("MigraineBackup");
                }
                catch
                {
                    try
                    {
                        try
                        {
                            uraniumClient.Close();
                        }
                        catch { }
                        uraniumClient = m_backupManager.OpenServiceClient(serverAddress, port.ToString(), new InstanceContext(this), 1);
                        uraniumClient.Subscribe(m_disposibleToken);
                    }
                    catch (Exception reconnectErr)
                    {
                        Logger.error("Issue starting server backup: " + reconnectErr.Message);
                        System.Windows.MessageBox.Show(reconnectErr.Message, Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        try
                        {
                            uraniumClient.Close();
                        }
                        catch { }
                        Errorhandling(reconnectErr.Message);
                        this.progressBar.Dispatcher.Invoke(new Action(() =>
                        {
                            this.progressBar.IsIndeterminate = false;
                            this.progressBar.Value = 0;
                        }));
                        return;
                    }
                }

                bool startIsRedirected = false;

                try
                {
                    // Starts the server-side restore with the access token, the subscription
                    // token, restoreOnly and the target folder. A false result is turned into an
                    // exception so one catch handles every failure.
                    ServiceCommunicatorManager.ServiceCustomOperationResult tmpResult = uraniumClient.StartRestore(tokenValue, m_disposibleToken, restoreOnly, m_shadowCopyString);
                    if (!tmpResult.result)
                    {
                        if (string.IsNullOrEmpty(tmpResult.message))
                        {
                            // An empty message becomes a translated validation text in the catch
                            // below.
                            throw new Exception(string.Empty);
                        }
                        else if (tmpResult.message.Contains("The operation on the current virtual machine is not allowed because the virtual machine is not in a valid state"))
                        {
                            // This Hyper-V state error is flagged so the help page opens after the
                            // error dialog.
                            errorOccurred = true;
                            startIsRedirected = true;
                            throw new Exception(Translator.GetTrad("SINFOInvalidVirtualMachineState"));
                        }
                        else
                        {
                            throw new Exception(tmpResult.message);
                        }
                    }
                }
                catch (Exception oex)
                {
                    string oexcode = string.Empty;
                    Logger.error("Issue starting server backup: " + oex.Message);
                    // Chooses between the translated fallback and the server's own message.
                    if (oex.Message == string.Empty)
                    {
                        oexcode = Translator.GetTrad("SINFOServerBackupValidation");
                    }
                    else
                    {
                        oexcode = oex.Message;
                    }
                    System.Windows.MessageBox.Show(oexcode, Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    try
                    {
                        uraniumClient.Close();
                    }
                    catch { }
                    Errorhandling(oexcode);
                    this.progressBar.Dispatcher.Invoke(new Action(() =>
                    {
                        this.progressBar.IsIndeterminate = false;
                        this.progressBar.Value = 0;
                    }));


                    if (startIsRedirected)
                    {
                        // Opens a fixed help page in the default browser.
                        Process.Start("https://www.backupvendor.example/hypervredirect.html");
                    }
                    return;


                }
                try
                {
                    // The client is closed once the restore has been started, and close errors are
                    // ignored.
                    uraniumClient.Close();
                }
                catch { }

                // Error events that arrived while StartRestore ran may have set the flag. The
                // worker waits 2000 ms before reading errorString.
                if (errorOccurred)
                {
                    Thread.Sleep(2000);
                    Logger.error("Backup Process encountered an error: " + errorString.ToString().Trim());

                    this.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(this, Translator.GetTrad("SINFOCouldNotBeAdded") + Environment.NewLine + errorString.ToString().Trim(), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error)));
                    this.errorString.Clear();


                    this.statusLabel.Dispatcher.Invoke(new Action(() => this.statusLabel.Content = Translator.GetTrad("SINFOCouldNotBeAdded")));
                    this.progressBar.Dispatcher.Invoke(new Action(() =>
                    {
                        this.progressBar.IsIndeterminate = false;
                        this.progressBar.Value = 0;
                    }));
                    // An empty text makes Errorhandling leave the status label as set just above.
                    Errorhandling(string.Empty);
                    return;
                }

                Logger.message("Everything went OK, postbackup");
                this.progressBar.Dispatcher.Invoke(new Action(() =>
                {
                    this.progressBar.IsIndeterminate = false;
                    this.progressBar.Value = 100;
                }));
                this.Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(this, Translator.GetTrad("MIGSucced"), Translator.GetTrad("MIGSucced"), MessageBoxButton.OK, MessageBoxImage.Information)));

                // On success the window closes and Window_Closing does the cleanup.
                this.Dispatcher.Invoke(new Action(() => Close()));
            }
            #endregion
        }

        /// <summary>
        /// Called on the UI thread by btnStartRecovery_Click after the worker has started, so
        /// direct property access is allowed here. Errorhandling is its counterpart. The restore
        /// checkbox stays enabled here, and the remote path locks it later.
        /// </summary>
        private void DisableInputFields()
            {
                this.startButton.IsEnabled = false;
                this.openFileButton.IsEnabled = false;
                this.backupNameTextBox.IsEnabled = false;
                this.settingsPathTextBox.IsEnabled = false;
                this.snapshotPathTextBox.IsEnabled = false;
                this.driveListView.IsEnabled = false;
                this.defaultLocationRadio.IsEnabled = false;
                this.customLocationRadio.IsEnabled = false;
                this.selectFolderButton.IsEnabled = false;
                this.locationTextBox.IsEnabled = false;
            }

        /// <summary>
        /// error handling of failed runs
        /// </summary>
        /// <param name="err"></param>
            private void Errorhandling(string err)
            {
                // Each control is updated through its Dispatcher, so this can be called from the
                // worker thread.
                startButton.Dispatcher.Invoke(new Action(() => startButton.IsEnabled = true));
                openFileButton.Dispatcher.Invoke(new Action(() => openFileButton.IsEnabled = true));
                backupNameTextBox.Dispatcher.Invoke(new Action(() => backupNameTextBox.IsEnabled = true));
                settingsPathTextBox.Dispatcher.Invoke(new Action(() => settingsPathTextBox.IsEnabled = true));
                snapshotPathTextBox.Dispatcher.Invoke(new Action(() => snapshotPathTextBox.IsEnabled = true));
                driveListView.Dispatcher.Invoke(new Action(() => driveListView.IsEnabled = true));
                defaultLocationRadio.Dispatcher.Invoke(new Action(() => defaultLocationRadio.IsEnabled = true));
                customLocationRadio.Dispatcher.Invoke(new Action(() =>
                {
                    customLocationRadio.IsEnabled = true;
                    // The folder button is re-enabled only when customLocationRadio is not
                    // checked. The nested Invoke already runs on the UI thread, so it executes
                    // inline.
                    if (customLocationRadio.IsChecked == false)
                    {
                        selectFolderButton.Dispatcher.Invoke(new Action(() => selectFolderButton.IsEnabled = true));
                    }
                }));
                locationTextBox.Dispatcher.Invoke(new Action(() => locationTextBox.IsEnabled = true));

                progressBar.Dispatcher.Invoke(new Action(() =>
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Value = 0;
                }));
                restoreOptionCheckBox.Dispatcher.Invoke(new Action(() => restoreOptionCheckBox.IsEnabled = true));

                // An empty text keeps the current status label.
                if (err.Length > 0)
                    this.statusLabel.Dispatcher.Invoke(new Action(() => statusLabel.Content = err));
            }

        /// <summary>
        /// Turns the stream position into a whole-number percentage. It runs on the thread that
        /// drives the copy or upload, so the bar is updated through the Dispatcher.
        /// </summary>
        private void OnProgressChanged(object sender, ProgressChangedEventArgs e)
            {
                ProgressStream sourceStream = (ProgressStream)sender;
                double prozentage = 0;
                try
                {
                    // Long arithmetic truncates the result. For example, 536870912 * 100 /
                    // 2147483648 gives 25. A zero length throws DivideByZeroException, which is
                    // swallowed, and the value stays 0.
                    prozentage = sourceStream.Position * 100 / sourceStream.Length;
                }
                catch
                {
                }

                // Updates only on change, so at most one log line and one dispatcher call are made
                // per percentage step.
                if (lastSetProgress != prozentage)
                {
                    Logger.message("length: " + sourceStream.Length + " percentage value: " + prozentage.ToString() + "%");
                    lastSetProgress = prozentage;
                    progressBar.Dispatcher.Invoke(new Action(() => this.progressBar.Value = lastSetProgress));
                }
            }

            #endregion

        #region UI

        /// <summary>
        /// Opens the site in the default browser. "de" and "fr" get their own pages, while "it",
        /// "nl" and every other language open the same default page.
        /// </summary>
        void VisitSite(object sender, MouseButtonEventArgs e)
        {

            if (Translator.lang.ToLowerInvariant() == "de")
            {
                System.Diagnostics.Process.Start("https://www.backupvendor.example/de");
            }
            else if (Translator.lang.ToLowerInvariant() == "fr")
            {
                System.Diagnostics.Process.Start("https://www.backupvendor.example/fr");
            }
            else if (Translator.lang.ToLowerInvariant() == "it")
            {
                System.Diagnostics.Process.Start("https://www.backupvendor.example");
            }
            else if (Translator.lang.ToLowerInvariant() == "nl")
            {
                System.Diagnostics.Process.Start("https://www.backupvendor.example");
            }
            else
            {
                System.Diagnostics.Process.Start("https://www.backupvendor.example");
            }
        }

        /// <summary>
        /// Releases this window's logger id and handler so no further status events reach a closed
        /// window. It then calls RemoteAuth with ipaddr, which is empty when no share was
        /// authenticated, and ignores any failure.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
            {
                #region cleanLogger
                Logger.killUniqueID(uniqueId);
                Logger.StatusEvent -= Logger_StatusEvent;
                #endregion

                #region Revert Auth if set
                try
                {
                    NetworkOperations.RemoteAuth(ipaddr);
                }
                catch { }
                #endregion

            }
        #endregion

            #region Events

        /// <summary>
        /// In local mode it asks for a folder, first with FolderPickerDialog and, if that throws,
        /// with the WinForms FolderBrowserDialog. In remote mode the target comes from
        /// getBackupPath. A non-empty result goes into locationTextBox and enables Start.
        /// </summary>
        private void btnStartLocalBrowse_Click(object sender, RoutedEventArgs e)
            {

                string tmpString = string.Empty;
                if (defaultLocationRadio.IsChecked == true)
                {
                    try
                    {
                        FolderPickerDialog vf = new FolderPickerDialog();
                        vf.SetFolderMode(true);
                        vf.SetTitle("MigraineBackup");

                        PickerResult folderResult = vf.ShowPicker();
                        // Cancelling the picker leaves the text box unchanged.
                        if (folderResult != PickerResult.Ok)
                            return;
                        tmpString = vf.GetSelectedPath();
                    }
                    catch (Exception)
                    {
                        // Logs a fixed identifier string before falling back.
                        Logger.alert("5081a6805ead440b97066900fafb5e42");

                        System.Windows.Forms.FolderBrowserDialog dBrw = new System.Windows.Forms.FolderBrowserDialog();
                        dBrw.Description = "MigraineWizard requiere algún lugar para guardar los archivos";
                        dBrw.ShowDialog();
                        // A dialog closed without a selection returns an empty path, so nothing
                        // changes.
                        if (dBrw.SelectedPath == string.Empty)
                            return;
                        else
                            tmpString = dBrw.SelectedPath;
                    }
                }
                else
                {
                    tmpString = getBackupPath();
                }

                if (tmpString == string.Empty)
                {
                    return;
                }
                this.locationTextBox.Text = tmpString;
                this.startButton.IsEnabled = true;
            }

            /// <summary>
            /// Works out the size of the selected files, opens DiskSelectWindow with it, and on
            /// acceptance stores the remote folder, host and port. It returns a display string such
            /// as " host at : F:\Restore", or an empty string when the dialog is cancelled.
            /// </summary>
            private string getBackupPath()
            {
                long size = -1;
                try
                {
                    List<HyperVElement> selectedFiles = new List<HyperVElement>();
                    // The full list is kept so it can be put back after the size calculation.
                    List<HyperVElement> allFiles = m_hyperVinfo.fileList;
                    bool includeFile = true;
                    foreach (HyperVElement element in m_hyperVinfo.fileList)
                    {
                        includeFile = true;
                        if (element.driveType.Length > 0)
                        {
                            foreach (SelectableDrive drive in loadedVMs)
                            {
                                // The first list entry with the same destPath and fileName
                                // decides. A deselected match excludes the element.
                                if (element.destPath == drive.filePath && element.fileName == drive.fileName)
                                {
                                    if (!drive.selectedForBackup)
                                        includeFile = false;
                                    break;
                                }
                            }
                        }
                        if (includeFile)
                            selectedFiles.Add(element);
                    }
                    // BackupSize reads fileList from the object, so the selection is swapped in
                    // only for this call and restored in finally.
                    m_hyperVinfo.fileList = selectedFiles;
                    try
                    {
                        // The folder part of the loaded file path. A path with no backslash makes
                        // Substring throw, and size then stays -1.
                        size = HyperVClass.BackupSize(m_hyperVinfo, this.backupPathTextBox.Text.Substring(0, this.backupPathTextBox.Text.LastIndexOf('\\')));
                    }
                    finally
                    {
                        m_hyperVinfo.fileList = allFiles;
                    }
                }
                catch { }

                // Shown modally with this window as owner. Its dialogAccepted, SelectedPath,
                // ConnectedHost and ConnectedPort are read afterwards.
                DiskSelectWindow diskSelectWindow = new DiskSelectWindow(size);
                diskSelectWindow.Owner = this;
                diskSelectWindow.ShowDialog();

                if (diskSelectWindow.dialogAccepted)
                {
                    m_shadowCopyString = diskSelectWindow.SelectedPath;
                    serverAddress = diskSelectWindow.ConnectedHost;
                    port = diskSelectWindow.ConnectedPort;
                    return " " + serverAddress + " at : " + m_shadowCopyString;
                }
                else
                    return string.Empty;

            }

            /// <summary>
            /// When the local radio is selected, the remote text is saved and the text last typed
            /// for local mode is restored. The box stays editable.
            /// </summary>
            private void isDefaultChecked(object sender, RoutedEventArgs e)
            {
                try
                {
                    this.locationTextBox.IsEnabled = true;
                    customLocationText = this.locationTextBox.Text;
                    this.locationTextBox.Text = defaultLocationText;
                }
                catch { }
            }

            /// <summary>
            /// When the remote radio is selected, the box is locked, the local text is saved and
            /// the remote target is asked for at once. If the dialog is cancelled, the previously
            /// stored remote text stays.
            /// </summary>
            private void isBrowseChecked(object sender, RoutedEventArgs e)
            {
                this.locationTextBox.IsEnabled = false;
                defaultLocationText = this.locationTextBox.Text;
                this.locationTextBox.Text = customLocationText;
                string tmpString = getBackupPath();
                if (tmpString == string.Empty)
                {
                    return;
                }
                this.locationTextBox.Text = tmpString;
                this.startButton.IsEnabled = true;
            }

            /// <summary>
            /// Start is enabled whenever the location box is not empty.
            /// </summary>
            private void locationTextBox_KeyUp(object sender, KeyEventArgs e)
            {
                if (locationTextBox.Text.Length > 0)
                {
                    startButton.IsEnabled = true;
                    return;
                }
                startButton.IsEnabled = false;
            }

            private void backupPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
            {
                UpdateConnectButton();
            }

            /// <summary>
            /// Connect is enabled only for UNC paths that have something after the leading "\\",
            /// which btnSetDomain_Click relies on when it cuts the host name.
            /// </summary>
            private void UpdateConnectButton()
            {
                if (backupPathTextBox.Text.StartsWith("\\\\") && backupPathTextBox.Text.Length > 2)
                {
                    connectShareButton.IsEnabled = true;
                    return;
                }
                connectShareButton.IsEnabled = false;
            }

            /// <summary>
            /// Loads a backup description with XmlSerializer and checks its path segments. Only
            /// then does it replace m_hyperVinfo and sourceManPath, so a rejected file leaves the
            /// earlier state in place. It then fills the name and path fields and lists every
            /// element that has a driveType as a selectable disk.
            /// </summary>
            private void openFileButton_Click(object sender, RoutedEventArgs e)
            {
                OpenFileDialog fileDialog = new OpenFileDialog();
                fileDialog.Multiselect = false;
                fileDialog.DefaultExt = ".xml";
                bool? dialogResult = fileDialog.ShowDialog();
                if (dialogResult == true)
                {
                    string fileName = fileDialog.FileNames[0];
                    // Tells an open failure, which shows the raw exception text, apart from a
                    // parse or validation failure, which shows the translated invalid-file
                    // message.
                    bool fileOpened = false;
                    try
                    {
                        HyperVBackupInformation loadedInfo;
                        using (System.IO.Stream stream = System.IO.File.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            fileOpened = true;
                            XmlSerializer serializer = new XmlSerializer(typeof(HyperVBackupInformation));
                            // The reader wraps the open stream, which is closed when the using
                            // block ends.
                            loadedInfo = (HyperVBackupInformation)serializer.Deserialize(XmlReader.Create(stream));
                        }
                        // Names with separators or made only of dots would alter the paths the
                        // worker builds by concatenation, so such files are rejected here.
                        if (!HasPlainPathSegments(loadedInfo))
                        {
                            throw new System.IO.InvalidDataException("Backup information contains an invalid file or folder name");
                        }
                        m_hyperVinfo = loadedInfo;
                        // Folder of the chosen file. For example, "E:\Backups\VM1.xml" gives
                        // "E:\Backups".
                        sourceManPath = fileName.Substring(0, fileName.LastIndexOf('\\'));
                        backupPathTextBox.Text = fileName;
                    }
                    catch (Exception exc)
                    {
                        Logger.alert("Error loading backup information, file opened: " + fileOpened.ToString() + ", error: " + exc.Message);
                        if (fileOpened)
                        {
                            System.Windows.MessageBox.Show(Translator.GetTrad("MIGInvalidBackupFile"));
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(exc.Message);
                        }
                        return;
                    }
                    // The suffix gives the restored VM a default name that differs from the one
                    // recorded in the backup.
                    backupNameTextBox.Text = m_hyperVinfo.name + " (restored)";
                    settingsPathTextBox.Text = m_hyperVinfo.settingsPath;
                    snapshotPathTextBox.Text = m_hyperVinfo.snapshotPath;
                    loadedVMs.Clear();
                    foreach (HyperVElement element in m_hyperVinfo.fileList)
                    {
                        if (element.driveType.Length > 0)
                        {
                            // The display text joins driveType, destPath and file name. For
                            // example, "C", "D:\VMs" and "disk.vhdx" give "C: D:\VMs\disk.vhdx".
                            SelectableDrive drive = new SelectableDrive(element.driveType + ": " + element.destPath + "\\" + element.fileName, element.destPath, element.fileName);
                            loadedVMs.Add(drive);
                        }
                    }
                    backupNameTextBox.IsEnabled = true;
                    settingsPathTextBox.IsEnabled = true;
                    snapshotPathTextBox.IsEnabled = true;
                    selectFolderButton.IsEnabled = true;
                    locationTextBox.IsEnabled = true;
                }
            }

            /// <summary>
            /// Null or empty is accepted. Anything else must contain no character from
            /// GetInvalidFileNameChars, which include '\' and '/', and must not consist only of
            /// dots and spaces. For example, ".." trims to "" and fails.
            /// </summary>
            private static bool IsPlainPathSegment(string name)
            {
                if (string.IsNullOrEmpty(name))
                    return true;
                return name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0 && name.Trim('.', ' ').Length > 0;
            }

            /// <summary>
            /// Checks fileName, driveType and the last segment of destPath on every element,
            /// because the worker uses those values as single path segments. A null description,
            /// list or element passes.
            /// </summary>
            private static bool HasPlainPathSegments(HyperVBackupInformation info)
            {
                if (info == null || info.fileList == null)
                    return true;
                foreach (HyperVElement element in info.fileList)
                {
                    if (element == null)
                        continue;
                    if (!IsPlainPathSegment(element.fileName) || !IsPlainPathSegment(element.driveType))
                        return false;
                    // Only the last part of destPath is checked, since the worker uses only that
                    // part as a subfolder name.
                    if (element.destPath != null && !IsPlainPathSegment(element.destPath.Substring(element.destPath.LastIndexOf('\\') + 1)))
                        return false;
                }
                return true;
            }

            /// <summary>
            /// manage remote authentication
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void btnSetDomain_Click(object sender, RoutedEventArgs e)
            {

                //get IP from location
                string address = string.Empty;
                // The host is taken from the UNC path: "\\srv\share\VM1.xml" loses its first two
                // characters and is cut at the next backslash, giving "srv".
                PinvokeWindowsNetworking.ErrorClass err;
                int idx = 0;

                address = backupPathTextBox.Text.Substring(2);
                try
                {
                    idx = address.IndexOf('\\');
                }
                catch { }
                if (idx > 0)
                {
                    address = address.Substring(0, idx);
                }
                ipaddr = address;


                //open a new window
                CredentialsWindow cda1 = new CredentialsWindow("Authentication: " + address, backupPathTextBox.Text);
                // Previously entered credentials prefill the dialog. Locked fields stand for the
                // default authentication.
                if (serverDomainInput != null)
                    cda1.SetSavedDomain(serverDomainInput);
                if (serverUserInput != null)
                    cda1.SetSavedUserName(serverUserInput);
                if (serverPassInput != null)
                    cda1.SetSavedPassword(serverPassInput);
                cda1.SetFieldsLocked(isAuthDefault);

                cda1.ShowDialog();
                //when closed
                if (cda1.OkClicked)
                {
                    // Unlocked fields store the credentials and authenticate against the host
                    // right away. A non-null error object means the attempt failed, and its
                    // message and number are shown.
                    if (!cda1.GetFieldsLocked())
                    {
                        serverDomainInput = cda1.GetSavedDomain();
                        serverUserInput = cda1.GetSavedUserName();
                        serverPassInput = cda1.GetSavedPassword();
                        isAuthDefault = false;

                        err = null;
                        err = NetworkOperations.Authenticate(ipaddr, serverDomainInput, serverUserInput, serverPassInput);
                        if (err != null)
                        {
                            System.Windows.MessageBox.Show(Translator.GetTrad("SINFOAuthenticationAttempt") + Environment.NewLine + err.message + " " + err.num + ".", Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        // Locked fields return to default authentication and discard the stored
                        // credentials.
                        serverDomainInput = string.Empty;
                        serverUserInput = string.Empty;
                        serverPassInput = string.Empty;
                        isAuthDefault = true;
                    }
                }
            }

            /// <summary>
            /// Checks that a location is set, authenticates again when custom credentials are
            /// stored, and refuses .VHD disks for a local restore before Windows 8. It then sends
            /// feedback, starts the worker on an STA background thread, locks the inputs and resets
            /// the error state.
            /// </summary>
            private void btnStartRecovery_Click(object sender, RoutedEventArgs e)
            {
                //mandatory options
                if (locationTextBox.Text.Length == 0)
                {
                    System.Windows.MessageBox.Show(Translator.GetTrad("SINFORestorationLocation"), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                //optional check

                if (!isAuthDefault)
                {
                    try
                    {
                        PinvokeWindowsNetworking.ErrorClass err = null;

                        // Re-runs the stored credentials, because the connection may have changed
                        // since btnSetDomain_Click.
                        err = NetworkOperations.Authenticate(ipaddr, serverDomainInput, serverUserInput, serverPassInput);
                        if (err != null)
                        {
                            throw new Exception(Translator.GetTrad("SINFOAuthenticationAttempt") + Environment.NewLine + err.message + " " + err.num + ".");

                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.error("Push button failure on Auth Connect: " + exc.Message);
                        // The log gets the detailed error, while the user sees the
                        // restoration-location message.
                        System.Windows.MessageBox.Show(Translator.GetTrad("SINFORestorationLocation"), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        return;
                    }
                }

                // The check covers every listed disk, whether or not it is selected.
                if (defaultLocationRadio.IsChecked == true && !MachineInfo.IsWindows8OrGreater(false))
                {
                    foreach (var item in loadedVMs)
                    {
                        if (item.fileName.ToUpperInvariant().EndsWith(".VHD"))
                        {
                            System.Windows.MessageBox.Show(Translator.GetTrad("MIGIncompatibleVHD"), Translator.GetTrad("MIGWindowError"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                            return;
                        }
                    }
                }


                if (defaultLocationRadio.IsChecked == true)
                {
                    // The third argument sent differs between local and remote mode.
                    Feedback.sendFeedback("VMMigrationWindowVMStart", "MigrationWindowVMStart", "MigrationWindowVMSuccessfully");
                }
                else
                {
                    Feedback.sendFeedback("VMMigrationWindowVMStart", "MigrationWindowVMStart", "MigrationWindowVMError");
                }

                StartRestoreWorker();

                // SetApartmentState must be called before Start. A background thread does not keep
                // the process alive once the windows close.
                startThread.SetApartmentState(ApartmentState.STA);
                startThread.IsBackground = true;
                startThread.Start();

                // The inputs are locked right after the worker starts, on the UI thread.
                DisableInputFields();
                errorOccurred = false;
                errorString = new StringBuilder();
            }



            #endregion

        #region Scripting
        /// <summary>
        /// Service callback. The log call is posted asynchronously to the UI context, so the WCF
        /// callback thread returns without waiting. The state argument is not used by the lambda.
        /// </summary>
        public void NotifyStatus(string message)
            {
                SendOrPostCallback callback = new SendOrPostCallback(
                state =>
                {
                    Logger.message("BIGRR Status: " + message);
                }
                );
                m_syncContext.Post(callback, m_disposibleToken);
            }

        /// <summary>
        /// Same posting scheme as NotifyStatus, logged as an alert.
        /// </summary>
        public void NotifyAlert(string message)
            {
                SendOrPostCallback callback = new SendOrPostCallback(
                state =>
                {
                    Logger.alert("BIGRR Alert: " + message);
                }
                );
                m_syncContext.Post(callback, m_disposibleToken);
            }

        /// <summary>
        /// Same posting scheme as NotifyStatus, logged as an error.
        /// </summary>
        public void NotifyError(string message)
            {
                SendOrPostCallback callback = new SendOrPostCallback(
                    state =>
                    {
                        Logger.error("BIGRR Error: " + message);
                    }
                );
                m_syncContext.Post(callback, m_disposibleToken);
            }

        /// <summary>
        /// Service callback for status events. Only events carrying this window's subscription
        /// token are handled. They are turned into Logger.StatusEventArgs and passed to the private
        /// NotifyEvent directly on the callback thread, while the callback posted afterwards has an
        /// empty body.
        /// </summary>
        public void NotifyEvent(CommonLogic.Const.ServiceEvent ID, string Id = "", string exceptionText = "", float param = 0)
            {
                if (Id == m_disposibleToken)
                {
                    NotifyEvent(new Logger.StatusEventArgs(ID, param, Id, exceptionText));
                    SendOrPostCallback callback = new SendOrPostCallback(
                        state =>
                        {
                        }
                    );
                    m_syncContext.Post(callback, m_disposibleToken);
                }
            }

            #endregion



    }
}
