/*
 * Drives a window that lists virtual machines, lets the user choose machines and disks for a
 * backup set stored in an INI file, and runs that set either through the shared VSS backup object
 * on this host or by receiving the produced files from a remote WCF service. The constructor
 * branches on BackupOperation. RunBackup works headless: it writes every progress line to the
 * console and finishes the whole backup before returning. NewBackupSet and EditBackupSet build the
 * WPF controls and load machines on a background thread. LoadVirtualMachines fills loadedVMs,
 * which the selection handlers, ButtonSave_Click and RunBackup read. Pause, resume and abort
 * travel through control files and the static VssBackup flags, while log events and service
 * callbacks reach HandleStatus only when their ID equals statusId.
 */
#pragma warning disable 1591
namespace HyperVRestore {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.ServiceModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Runtime.ExceptionServices;
    using Virtualization.HyperV;
    using Alphaleonis.Win32.Vss;
    using CommonLogic.Const;
    using CommonLogic.Components;
    using CommonLogic.Objects;
    
    
    /// <summary>
    /// Logique d'interaction pour BackupWindow.xaml
    /// </summary>
    [System.ServiceModel.CallbackBehavior(ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Single, UseSynchronizationContext = false)]
    public sealed partial class BackupWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged, UraniumServiceClientCallback
    {
        
        /// <summary>
        /// Static, so every window instance shares it. The console-mode watcher thread watches this
        /// folder, and CheckControlFiles lists it for the abort, pause and resume control files.
        /// Its value is taken from FolderManager.LocalDirectory when the type is first used.
        /// </summary>
        public static string WatchFolder = FolderManager.LocalDirectory;

        /// <summary>
        /// Taken around every CheckControlFiles call. Those calls come from the watcher thread's
        /// five-second poll and from Watcher_Created, which the FileSystemWatcher raises on its own
        /// thread. The lock keeps two scans from deleting the same files and toggling the VssBackup
        /// flags at the same time.
        /// </summary>
        public static object FileWatchLock = new object();
        
        /// <summary>
        /// Static backup engine shared by all windows. Local runs call backupHyperV on it. Both
        /// local and remote runs read its aborted, paused and pauseSemaphore members, which
        /// CheckControlFiles writes. RunBackup sets its UID and backupToSave before a local run, so
        /// the log events it raises carry this window's status ID.
        /// </summary>
        public static HyperVBackupVSS VssBackup = new HyperVBackupVSS(string.Empty, false);

        /// <summary>
        /// Backing collection of loadedVMs. DataContext is this window, so XAML bindings reach the
        /// collection through that property. Interactive loads add to it through Dispatcher.Invoke,
        /// because they run on the load thread.
        /// </summary>
        private ObservableCollection<HyperVClass.VirtualMachine> virtualMachines = new ObservableCollection<HyperVClass.VirtualMachine>();

        /// <summary>
        /// Replaced with a new instance on every LoadVirtualMachines call. Only the local branch
        /// lists machines and loads their disks through it.
        /// </summary>
        private HyperVClass hyperV;

        /// <summary>
        /// Built by InitializeThreads and started by ConnectAndLoad when a background load is
        /// requested. A Thread object can be started only once, so every connect or refresh needs a
        /// fresh one.
        /// </summary>
        private Thread loadThread;

        /// <summary>
        /// Built by InitializeThreads and started by ButtonStartBackup_Click. It runs
        /// BackupThreadProc, that is RunBackup(true), away from the UI thread.
        /// </summary>
        private Thread backupThread;

        /// <summary>
        /// Duplex WCF client of the remote service. It is replaced in several places: the console
        /// constructor, the retry loop in LoadVirtualMachines, the reconnects in RunBackup and the
        /// heartbeat thread's recovery. Code must therefore read the field again each time rather
        /// than keep a copy.
        /// </summary>
        private UraniumServiceClientClient serviceClient;

        /// <summary>
        /// Context of the thread that built the window. The Notify callbacks post to it, because
        /// the CallbackBehavior sets UseSynchronizationContext to false and service callbacks
        /// therefore arrive on other threads.
        /// </summary>
        private SynchronizationContext synchronizationContext;

        /// <summary>
        /// Backup folder read from the INI section in edit mode. It is copied to TextUncPath only
        /// when non-empty.
        /// </summary>
        private string storedBackupPath;

        /// <summary>
        /// Domain, user and encrypted password read from the set in edit mode. Each replaces the
        /// live credential field only when non-empty, and the password is decrypted with the
        /// network key on the way.
        /// </summary>
        private string storedNetworkDomain;

        private string storedNetworkUser;

        private string storedNetworkPassword;

        /// <summary>
        /// Starts true, so a set without a stored flag behaves as if current credentials are used.
        /// Edit mode overwrites it from the INI and then copies it into useCurrentCredentials.
        /// </summary>
        private bool storedUseCurrentCredentials = true;

        /// <summary>
        /// Number of backups to keep. Console runs start it at -1 and leave it there when the INI
        /// value cannot be parsed; RunBackup passes it to VssBackup only when it differs from -1.
        /// In edit mode a failed read leaves the default 0, which then appears in
        /// TextRetentionCount.
        /// </summary>
        private int backupsToKeep;

        /// <summary>
        /// Report-folders flag read from the INI in edit mode and shown through CheckReportFolders.
        /// </summary>
        private bool storedReportFolders;

        /// <summary>
        /// True only for the RunBackup operation, where InitializeComponent is never called.
        /// HandleStatus then writes console lines instead of touching controls, because no controls
        /// exist in that mode.
        /// </summary>
        private bool consoleMode;

        /// <summary>
        /// Receives RemoteBackupId once SetBackup succeeds. It is assigned inside a lock taken on
        /// the field's current value.
        /// </summary>
        private string remoteBackupGuid = string.Empty;

        /// <summary>
        /// Key that ties log events and service callbacks to this window; Logger_StatusEvent and
        /// NotifyEvent ignore every other ID. The remote listing in LoadVirtualMachines replaces it
        /// with the callback ID, and a local RunBackup replaces it with a fresh unique ID. It is
        /// released with killUniqueID when a run ends or the window closes.
        /// </summary>
        private string statusId = string.Empty;

        public string LastMessage = string.Empty;

        /// <summary>
        /// Size of the file being received. It is set before each remote transfer and used as the
        /// divisor in ProgressStream_ProgressChanged; starting at 1 keeps that division defined
        /// before the first file arrives.
        /// </summary>
        private long currentFileSize = 1;

        /// <summary>
        /// Host to connect to. ConnectAndLoad sets it only in remote mode, and LoadVirtualMachines
        /// compares it with LastConnectedHost to decide whether the host counts as locked.
        /// </summary>
        private string selectedServer = string.Empty;

        /// <summary>
        /// Console counters reset at the start of a local run. HandleStatus adds one per
        /// FileCompleted event and adds each ActualFileSize value to transferredBytes; both feed
        /// the progress lines and the summary line.
        /// </summary>
        private int completedFiles;

        private long transferredBytes;

        /// <summary>
        /// Current file name, size text and machine name. HandleStatus updates them from
        /// ActualFile, ActualFileSize and VirtualMachineChange events in console mode and prints
        /// them in its progress lines.
        /// </summary>
        private string currentFileName = string.Empty;

        private string currentFileSizeText = string.Empty;

        private string currentVmName = string.Empty;

        /// <summary>
        /// Console-mode thread that owns the FileSystemWatcher and polls the control files until
        /// IsRunning turns false.
        /// </summary>
        private Thread watcherThread;

        /// <summary>
        /// Keeps the watcher loop alive. It is set true when a console run starts and false when
        /// the run ends or fails; the loop then exits after its current five-second sleep.
        /// </summary>
        public bool IsRunning;

        /// <summary>
        /// Chooses between working on this host and going through the remote service. The console
        /// constructor sets it from the host argument; in the window, RadioRemote_Checked and
        /// RadioLocal_Checked set it.
        /// </summary>
        private bool isRemote;

        /// <summary>
        /// Backing field of choosenBackupPath. That property reads and writes it and raises the
        /// change notification.
        /// </summary>
        public string SelectedBackupPath = string.Empty;

        /// <summary>
        /// Backup ID returned by the service's SetBackup. Every GetFileList and GetNextFile call of
        /// the same run passes it back.
        /// </summary>
        public string RemoteBackupId = string.Empty;

        /// <summary>
        /// String obtained from the service's GenerateString at the start of a remote run and sent
        /// back inside the token request.
        /// </summary>
        private string sessionKey = string.Empty;

        /// <summary>
        /// Creates WCF clients and file stream clients. The interactive remote load replaces it
        /// with a fresh instance that reports status to ServiceFactory_Message and places its
        /// windows at WindowLeft and WindowTop.
        /// </summary>
        private BackupServiceClient serviceFactory = new BackupServiceClient();

        /// <summary>
        /// Filled by RenameBackupSettings. The key is the new path of each moved settings file and
        /// the value is the name of the backup folder it was moved into. A cleanly finished remote
        /// run passes each pair to DeleteOldBackups.
        /// </summary>
        private Dictionary<string, string> renamedSettings = new Dictionary<string, string>();

        /// <summary>
        /// Console-run flag read from the INI. When it is true, RunBackup prints the top-level
        /// folders whose files were all copied successfully.
        /// </summary>
        private bool reportFolders;

        /// <summary>
        /// Window position recorded by InitializeThreads and handed to the service factory, so its
        /// windows open relative to this one.
        /// </summary>
        public int WindowTop;

        /// <summary>
        /// Host of the last successful interactive connection. Connecting again to the same host
        /// makes LoadVirtualMachines mark it as locked.
        /// </summary>
        public string LastConnectedHost = string.Empty;

        public int WindowLeft;

        /// <summary>
        /// Stops the heartbeat loop when it is set false under HeartbeatLock. The loop reads it
        /// only before starting and after each sixty-second sleep, so it can keep running up to a
        /// minute after being cleared.
        /// </summary>
        public bool HeartbeatRunning = true;

        /// <summary>
        /// Guards HeartbeatRunning between the backup thread, which sets it, and the heartbeat
        /// thread, which reads it.
        /// </summary>
        public object HeartbeatLock = new object();
        public Thread HeartbeatThread;

        /// <summary>
        /// Collects failure messages of a remote run. It is recreated at the start of each run and
        /// printed at the end when the run failed without being aborted.
        /// </summary>
        private StringBuilder errorMessages = new StringBuilder();

        /// <summary>
        /// Instance context built by the console constructor with this window as the callback
        /// object. RunBackup reuses it when it reopens the client before streaming files.
        /// </summary>
        public InstanceContext CallbackContext;

        /// <summary>
        /// Backing field of operation. LoadVirtualMachines checks it for EditBackupSet to decide
        /// whether to reapply the stored selection.
        /// </summary>
        private BackupOperation operationValue;

        private string backupSetPathValue;

        private string backupHostNameValue;

        /// <summary>
        /// Native handle of the window that opened this one; Window_Closing posts a message to it.
        /// </summary>
        private IntPtr callingWindowValue;

        private string networkDomain;

        private string networkUser;

        private string networkPassword;

        private bool useCurrentCredentials;

        /// <summary>
        /// Host the service client is connected to. It is used to reopen clients and to pick the
        /// INI section in edit mode.
        /// </summary>
        private string connectedHost;

        /// <summary>
        /// Port used to reopen service clients. It comes from the INI, from port discovery, or from
        /// the service factory after an interactive connect.
        /// </summary>
        private int servicePort;

        public BackupWindow(BackupOperation type = BackupOperation.None, string LogFileGUID = "", string selectedServiceOrUser = "")
        {
            // Makes this window the binding source, so XAML paths such as loadedVMs and
            // choosenBackupPath resolve to its own properties.
            this.DataContext = this;
            // Credentials start empty, with current-credential use switched on. Edit mode or the
            // credentials dialog replaces these values later.
            this.SetNetworkDomain(string.Empty);
            this.SetNetworkUser(string.Empty);
            this.SetNetworkPassword(string.Empty);
            this.SetUseCurrentCredentials(true);
            // Subscribed before any loading, so events raised during loading already reach
            // HandleStatus. Window_Closing removes the handler, and a local RunBackup removes it
            // and adds it again to keep a single subscription.
            CommonLogic.Components.Logger.StatusEvent += new EventHandler<CommonLogic.Components.Logger.StatusEventArgs>(this.Logger_StatusEvent);
            this.statusId = CommonLogic.Components.Logger.getUniqueID("201461652");
            this.loadedVMs = new ObservableCollection<HyperVClass.VirtualMachine>();
            // Empty arguments leave backupHostName and backupSetPath unset instead of overwriting
            // them with empty strings.
            if ((selectedServiceOrUser.Length > 0))
            {
                this.backupHostName = selectedServiceOrUser;
            }
            if ((LogFileGUID.Length > 0))
            {
                this.backupSetPath = LogFileGUID;
            }
            // Captured here, on the thread that builds the window, for the Notify callbacks that
            // post back to it.
            this.synchronizationContext = SynchronizationContext.Current;
            try
            {
                // Set when HyperVClass.IsHyperVInstalled is false. The window then forces the
                // remote option and skips the automatic local load.
                bool loginViewShown = false;
                this.operation = type;
                this.SetConnectedHost(selectedServiceOrUser);
                // Console run: no controls are created, progress goes to the console, and
                // everything below runs synchronously inside the constructor.
                if ((type == BackupOperation.RunBackup))
                {
                    this.consoleMode = true;
                    this.IsRunning = true;
                    CommonLogic.Components.IniFile inif = new CommonLogic.Components.IniFile(this.backupSetPath);
                    string id;
                    string idString;
                    string[] cmd;
                    string getCurrentDirResult;
                    // Any named host other than the local marker is backed up through the remote
                    // service.
                    if ((((selectedServiceOrUser != "@@local@@") 
                                && (selectedServiceOrUser != string.Empty))))
                    {
                        // Integrity check of the stored machine list. The section's id value must
                        // equal the hex SHA-512 of that list encrypted with the log-file key,
                        // which is the value ButtonSave writes for remote hosts. On a mismatch the
                        // constructor prints an error and returns without connecting.
                        id = inif.IniReadVeryLongValue(("server.logFile." + selectedServiceOrUser), "id");
                        idString = StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(inif.IniReadLongValue(("server.logFile." + selectedServiceOrUser), "5359"), KeyCollector.RequestKey(KeyCollector.KeyType.logfileencryption))));
                        if ((id != idString))
                        {
                            Console.WriteLine("105999747" + Translator.GetTrad("5351"));
                            return;
                        }
                        if (((inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5393") 
                                    == "205577727")))
                        {
                            this.reportFolders = true;
                        }
                        // Optional advanced logging. A failing read is ignored, so a missing key
                        // does not stop the run.
                        try
                        {
                            if (((inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5425") 
                                        == "205577727")))
                            {
                                CommonLogic.Components.Logger.advancedLog = true;
                            }
                        }
                        catch
                        {
                        }
                        // A stored port that does not convert to an integer ends the run with the
                        // exception message.
                        try
                        {
                            this.SetServicePort(Convert.ToInt32(inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5403")));
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("105999747" + exc.Message);
                            return;
                        }
                        this.isRemote = true;
                        var message = new string[6];
                        message[0] = "195360043"; message[1] = Translator.GetTrad("5437"); message[2] = "85349823"; message[3] = selectedServiceOrUser; message[4] = "212967"; message[5] = this.GetServicePort().ToString();
                        Console.WriteLine(String.Concat(message));
                        // Callback context with this window as the duplex callback object. It is
                        // kept in CallbackContext so the streaming phase of RunBackup can reuse
                        // it.
                        this.CallbackContext = new InstanceContext(this);
                        try
                        {
                            // First connection attempt with the stored port. A failure falls
                            // through to port discovery below.
                            this.serviceClient = this.serviceFactory.OpenServiceClient(selectedServiceOrUser, this.GetServicePort().ToString(), this.CallbackContext, 1);
                        }
                        catch (Exception excep)
                        {
                            // Port discovery. A non-zero stored port first gets a console notice,
                            // then the service factory is asked for the host's port. A result of 0
                            // rethrows the original connection error, which the handler below
                            // reports before returning.
                            try
                            {
                                if ((this.GetServicePort() != 0))
                                {
                                    Console.WriteLine("195360043" + Translator.GetTrad("5417"));
                                }
                                ServiceLogic.ServiceHelper svchelp = new ServiceLogic.ServiceHelper();
                                this.SetServicePort(this.serviceFactory.GetServicePortNumber(selectedServiceOrUser, new InstanceContext(this)));
                                if ((this.GetServicePort() == 0))
                                {
                                    throw excep;
                                }
                            }
                            catch (Exception exceptionCallback)
                            {
                                Console.WriteLine("105999747" + Translator.GetTrad("5391") + "85349823" + selectedServiceOrUser.ToString());
                                cmd = new string[5];
                                cmd[0] = Translator.GetTrad("5391"); cmd[1] = "85349823"; cmd[2] = selectedServiceOrUser.ToString(); cmd[3] = "108708721"; cmd[4] = exceptionCallback.Message;
                                CommonLogic.Components.Logger.error(String.Concat(cmd));
                                return;
                            }
                            // A discovered port is written back to the set, so later runs connect
                            // with it directly.
                            inif.IniWriteValue(("server.logFile." + selectedServiceOrUser), "5403", this.GetServicePort().ToString());
                        }
                        // A non-empty result is an error text about the service. It is printed and
                        // logged, and the run stops.
                        getCurrentDirResult = this.serviceFactory.CheckServiceVersion(this.serviceClient, selectedServiceOrUser);
                        if ((getCurrentDirResult.Length != 0))
                        {
                            Console.WriteLine("105999747" + getCurrentDirResult);
                            CommonLogic.Components.Logger.error(("116837103" + getCurrentDirResult));
                            return;
                        }
                    }
                    else
                    {
                        // Local run: only the report-folders flag is read here. The port, the
                        // integrity check and the service connection do not apply.
                        if (((inif.IniReadValue("server.logFile.@@local@@", "5393") 
                                    == "205577727")))
                        {
                            this.reportFolders = true;
                        }
                        // Without the local virtualization role there is nothing to back up, so
                        // the process exits with code 0 after printing the message.
                        if (!HyperVClass.IsHyperVInstalled())
                        {
                            Console.WriteLine("105999747" + Translator.GetTrad("5449").Replace("#MACHINE#", "local host") + " " + Translator.GetTrad("5457"));
                            System.Environment.Exit(0);
                            return;
                        }
                    }
                    // Watcher thread. Watcher_Created handles newly created control files, and the
                    // loop also rescans every five seconds under FileWatchLock, so a file that
                    // arrives without an event is still handled. The thread ends once IsRunning is
                    // false.
                    this.watcherThread = new Thread(new ParameterizedThreadStart((state) =>
                    {
                        System.IO.FileSystemWatcher watcher = new FileSystemWatcher();
                        watcher.Path = WatchFolder;
                        watcher.Filter = "967213026";
                        watcher.NotifyFilter = (NotifyFilters.FileName | (NotifyFilters.LastWrite | NotifyFilters.LastAccess));
                        watcher.IncludeSubdirectories = false;
                        watcher.EnableRaisingEvents = true;
                        watcher.Created += new FileSystemEventHandler(Watcher_Created);
                        while (this.IsRunning)
                        {
                            System.Threading.Thread.Sleep(5000);
                            lock (FileWatchLock)
                            {
                                CheckControlFiles();
                            }
                        }
                        return;
                    }));
                    this.watcherThread.Start();
                    Console.WriteLine("109444801" + Translator.GetTrad("5473"));
                    // Synchronous load (go is false), so loadedVMs is complete before the stored
                    // selection is applied below.
                    this.ConnectAndLoad(false, selectedServiceOrUser, this.GetServicePort().ToString());
                    // All machines and their hdList disks are cleared first, so only entries named
                    // in the stored list end up enabled. observableHdList keeps the flags it was
                    // loaded with.
                    foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
                    {
                        vm.backupEnabled = false;
                        foreach (HyperVClass.VirtualHD hd in vm.hdList)
                        {
                            hd.enabledForBackup = false;
                        }
                    }
                    // Stored selection. The value is split on '|' into entries, and each entry on
                    // '.'; the first part is a machine GUID and any further parts are disk keys.
                    // The GUID enables the matching machine, and a disk is enabled when EncodeKey
                    // of its type, controller number and drive number appears among the parts. An
                    // entry without disk parts enables the machine but none of its disks, and a
                    // GUID missing from loadedVMs is ignored.
                    string configStr = inif.IniReadLongValue(("server.logFile." + selectedServiceOrUser), "5359");
                    char[] pipeSeparator = { '|' };
                    {
                        string[] configSplit = configStr.Split(pipeSeparator);
                        foreach (string str in configSplit)
                        {
                            string tmpStr = str;
                            char[] dotSeparator = { '.' };
                            string[] subStrSplit = tmpStr.Split(dotSeparator);
                            foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
                            {
                                if ((vm.GUID == subStrSplit[0]))
                                {
                                    vm.backupEnabled = true;
                                    if ((subStrSplit.Length <= 1))
                                    {
                                        break;
                                    }
                                    foreach (HyperVClass.VirtualHD hd in vm.hdList)
                                    {
                                        if (subStrSplit.Contains<string>(EncodeKey(hd.type.ToString() + "." + hd.controllerNumber.ToString() + "." + hd.driveNumber.ToString())))
                                        {
                                            hd.enabledForBackup = true;
                                        }
                                    }
                                    // observableHdList is matched on its own because the remote
                                    // branch of RunBackup copies it into a separate array, apart
                                    // from hdList.
                                    foreach (HyperVClass.VirtualHD hd in vm.observableHdList)
                                    {
                                        if (subStrSplit.Contains<string>(EncodeKey(hd.type.ToString() + "." + hd.controllerNumber.ToString() + "." + hd.driveNumber.ToString())))
                                        {
                                            hd.enabledForBackup = true;
                                        }
                                    }
                                    // A GUID matches at most one machine, so the search stops at
                                    // the first hit.
                                    break;
                                }
                            }
                        }
                        // Backup folder of the set. A trailing backslash is added so later
                        // concatenations land inside it.
                        string logFileFolder = inif.IniReadLongValue(("server.logFile." + selectedServiceOrUser), "5361");
                        if (!logFileFolder.EndsWith("\\"))
                        {
                            logFileFolder += "\\";
                        }
                        this.SetUseCurrentCredentials((inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5377") == "205577727"));
                        string networkShare = string.Empty;
                        {
                            string logfileUsername = string.Empty;
                            if ((this.GetUseCurrentCredentials() != true))
                            {
                                networkShare = inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5315").ToUpperInvariant();
                                string logfileNetworkUsername = inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5333");
                                string logfileNetworkPassword = PelvavioCryptoUtils.AES128_Decrypt(inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5307"), KeyCollector.RequestKey(KeyCollector.KeyType.networklogfileencryption));
                                if (logFileFolder.StartsWith("\\\\"))
                                {
                                    logfileUsername = logFileFolder.Substring(2);
                                    logfileUsername = logfileUsername.Substring(0, logfileUsername.IndexOf('\\'));
                                }
                                else
                                {
                                    logfileUsername = "localhost";
                                }
                                if ((networkShare.Length > 0))
                                {
                                    logfileNetworkUsername = ((networkShare + "\\") 
                                                + logfileNetworkUsername);
                                }
                                else
                                {
                                    logfileNetworkUsername = ("127.0.0.1\\" + logfileNetworkUsername);
                                }
                                string exitCode = PinvokeWindowsNetworking.connectToRemote(("\\\\" + logfileUsername), logfileNetworkUsername, logfileNetworkPassword);
                                if ((exitCode != null))
                                {
                                    Console.WriteLine("105999747" + exitCode);
                                    this.IsRunning = false;
                                    return;
                                }
                            }
                            // -1 marks a count that could not be read. RunBackup then leaves the
                            // retention of VssBackup unchanged.
                            this.backupsToKeep = -1;
                            try
                            {
                                if (this.isRemote)
                                {
                                    this.backupsToKeep = Convert.ToInt32(inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5395"));
                                }
                                else
                                {
                                    this.backupsToKeep = Convert.ToInt32(inif.IniReadValue("server.logFile.@@local@@", "5395"));
                                }
                            }
                            catch (Exception exce)
                            {
                                CommonLogic.Components.Logger.alert("185499829" + exce.Message);
                            }
                            try
                            {
                                // The folder is created when missing. A failure prints the error
                                // text with the folder and message filled in and stops the run.
                                if (!Directory.Exists(logFileFolder))
                                {
                                    Directory.CreateDirectory(logFileFolder);
                                }
                            }
                            catch (Exception excep)
                            {
                                this.IsRunning = false;
                                Console.WriteLine("105999747" + Translator.GetTrad("5327").Replace("#FOLDER#", logFileFolder).Replace("#ERROR#", excep.Message));
                                return;
                            }
                            // Remote runs write into the folder itself. Local runs use a fixed
                            // subpath under it, which the folder report in RunBackup strips again
                            // when printing paths.
                            if (this.isRemote)
                            {
                                this.choosenBackupPath = logFileFolder;
                            }
                            else
                            {
                                this.choosenBackupPath = (logFileFolder + "86362939");
                            }
                            // Runs the backup synchronously, then stops the watcher loop and, when
                            // custom credentials were used, disconnects the share opened above.
                            this.RunBackup(false);
                            this.IsRunning = false;
                            if ((this.GetUseCurrentCredentials() != true))
                            {
                                PinvokeWindowsNetworking.disconnectRemote(("\\\\" + logfileUsername));
                            }
                        }
                    }
                }
                // New set: builds the window, fills the localized captions, and starts an
                // automatic local load unless this machine cannot host virtual machines.
                if ((type == BackupOperation.NewBackupSet))
                {
                    this.InitializeComponent();
                    CommonLogic.Components.MachineInfo.checkFrameworkAndRedist();
                    // A top margin of 31 is the local layout, matching RadioLocal_Checked. The
                    // remote layout uses 62 to leave room for the server row.
                    this.GridVirtualMachines.Margin = new Thickness(0, 31, 0, 0);
                    this.ButtonClose.Focus();
                    this.ButtonStartBackup.IsEnabled = false;
                    this.ButtonClose.Content = Translator.GetTrad("5355");
                    this.ButtonSave.Content = "85349815";
                    this.LabelVirtualMachines.Content = (Translator.GetTrad("5301") + "212967");
                    this.LabelHost.Content = (Translator.GetTrad("5375") + "212967");
                    this.LabelStatus.Content = (Translator.GetTrad("5323") + "203074243");
                    this.ButtonBrowse.Content = Translator.GetTrad("5383");
                    this.ButtonCredentials.ToolTip = Translator.GetTrad("5381");
                    this.ButtonRefresh.Content = ("103380407" + Translator.GetTrad("5415") + "103380407");
                    this.LabelRetention.Content = Translator.GetTrad("5411");
                    this.CheckReportFolders.Content = Translator.GetTrad("5441");
                    this.ButtonConnect.ToolTip = Translator.GetTrad("5309");
                    this.ButtonSelectAll.ToolTip = Translator.GetTrad("5461");
                    this.ButtonSelectNone.ToolTip = Translator.GetTrad("5453");
                    this.RadioRemote.Content = Translator.GetTrad("5465");
                    this.RadioLocal.Content = Translator.GetTrad("5469");
                    this.LabelSource.Content = (Translator.GetTrad("5451") + "212967");
                    this.LabelServer.Content = Translator.GetTrad("5467");
                    this.LabelBackupName.Content = Translator.GetTrad("5459");
                    // Default port text, the same text TextPort_LostFocus restores when the box is
                    // left empty.
                    this.TextPort.Text = "5389";
                    this.BorderBusy.Visibility = System.Windows.Visibility.Hidden;
                    this.ProgressBusy.IsIndeterminate = false;
                    if (!HyperVClass.IsHyperVInstalled())
                    {
                        this.RadioLocal.IsEnabled = false;
                        this.RadioRemote.IsChecked = true;
                        loginViewShown = true;
                    }
                    if (!loginViewShown)
                    {
                        // Loads on the background thread. The server text is ignored while
                        // isRemote is false.
                        this.ConnectAndLoad(true, this.TextServer.Text, string.Empty);
                    }
                }
                // Edit set: the same captions as a new set, after which the stored values of one
                // INI section are read back into the controls.
                if ((type == BackupOperation.EditBackupSet))
                {
                    this.InitializeComponent();
                    this.ButtonClose.Focus();
                    this.ButtonStartBackup.IsEnabled = false;
                    this.ButtonClose.Content = Translator.GetTrad("5355");
                    this.ButtonSave.Content = "85349815";
                    this.LabelVirtualMachines.Content = (Translator.GetTrad("5301") + "212967");
                    this.LabelHost.Content = (Translator.GetTrad("5375") + "212967");
                    this.LabelStatus.Content = (Translator.GetTrad("5323") + "203074243");
                    this.ButtonBrowse.Content = Translator.GetTrad("5383");
                    this.ButtonCredentials.ToolTip = Translator.GetTrad("5381");
                    this.ButtonRefresh.Content = ("103380407" + Translator.GetTrad("5415") + "103380407");
                    this.LabelRetention.Content = Translator.GetTrad("5411");
                    this.CheckReportFolders.Content = Translator.GetTrad("5441");
                    this.ButtonConnect.ToolTip = Translator.GetTrad("5309");
                    this.ButtonSelectAll.ToolTip = Translator.GetTrad("5461");
                    this.ButtonSelectNone.ToolTip = Translator.GetTrad("5453");
                    this.RadioRemote.Content = Translator.GetTrad("5465");
                    this.RadioLocal.Content = Translator.GetTrad("5469");
                    this.LabelSource.Content = (Translator.GetTrad("5451") + "212967");
                    this.LabelServer.Content = Translator.GetTrad("5467");
                    this.LabelBackupName.Content = Translator.GetTrad("5459");
                    this.TextPort.Text = "5389";
                    this.BorderBusy.Visibility = System.Windows.Visibility.Hidden;
                    this.ProgressBusy.IsIndeterminate = false;
                    // Server and port boxes are disabled because the set belongs to one host.
                    // MarkHostLocked treats a disabled server box as a locked host.
                    this.TextServer.IsEnabled = false;
                    this.TextPort.IsEnabled = false;
                    this.isRemote = false;
                    // A named host selects the remote option. Setting RadioRemote.IsChecked raises
                    // RadioRemote_Checked, which also sets isRemote and clears loadedVMs.
                    if (((selectedServiceOrUser != "@@local@@") 
                                && (selectedServiceOrUser != string.Empty)))
                    {
                        this.isRemote = true;
                        this.RadioRemote.IsChecked = true;
                        this.TextServer.Text = selectedServiceOrUser;
                    }
                    else
                    {
                        if (!HyperVClass.IsHyperVInstalled())
                        {
                            this.RadioLocal.IsEnabled = false;
                            this.RadioRemote.IsChecked = true;
                            loginViewShown = true;
                        }
                        // The local case is normalised to the marker, so the INI section used
                        // below is server.logFile.@@local@@.
                        selectedServiceOrUser = "@@local@@";
                    }
                    if (!loginViewShown)
                    {
                        // The load runs on its own thread while the INI reads below continue on
                        // the UI thread. Because operation is EditBackupSet, LoadVirtualMachines
                        // reapplies the stored machine selection itself.
                        this.ConnectAndLoad(true, this.TextServer.Text, string.Empty);
                    }
                    // Each value is read in its own try block, so a missing or malformed key only
                    // raises an alert and the remaining values still load.
                    CommonLogic.Components.IniFile inif = new CommonLogic.Components.IniFile(this.backupSetPath);
                    try
                    {
                        this.storedBackupPath = inif.IniReadLongValue(("server.logFile." + selectedServiceOrUser), "5361");
                    }
                    catch (Exception exce)
                    {
                        CommonLogic.Components.Logger.alert("185500098" + exce.Message);
                    }
                    // Runs while TextUncPath is still empty. Assigning the stored path further
                    // down raises TextUncPath_TextChanged, which updates the button again.
                    this.UpdateCredentialsButton();
                    try
                    {
                        this.SetServicePort(Convert.ToInt32(inif.IniReadLongValue(("server.logFile." + selectedServiceOrUser), "5403")));
                    }
                    catch (Exception exce)
                    {
                        CommonLogic.Components.Logger.alert("185500124" + exce.Message);
                    }
                    try
                    {
                        // When the stored flag equals the value ButtonSave writes for an empty or
                        // special port box, the default port text is shown instead of the stored
                        // number.
                        string serviceState = inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5321");
                        if ((serviceState == "205577727"))
                        {
                            this.TextPort.Text = "5389";
                        }
                        else
                        {
                            this.TextPort.Text = this.GetServicePort().ToString();
                        }
                    }
                    catch (Exception exce)
                    {
                        CommonLogic.Components.Logger.alert("185500143" + exce.Message);
                    }
                    try
                    {
                        this.storedNetworkDomain = inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5315");
                    }
                    catch (Exception exce)
                    {
                        CommonLogic.Components.Logger.alert("185500143" + exce.Message);
                    }
                    try
                    {
                        this.storedNetworkUser = inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5333");
                    }
                    catch (Exception exce)
                    {
                        CommonLogic.Components.Logger.alert("185500105" + exce.Message);
                    }
                    try
                    {
                        this.storedNetworkPassword = inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5307");
                    }
                    catch (Exception exce)
                    {
                        CommonLogic.Components.Logger.alert("185500186" + exce.Message);
                    }
                    try
                    {
                        if (((inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5377") 
                                    == "205577727")))
                        {
                            this.storedUseCurrentCredentials = true;
                        }
                        else
                        {
                            this.storedUseCurrentCredentials = false;
                        }
                    }
                    catch (Exception exce)
                    {
                        CommonLogic.Components.Logger.alert("185500147" + exce.Message);
                    }
                    try
                    {
                        if (this.isRemote)
                        {
                            this.backupsToKeep = Convert.ToInt32(inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5395"));
                        }
                        else
                        {
                            this.backupsToKeep = Convert.ToInt32(inif.IniReadValue("server.logFile.@@local@@", "5395"));
                        }
                    }
                    catch (Exception exce)
                    {
                        CommonLogic.Components.Logger.alert("185499829" + exce.Message);
                    }
                    try
                    {
                        if (((inif.IniReadValue(("server.logFile." + selectedServiceOrUser), "5393") 
                                    == "205577727")))
                        {
                            this.storedReportFolders = true;
                        }
                        else
                        {
                            this.storedReportFolders = false;
                        }
                    }
                    catch (Exception exce)
                    {
                        CommonLogic.Components.Logger.alert("185500199" + exce.Message);
                    }
                    // Stored values replace the defaults only when non-empty. The password is
                    // decrypted with the network key before it is kept.
                    if ((this.storedBackupPath.Length > 0))
                    {
                        this.TextUncPath.Text = this.storedBackupPath;
                    }
                    if ((this.storedNetworkDomain.Length > 0))
                    {
                        this.SetNetworkDomain(this.storedNetworkDomain);
                    }
                    if ((this.storedNetworkUser.Length > 0))
                    {
                        this.SetNetworkUser(this.storedNetworkUser);
                    }
                    if ((this.storedNetworkPassword.Length > 0))
                    {
                        this.SetNetworkPassword(PelvavioCryptoUtils.AES128_Decrypt(this.storedNetworkPassword, KeyCollector.RequestKey(KeyCollector.KeyType.networklogfileencryption)));
                    }
                    this.SetUseCurrentCredentials(this.storedUseCurrentCredentials);
                    this.CheckReportFolders.IsChecked = this.storedReportFolders;
                    // Shows the retention count. If its read failed, backupsToKeep is still 0 at
                    // this point.
                    this.TextRetentionCount.Text = this.backupsToKeep.ToString();
                }
            }
            catch (Exception exception)
            {
                CommonLogic.Components.Logger.error("16184867" + exception.Message);
                Console.WriteLine("105999747" + exception.Message);
                this.IsRunning = false;
            }
        }

        public BackupOperation operation
        {
            get
            {
                return this.operationValue;
            }
            set
            {
                this.operationValue = value;
            }
        }

        /// <summary>
        /// The setter raises PropertyChanged so bindings pick up a replaced collection. The
        /// constructor assigns it before any handler can be attached.
        /// </summary>
        public ObservableCollection<HyperVClass.VirtualMachine> loadedVMs
        {
            get
            {
                return this.virtualMachines;
            }
            set
            {
                this.virtualMachines = value;
                this.RaisePropertyChanged("loadedVMs");
            }
        }

        /// <summary>
        /// Path of the INI file that holds the backup set; every IniFile in this class is opened on
        /// it.
        /// </summary>
        public string backupSetPath
        {
            get
            {
                return this.backupSetPathValue;
            }
            set
            {
                this.backupSetPathValue = value;
            }
        }

        /// <summary>
        /// Host passed to the constructor. RunBackup reopens the service client against it during a
        /// remote transfer.
        /// </summary>
        public string backupHostName
        {
            get
            {
                return this.backupHostNameValue;
            }
            set
            {
                this.backupHostNameValue = value;
            }
        }

        /// <summary>
        /// Handle of the calling window, the target of the message posted in Window_Closing.
        /// </summary>
        public IntPtr callingWindow
        {
            get
            {
                return this.callingWindowValue;
            }
            set
            {
                this.callingWindowValue = value;
            }
        }

        private string GetNetworkDomain()
        {
            return this.networkDomain;
        }

        private void SetNetworkDomain(string value)
        {
            this.networkDomain = value;
        }

        private string GetNetworkUser()
        {
            return this.networkUser;
        }

        private void SetNetworkUser(string value)
        {
            this.networkUser = value;
        }

        private string GetNetworkPassword()
        {
            return this.networkPassword;
        }

        private void SetNetworkPassword(string value)
        {
            this.networkPassword = value;
        }

        private bool GetUseCurrentCredentials()
        {
            return this.useCurrentCredentials;
        }

        private void SetUseCurrentCredentials(bool value)
        {
            this.useCurrentCredentials = value;
        }

        private string GetConnectedHost()
        {
            return this.connectedHost;
        }

        private void SetConnectedHost(string value)
        {
            this.connectedHost = value;
        }

        private int GetServicePort()
        {
            return this.servicePort;
        }

        private void SetServicePort(int value)
        {
            this.servicePort = value;
        }

        /// <summary>
        /// Backup destination. The setter raises PropertyChanged so bindings follow changes made in
        /// code, such as the trailing backslash that RunBackup removes.
        /// </summary>
        public string choosenBackupPath
        {
            get
            {
                return this.SelectedBackupPath;
            }
            set
            {
                this.SelectedBackupPath = value;
                this.RaisePropertyChanged("choosenBackupPath");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given property name when at least one handler is
        /// attached; with no handlers it does nothing.
        /// </summary>
        public void RaisePropertyChanged(string name)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Creates unstarted load and backup Thread objects for the next start and records the
        /// window position for the service factory's windows. Converting Left or Top throws when
        /// they are NaN, for example before the window has been placed; the recorded position then
        /// keeps its previous value.
        /// </summary>
        public void InitializeThreads()
        {
            this.loadThread = new Thread(new ThreadStart(this.LoadThreadProc));
            this.backupThread = new Thread(new ThreadStart(this.BackupThreadProc));
            try
            {
                this.WindowLeft = Convert.ToInt32(this.Left);
                this.WindowTop = Convert.ToInt32(this.Top);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills loadedVMs from this host or from the remote service. With logInit true it runs on
        /// the load thread: it connects the service first, shows the busy indicator, and marshals
        /// every control change through Dispatcher.Invoke. With logInit false it touches no
        /// controls, which the console path needs. In edit mode it ends by reapplying the stored
        /// selection.
        /// </summary>
        private void LoadVirtualMachines(bool logInit)
        {
            if (logInit)
            {
                this.BorderBusy.Dispatcher.Invoke(
                    (Action)(() =>
                    {
                        this.BorderBusy.Visibility = System.Windows.Visibility.Visible;
                    }));
                this.ProgressBusy.Dispatcher.Invoke(
                    (Action)(() =>
                    {
                        this.ProgressBusy.IsIndeterminate = true;
                    }));
            }
            RemotePortReader portReader;
            // Interactive remote connect. A new service factory reports its status to LabelStatus.
            // The port comes from TextPort and stays 0 when the text is not a number. The host
            // counts as locked when it equals the last connected host or when the server box is
            // disabled.
            if ((logInit && this.isRemote))
            {
                portReader = new RemotePortReader();
                portReader.Owner = this;
                this.serviceFactory = new BackupServiceClient();
                this.serviceFactory.AddStatusHandler(new EventHandler<BackupServiceClient.StatusMessageEventArgs>(this.ServiceFactory_Message));
                this.serviceFactory.useManualWindowPosition = true;
                this.serviceFactory.windowTop = this.WindowTop;
                this.serviceFactory.windowLeft = this.WindowLeft;
                portReader.RemotePort = 0;
                this.TextPort.Dispatcher.Invoke(new Action(portReader.ReadPortFromText));
                portReader.HostLocked = false;
                if (((this.LastConnectedHost != string.Empty) 
                            && (this.LastConnectedHost == this.selectedServer)))
                {
                    portReader.HostLocked = true;
                }
                this.TextServer.Dispatcher.Invoke(new Action(portReader.MarkHostLocked));
                // The client returned here is used for the rest of the load. A failed connection
                // shows up below as a null client or serviceConnected being false.
                this.serviceClient = this.serviceFactory.EnsureServiceConnection(this.selectedServer, new InstanceContext(this), portReader.RemotePort, portReader.HostLocked);
                portReader.RemotePort = 0;
                // When the connected port differs from the box, the box is updated to match; for
                // example, typing 0 and connecting shows the service's real port. Parse failures
                // in this step are ignored.
                try
                {
                    this.TextPort.Dispatcher.Invoke(new Action(portReader.ReadPortOrZero));
                    if (((this.serviceClient != null) 
                                && (portReader.RemotePort != Convert.ToInt32(this.serviceFactory.servicePort))))
                    {
                        this.TextPort.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                this.TextPort.Text = this.serviceFactory.servicePort;
                            }));
                    }
                }
                catch
                {
                }
                // Without a connection the spinner is hidden and the method returns with loadedVMs
                // still empty.
                if ((this.serviceFactory.serviceConnected == false || (this.serviceClient == null)))
                {
                    this.BorderBusy.Dispatcher.Invoke(
                        (Action)(() =>
                        {
                            this.BorderBusy.Visibility = System.Windows.Visibility.Hidden;
                        }));
                    this.ProgressBusy.Dispatcher.Invoke(
                        (Action)(() =>
                        {
                            this.ProgressBusy.IsIndeterminate = false;
                        }));
                    return;
                }
                // A successful connection records host and port for later reconnects and makes
                // this host the one that counts as locked next time.
                this.SetConnectedHost(this.selectedServer);
                this.SetServicePort(Convert.ToInt32(this.serviceFactory.servicePort));
                this.LastConnectedHost = this.GetConnectedHost();
            }
            if (logInit)
            {
                this.LabelStatus.Dispatcher.Invoke(
                    (Action)(() =>
                    {
                        this.LabelStatus.Content = (Translator.GetTrad("5323") + "203074243");
                    }));
            }
            this.hyperV = new HyperVClass();
            // Local listing: the disks of each machine are loaded from its configuration and
            // copied into observableHdList before the machine is added.
            if ((this.isRemote == false))
            {
                try
                {
                    CommonLogic.Components.Logger.message("231196983", CommonLogic.Const.ServiceEvent.Unknown, string.Empty);
                    List<HyperVClass.VirtualMachine> vmlist = this.hyperV.ListVMs();
                    if ((this.isRemote == false))
                    {
                        foreach (HyperVClass.VirtualMachine listedVm in vmlist)
                        {
                            VmListHandler vmHandler;
                            vmHandler = new VmListHandler();
                            vmHandler.Owner = this;
                            vmHandler.VirtualMachine = listedVm;
                            this.hyperV.LoadHDsFromFile(vmHandler.VirtualMachine);
                            vmHandler.VirtualMachine.LoadObservableHdList();
                            if (logInit)
                            {
                                // Interactive adds go through the dispatcher because an
                                // ObservableCollection bound to a WPF control must be changed on
                                // the UI thread. The console path adds directly.
                                this.TreeVirtualMachines.Dispatcher.Invoke(new Action(vmHandler.AddVirtualMachine));
                            }
                            else
                            {
                                this.loadedVMs.Add(vmHandler.VirtualMachine);
                            }
                        }
                    }
                    CommonLogic.Components.Logger.message("199992612", CommonLogic.Const.ServiceEvent.Unknown, string.Empty);
                    if (logInit)
                    {
                        this.ButtonStartBackup.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                this.ButtonStartBackup.IsEnabled = true;
                            }));
                    }
                }
                catch (Exception exeption)
                {
                    CommonLogic.Components.Logger.error(("180754612" + exeption.Message), CommonLogic.Const.ServiceEvent.Unknown, string.Empty);
                }
            }
            else
            {
                // Remote listing with up to three attempts. Each attempt gets a callback ID,
                // subscribes with it and lists the machines. A failure raises an alert with the
                // remaining count, closes the client, waits one second and reopens it. x goes 3,
                // 2, 1, and the failure that brings it to 0 is rethrown to the catch below.
                try
                {
                    int x;
                    bool callbackReceived;
                    HyperVClassSerializableVirtualMachine[] vms;
                    VmAddHandler vmAdder;
                    vmAdder = new VmAddHandler();
                    vmAdder.Owner = this;
                    x = 3;
                    callbackReceived = false;
                    string callbackID;
                    vms = null;
                    while ((callbackReceived == false && (x > 0)))
                    {
                        try
                        {
                            callbackID = this.serviceClient.GetUID("201461652");
                            this.serviceClient.Subscribe(callbackID);
                            vms = this.serviceClient.ListVMs(callbackID);
                            // The callback ID becomes statusId, so service events sent for this
                            // subscription pass the ID filter in NotifyEvent.
                            lock (this.statusId)
                            {
                                this.statusId = callbackID;
                            }
                            callbackReceived = true;
                        }
                        catch
                        {
                            x = (x - 1);
                            if ((x == 0))
                            {
                                throw;
                            }
                            CommonLogic.Components.Logger.alert(("185925324" + x.ToString()), CommonLogic.Const.ServiceEvent.Unknown, string.Empty);
                            try
                            {
                                this.serviceClient.Close();
                            }
                            catch
                            {
                            }
                            System.Threading.Thread.Sleep(1000);
                            this.serviceClient = this.serviceFactory.OpenServiceClient(this.GetConnectedHost(), this.GetServicePort().ToString(), new InstanceContext(this), 1);
                        }
                    }
                    if ((this.isRemote == true))
                    {
                        // Each service machine and both of its disk lists are copied field by
                        // field into new local objects. Each list keeps its own backup flags.
                        foreach (var vm in vms)
                        {
                            List<HyperVClass.VirtualHD> hdList = new List<HyperVClass.VirtualHD>();
                            ObservableCollection<HyperVClass.VirtualHD> observableHdList = new ObservableCollection<HyperVClass.VirtualHD>();
                            HyperVClass.VirtualHD tmpHD;
                            foreach (HyperVClassVirtualHD currentVHD in vm.hdList)
                            {
                                tmpHD = new HyperVClass.VirtualHD();
                                tmpHD.controllerNumber = currentVHD.controllerNumber;
                                tmpHD.driveNumber = currentVHD.driveNumber;
                                tmpHD.driveType = currentVHD.driveType;
                                tmpHD.enabledForBackup = currentVHD.enabledForBackup;
                                tmpHD.istanceID = currentVHD.istanceID;
                                tmpHD.parent = currentVHD.parent;
                                tmpHD.path = currentVHD.path;
                                tmpHD.type = currentVHD.type;
                                
                                hdList.Add(tmpHD);
                            }
                            foreach (HyperVClassVirtualHD currentVHD in vm.observableHdList)
                            {
                                tmpHD = new HyperVClass.VirtualHD();
                                tmpHD.controllerNumber = currentVHD.controllerNumber;
                                tmpHD.driveNumber = currentVHD.driveNumber;
                                tmpHD.driveType = currentVHD.driveType;
                                tmpHD.enabledForBackup = currentVHD.enabledForBackup;
                                tmpHD.istanceID = currentVHD.istanceID;
                                tmpHD.parent = currentVHD.parent;
                                tmpHD.path = currentVHD.path;
                                tmpHD.type = currentVHD.type;
                                
                                observableHdList.Add(tmpHD);
                            }
                            vmAdder.VirtualMachine = new HyperVClass.VirtualMachine();
                            vmAdder.VirtualMachine.backupEnabled = vm.backupEnabled;
                            vmAdder.VirtualMachine.Description = vm.Description;
                            vmAdder.VirtualMachine.generation = vm.generation;
                            vmAdder.VirtualMachine.GUID = vm.GUID;
                            vmAdder.VirtualMachine.hdList = hdList;
                            vmAdder.VirtualMachine.Name = vm.Name;
                            vmAdder.VirtualMachine.observableHdList = observableHdList;
                            vmAdder.VirtualMachine.PowerState = vm.PowerState;
                            vmAdder.VirtualMachine.settingsPath = vm.settingsPath;
                            vmAdder.VirtualMachine.snapshotPath = vm.snapshotPath;
                            vmAdder.VirtualMachine.usedWMI = vm.usedWMI;
                            vmAdder.VirtualMachine.XmlPath = vm.XmlPath;
                            if (logInit)
                            {
                                // vmAdder is reused for every machine. Dispatcher.Invoke waits for
                                // the add, so each call adds the machine just assigned before the
                                // next one replaces it.
                                this.TreeVirtualMachines.Dispatcher.Invoke(new Action(vmAdder.AddVirtualMachine));
                            }
                            else
                            {
                                this.loadedVMs.Add(vmAdder.VirtualMachine);
                            }
                            // The start button is enabled once at least one machine has been
                            // listed.
                            if (logInit)
                            {
                                this.ButtonStartBackup.Dispatcher.Invoke(
                                    (Action)(() =>
                                    {
                                        this.ButtonStartBackup.IsEnabled = true;
                                    }));
                            }
                        }
                    }
                }
                catch (Exception exeption)
                {
                    CommonLogic.Components.Logger.error(CommonLogic.Components.Translator.GetTrad("904941") + "108708721" + exeption.Message, CommonLogic.Const.ServiceEvent.Unknown, string.Empty);
                    if (logInit)
                    {
                        System.Windows.MessageBox.Show(("186456311" + exeption.Message));
                    }
                }
            }
            if (logInit)
            {
                this.BorderBusy.Dispatcher.Invoke(
                    (Action)(() =>
                    {
                        this.BorderBusy.Visibility = System.Windows.Visibility.Hidden;
                    }));
                this.ProgressBusy.Dispatcher.Invoke(
                    (Action)(() =>
                    {
                        this.ProgressBusy.IsIndeterminate = false;
                    }));
            }
            // Edit mode: the selection stored in the set's section for this host is reapplied,
            // parsed the same way as in the console constructor. The save button and the tree are
            // then refreshed on the UI thread.
            if (((this.operation == BackupOperation.EditBackupSet)))
            {
                foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
                {
                    vm.backupEnabled = false;
                    foreach (HyperVClass.VirtualHD hd in vm.hdList)
                    {
                        hd.enabledForBackup = false;
                    }
                }
                {
                    CommonLogic.Components.IniFile inif = new CommonLogic.Components.IniFile(this.backupSetPath);
                    string configStr = inif.IniReadLongValue(("server.logFile." + (this.isRemote ? this.GetConnectedHost() : "@@local@@")), "5359");
                    char[] pipeSeparator = { '|' };
                    {
                        string[] configSplit = configStr.Split(pipeSeparator);
                        foreach (string str in configSplit)
                        {
                            string tmpStr = str;
                            char[] dotSeparator = { '.' };
                            string[] subStrSplit = tmpStr.Split(dotSeparator);
                            foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
                            {
                                if ((vm.GUID == subStrSplit[0]))
                                {
                                    vm.backupEnabled = true;
                                    if ((subStrSplit.Length <= 1))
                                    {
                                        break;
                                    }
                                    foreach (HyperVClass.VirtualHD hd in vm.hdList)
                                    {
                                        if (subStrSplit.Contains<string>(EncodeKey(hd.type.ToString() + "." + hd.controllerNumber.ToString() + "." + hd.driveNumber.ToString())))
                                        {
                                            hd.enabledForBackup = true;
                                        }
                                    }
                                    foreach (HyperVClass.VirtualHD hd in vm.observableHdList)
                                    {
                                        if (subStrSplit.Contains<string>(EncodeKey(hd.type.ToString() + "." + hd.controllerNumber.ToString() + "." + hd.driveNumber.ToString())))
                                        {
                                            hd.enabledForBackup = true;
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                        this.ButtonSave.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                this.RefreshSaveButton();
                            }));
                        this.TreeVirtualMachines.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                this.TreeVirtualMachines.Items.Refresh();
                            }));
                    }
                }
            }
        }

        /// <summary>
        /// Status handler of the service factory. StatusLabelUpdater carries the message to
        /// LabelStatus on the UI thread.
        /// </summary>
        private void ServiceFactory_Message(object sender, BackupServiceClient.StatusMessageEventArgs e)
        {
            StatusLabelUpdater updater;
            updater = new StatusLabelUpdater();
            updater.EventArgs = e;
            updater.Owner = this;
            this.LabelStatus.Dispatcher.Invoke(new Action(updater.ShowMessage));
        }

        /// <summary>
        /// Backs up the enabled machines of loadedVMs. aservice is true when the window starts the
        /// run on backupThread and false in the console constructor; it decides whether the
        /// incremental option is read and whether the start button is enabled again. Local runs
        /// hand the machines to VssBackup. Remote runs ask the service to back them up and then
        /// receive every produced file over a stream into choosenBackupPath.
        /// </summary>
        private void RunBackup(bool aservice)
        {
            string logFolderTemp;
            string tempstr52;
            string LogDate;
            string vmGUID;
            long size;
            string filePathAndName;
            System.IO.Stream fileData;
            // Copy is the default. The incremental type is used only in window runs with
            // RadioIncremental checked, and that check is read on the UI thread.
            VssBackupType bkType = VssBackupType.Copy;
            if ((this.isRemote == false))
            {
                CommonLogic.Components.Logger.message("231196967", CommonLogic.Const.ServiceEvent.Unknown, string.Empty);
                try
                {
                    if (aservice)
                    {
                        this.RadioIncremental.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                if ((this.RadioIncremental.IsChecked.HasValue && (this.RadioIncremental.IsChecked == true)))
                                {
                                    CommonLogic.Components.Logger.alert("2004156643", CommonLogic.Const.ServiceEvent.Unknown, string.Empty);
                                    bkType = VssBackupType.Incremental;
                                }
                            }));
                    }
                    // A machine is queued only when backupEnabled is set and at least one hdList
                    // disk is differential, because the flag turns false on the first such disk.
                    // Other enabled machines, including those without disks, get a console message
                    // instead.
                    List<HyperVClass.VirtualMachine> vms = new List<HyperVClass.VirtualMachine>();

                    foreach (HyperVClass.VirtualMachine i_vm in this.loadedVMs)
                    {
                        {
                            if ((i_vm.backupEnabled == true))
                            {
                                bool hasDiffDisks = true;
                                foreach (var i_hd in i_vm.hdList)
                                {
                                    if ((i_hd.driveType == HyperVClass.VirtualHD.DriveType.Differential))
                                    {
                                        hasDiffDisks = false;
                                        break;
                                    }
                                }
                                if (hasDiffDisks == false)
                                {
                                    vms.Add(i_vm);
                                }
                                else
                                {
                                    Console.WriteLine(("105999747" + i_vm.Name + "108708721" + CommonLogic.Components.Translator.GetTrad("5257")));
                                }
                            }
                        }
                    }
                    {
                        // One trailing backslash is removed; for example, C:\bk\ becomes C:\bk.
                        if (this.choosenBackupPath.EndsWith("\\"))
                        {
                            this.choosenBackupPath = this.choosenBackupPath.Substring(0, (this.choosenBackupPath.Length - 1));
                        }
                        // A new ID for this run is given to VssBackup so its log events carry it.
                        // The handler is removed before it is added again to keep a single
                        // subscription; removing a handler that is not attached has no effect.
                        this.statusId = CommonLogic.Components.Logger.getUniqueID("41529476");
                        BackupWindow.VssBackup.UID = this.statusId;
                        CommonLogic.Components.Logger.StatusEvent -= new EventHandler<CommonLogic.Components.Logger.StatusEventArgs>(this.Logger_StatusEvent);
                        CommonLogic.Components.Logger.StatusEvent += new EventHandler<CommonLogic.Components.Logger.StatusEventArgs>(this.Logger_StatusEvent);
                        this.completedFiles = 0;
                        this.transferredBytes = 0;
                        this.currentFileName = string.Empty;
                        if ((this.backupsToKeep != -1))
                        {
                            BackupWindow.VssBackup.backupToSave = this.backupsToKeep;
                        }
                        // backupHyperV is called only when at least one machine qualified. The ID
                        // is released afterwards in both cases.
                        if ((vms.Count > 0))
                        {
                            BackupWindow.VssBackup.backupHyperV(vms, this.choosenBackupPath, bkType, true);
                        }
                        CommonLogic.Components.Logger.killUniqueID(this.statusId);
                        // Folder report. Directories of successful files are candidates, and
                        // directories of failed files are removed from them; a failed directory
                        // with exactly two backslashes also removes its parent. Remaining
                        // candidates with exactly one backslash are printed under the backup path
                        // with the local subpath removed. For example, a success in A\B and a
                        // failure in A\B\C leave nothing to print.
                        if ((this.reportFolders == true))
                        {
                            {
                                List<string> topFolders = new List<string>();
                                List<string> folderToSkip = new List<string>();
                                string temp = string.Empty;
                                foreach (KeyValuePair<string, bool> currentFile in BackupWindow.VssBackup.localBackupFileList)
                                {
                                    temp = System.IO.Path.GetDirectoryName(currentFile.Key);
                                    if ((currentFile.Value == true))
                                    {
                                        if ((topFolders.Contains(temp) == false))
                                        {
                                            topFolders.Add(temp);
                                        }
                                    }
                                    else
                                    {
                                        if ((folderToSkip.Contains(temp) == false))
                                        {
                                            folderToSkip.Add(temp);
                                        }
                                    }
                                }
                                foreach (string currentSkipping in folderToSkip)
                                {
                                    if (topFolders.Contains(currentSkipping))
                                    {
                                        topFolders.Remove(currentSkipping);
                                    }
                                    if ((CommonLogic.Components.StringHelper.CountOccurence(currentSkipping, '\\') == 2))
                                    {
                                        try
                                        {
                                            topFolders.Remove(currentSkipping.Substring(0, currentSkipping.LastIndexOf('\\')));
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                foreach (string currentFolder in topFolders)
                                {
                                    if ((CommonLogic.Components.StringHelper.CountOccurence(currentFolder, '\\') == 1))
                                    {
                                        Console.WriteLine(("64337178{0}" + System.IO.Path.Combine(this.choosenBackupPath.Replace("86362939", string.Empty), currentFolder)));
                                    }
                                }
                            }
                        }
                        // Summary line with the completed file count and the transferred bytes
                        // that HandleStatus gathered.
                        Console.WriteLine(("199992502{0}85175141{1}" + (this.completedFiles.ToString() + ("164869051" + this.transferredBytes.ToString()))));
                    }
                }
                catch (Exception exception)
                {
                    if (aservice)
                    {
                        this.ButtonStartBackup.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                this.ButtonStartBackup.IsEnabled = true;
                            }));
                    }
                    if ((!aservice))
                    {
                        Console.WriteLine(("105999747" + exception.Message));
                    }
                    if ((BackupWindow.VssBackup.aborted == false))
                    {
                        CommonLogic.Components.Logger.error(("200861303" + exception.Message));
                    }
                    CommonLogic.Components.Logger.killUniqueID(this.statusId);
                    return;
                }
            }
            else
            {

                // Remote run. The error list is reset and a session string is obtained from the
                // service. The callback ID comes from a token built from that string and from
                // EncodingKeyProvider bytes decoded with the default code page.
                this.errorMessages = new StringBuilder();
                string callbackID = string.Empty;
                this.sessionKey = this.serviceClient.GenerateString();
                string keyText = System.Text.Encoding.Default.GetString(EncodingKeyProvider.ute());
                callbackID = Token.DecodeToken(this.serviceClient.GetToken(Token.CallServiceForToken(keyText, this.sessionKey)));
                {
                    // Heartbeat thread. While HeartbeatRunning is true and the current client is
                    // neither Closed nor Faulted, it sends statusId every sixty seconds. A failed
                    // send closes the client, opens a new one to backupHostName and subscribes
                    // again, so the serviceClient field can change underneath the backup code.
                    this.HeartbeatThread = new System.Threading.Thread(
                       () =>
                       {
                           bool running;
                           lock (this.HeartbeatLock)
                           {
                               running = this.HeartbeatRunning;
                           }
                           while (((running == true) && ((this.serviceClient.State != CommunicationState.Closed) && (this.serviceClient.State != CommunicationState.Faulted))))
                           {
                               try
                               {
                                   this.serviceClient.SendBeat(this.statusId);
                               }
                               catch
                               {
                                   this.serviceClient.Close();
                                   this.serviceClient = this.serviceFactory.OpenServiceClient(this.backupHostName, this.GetServicePort().ToString(), new InstanceContext(this), 20);
                                   this.serviceClient.Subscribe(this.statusId);
                               }
                               System.Threading.Thread.Sleep(60000);
                               lock (this.HeartbeatLock)
                               {
                                   running = this.HeartbeatRunning;
                               }
                           }
                       }
                    );
                }
                // The flag is set before starting, so a run that follows one which cleared it
                // still gets a heartbeat.
                lock (this.HeartbeatLock)
                {
                    this.HeartbeatRunning = true;
                }
                // As a background thread it does not keep the process alive while it sleeps
                // between beats.
                this.HeartbeatThread.SetApartmentState(ApartmentState.STA);
                this.HeartbeatThread.IsBackground = true;
                this.HeartbeatThread.Start();
                // Two specific callback results are treated as failure. The exception leaves
                // RunBackup after the heartbeat has already been started.
                if (((callbackID == "12:ERROR6") 
                            || (callbackID == "198917457")))
                {
                    throw new Exception(CommonLogic.Components.Translator.GetTrad("21:ERROR7"));
                }
                {
                    // Enabled machines are counted to size the array sent to the service; vmCount2
                    // is then reset and reused as the fill index.
                    int vmCount2 = 0;
                    foreach (HyperVClass.VirtualMachine i_vm2 in this.loadedVMs)
                    {
                        if ((i_vm2.backupEnabled == true))
                        {
                            vmCount2 = (vmCount2 + 1);
                        }
                    }
                    HyperVClassVirtualMachine[] vms2;
                    vms2 = new HyperVClassVirtualMachine[vmCount2];
                    vmCount2 = 0;
                    foreach (HyperVClass.VirtualMachine i_vm2 in this.loadedVMs)
                    {
                        {
                            if ((i_vm2.backupEnabled == true))
                            {
                                bool hasDiffDisks = true;
                                foreach (var i_hd in i_vm2.hdList)
                                {
                                    if ((i_hd.driveType == HyperVClass.VirtualHD.DriveType.Differential))
                                    {
                                        hasDiffDisks = false;
                                        break;
                                    }
                                }
                                // Same disk test as in the local path: machines without a
                                // differential disk in hdList are reported and left out.
                                if (hasDiffDisks == true)
                                {
                                    Console.WriteLine(("105999747" + i_vm2.Name + "108708721" + CommonLogic.Components.Translator.GetTrad("5257")));
                                }
                                else
                                {
                                    // Only disks enabled for backup are sent. Each list is counted
                                    // first, then an array of that size is allocated and filled;
                                    // hdList feeds hdList and observableHdList feeds
                                    // observableHdList of the service object.
                                    int hdCount2 = 0;
                                    foreach (HyperVClass.VirtualHD i_hd in i_vm2.hdList)
                                    {
                                        if ((i_hd.enabledForBackup == true))
                                        {
                                            hdCount2 = (hdCount2 + 1);
                                        }
                                    }
                                    HyperVClassVirtualHD[] hds2;
                                    hds2 = new HyperVClassVirtualHD[hdCount2];
                                    hdCount2 = 0;
                                    HyperVClassVirtualHD hd2;
                                    foreach (HyperVClass.VirtualHD i_hd in i_vm2.hdList)
                                    {
                                        {
                                            if ((i_hd.enabledForBackup == true))
                                            {
                                                hd2 = new HyperVClassVirtualHD();
                                                hd2.controllerNumber = i_hd.controllerNumber;
                                                hd2.driveNumber = i_hd.driveNumber;
                                                hd2.driveType = i_hd.driveType;
                                                hd2.enabledForBackup = true;
                                                hd2.istanceID = i_hd.istanceID;
                                                hd2.parent = i_hd.parent;
                                                hd2.path = i_hd.path;
                                                hd2.type = i_hd.type;
                                                hds2[hdCount2] = hd2;
                                                hdCount2 = (hdCount2 + 1);
                                            }
                                        }
                                    }
                                    hdCount2 = 0;
                                    foreach (HyperVClass.VirtualHD i_hd in i_vm2.observableHdList)
                                    {
                                        if ((i_hd.enabledForBackup == true))
                                        {
                                            hdCount2 = (hdCount2 + 1);
                                        }
                                    }
                                    HyperVClassVirtualHD[] hds3;
                                    hds3 = new HyperVClassVirtualHD[hdCount2];
                                    hdCount2 = 0;
                                    foreach (HyperVClass.VirtualHD i_hd in i_vm2.observableHdList)
                                    {
                                        {
                                            if ((i_hd.enabledForBackup == true))
                                            {
                                                hd2 = new HyperVClassVirtualHD();
                                                hd2.controllerNumber = i_hd.controllerNumber;
                                                hd2.driveNumber = i_hd.driveNumber;
                                                hd2.driveType = i_hd.driveType;
                                                hd2.enabledForBackup = true;
                                                hd2.istanceID = i_hd.istanceID;
                                                hd2.parent = i_hd.parent;
                                                hd2.path = i_hd.path;
                                                hd2.type = i_hd.type;
                                                hds3[hdCount2] = hd2;
                                                hdCount2 = (hdCount2 + 1);
                                            }
                                        }
                                    }
                                    HyperVClassVirtualMachine vm2;
                                    vm2 = new HyperVClassVirtualMachine();
                                    vm2.backupEnabled = true;
                                    vm2.Description = i_vm2.Description;
                                    vm2.generation = i_vm2.generation;
                                    vm2.GUID = i_vm2.GUID;
                                    vm2.Name = i_vm2.Name;
                                    vm2.PowerState = i_vm2.PowerState;
                                    vm2.settingsPath = i_vm2.settingsPath;
                                    vm2.snapshotPath = i_vm2.snapshotPath;
                                    vm2.usedWMI = i_vm2.usedWMI;
                                    vm2.XmlPath = i_vm2.XmlPath;
                                    vm2.hdList = hds2;
                                    vm2.observableHdList = hds3;
                                    vms2[vmCount2] = vm2;
                                    vmCount2 = (vmCount2 + 1);
                                }
                            }
                        }
                    }
                    // No machine qualified, so the run ends with a message after the client is
                    // closed.
                    if ((vmCount2 == 0))
                    {
                        Console.WriteLine("231196989");
                        try
                        {
                            this.serviceClient.Close();
                        }
                        catch
                        {
                        }
                        return;
                    }
                    try
                    {
                        // Starts the remote backup. The returned ID names this backup in every
                        // later file call; a failure is logged and printed and ends the run.
                        this.RemoteBackupId = this.serviceClient.SetBackup(vms2, this.statusId);
                    }
                    catch (Exception exc)
                    {
                        CommonLogic.Components.Logger.error(("2003121" + exc.Message));
                        Console.WriteLine(("105999747" + CommonLogic.Components.Translator.GetTrad("21:ERROR7") + "108708721" + exc.Message));
                        try
                        {
                            this.serviceClient.Close();
                        }
                        catch
                        {
                        }
                        return;
                    }
                    lock (this.remoteBackupGuid)
                    {
                        this.remoteBackupGuid = this.RemoteBackupId;
                    }
                    logFolderTemp = string.Empty;
                    GUIDSetting guid;
                    guid = new GUIDSetting();
                    vmGUID = string.Empty;
                    filePathAndName = string.Empty;
                    size = 0;
                    LogDate = string.Empty;
                    fileData = null;
                    tempstr52 = string.Empty;
                    string actualfilePathAndName = string.Empty;
                    bool cryptoOk = true;
                    guid.Guid = this.RemoteBackupId;
                    CommonLogic.Components.PathParser pp = new CommonLogic.Components.PathParser();
                    // The client is closed and reopened before the file list is requested, then
                    // closed and reopened again with CallbackContext before streaming. Each time
                    // it subscribes again with statusId so callbacks keep reaching this window.
                    try
                    {
                        this.serviceClient.Close();
                    }
                    catch
                    {
                    }
                    this.serviceClient = this.serviceFactory.OpenServiceClient(this.backupHostName, this.GetServicePort().ToString(), new InstanceContext(this), 20);
                    this.serviceClient.Subscribe(this.statusId);
                    SingleVMFileInfo[] fileList;
                    fileList = this.serviceClient.GetFileList(callbackID, this.RemoteBackupId);
                    // A missing or empty file list means nothing was produced, and the run ends
                    // with a message.
                    if (((fileList == null) 
                                || (fileList.Length == 0)))
                    {
                        try
                        {
                            this.serviceClient.Close();
                        }
                        catch
                        {
                        }
                        Console.WriteLine("231196989");
                        return;
                    }
                    try
                    {
                        this.serviceClient.Close();
                    }
                    catch
                    {
                    }
                    this.serviceClient = this.serviceFactory.OpenServiceClient(this.backupHostName, this.GetServicePort().ToString(), this.CallbackContext, 1);
                    this.serviceClient.Subscribe(this.statusId);
                    ServiceFileStreamClient stream;
                    stream = this.serviceFactory.CreateFileStreamClient(this.GetConnectedHost(), this.GetServicePort());
                    List<SingleVMFileInfo> files;
                    files = fileList.OfType<SingleVMFileInfo>().ToList();
                    // List entries whose path starts with the machine name get the leading name
                    // and backslash replaced and are passed through ParsePath. They are later
                    // compared with tempstr52 as files arrive.
                    foreach (SingleVMFileInfo file in files)
                    {
                        if (file.filePathAndName.StartsWith(file.VMName))
                        {
                            file.filePathAndName = pp.ParsePath(file.filePathAndName.Replace((file.VMName + "\\"), (file.VMName + "86362939")));
                        }
                    }
                    try
                    {
                        // Requests the first file. The out values give the name, size, target
                        // subfolder, a status marker, the machine GUID and the data stream. A
                        // failure here ends the run and stops the heartbeat.
                        stream.GetNextFile(this.RemoteBackupId, callbackID, out filePathAndName, out size, out logFolderTemp, out LogDate, out vmGUID, out fileData);
                    }
                    catch (Exception exce)
                    {
                        CommonLogic.Components.Logger.error(("185928250" + exce.Message));
                        Console.WriteLine(("105999747" + CommonLogic.Components.Translator.GetTrad("22:ERROR8")));
                        try
                        {
                            this.serviceClient.Close();
                        }
                        catch
                        {
                        }
                        lock (this.HeartbeatLock)
                        {
                            this.HeartbeatRunning = false;
                        }
                        return;
                    }
                    // Entry of the machine whose files are being received. It is marked successful
                    // until one of its files fails, and its result event is sent when the GUID
                    // changes and again after the loop.
                    SingleVMFileInfo tmpSingleVMFileInfo = null;
                    foreach (SingleVMFileInfo singleVMFileInfo in files)
                    {
                        if ((singleVMFileInfo.VMGUID == vmGUID))
                        {
                            tmpSingleVMFileInfo = singleVMFileInfo;
                            tmpSingleVMFileInfo.success = true;
                            break;
                        }
                    }
                    bool errorOccourred = false;
                    Dictionary<string, string> foundVMSettings = new Dictionary<string, string>();
                    // Receives files until LogDate holds one of two end markers; the checks after
                    // the loop treat the first as normal completion and the second as failure. An
                    // abort seen at the top of an iteration stops the loop.
                    if ((fileData != null))
                    {
                        while (((LogDate != "231196977") 
                                    && (LogDate != "198917457")))
                        {
                            if ((BackupWindow.VssBackup.aborted == true))
                            {
                                break;
                            }
                            // Replaced by the FileStream below. The finally block closes whichever
                            // stream the variable holds.
                            System.IO.Stream outputStream = new System.IO.MemoryStream();
                            ProgressStream progressFileData;
                            // Wrapping the source makes ProgressStream_ProgressChanged run during
                            // reads, where a pause blocks and an abort closes the stream.
                            // currentFileSize is the divisor for its percentage.
                            progressFileData = new ProgressStream(fileData);
                            this.currentFileSize = size;
                            progressFileData.setMsToWait(5000);
                            progressFileData.ProgressChanged += new EventHandler<System.ComponentModel.ProgressChangedEventArgs>(this.ProgressStream_ProgressChanged);
                            // XML files go to a fixed location under the backup path and ignore
                            // the subfolder sent with them.
                            if (filePathAndName.ToUpperInvariant().EndsWith("XML"))
                            {
                                actualfilePathAndName = pp.ParsePath((this.choosenBackupPath + "109061940"));
                                logFolderTemp = string.Empty;
                            }
                            else
                            {
                                // For other files, the first segment of logFolderTemp names the
                                // machine folder. When it differs from the previous one,
                                // VirtualMachineChange and FilenameChanged events are logged for
                                // the console. The segment is then stripped, so VM1\Virtual Hard
                                // Disks\ leaves Virtual Hard Disks\ as the subfolder.
                                if (filePathAndName.ToUpperInvariant().EndsWith("VMCX"))
                                {
                                    foundVMSettings.Add(filePathAndName.ToUpperInvariant().Replace("VMCX", string.Empty), logFolderTemp.Substring(0, logFolderTemp.IndexOf('\\')));
                                }
                                if ((pp.VM != null))
                                {
                                    if ((pp.VM != logFolderTemp.Substring(0, logFolderTemp.IndexOf('\\'))))
                                    {
                                        CommonLogic.Components.Logger.message(logFolderTemp.Substring(0, logFolderTemp.IndexOf('\\')), CommonLogic.Const.ServiceEvent.VirtualMachineChange, this.statusId);
                                        pp.VM = logFolderTemp.Substring(0, logFolderTemp.IndexOf('\\'));
                                        actualfilePathAndName = pp.ParsePath((this.choosenBackupPath + "86362939"));
                                        CommonLogic.Components.Logger.message(actualfilePathAndName, CommonLogic.Const.ServiceEvent.FilenameChanged, this.statusId);
                                    }
                                    else
                                    {
                                        pp.VM = logFolderTemp.Substring(0, logFolderTemp.IndexOf('\\'));
                                        actualfilePathAndName = pp.ParsePath((this.choosenBackupPath + "86362939"));
                                    }
                                }
                                else
                                {
                                    CommonLogic.Components.Logger.message(logFolderTemp.Substring(0, logFolderTemp.IndexOf('\\')), CommonLogic.Const.ServiceEvent.VirtualMachineChange, this.statusId);
                                    pp.VM = logFolderTemp.Substring(0, logFolderTemp.IndexOf('\\'));
                                    actualfilePathAndName = pp.ParsePath((this.choosenBackupPath + "86362939"));
                                    CommonLogic.Components.Logger.message(actualfilePathAndName, CommonLogic.Const.ServiceEvent.FilenameChanged, this.statusId);
                                }
                                logFolderTemp = logFolderTemp.Substring((logFolderTemp.IndexOf('\\') + 1));
                            }
                            try
                            {
                                // Both the target folder and the target file must resolve inside
                                // choosenBackupPath. A name such as ..\..\x fails the check and is
                                // handled like any other failure to open the target.
                                if (!IsInsideFolder(this.choosenBackupPath, (actualfilePathAndName + logFolderTemp)) 
                                            || !IsInsideFolder(this.choosenBackupPath, (actualfilePathAndName + (logFolderTemp + filePathAndName))))
                                {
                                    throw new System.IO.IOException(("Invalid file path: " + (logFolderTemp + filePathAndName)));
                                }
                                if ((System.IO.Directory.Exists((actualfilePathAndName + logFolderTemp)) == false))
                                {
                                    System.IO.Directory.CreateDirectory((actualfilePathAndName + logFolderTemp));
                                }
                                // FileMode.Create replaces a file with the same name that is
                                // already there.
                                outputStream = new System.IO.FileStream((actualfilePathAndName + (logFolderTemp + filePathAndName)), System.IO.FileMode.Create, System.IO.FileAccess.Write);
                            }
                            catch (Exception exce)
                            {
                                CommonLogic.Components.Logger.error(("185926688" + exce.Message));
                                errorOccourred = true;
                                tmpSingleVMFileInfo.success = false;
                                this.errorMessages.AppendLine(exce.Message);
                                try
                                {
                                    progressFileData.Close();
                                }
                                catch
                                {
                                }
                                break;
                            }
                            // These events reach HandleStatus, which records the file name and
                            // prints the opening line in console mode.
                            CommonLogic.Components.Logger.message(filePathAndName, CommonLogic.Const.ServiceEvent.ActualFile, this.statusId);
                            CommonLogic.Components.Logger.message(string.Empty, CommonLogic.Const.ServiceEvent.OpeningFile, this.statusId);
                            try
                            {
                                try
                                {
                                    byte[] buffer;
                                    int count;
                                    buffer = new byte[65535];
                                    // Copies in 65535-byte chunks until Read returns 0. Each read
                                    // can raise progress events that pause the thread or abort the
                                    // transfer.
                                    count = progressFileData.Read(buffer, 0, buffer.Length);
                                    while ((count > 0))
                                    {
                                        outputStream.Write(buffer, 0, count);
                                        count = progressFileData.Read(buffer, 0, buffer.Length);
                                    }
                                    try
                                    {
                                        // Marks the list entry for this file as successful.
                                        // Settings files match by bare name, and other files by
                                        // their path relative to the backup folder plus subfolder
                                        // and name. An exception during this matching sets
                                        // cryptoOk false, which later skips the check that every
                                        // entry succeeded.
                                        foreach (SingleVMFileInfo singleVMFileInfo in files)
                                        {
                                            if (filePathAndName.EndsWith("vmcx"))
                                            {
                                                tempstr52 = filePathAndName;
                                            }
                                            else
                                            {
                                                tempstr52 = (actualfilePathAndName.Replace(this.choosenBackupPath, string.Empty) + (logFolderTemp + filePathAndName));
                                            }
                                            if ((singleVMFileInfo.filePathAndName == tempstr52))
                                            {
                                                singleVMFileInfo.success = true;
                                                break;
                                            }
                                        }
                                    }
                                    catch (Exception exce)
                                    {
                                        cryptoOk = false;
                                        CommonLogic.Components.Logger.alert(("185928110" + exce.Message));
                                    }
                                    // In console mode HandleStatus adds this size to
                                    // transferredBytes and counts the file as completed.
                                    CommonLogic.Components.Logger.message(this.currentFileSize.ToString(), CommonLogic.Const.ServiceEvent.ActualFileSize, this.statusId);
                                    CommonLogic.Components.Logger.message(filePathAndName, CommonLogic.Const.ServiceEvent.FileCompleted, this.statusId);
                                }
                                catch (Exception exce)
                                {
                                    if ((BackupWindow.VssBackup.aborted == true))
                                    {
                                        continue;
                                    }
                                    string errmessage = exce.Message;
                                    if ((exce.InnerException != null))
                                    {
                                        errmessage = (errmessage + (" " + exce.InnerException));
                                    }
                                    CommonLogic.Components.Logger.error((filePathAndName + ("164869051" + errmessage)));
                                    errorOccourred = true;
                                    tmpSingleVMFileInfo.success = false;
                                    this.errorMessages.AppendLine(exce.Message);
                                    throw exce;
                                }
                            }
                            finally
                            {
                                try
                                {
                                    outputStream.Close();
                                }
                                catch
                                {
                                }
                                try
                                {
                                    fileData.Close();
                                }
                                catch
                                {
                                }
                            }
                            // Requests the next file. A failure is recorded and leaves the loop,
                            // and the checks after it then report the run as failed.
                            try
                            {
                                stream.GetNextFile(this.RemoteBackupId, callbackID, out filePathAndName, out size, out logFolderTemp, out LogDate, out vmGUID, out fileData);
                            }
                            catch (Exception exce)
                            {
                                CommonLogic.Components.Logger.error(("185928250" + exce.Message));
                                Console.WriteLine(("105999747" + CommonLogic.Components.Translator.GetTrad("22:ERROR8")));
                                errorOccourred = true;
                                tmpSingleVMFileInfo.success = false;
                                this.errorMessages.AppendLine(exce.Message);
                                break;
                            }
                            // When the next file belongs to a different machine (settings entries
                            // are skipped), the previous machine's result is logged and tracking
                            // moves to the new entry, which starts as successful.
                            foreach (SingleVMFileInfo singleVMFileInfo in files)
                            {
                                if (singleVMFileInfo.filePathAndName.EndsWith("vmcx"))
                                {
                                    continue;
                                }
                                if ((singleVMFileInfo.VMGUID == vmGUID))
                                {
                                    if ((tmpSingleVMFileInfo.VMGUID != singleVMFileInfo.VMGUID))
                                    {
                                        CommonLogic.Components.Logger.message((tmpSingleVMFileInfo.VMName + (tmpSingleVMFileInfo.success ? "219898082" : "232361219")), CommonLogic.Const.ServiceEvent.VirtualMachineResult, this.statusId);
                                        tmpSingleVMFileInfo = singleVMFileInfo;
                                        tmpSingleVMFileInfo.success = true;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    // After the loop the client is closed and the heartbeat is told to stop.
                    // Unless the run was aborted, the last machine's result is logged.
                    try
                    {
                        this.serviceClient.Close();
                    }
                    catch
                    {
                    }
                    lock (this.HeartbeatLock)
                    {
                        this.HeartbeatRunning = false;
                    }
                    if ((BackupWindow.VssBackup.aborted == false))
                    {
                        CommonLogic.Components.Logger.message((tmpSingleVMFileInfo.VMName + (tmpSingleVMFileInfo.success ? "219898082" : "232361219")), CommonLogic.Const.ServiceEvent.VirtualMachineResult, this.statusId);
                    }
                    // Moves the renamed settings files into their backup folders. A false result
                    // or an exception marks the run as failed.
                    bool backupXmlsRenamed = false;
                    try
                    {
                        backupXmlsRenamed = this.RenameBackupSettings(this.choosenBackupPath, pp.GetCurrentTime("172908051"));
                    }
                    catch (Exception exce)
                    {
                        errorOccourred = true;
                        CommonLogic.Components.Logger.error(("16276529" + exce.Message));
                        this.errorMessages.AppendLine(exce.Message);
                    }
                    if (backupXmlsRenamed == false)
                    {
                        errorOccourred = true;
                    }
                    // Any list entry not marked successful fails the run, but this check runs only
                    // when the per-file matching raised no exception.
                    if ((cryptoOk == true))
                    {
                        foreach (SingleVMFileInfo singleVMFileInfo in files)
                        {
                            if ((singleVMFileInfo.success == false))
                            {
                                errorOccourred = true;
                                break;
                            }
                        }
                    }
                    // Clean finish: old backups are pruned once per moved settings file, then the
                    // optional folder report is printed and the summary follows. The report works
                    // as in the local path but uses the file list and does not strip a subpath. An
                    // exception switches LogDate to the failure marker so the block below runs.
                    if (((LogDate == "231196977") 
                                && (errorOccourred == false)))
                    {
                        try
                        {
                            foreach (System.Collections.Generic.KeyValuePair<string, string> currentVmSettings in this.renamedSettings)
                            {
                                BackupWindow.VssBackup.backupToSave = this.backupsToKeep;
                                BackupWindow.VssBackup.DeleteOldBackups(this.choosenBackupPath, currentVmSettings.Value, currentVmSettings.Key);
                            }
                            if ((this.reportFolders == true))
                            {
                                List<string> topFolders = new List<string>();
                                List<string> folderToSkip = new List<string>();
                                string temp = string.Empty;
                                foreach (SingleVMFileInfo currentFile in files)
                                {
                                    temp = System.IO.Path.GetDirectoryName(currentFile.filePathAndName);
                                    if ((currentFile.success == true))
                                    {
                                        if ((topFolders.Contains(temp) == false))
                                        {
                                            topFolders.Add(temp);
                                        }
                                    }
                                    else
                                    {
                                        if ((folderToSkip.Contains(temp) == false))
                                        {
                                            folderToSkip.Add(temp);
                                        }
                                    }
                                }
                                foreach (string currentSkipping in folderToSkip)
                                {
                                    if (topFolders.Contains(currentSkipping))
                                    {
                                        topFolders.Remove(currentSkipping);
                                    }
                                    if ((CommonLogic.Components.StringHelper.CountOccurence(currentSkipping, '\\') == 2))
                                    {
                                        try
                                        {
                                            topFolders.Remove(currentSkipping.Substring(0, currentSkipping.LastIndexOf('\\')));
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                foreach (string currentFolder in topFolders)
                                {
                                    if ((CommonLogic.Components.StringHelper.CountOccurence(currentFolder, '\\') == 1))
                                    {
                                        Console.WriteLine(("64337178{0}" + System.IO.Path.Combine(this.choosenBackupPath, currentFolder)));
                                    }
                                }
                            }
                            Console.WriteLine(("199992502{0}85175141{1}" + (this.completedFiles.ToString() + ("164869051" + this.transferredBytes.ToString()))));
                        }
                        catch (Exception exce)
                        {
                            CommonLogic.Components.Logger.error(("16168135" + exce.Message));
                            LogDate = "198917457";
                            errorOccourred = true;
                            this.errorMessages.AppendLine(exce.Message);
                        }
                    }
                    // Failed or aborted run. The backup folders are searched for an XML named by
                    // one of the listed GUIDs under the current time folder, and in the first
                    // match a file of that folder has "/binary/low/" replaced by "/binary/high/".
                    // If that file is missing, the search moves on to the next folder. Afterwards
                    // the abort notice, the collected errors or a generic error is printed,
                    // followed by the summary.
                    if ((((LogDate == "198917457") 
                                || (errorOccourred == true)) 
                                || (BackupWindow.VssBackup.aborted == true)))
                    {
                        if ((files.Count > 0))
                        {
                            List<string> vmGUIDList;
                            vmGUIDList = new List<string>();
                            foreach (SingleVMFileInfo file in files)
                            {
                                if ((vmGUIDList.Contains(file.VMGUID) == false))
                                {
                                    vmGUIDList.Add(file.VMGUID);
                                }
                            }
                            {
                                string currentTimeString = pp.GetCurrentTime("172908051");
                                {
                                    bool searchCompleted = false;
                                    foreach (string mainPath in System.IO.Directory.GetDirectories(this.choosenBackupPath))
                                    {
                                        if ((searchCompleted == true))
                                        {
                                            break;
                                        }
                                        string[] logDirs = null;
                                        try
                                        {
                                            logDirs = System.IO.Directory.GetFiles(System.IO.Path.Combine(mainPath, currentTimeString), "*.xml");
                                        }
                                        catch
                                        {
                                        }
                                        if ((logDirs != null))
                                        {
                                            foreach (string xmlFile in logDirs)
                                            {
                                                string tmpSubStr = xmlFile.Substring((xmlFile.LastIndexOf('\\') + 1));
                                                // The XML name without its four-character extension
                                                // must be one of the collected GUIDs.
                                                if (vmGUIDList.Contains(tmpSubStr.Substring(0, (tmpSubStr.Length - 4))))
                                                {
                                                    string logFilePath = (xmlFile.Substring(0, xmlFile.LastIndexOf('\\')) 
                                                                + "86363221");
                                                    if ((System.IO.File.Exists(logFilePath) == false))
                                                    {
                                                        break;
                                                    }
                                                    System.Text.StringBuilder settingsSb = new System.Text.StringBuilder();
                                                    bool errorReadingFile = false;
                                                    try
                                                    {
                                                        using (System.IO.StreamReader reader = new System.IO.StreamReader(logFilePath))
                                                        {
                                                            string fileText = reader.ReadToEnd();
                                                            settingsSb.Append(fileText.Replace("/binary/low/", "/binary/high/"));
                                                        }
                                                    }
                                                    catch (Exception exce)
                                                    {
                                                        CommonLogic.Components.Logger.alert(("170911556" + exce.Message));
                                                        errorReadingFile = true;
                                                    }
                                                    if ((errorReadingFile == false))
                                                    {
                                                        try
                                                        {
                                                            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(logFilePath))
                                                            {
                                                                writer.Write(settingsSb.ToString());
                                                            }
                                                        }
                                                        catch (Exception exce)
                                                        {
                                                            CommonLogic.Components.Logger.alert(("170911334" + exce.Message));
                                                        }
                                                    }
                                                    searchCompleted = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if ((BackupWindow.VssBackup.aborted == true))
                        {
                            Console.WriteLine(("195360043" + CommonLogic.Components.Translator.GetTrad("38:ERROR23")));
                        }
                        else
                        {
                            if ((this.errorMessages.Length > 0))
                            {
                                Console.WriteLine(("105999747" + this.errorMessages.ToString()));
                            }
                            else
                            {
                                Console.WriteLine(("105999747" + CommonLogic.Components.Translator.GetTrad("39:ERROR24")));
                            }
                        }
                        Console.WriteLine(("199992502{0}85175141{1}" + (this.completedFiles.ToString() + ("164869051" + this.transferredBytes.ToString()))));
                    }
                }
            }
            // Window runs get the start button back on the UI thread.
            if ((aservice == true))
            {
                this.ButtonStartBackup.Dispatcher.Invoke(
                    (Action)(() =>
                    {
                        this.ButtonStartBackup.IsEnabled = true;
                    }));
            }
        }

        /// <summary>
        /// Resolves both paths with GetFullPath, which removes . and .. segments and anchors
        /// relative paths at the current directory. It then compares them case-insensitively
        /// against the base with a trailing separator added. The separator keeps C:\bk from
        /// accepting C:\bk2\f, while C:\bk\vm\f passes. Invalid path characters make GetFullPath
        /// throw to the caller.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string basePath = System.IO.Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                basePath += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves each *.renamed settings file from the folder built from mainFolder, a fixed
        /// subpath and logFileFolder into the backup folder whose logFileFolder subfolder holds a
        /// matching XML, and records each move in renamedSettings. Returns true only when every
        /// file found was moved, after deleting a fixed subtree of mainFolder; with no renamed
        /// files that holds at once. File.Move throws when the target exists, and RunBackup counts
        /// that as a failure.
        /// </summary>
        private bool RenameBackupSettings(string mainFolder, string logFileFolder)
        {
            this.renamedSettings = new Dictionary<string, string>();
            string[] tmpNewFiles = System.IO.Directory.GetFiles((mainFolder + ("174661797" + logFileFolder)), "*.renamed");
            int filesRenamed = 0;
            foreach (string newFile in tmpNewFiles)
            {
                string purgedNewFile = newFile.Substring((newFile.LastIndexOf('\\') + 1));
                // The key has ".vmcx.renamed" removed, but its length comes from the name before
                // removal, so it keeps the first (length − 17) characters. For example, a
                // 30-character name yields 13. Names shorter than 17 characters make Substring
                // throw.
                purgedNewFile = purgedNewFile.Replace(".vmcx.renamed", string.Empty).Substring(0, (purgedNewFile.Length - 17));
                bool foundFile = false;
                // Searches the backup folders in order. Folders without the logFileFolder
                // subfolder are skipped, and the first XML whose name minus ".xml" equals the key
                // wins.
                foreach (string oldFolder in System.IO.Directory.GetDirectories(mainFolder))
                {
                    if ((foundFile == true))
                    {
                        break;
                    }
                    string[] tmpOldFiles = null;
                    try
                    {
                        tmpOldFiles = System.IO.Directory.GetFiles(System.IO.Path.Combine(oldFolder, logFileFolder), "*.xml");
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (string oldFile in tmpOldFiles)
                    {
                        string purgedOldFile = oldFile.Substring((oldFile.LastIndexOf('\\') + 1));
                        if ((string.Compare(purgedNewFile, purgedOldFile.Substring(0, (purgedOldFile.Length - 4))) == 0))
                        {
                            System.IO.File.Move(newFile, (oldFolder + ("\\" + logFileFolder + "983296")));
                            foundFile = true;
                            filesRenamed = filesRenamed + 1;
                            this.renamedSettings.Add((oldFolder + ("\\" + logFileFolder + "983296")), oldFolder.Substring((oldFolder.LastIndexOf('\\') + 1)));
                            break;
                        }
                    }
                }
            }
            if ((filesRenamed == tmpNewFiles.Length))
            {
                System.IO.Directory.Delete((mainFolder + "174661713"), true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the transfer thread during reads. A pending pause blocks it on pauseSemaphore
        /// until a resume or an abort releases it, then clears paused; an abort closes the stream.
        /// Progress uses integer arithmetic, so 50000 of 200000 bytes gives 25. A size of 0 throws,
        /// which is caught, and 0 is reported.
        /// </summary>
        private void ProgressStream_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            if ((BackupWindow.VssBackup.paused == true))
            {
                CommonLogic.Components.Logger.message(string.Empty, CommonLogic.Const.ServiceEvent.Paused, this.statusId);
                BackupWindow.VssBackup.pauseSemaphore.WaitOne();
                BackupWindow.VssBackup.paused = false;
                CommonLogic.Components.Logger.message(string.Empty, CommonLogic.Const.ServiceEvent.Resumed, this.statusId);
            }
            if ((BackupWindow.VssBackup.aborted == true))
            {
                ((ProgressStream)(sender)).Close();
                return;
            }
            ProgressStream senderStream = (ProgressStream)sender;
            double progress = 0;
            try
            {
                progress = ((senderStream.Position * 100) / this.currentFileSize);
            }
            catch
            {
            }
            CommonLogic.Components.Logger.triggerEvent(CommonLogic.Const.ServiceEvent.TransferProgress, this.statusId, string.Empty, progress);
        }

        /// <summary>
        /// FileSystemWatcher handler. It takes the same lock as the polling loop, so the two never
        /// scan at once.
        /// </summary>
        private static void Watcher_Created(object sender, System.IO.FileSystemEventArgs e)
        {
            lock (FileWatchLock)
            {
                CheckControlFiles();
            }
        }

        /// <summary>
        /// Reads the control files in WatchFolder and acts on them. Abort deletes all three files,
        /// sets aborted and releases the semaphore so a paused transfer wakes. Pause and resume
        /// together cancel out: both are deleted and nothing else changes. Pause alone sets paused,
        /// which ProgressStream_ProgressChanged turns into a wait, and resume alone releases that
        /// wait. The flags are gathered before any deletion, so an abort found together with a
        /// resume releases a second time.
        /// </summary>
        private static void CheckControlFiles()
        {
            bool GoAbort = false;
            bool Paused = false;
            bool Resume = false;
            string[] files = System.IO.Directory.GetFiles(WatchFolder, "967213026");
            foreach (string file in files)
            {
                if (file.EndsWith("LOGABORT"))
                {
                    GoAbort = true;
                }
                if (file.EndsWith("LOGRESUME"))
                {
                    Resume = true;
                }
                if (file.EndsWith("LOGPAUSED"))
                {
                    Paused = true;
                }
            }
            if ((GoAbort == true))
            {
                DeleteControlFile("LOGABORT");
                DeleteControlFile("LOGRESUME");
                DeleteControlFile("LOGPAUSED");
                BackupWindow.VssBackup.aborted = true;
                try
                {
                    BackupWindow.VssBackup.pauseSemaphore.Release();
                }
                catch
                {
                }
            }
            if ((Paused == true))
            {
                if ((Resume == true))
                {
                    DeleteControlFile("LOGRESUME");
                    DeleteControlFile("LOGPAUSED");
                    return;
                }
                DeleteControlFile("LOGPAUSED");
                BackupWindow.VssBackup.paused = true;
            }
            if ((Resume == true))
            {
                DeleteControlFile("LOGRESUME");
                BackupWindow.VssBackup.pauseSemaphore.Release();
            }
        }

        /// <summary>
        /// Errors such as a file that no longer exists are ignored.
        /// </summary>
        private static void DeleteControlFile(string fileName)
        {
            try
            {
                System.IO.File.Delete((BackupWindow.WatchFolder + ("\\" + fileName)));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Detaches this window from Logger events and releases its status ID before posting
        /// message 1093 to the calling window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            CommonLogic.Components.Logger.StatusEvent -= new EventHandler<CommonLogic.Components.Logger.StatusEventArgs>(this.Logger_StatusEvent);
            CommonLogic.Components.Logger.killUniqueID(this.statusId);
            NativeMethods.PostMessage(new System.Runtime.InteropServices.HandleRef(null, this.callingWindow), 1093u, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Logger raises events for every ID; only this window's current statusId is handled.
        /// </summary>
        private void Logger_StatusEvent(object sender, CommonLogic.Components.Logger.StatusEventArgs e)
        {
            if ((e.IdString == this.statusId))
            {
                this.HandleStatus(e);
            }
        }

        /// <summary>
        /// Turns one status event into a console line in console mode, or into a control update
        /// otherwise. Control updates go through Dispatcher.Invoke because events arrive on logger
        /// or service threads. The console counters are kept here as well. Unknown events raise an
        /// alert, and any exception is logged.
        /// </summary>
        private void HandleStatus(CommonLogic.Components.Logger.StatusEventArgs e)
        {
            try
            {
                switch (e.Status)
                {
                    case CommonLogic.Const.ServiceEvent.StatusMessage:
                        if (this.consoleMode)
                        {
                            Console.WriteLine("195360043" + Translator.GetTrad(e.ErrorText));
                        }
                        else
                        {
                            this.LabelProgress.Dispatcher.Invoke(
                                (Action)(() =>
                                {
                                    this.LabelProgress.Content = Translator.GetTrad(e.ErrorText);
                                }));
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.TransferProgress:
                        if (this.consoleMode)
                        {
                            // Progress line with the completed file count, bytes so far, current
                            // file name and percentage.
                            Console.WriteLine(("185503571" + this.completedFiles.ToString() + "164869051" + this.transferredBytes.ToString() + "164869051" + this.currentFileName + "164869051" + e.Progress.ToString()));
                        }
                        else
                        {
                            this.ProgressBackup.Dispatcher.Invoke(
                                (Action)(() =>
                                {
                                    this.ProgressBackup.Value = e.Progress;
                                }));
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.Error:
                        if (this.consoleMode)
                        {
                            Console.WriteLine("105999747" + Translator.GetTrad(e.ErrorText));
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(("186428483" + Translator.GetTrad(e.ErrorText)));
                        }
                        // Errors are logged as well, with a prefix that shows whether they came
                        // from the console or the window.
                        CommonLogic.Components.Logger.error(((this.consoleMode ? "206050099" : "18340891") + Translator.GetTrad(e.ErrorText)));
                        break;
                    case CommonLogic.Const.ServiceEvent.FileCompleted:
                        if (this.consoleMode)
                        {
                            // The line prints the count before this file, and the counter is
                            // incremented afterwards.
                            Console.WriteLine(("185503571" + this.completedFiles.ToString() + ("164869051" + this.transferredBytes.ToString()) + ("164869051" + this.currentFileName + "200211453")));
                            this.completedFiles = (this.completedFiles + 1);
                            Console.WriteLine(("200209733" + e.ErrorText + ("164869051" + this.currentFileSizeText)));
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.FileFailed:
                        if (this.consoleMode)
                        {
                            Console.WriteLine(("164869109" + Translator.GetTrad(e.ErrorText)));
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.ActualFileSize:
                        // A size text that is not a number is ignored, leaving the byte total
                        // unchanged.
                        if (this.consoleMode)
                        {
                            try
                            {
                                this.currentFileSizeText = e.ErrorText;
                                this.transferredBytes = (this.transferredBytes + Convert.ToInt64(e.ErrorText));
                            }
                            catch
                            {
                            }
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.ActualFile:
                        if (this.consoleMode)
                        {
                            this.currentFileName = e.ErrorText;
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.OpeningFile:
                        if (this.consoleMode)
                        {
                            Console.WriteLine(("185503571" + this.completedFiles.ToString() + ("164869051" + this.transferredBytes.ToString()) + ("164869051" + this.currentFileName + "233513147")));
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.Paused:
                        if (this.consoleMode)
                        {
                            Console.WriteLine("201432719");
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.Resumed:
                        if (this.consoleMode)
                        {
                            Console.WriteLine("198566511");
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.ResumeButtonPressed:
                        if (this.consoleMode)
                        {
                            Console.WriteLine("203061089");
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.VirtualMachineChange:
                        if (this.consoleMode)
                        {
                            this.currentVmName = e.ErrorText;
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.FilenameChanged:
                        if (this.consoleMode)
                        {
                            Console.WriteLine(("23694906" + this.currentVmName + "164869051" + e.ErrorText));
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.VirtualMachineResult:
                        if (this.consoleMode)
                        {
                            Console.WriteLine(("36497548" + e.ErrorText));
                        }
                        break;
                    case CommonLogic.Const.ServiceEvent.ServiceStopped:
                        if (this.consoleMode)
                        {
                            Console.WriteLine("36497548" + Translator.GetTrad(e.ErrorText));
                        }
                        else
                        {
                            // In the window a stopped service is reported with an error dialog;
                            // the console prints the translated reason instead.
                            System.Windows.MessageBox.Show(Translator.GetTrad("21:ERROR7"), Translator.GetTrad("39:ERROR24"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                        }
                        break;
                    default:
                        CommonLogic.Components.Logger.alert("221170471169" + e.Status.ToString() + ("107737304" + e.IdString));
                        break;
                }
            }
            catch (Exception exeption)
            {
                CommonLogic.Components.Logger.error(("107737753" + exeption.Message));
            }
        }

        /// <summary>
        /// Tries FolderPicker and falls back to the WinForms folder dialog if the picker throws;
        /// cancelling returns without changes. After a folder is chosen, the save button is enabled
        /// only when at least one machine is selected.
        /// </summary>
        private void ButtonBrowse_Click(object sender, RoutedEventArgs e)
        {
            string choosenPath = string.Empty;
            try
            {
                FolderPicker picker = new FolderPicker();
                picker.SetFolderMode(true);
                PickerResult result = picker.ShowPicker();
                if ((result != PickerResult.Ok))
                {
                    return;
                }
                choosenPath = picker.GetSelectedPath();
            }
            catch (Exception)
            {
                CommonLogic.Components.Logger.alert("203363192", CommonLogic.Const.ServiceEvent.Unknown, string.Empty);
                System.Windows.Forms.FolderBrowserDialog fileDialog = new System.Windows.Forms.FolderBrowserDialog();
                fileDialog.Description = "231120955";
                fileDialog.ShowDialog();
                // An empty selected path is treated as a cancel.
                if ((fileDialog.SelectedPath == string.Empty))
                {
                    return;
                }
                choosenPath = fileDialog.SelectedPath;
            }
            if ((choosenPath.Length > 0))
            {
                this.choosenBackupPath = choosenPath;
                bool ok = false;
                foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
                {
                    if (vm.backupEnabled)
                    {
                        ok = true;
                        break;
                    }
                }
                if (ok)
                {
                    this.ButtonSave.IsEnabled = true;
                }
                else
                {
                    this.ButtonSave.IsEnabled = false;
                }
            }
            this.UpdateCredentialsButton();
        }

        /// <summary>
        /// The credentials button applies only to UNC paths with something after the two
        /// backslashes; a bare \\ or a drive path disables it.
        /// </summary>
        private void UpdateCredentialsButton()
        {
            if (((this.TextUncPath.Text.StartsWith("\\\\") 
                        && (this.TextUncPath.Text.Length > 2))))
            {
                this.ButtonCredentials.IsEnabled = true;
            }
            else
            {
                this.ButtonCredentials.IsEnabled = false;
            }
        }

        /// <summary>
        /// Disabled first so the backup cannot be started twice; RunBackup enables it again when
        /// finished. InitializeThreads supplies a thread object that has not been started yet.
        /// </summary>
        private void ButtonStartBackup_Click(object sender, RoutedEventArgs e)
        {
            this.ButtonStartBackup.IsEnabled = false;
            this.InitializeThreads();
            this.backupThread.SetApartmentState(ApartmentState.STA);
            this.backupThread.IsBackground = true;
            this.backupThread.Start();
        }

        /// <summary>
        /// Clears the list, prepares new threads and, in remote mode, records the server. With go
        /// true the load runs on the STA background thread. Otherwise LoadVirtualMachines(false)
        /// runs synchronously without touching controls, as the console path requires.
        /// </summary>
        [HandleProcessCorruptedStateExceptions()]
        private void ConnectAndLoad(bool go, string server, string port)
        {
            this.loadedVMs.Clear();
            this.InitializeThreads();
            if (this.isRemote)
            {
                this.selectedServer = server;
            }
            if (go)
            {
                this.loadThread.SetApartmentState(ApartmentState.STA);
                this.loadThread.IsBackground = true;
                this.loadThread.Start();
            }
            else
            {
                this.LoadVirtualMachines(false);
            }
        }

        /// <summary>
        /// An address of this machine entered in remote mode first switches to the local option,
        /// whose Checked handler clears isRemote, so the load lists local machines.
        /// </summary>
        private void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            if (((this.isRemote 
                        && NetworkHelper.IsLocalIpAddress(this.TextServer.Text))))
            {
                this.RadioLocal.IsChecked = true;
            }
            this.ConnectAndLoad(true, this.TextServer.Text, string.Empty);
        }

        /// <summary>
        /// Service callback. The log write is posted to the captured context together with a prefix
        /// from ResourceStrings.
        /// </summary>
        public void NotifyStatus(string message)
        {
            this.synchronizationContext.Post(
                (state) =>
                {
                    CommonLogic.Components.Logger.message(ResourceStrings.xzs(-1037812196) + message, CommonLogic.Const.ServiceEvent.Unknown, string.Empty);
                }, this.statusId);
        }

        /// <summary>
        /// Service callback. AlertNotifier carries the message, and the alert is written on the
        /// captured context.
        /// </summary>
        public void NotifyAlert(string message)
        {
            AlertNotifier notifier = new AlertNotifier();
            notifier.Message = message;
            this.synchronizationContext.Post(new SendOrPostCallback(notifier.ShowAlert), this.statusId);
        }

        /// <summary>
        /// Service callback. ErrorNotifier carries the message, and the error is logged on the
        /// captured context.
        /// </summary>
        public void NotifyError(string message)
        {
            ErrorNotifier notifier = new ErrorNotifier();
            notifier.Message = message;
            this.synchronizationContext.Post(new SendOrPostCallback(notifier.ShowError), this.statusId);
        }

        /// <summary>
        /// Service callback for progress and status. Events for other IDs are dropped. Matching
        /// events go to HandleStatus on the callback thread, which dispatches control updates
        /// itself, and an empty callback is then posted to the captured context.
        /// </summary>
        public void NotifyEvent(CommonLogic.Const.ServiceEvent status, string uniqueId = "", string message = "", float progress = 0f)
        {
            if ((uniqueId == this.statusId))
            {
                this.HandleStatus(new CommonLogic.Components.Logger.StatusEventArgs(status, progress, uniqueId, message));
                this.synchronizationContext.Post((state) => { }, this.statusId);
            }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Replaces two fixed substrings of a disk key with ResourceStrings values. ButtonSave and
        /// both selection parsers apply it to the same type.controller.drive text, so saved keys
        /// and compared keys agree.
        /// </summary>
        private string EncodeKey(string strng)
        {
            return strng.Replace("164869051", ResourceStrings.xzs(-1037817710)).Replace("324196261", ResourceStrings.xzs(-1037817691));
        }

        /// <summary>
        /// Save is enabled only when a backup path is set and non-empty and at least one machine is
        /// enabled.
        /// </summary>
        private void RefreshSaveButton()
        {
            if ((this.choosenBackupPath == null))
            {
                this.ButtonSave.IsEnabled = false;
                return;
            }
            bool ok = false;
            {
                foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
                {
                    if (vm.backupEnabled)
                    {
                        ok = true;
                        break;
                    }
                }
            }
            if (((ok == true) 
                        && (this.choosenBackupPath.Length > 0)))
            {
                this.ButtonSave.IsEnabled = true;
            }
            else
            {
                this.ButtonSave.IsEnabled = false;
            }
        }

        /// <summary>
        /// Finds the machine whose observableHdList holds a disk with the same path and enables
        /// that machine, so checking a disk also checks its machine. The tree is then redrawn and
        /// the save button re-evaluated.
        /// </summary>
        private void HdCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            HyperVClass.VirtualHD changedDisk;
            changedDisk = ((HyperVClass.VirtualHD)(((CheckBox)(sender)).DataContext));
            bool vmFound = false;
            foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
            {
                foreach (HyperVClass.VirtualHD hd in vm.observableHdList)
                {
                    if ((hd.path == changedDisk.path))
                    {
                        vm.backupEnabled = true;
                        vmFound = true;
                        break;
                    }
                }
                if (vmFound)
                {
                    break;
                }
            }
            this.RefreshTree();
            this.RefreshSaveButton();
        }

        /// <summary>
        /// Items.Refresh regenerates the tree's containers, which loses expansion and selection.
        /// The state is recorded by machine GUID before the refresh and reapplied afterwards, and a
        /// node is expanded again only when it was expanded before.
        /// </summary>
        private void RefreshTree()
        {
            string selectedVM = string.Empty;
            List<TreeItemState> expandedToRefresh = new List<TreeItemState>(1);
            for (int i = 0; (i < this.TreeVirtualMachines.Items.Count); i = (i + 1))
            {
                TreeViewItem vmnode = ((TreeViewItem)(this.TreeVirtualMachines.ItemContainerGenerator.ContainerFromIndex(i)));
                string current = ((HyperVClass.VirtualMachine)(vmnode.DataContext)).GUID;
                expandedToRefresh.Add(new TreeItemState(current, vmnode.IsExpanded));
                if (vmnode.IsSelected)
                {
                    selectedVM = current;
                }
            }
            this.TreeVirtualMachines.Items.Refresh();
            for (int i = 0; (i < this.TreeVirtualMachines.Items.Count); i = (i + 1))
            {
                TreeViewItem vmnode = ((TreeViewItem)(this.TreeVirtualMachines.ItemContainerGenerator.ContainerFromIndex(i)));
                HyperVClass.VirtualMachine current = ((HyperVClass.VirtualMachine)(vmnode.DataContext));
                if ((current.GUID == selectedVM))
                {
                    vmnode.IsSelected = true;
                }
                foreach (TreeItemState expandRefresh in expandedToRefresh)
                {
                    if ((expandRefresh.GetItemId() == current.GUID))
                    {
                        if ((expandRefresh.IsExpanded() == false))
                        {
                            break;
                        }
                        vmnode.IsExpanded = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the credentials dialog for the current host's INI section and path. The dialog's
        /// custom-credentials flag is given the use-current value and read back the same way. A
        /// confirmed false stores the entered domain, user and password and clears use-current; a
        /// confirmed true empties them and sets it. Cancelling keeps everything as it was.
        /// </summary>
        private void ButtonCredentials_Click(object sender, RoutedEventArgs e)
        {
            string logfileServer = "@@local@@";
            if (this.isRemote)
            {
                logfileServer = this.TextServer.Text;
            }
            App.Reporting.CredentialsWindow propertyForm;
            propertyForm = new App.Reporting.CredentialsWindow(("server.logFile." + logfileServer), this.TextUncPath.Text);
            if ((this.GetNetworkDomain() != null))
            {
                propertyForm.SetDomain(this.GetNetworkDomain());
            }
            if ((this.GetNetworkUser() != null))
            {
                propertyForm.SetUserName(this.GetNetworkUser());
            }
            if ((this.GetNetworkPassword() != null))
            {
                propertyForm.SetPassword(this.GetNetworkPassword());
            }
            propertyForm.SetUseCustomCredentials(this.GetUseCurrentCredentials());
            propertyForm.Owner = this;
            propertyForm.ShowDialog();
            if ((propertyForm.IsConfirmed == true))
            {
                if ((propertyForm.GetUseCustomCredentials() == false))
                {
                    this.SetNetworkDomain(propertyForm.GetDomain());
                    this.SetNetworkUser(propertyForm.GetUserName());
                    this.SetNetworkPassword(propertyForm.GetPassword());
                    this.SetUseCurrentCredentials(false);
                }
                else
                {
                    this.SetNetworkDomain(string.Empty);
                    this.SetNetworkUser(string.Empty);
                    this.SetNetworkPassword(string.Empty);
                    this.SetUseCurrentCredentials(true);
                }
            }
        }

        /// <summary>
        /// Lower bound of 1: 3 becomes 2, and 1 stays 1.
        /// </summary>
        private void ButtonRetentionDown_Click(object sender, RoutedEventArgs e)
        {
            int rh = Convert.ToInt32(this.TextRetentionCount.Text);
            if ((rh > 1))
            {
                this.TextRetentionCount.Text = (rh - 1).ToString();
            }
        }

        /// <summary>
        /// No upper bound is applied.
        /// </summary>
        private void ButtonRetentionUp_Click(object sender, RoutedEventArgs e)
        {
            int value = Convert.ToInt32(this.TextRetentionCount.Text);
            this.TextRetentionCount.Text = (value + 1).ToString();
        }

        /// <summary>
        /// The remote layout leaves room for the server row. Machines listed from the previous
        /// source are cleared.
        /// </summary>
        private void RadioRemote_Checked(object sender, RoutedEventArgs e)
        {
            this.isRemote = true;
            this.GridVirtualMachines.Margin = new Thickness(0, 62, 0, 0);
            this.loadedVMs.Clear();
            this.RefreshSaveButton();
        }

        /// <summary>
        /// Local layout. Exceptions from the layout update are ignored, and the machines of the
        /// previous source are cleared in either case.
        /// </summary>
        private void RadioLocal_Checked(object sender, RoutedEventArgs e)
        {
            this.isRemote = false;
            try
            {
                this.GridVirtualMachines.Margin = new Thickness(0, 31, 0, 0);
                this.RefreshSaveButton();
            }
            catch
            {
            }
            this.loadedVMs.Clear();
        }

        /// <summary>
        /// Enter behaves like the connect button, including the switch to local for an address of
        /// this machine.
        /// </summary>
        private void TextServer_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if ((e.Key == System.Windows.Input.Key.Enter))
            {
                if (((this.isRemote 
                            && NetworkHelper.IsLocalIpAddress(this.TextServer.Text))))
                {
                    this.RadioLocal.IsChecked = true;
                }
                this.ConnectAndLoad(true, this.TextServer.Text, string.Empty);
            }
        }

        /// <summary>
        /// Edits to the path re-evaluate both the credentials and the save buttons.
        /// </summary>
        private void TextUncPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.UpdateCredentialsButton();
            this.RefreshSaveButton();
        }

        /// <summary>
        /// Selects every machine and every disk in both lists, then redraws the tree and
        /// re-evaluates the save button.
        /// </summary>
        private void ButtonSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
            {
                vm.backupEnabled = true;
                foreach (HyperVClass.VirtualHD hd in vm.hdList)
                {
                    hd.enabledForBackup = true;
                }
                foreach (HyperVClass.VirtualHD hd in vm.observableHdList)
                {
                    hd.enabledForBackup = true;
                }
            }
            this.RefreshTree();
            this.RefreshSaveButton();
        }

        /// <summary>
        /// Clears every machine and every disk in both lists, then redraws the tree and
        /// re-evaluates the save button.
        /// </summary>
        private void ButtonSelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
            {
                vm.backupEnabled = false;
                foreach (HyperVClass.VirtualHD hd in vm.hdList)
                {
                    hd.enabledForBackup = false;
                }
                foreach (HyperVClass.VirtualHD hd in vm.observableHdList)
                {
                    hd.enabledForBackup = false;
                }
            }
            this.RefreshTree();
            this.RefreshSaveButton();
        }

        /// <summary>
        /// A true result from MatchesPortFilter marks input to reject. While the box holds the
        /// special value, typed text that is not rejected replaces it and the caret moves to the
        /// end, and the keystroke itself is always swallowed. In every other case only rejected
        /// input is swallowed.
        /// </summary>
        private void TextPort_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if ((this.TextPort.Text.ToUpperInvariant() == "96564881"))
            {
                if ((BackupWindow.MatchesPortFilter(e.Text) == false))
                {
                    this.TextPort.Text = e.Text;
                    if ((this.TextPort.Text.Length > 0))
                    {
                        this.TextPort.SelectionStart = this.TextPort.Text.Length;
                    }
                }
                e.Handled = true;
                return;
            }
            e.Handled = BackupWindow.MatchesPortFilter(e.Text);
        }

        /// <summary>
        /// True when the text matches the pattern or equals the special value, ignoring case.
        /// Callers treat true as input to block.
        /// </summary>
        private static bool MatchesPortFilter(string text)
        {
            System.Text.RegularExpressions.Regex regex;
            regex = new System.Text.RegularExpressions.Regex("98300700");
            bool numericmatch;
            numericmatch = regex.IsMatch(text);
            if (((numericmatch == true) 
                        || (text.ToUpperInvariant() == "96564881")))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pasting is cancelled for non-text data and for text the filter matches.
        /// </summary>
        private void TextPort_Pasting(object sender, System.Windows.DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text;
                text = ((string)(e.DataObject.GetData(typeof(string))));
                if ((BackupWindow.MatchesPortFilter(text) == true))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Backspace or Delete on the special value empties the box. Enter connects with the
        /// current port text.
        /// </summary>
        private void TextPort_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if ((this.TextPort.Text.ToUpperInvariant() == "96564881"))
            {
                if (((e.Key == System.Windows.Input.Key.Back) 
                            || (e.Key == System.Windows.Input.Key.Delete)))
                {
                    this.TextPort.Text = string.Empty;
                }
            }
            if ((e.Key == System.Windows.Input.Key.Enter))
            {
                if (((this.isRemote 
                            && NetworkHelper.IsLocalIpAddress(this.TextServer.Text))))
                {
                    this.RadioLocal.IsChecked = true;
                }
                this.ConnectAndLoad(true, this.TextServer.Text, this.TextPort.Text);
            }
        }

        /// <summary>
        /// An empty box, or the value ButtonSave also writes as its false flag, resets the box to
        /// the default port text.
        /// </summary>
        private void TextPort_LostFocus(object sender, RoutedEventArgs e)
        {
            if (((this.TextPort.Text.Length == 0) 
                        || (this.TextPort.Text == "29837297")))
            {
                this.TextPort.Text = "5389";
            }
        }

        /// <summary>
        /// Same as connect: reloads the machine list from the current source.
        /// </summary>
        private void ButtonRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (((this.isRemote 
                        && NetworkHelper.IsLocalIpAddress(this.TextServer.Text))))
            {
                this.RadioLocal.IsChecked = true;
            }
            this.ConnectAndLoad(true, this.TextServer.Text, string.Empty);
        }

        /// <summary>
        /// Saves the selection to the set's INI section and shuts the application down. The GUID
        /// list and the name list are built side by side: a separator goes between machines, and an
        /// encoded entry follows each machine for every enabled hdList disk. Paths that are not UNC
        /// force current credentials. Remote sections also store the port, a port-mode flag and the
        /// integrity id that the console run checks.
        /// </summary>
        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            bool found = false;
            foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
            {
                if (vm.backupEnabled)
                {
                    found = true;
                    break;
                }
            }
            // At least one machine must be selected; otherwise a message is shown and nothing is
            // written.
            if ((found == false))
            {
                System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("16919420"));
                return;
            }
            string logfileguids = string.Empty;
            string virtualmachines = string.Empty;
            string diskEntry = string.Empty;
            bool first = true;
            foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
            {
                if (vm.backupEnabled)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        logfileguids = (logfileguids + "164869051");
                        virtualmachines = (virtualmachines + "164869051");
                    }
                    logfileguids = (logfileguids + vm.GUID);
                    virtualmachines = (virtualmachines + vm.Name);
                    foreach (HyperVClass.VirtualHD hd in vm.hdList)
                    {
                        if (hd.enabledForBackup)
                        {
                            diskEntry = ("324196261" + this.EncodeKey((hd.type.ToString() 
                                                + ("." + (hd.controllerNumber.ToString() 
                                                + ("." + hd.driveNumber.ToString()))))));
                            logfileguids = (logfileguids + diskEntry);
                            virtualmachines = (virtualmachines + diskEntry);
                        }
                    }
                }
            }
            if ((this.TextUncPath.Text.StartsWith("\\\\") == false))
            {
                this.SetUseCurrentCredentials(true);
            }
            CommonLogic.Components.IniFile iniFile = new CommonLogic.Components.IniFile(this.backupSetPath);
            string selectedHostForNetwork = "@@local@@";
            if (this.isRemote)
            {
                selectedHostForNetwork = this.GetConnectedHost();
                iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5403", this.GetServicePort().ToString());
                // The flag records whether the port box was empty or held the special value. Edit
                // mode then shows the default port text instead of the stored number.
                if (((this.TextPort.Text.ToUpperInvariant() == "96564881") 
                            || (this.TextPort.Text.Length == 0)))
                {
                    iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5321", "205577727");
                }
                else
                {
                    iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5321", "29837297");
                }
                // Integrity value over the GUID list, checked by the console run before a remote
                // backup. Local sections get no id.
                iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "id", StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(logfileguids, KeyCollector.RequestKey(KeyCollector.KeyType.logfileencryption)))));
            }
            // GUID list read by both selection parsers; the name list is written beside it.
            iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5359", logfileguids);
            iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5413", virtualmachines);
            iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5361", this.choosenBackupPath);
            iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5393", (this.CheckReportFolders.IsChecked == true) ? "205577727" : "29837297");
            iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5315", this.GetNetworkDomain());
            iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5333", this.GetNetworkUser());
            string password = string.Empty;
            // An empty password is written as empty text rather than encrypted.
            if ((this.GetNetworkPassword().Length > 0))
            {
                password = PelvavioCryptoUtils.AES128_Encrypt(this.GetNetworkPassword(), KeyCollector.RequestKey(KeyCollector.KeyType.networklogfileencryption));
            }
            iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5307", password);
            iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5377", this.GetUseCurrentCredentials() ? "205577727" : "29837297");
            iniFile.IniWriteValue(("server.logFile." + selectedHostForNetwork), "5395", this.TextRetentionCount.Text);
            // Saving ends the whole application, not only this window.
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Checking a machine enables every disk in both lists, then redraws the tree and
        /// re-evaluates the save button.
        /// </summary>
        private void VmCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            HyperVClass.VirtualMachine vm;
            vm = ((HyperVClass.VirtualMachine)(((CheckBox)(sender)).DataContext));
            foreach (HyperVClass.VirtualHD hd in vm.hdList)
            {
                hd.enabledForBackup = true;
            }
            foreach (HyperVClass.VirtualHD hd in vm.observableHdList)
            {
                hd.enabledForBackup = true;
            }
            this.RefreshTree();
            this.RefreshSaveButton();
        }

        /// <summary>
        /// Unchecking a machine disables every disk in both lists, then redraws the tree and
        /// re-evaluates the save button.
        /// </summary>
        private void VmCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            HyperVClass.VirtualMachine vm;
            vm = ((HyperVClass.VirtualMachine)(((CheckBox)(sender)).DataContext));
            foreach (HyperVClass.VirtualHD hd in vm.hdList)
            {
                hd.enabledForBackup = false;
            }
            foreach (HyperVClass.VirtualHD hd in vm.observableHdList)
            {
                hd.enabledForBackup = false;
            }
            this.RefreshTree();
            this.RefreshSaveButton();
        }

        /// <summary>
        /// Finds the machine that owns the disk by path. If none of its observableHdList disks is
        /// still enabled, the machine is disabled too. For example, a machine with disks d1 and d2
        /// keeps backupEnabled while d2 stays checked. The flags are read as they stand when the
        /// event fires.
        /// </summary>
        private void HdCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            HyperVClass.VirtualHD changedDisk;
            changedDisk = ((HyperVClass.VirtualHD)(((CheckBox)(sender)).DataContext));
            bool allfalse = true;
            bool vmfound = false;
            foreach (HyperVClass.VirtualMachine vm in this.loadedVMs)
            {
                allfalse = true;
                foreach (HyperVClass.VirtualHD hd in vm.observableHdList)
                {
                    if (hd.enabledForBackup)
                    {
                        allfalse = false;
                    }
                    if ((hd.path == changedDisk.path))
                    {
                        vmfound = true;
                    }
                }
                if (vmfound)
                {
                    if ((allfalse == false))
                    {
                        break;
                    }
                    vm.backupEnabled = false;
                    break;
                }
            }
            this.RefreshTree();
            this.RefreshSaveButton();
        }

        /// <summary>
        /// Disables connect, its image and refresh for the whole load so a second load cannot
        /// start, then enables them again.
        /// </summary>
        private void LoadThreadProc()
        {
            this.ButtonConnect.Dispatcher.Invoke(
                (Action)(() =>
                {
                    this.ButtonConnect.IsEnabled = false;
                }));
            this.ImageConnect.Dispatcher.Invoke(
                (Action)(() =>
                {
                    this.ImageConnect.IsEnabled = false;
                }));
            this.ButtonRefresh.Dispatcher.Invoke(
                (Action)(() =>
                {
                    this.ButtonRefresh.IsEnabled = false;
                }));
            this.LoadVirtualMachines(true);
            this.ButtonConnect.Dispatcher.Invoke(
                (Action)(() =>
                {
                    this.ButtonConnect.IsEnabled = true;
                }));
            this.ImageConnect.Dispatcher.Invoke(
                (Action)(() =>
                {
                    this.ImageConnect.IsEnabled = true;
                }));
            this.ButtonRefresh.Dispatcher.Invoke(
                (Action)(() =>
                {
                    this.ButtonRefresh.IsEnabled = true;
                }));
        }

        /// <summary>
        /// Entry point of backupThread. It passes true, marking the run as started from the window.
        /// </summary>
        private void BackupThreadProc()
        {
            this.RunBackup(true);
        }

        /// <summary>
        /// Operation passed to the constructor. None matches no branch, so no controls are built
        /// and nothing runs.
        /// </summary>
        public enum BackupOperation
        {

            NewBackupSet,

            RunBackup,

            EditBackupSet,

            None,
        }

        /// <summary>
        /// Carries port and host-lock values between the load thread and the UI thread. Its methods
        /// run through Dispatcher.Invoke to read controls, and LoadVirtualMachines reads the fields
        /// afterwards.
        /// </summary>
        private sealed class RemotePortReader
        {
            public int RemotePort;

            public bool HostLocked;

            public BackupWindow Owner;

            /// <summary>
            /// Leaves RemotePort unchanged when the text is not a number, so the 0 set beforehand
            /// stays.
            /// </summary>
            public void ReadPortFromText()
            {
                try
                {
                    this.RemotePort = Convert.ToInt32(this.Owner.TextPort.Text);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Only ever sets the flag, so a lock already decided from LastConnectedHost is kept.
            /// </summary>
            public void MarkHostLocked()
            {
                if (!this.Owner.TextServer.IsEnabled)
                {
                    this.HostLocked = true;
                }
            }

            /// <summary>
            /// Resets to 0 on a parse failure, so no earlier value is compared with the service
            /// port.
            /// </summary>
            public void ReadPortOrZero()
            {
                try
                {
                    this.RemotePort = Convert.ToInt32(this.Owner.TextPort.Text);
                }
                catch
                {
                    this.RemotePort = 0;
                }
            }
        }

        /// <summary>
        /// Adds a remote machine to loadedVMs on the UI thread for LoadVirtualMachines.
        /// </summary>
        private sealed class VmAddHandler
        {
            public HyperVClass.VirtualMachine VirtualMachine;

            public BackupWindow Owner;

            public void AddVirtualMachine()
            {
                this.Owner.loadedVMs.Add(this.VirtualMachine);
            }
        }

        /// <summary>
        /// Carries a status message from the service factory to LabelStatus on the UI thread.
        /// </summary>
        private sealed class StatusLabelUpdater
        {
            public BackupWindow Owner;

            public BackupServiceClient.StatusMessageEventArgs EventArgs;

            public void ShowMessage()
            {
                this.Owner.LabelStatus.Content = this.EventArgs.GetMessage();
            }
        }

        /// <summary>
        /// Adds a locally listed machine to loadedVMs on the UI thread.
        /// </summary>
        private sealed class VmListHandler
        {
            public HyperVClass.VirtualMachine VirtualMachine;

            public BackupWindow Owner;

            public void AddVirtualMachine()
            {
                this.Owner.loadedVMs.Add(this.VirtualMachine);
            }
        }

        /// <summary>
        /// Post callback for NotifyAlert; the state argument is ignored.
        /// </summary>
        private sealed class AlertNotifier
        {
            public string Message;

            public void ShowAlert(object state)
            {
                CommonLogic.Components.Logger.alert(ResourceStrings.xzs(-1037812175) + this.Message, CommonLogic.Const.ServiceEvent.Unknown, string.Empty);
            }
        }

        /// <summary>
        /// Post callback for NotifyError; the state argument is ignored.
        /// </summary>
        private sealed class ErrorNotifier
        {
            public string Message;

            public void ShowError(object state)
            {
                CommonLogic.Components.Logger.error(ResourceStrings.xzs(-1037812140) + this.Message, CommonLogic.Const.ServiceEvent.Unknown, string.Empty);
            }
        }
    }
}
#pragma warning restore 1591
