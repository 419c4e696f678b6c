/*
 * Lists the Hyper-V virtual machines of this host or of a remote backup service for selection. It
 * saves the chosen machines and disks, with destination and credentials, to an INI backup set, and
 * in Run mode it replays such a set from the console. beginBackup takes one of three paths: a
 * local VSS backup through the shared vssClassHyper, a backup the service runs itself when it can
 * reach the destination, or a file stream pulled from the service and written under
 * choosenBackupPath. Static state shared with the command-file handlers lets stop, pause and
 * resume files steer whichever path currentBackupType names. Status events filtered by guid drive
 * the console lines or the controls.
 */
namespace App.LogViewer
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Alphaleonis.Win32.Vss;
    using CommonLogic.Components;
    using CommonLogic.Components.Backup;
    using CommonLogic.Components.Backup.Enums;
    using CommonLogic.Components.FileSystem;
    using CommonLogic.Const;
    using CommonLogic.Enums;
    using CommonLogic.Objects;
    using Virtualization.HyperV;

    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Single, UseSynchronizationContext = false)]
    public sealed partial class BackupWindow : Window, UraniumServiceClientCallback, INotifyPropertyChanged
    {
        /// <summary>
        /// Static because the static pauseBackup, resumeBackup and stopBackup call it. It is
        /// replaced whenever a connection is reopened in the constructor, loadMachines, beginBackup
        /// or the heartbeat thread, so every reader sees the latest instance rather than one it
        /// captured.
        /// </summary>
        private static UraniumServiceClientClient client = null;
        /// <summary>
        /// Folder watched for command files; checkCommandFiles scans it and deleteFile removes
        /// files from it.
        /// </summary>
        public static string localDir = FolderManager.LocalDirectory;
        /// <summary>
        /// Serialises checkCommandFiles between the 5-second polling loop and FileSystemWatcher
        /// events, so only one caller at a time reads and deletes the command files.
        /// </summary>
        public static object PingLock = new object();
        /// <summary>
        /// Identifier that status events and service callbacks must carry to be handled;
        /// logStatusEvent and NotifyEvent drop every other ID. The constructor sets it,
        /// loadMachines replaces it with the remote UID, and a local run replaces it with a fresh
        /// unique ID.
        /// </summary>
        private static string guid = string.Empty;
        /// <summary>
        /// Shared VSS engine for local backups. Its aborted, paused and pauseSemaphore members are
        /// also the abort and pause signals that the streamed remote transfer and
        /// remoteProgressChanged test.
        /// </summary>
        public static HyperVBackupVSS vssClassHyper = new HyperVBackupVSS(string.Empty, false);
        /// <summary>
        /// Keeps the HostNetwork ping loop in beginBackup running. It is cleared by stopBackup, by
        /// an errorEvent, by the machineCompletation event that brings localMachineInProcess to
        /// zero, or by a failed Ping.
        /// </summary>
        private static bool beating = false;
        /// <summary>
        /// Machines still expected to report machineCompletation in a HostNetwork run;
        /// logStatusEventSerial decrements it and clears beating at zero or below.
        /// </summary>
        private static int localMachineInProcess = 0;
        /// <summary>
        /// Tested after each chunk read in the StandardNetwork copy loop. While it is set the loop
        /// blocks on remoteStandardBackupPauseSemaphore until resumeBackup or stopBackup releases
        /// it.
        /// </summary>
        public static bool remoteStandardBackupPaused = false;

        private HyperVClass hyperV;
        /// <summary>
        /// Both threads are created afresh by PrepareThreads before each start, since a .NET Thread
        /// object can be started only once.
        /// </summary>
        private Thread loadingVMTreeThread;
        private Thread startBackupThread;
        /// <summary>
        /// Captured in the constructor on the creating thread; the Notify callbacks post to it from
        /// the WCF callback threads.
        /// </summary>
        private SynchronizationContext _syncContext;
        /// <summary>
        /// In the Run path this is the destination from the INI with a trailing separator constant;
        /// in the Edit path it is the raw INI value shown in locationPathTextBox. beginBackup asks
        /// the service to check it only when it starts with the network-prefix constant.
        /// </summary>
        private string backupDestinationPath;
        private string backupPathDomain;
        private string backupPathUser;
        /// <summary>
        /// Holds the decrypted password in the Run path, but the still-encrypted INI value in the
        /// Edit path, which decrypts it only into NetworkPassword.
        /// </summary>
        private string backupPathPassword;
        /// <summary>
        /// The Run path starts it at -1. A missing or non-numeric value leaves -1, and beginBackup
        /// then leaves vssClassHyper.backupToSave unchanged.
        /// </summary>
        private int backupsToKeep;
        private bool printCompletedFoldersSetting;
        private bool isConsoleMode;
        /// <summary>
        /// Console counters that logStatusEventSerial advances on fileCompletedEvent and
        /// fileSizeEvent and that are printed as the final summary. beginBackup resets them only
        /// for local runs.
        /// </summary>
        private int localFilesProcessed;
        private long localBytesProcessed;
        private Thread commandWatcherThread;
        /// <summary>
        /// Keeps the command-watcher thread polling. The Run path clears it after beginBackup
        /// returns and on some setup failures.
        /// </summary>
        public bool isBackupOperation;
        private bool isRemoteHost;
        /// <summary>
        /// Drives console output of finished folders during a run, whereas
        /// printCompletedFoldersSetting only carries the saved value into the Edit checkbox.
        /// </summary>
        private bool printCompletedFolders;
        public int MyTop;
        public int MyLeft;
        public Thread pingThread;
        public InstanceContext callbackContext;
        /// <summary>
        /// Set in the Run path when the stored host machine info is missing or more than a month
        /// old; beginBackup then rewrites the info and its timestamp.
        /// </summary>
        private bool mustRefreshMachineInfo;
        private ObservableCollection<VirtualMachine> loadedVMsList = new ObservableCollection<VirtualMachine>();
        private bool savedUseCurrentCredentials = true;
        private string activeBackupOTP = string.Empty;
        public string exceptionString = string.Empty;
        /// <summary>
        /// Divisor for the percentage in remoteProgressChanged. It starts at 1 and is set to each
        /// file's size before that file is streamed.
        /// </summary>
        private long progressBarMaximum = 1L;
        /// <summary>
        /// Host that loadMachines connects to; refreshAllVMs sets it only while isRemoteHost is
        /// true.
        /// </summary>
        private string requestedHostName = string.Empty;
        private string fileToProcess = string.Empty;
        private string lastFileSize = string.Empty;
        private string machineInProcess = string.Empty;
        public string choosenBackupPathValue = string.Empty;
        public string backupOTP = string.Empty;
        private string challengeString = string.Empty;
        /// <summary>
        /// Opens and reopens service clients. loadMachines replaces it with a new proxy on each UI
        /// refresh of a remote host.
        /// </summary>
        private BackupServiceProxy serviceProxy = new BackupServiceProxy();
        /// <summary>
        /// Filled by relocateReferenceFiles. The key is a reference file's new path and the value
        /// is the name of the machine folder it moved to; beginBackup passes each pair to
        /// DeleteOldBackups.
        /// </summary>
        private Dictionary<string, string> movedReferenceFiles = new Dictionary<string, string>();
        /// <summary>
        /// Last host loadMachines connected to. A refresh of that same host is passed to
        /// EnsureServiceConnection with sameHost set.
        /// </summary>
        public string lastConnectedHost = string.Empty;
        /// <summary>
        /// Stop flag for the heartbeat thread, read and written only under thisLock.
        /// </summary>
        public bool keepPinging = true;
        public object thisLock = new object();
        /// <summary>
        /// Messages from failures in a StandardNetwork run, printed at the end when the run was not
        /// aborted and the log is not empty.
        /// </summary>
        private StringBuilder errorLog = new StringBuilder();

        /// <summary>
        /// Sets up binding and the status subscription, then branches on backupOperation. Run
        /// replays a saved set from the console and blocks until beginBackup finishes. Create
        /// builds an empty editor, and Edit builds the editor and loads the saved values. Any
        /// exception escaping a branch is logged and printed and clears isBackupOperation. The set
        /// path and host name are taken from the arguments only when they are non-empty.
        /// </summary>
        public BackupWindow(BackupOperation backupOperation = BackupOperation.None, string backupSetPathArg = "", string backupHostNameArg = "")
        {
            this.DataContext = this;
            this.NetworkDomain = string.Empty;
            this.NetworkUserName = string.Empty;
            this.NetworkPassword = string.Empty;
            this.UseCurrentCredentials = true;
            // Detached again in closeWindow. A local run in beginBackup removes and re-adds this
            // handler, so only one stays attached.
            Logger.StatusEvent += new EventHandler<Logger.StatusEventArgs>(this.logStatusEvent);
            // Initial filter ID, used until loadMachines or beginBackup replaces guid.
            guid = Logger.getUniqueID(StringTable.con(-925658164));
            this.loadedVMs = new ObservableCollection<VirtualMachine>();
            if (backupHostNameArg.Length > 0)
            {
                this.backupHostName = backupHostNameArg;
            }
            if (backupSetPathArg.Length > 0)
            {
                this.backupSetPath = backupSetPathArg;
            }
            // Captured here on the constructing thread, for the Notify callbacks that arrive on
            // other threads.
            this._syncContext = SynchronizationContext.Current;
            try
            {
                bool hyperVMissing = false;
                this.operation = backupOperation;
                this.NetworkBackupHostName = backupHostNameArg;
                // Run path: no window is initialised; everything below talks to the console and
                // the Logger.
                if (backupOperation == BackupOperation.Run)
                {
                    this.isConsoleMode = true;
                    this.isBackupOperation = true;
                    // The set is an INI file. Host-specific values live in sections named by a
                    // prefix constant joined to the host name argument, so one file can hold
                    // several hosts.
                    IniFile iniFile = new IniFile(this.backupSetPath);
                    this.mustRefreshMachineInfo = false;
                    // Advanced logging is switched on only when the value equals the constant that
                    // marks true values throughout this file; read failures are ignored.
                    try
                    {
                        if (iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925658144)) == StringTable.con(-925730841))
                        {
                            Logger.advancedLog = true;
                        }
                    }
                    catch
                    {
                    }
                    // Machine info must be refreshed when its stored value is empty, when its
                    // timestamp is empty, or when the timestamp plus one month is already past.
                    // The timestamp holds DateTime ticks written by beginBackup or
                    // saveButtonClick, so ticks for the 10th of one month force a refresh from the
                    // 10th of the next. Any read or parse failure leaves the flag false.
                    try
                    {
                        if (iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925658124)) == string.Empty)
                        {
                            this.mustRefreshMachineInfo = true;
                        }
                        else
                        {
                            string lastUpdate = iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925658115));
                            if (lastUpdate == string.Empty)
                            {
                                this.mustRefreshMachineInfo = true;
                            }
                            else if (new DateTime(Convert.ToInt64(lastUpdate)).AddMonths(1) < DateTime.Now)
                            {
                                this.mustRefreshMachineInfo = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Any host name other than the local-host constant or an empty string is
                    // treated as a remote backup service.
                    if ((backupHostNameArg != StringTable.con(-925656464)) && (backupHostNameArg != string.Empty))
                    {
                        // The saved selection string is AES-encrypted with the keyword key, hashed
                        // with SHA-512 and hex-encoded, then compared to the hash saveButtonClick
                        // stored for remote hosts. Any difference, such as a selection edited
                        // outside the window, stops the run before any connection is made.
                        string storedHash = iniFile.IniReadVeryLongValue(StringTable.con(-925658366) + backupHostNameArg, StringTable.con(-925658352));
                        string currentHash = StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(iniFile.IniReadLongValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925658335)), KeyCollector.RequestKey(KeyCollector.KeyType.keyword))));
                        if (storedHash != currentHash)
                        {
                            Console.WriteLine(StringTable.con(-925657728) + Translator.GetTrad(StringTable.con(-925658316)));
                            return;
                        }
                        // Whether finished folders are printed comes from the host section for
                        // remote sets.
                        if (iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925658287)) == StringTable.con(-925730841))
                        {
                            this.printCompletedFolders = true;
                        }
                        try
                        {
                            // The saved port must parse as an integer; a missing or non-numeric
                            // value prints the error and ends the Run path.
                            this.NetworkBackupHostPort = Convert.ToInt32(iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925658270)));
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine(StringTable.con(-925657728) + exception.Message);
                            return;
                        }
                        this.isRemoteHost = true;
                        Console.WriteLine(StringTable.con(-925658251) + Translator.GetTrad(StringTable.con(-925658494)) + StringTable.con(-925691740) + backupHostNameArg + StringTable.con(-925735355) + this.NetworkBackupHostPort.ToString());
                        // Kept in a field because beginBackup reuses this callback context when it
                        // reconnects for the streamed transfer.
                        this.callbackContext = new InstanceContext(this);
                        try
                        {
                            // The last argument of OpenServiceClient differs between calls: 1 here
                            // and in most reconnections, 20 for the heartbeat and file-list
                            // connections.
                            client = this.serviceProxy.OpenServiceClient(backupHostNameArg, this.NetworkBackupHostPort.ToString(), this.callbackContext, 1);
                        }
                        catch (Exception connectException)
                        {
                            // If the first connection fails, the port is rediscovered with
                            // GetServicePortNumber. A result of 0 rethrows the original connection
                            // error, and any failure here prints and ends the run. The
                            // "reconnecting" message appears only when a non-zero port had been
                            // saved.
                            try
                            {
                                if (this.NetworkBackupHostPort != 0)
                                {
                                    Console.WriteLine(StringTable.con(-925658251) + Translator.GetTrad(StringTable.con(-925658457)));
                                }
                                new ServiceLogic.ServiceHelper();
                                this.NetworkBackupHostPort = this.serviceProxy.GetServicePortNumber(backupHostNameArg, new InstanceContext(this));
                                if (this.NetworkBackupHostPort == 0)
                                {
                                    throw connectException;
                                }
                            }
                            catch (Exception discoveryException)
                            {
                                Console.WriteLine(StringTable.con(-925657728) + Translator.GetTrad(StringTable.con(-925658376)) + StringTable.con(-925691740) + backupHostNameArg);
                                Logger.error(Translator.GetTrad(StringTable.con(-925658376)) + StringTable.con(-925691740) + backupHostNameArg + StringTable.con(-925656228) + discoveryException.Message, ServiceEvent.genericEvent, string.Empty);
                                return;
                            }
                            // A discovered port is written back to the set so the next run starts
                            // with it.
                            iniFile.IniWriteValue(StringTable.con(-925658366) + backupHostNameArg, StringTable.con(-925658270), this.NetworkBackupHostPort.ToString());
                        }
                        // A non-empty string from CheckServiceVersion is an incompatibility or
                        // connection error and ends the run.
                        string connectionError = this.serviceProxy.CheckServiceVersion(client, backupHostNameArg);
                        if (connectionError.Length != 0)
                        {
                            Console.WriteLine(StringTable.con(-925657728) + connectionError);
                            Logger.error(StringTable.con(-925658600) + connectionError, ServiceEvent.genericEvent, string.Empty);
                            return;
                        }
                    }
                    else
                    {
                        // Local sets read this flag from the local-host section instead of a
                        // host-prefixed one.
                        if (iniFile.IniReadValue(StringTable.con(-925658567), StringTable.con(-925658287)) == StringTable.con(-925730841))
                        {
                            this.printCompletedFolders = true;
                        }
                        // A local run needs Hyper-V on this machine. Without it the process exits
                        // with code 0 after printing the message.
                        if (!HyperVClass.IsHyperVInstalled())
                        {
                            Console.WriteLine(StringTable.con(-925657728) + Translator.GetTrad(StringTable.con(-925658544)).Replace(StringTable.con(-925658519), StringTable.con(-925658509)) + StringTable.con(-925659775) + Translator.GetTrad(StringTable.con(-925659766)));
                            Environment.Exit(0);
                            return;
                        }
                    }
                    // Command files in localDir are checked on each watcher Created event and by a
                    // 5-second poll, both under PingLock. The thread is a foreground thread and
                    // loops until isBackupOperation is cleared after beginBackup, so it can
                    // outlive the run by up to one sleep.
                    this.commandWatcherThread = new Thread(new ParameterizedThreadStart(delegate (object state) {
                        FileSystemWatcher watcher = new FileSystemWatcher();
                        watcher.Path = localDir;
                        watcher.Filter = StringTable.con(-925657679);
                        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                        watcher.IncludeSubdirectories = false;
                        watcher.EnableRaisingEvents = true;
                        watcher.Created += new FileSystemEventHandler(fileWatcher);
                        while (this.isBackupOperation)
                        {
                            Thread.Sleep(5000);
                            lock (PingLock)
                            {
                                checkCommandFiles();
                            }
                        }
                    }));
                    this.commandWatcherThread.Start();
                    Console.WriteLine(StringTable.con(-925659743) + Translator.GetTrad(StringTable.con(-925659720)));
                    // Loads machines synchronously (inBackground false), so loadedVMs is complete
                    // before the saved selection is applied below.
                    this.refreshAllVMs(false, backupHostNameArg, this.NetworkBackupHostPort.ToString());
                    // Everything is cleared first, so only machines and disks named in the saved
                    // selection are backed up.
                    foreach (VirtualMachine machine in this.loadedVMs)
                    {
                        machine.backupEnabled = false;
                        foreach (VirtualHD disk in machine.hdList)
                        {
                            disk.enabledForBackup = false;
                        }
                    }
                    // Entries are split on '|' and each entry on '.'. The first part is a machine
                    // GUID and any further parts are escaped disk keys built from type, controller
                    // number and drive number. An entry with only a GUID enables the machine but
                    // none of its disks; an entry G.k1 enables just the disks whose key is k1.
                    // Unknown GUIDs are ignored.
                    string selection = iniFile.IniReadLongValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925658335));
                    foreach (string entry in selection.Split(new char[] { '|' }))
                    {
                        string[] parts = entry.Split(new char[] { '.' });
                        foreach (VirtualMachine machine in this.loadedVMs)
                        {
                            if (machine.GUID == parts[0])
                            {
                                machine.backupEnabled = true;
                                if (parts.Length <= 1)
                                {
                                    break;
                                }
                                foreach (VirtualHD disk in machine.hdList)
                                {
                                    // Disks are matched by building the same escaped key that
                                    // saveButtonClick writes. In this path both disk lists are
                                    // searched and any drive type can match.
                                    if (parts.Contains<string>(this.escapeSelection(disk.type.ToString() + StringTable.con(-925730676) + disk.controllerNumber.ToString() + StringTable.con(-925730676) + disk.driveNumber.ToString())))
                                    {
                                        disk.enabledForBackup = true;
                                    }
                                }
                                foreach (VirtualHD disk in machine.observableHdList)
                                {
                                    if (parts.Contains<string>(this.escapeSelection(disk.type.ToString() + StringTable.con(-925730676) + disk.controllerNumber.ToString() + StringTable.con(-925730676) + disk.driveNumber.ToString())))
                                    {
                                        disk.enabledForBackup = true;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    // The destination is forced to end with the separator constant, so the later
                    // concatenations build paths inside it.
                    string destinationPath = iniFile.IniReadLongValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925659658));
                    if (!destinationPath.EndsWith(StringTable.con(-925756003)))
                    {
                        destinationPath += StringTable.con(-925756003);
                    }
                    // Current credentials are used only when the flag equals the true constant;
                    // any other value means explicit credentials from the set.
                    this.UseCurrentCredentials = iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925659897)) == StringTable.con(-925730841);
                    string domain = string.Empty;
                    string serverName = string.Empty;
                    bool alreadyConnected = false;
                    this.backupPathUser = string.Empty;
                    this.backupPathPassword = string.Empty;
                    this.backupDestinationPath = destinationPath;
                    // With explicit credentials a connection to the destination's server is opened
                    // first. The password is decrypted with the computer key, the same key
                    // saveButtonClick used to encrypt it.
                    if (!this.UseCurrentCredentials)
                    {
                        domain = iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925659876)).ToUpperInvariant();
                        string userName = iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925659864));
                        string password = PelvavioCryptoUtils.AES128_Decrypt(iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925659834)), KeyCollector.RequestKey(KeyCollector.KeyType.computerPass));
                        // For a path starting with the network-prefix constant, the server name is
                        // what follows the first two characters up to the next backslash, so a
                        // remainder of srv\share\set gives srv. Any other path uses a fixed server
                        // constant.
                        if (destinationPath.StartsWith(StringTable.con(-925756153)))
                        {
                            serverName = destinationPath.Substring(2);
                            serverName = serverName.Substring(0, serverName.IndexOf('\\'));
                        }
                        else
                        {
                            serverName = StringTable.con(-925659812);
                        }
                        // The user name is qualified with the upper-cased domain, or with a prefix
                        // constant when no domain is stored.
                        if (domain.Length > 0)
                        {
                            userName = domain + StringTable.con(-925756003) + userName;
                        }
                        else
                        {
                            userName = StringTable.con(-925659796) + userName;
                        }
                        PinvokeWindowsNetworking.ErrorClass error = PinvokeWindowsNetworking.connectToRemote(StringTable.con(-925756153) + serverName, userName, password);
                        // Kept so beginBackup can pass the credentials to the service's
                        // reachability check.
                        this.backupPathUser = userName;
                        this.backupPathPassword = password;
                        // Error number 1219 does not stop the run: the connection is marked as
                        // already present and is therefore not disconnected at the end. Any other
                        // error logs, prints and ends the run.
                        if ((error != null) && (error.num != 1219))
                        {
                            Logger.error(StringTable.con(-925659787) + error.num.ToString() + StringTable.con(-925659997) + error.message, ServiceEvent.genericEvent, string.Empty);
                            Console.WriteLine(StringTable.con(-925657728) + Translator.GetTrad(StringTable.con(-925659971)) + StringTable.con(-925656228) + error.message + StringTable.con(-925730186) + error.num + StringTable.con(-925731449));
                            this.isBackupOperation = false;
                            return;
                        }
                        if ((error != null) && (error.num == 1219))
                        {
                            alreadyConnected = true;
                            Logger.alert(StringTable.con(-925659929), ServiceEvent.genericEvent, string.Empty);
                        }
                    }
                    // Remote hosts read the retention count from their host section, local runs
                    // from the local-host section; an unreadable value leaves -1 and logs an
                    // alert.
                    this.backupsToKeep = -1;
                    try
                    {
                        if (this.isRemoteHost)
                        {
                            this.backupsToKeep = Convert.ToInt32(iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925660073)));
                        }
                        else
                        {
                            this.backupsToKeep = Convert.ToInt32(iniFile.IniReadValue(StringTable.con(-925658567), StringTable.con(-925660073)));
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.alert(StringTable.con(-925660049) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    // The destination is created up front; if that fails, the run stops before any
                    // backup work starts.
                    try
                    {
                        if (!Directory.Exists(destinationPath))
                        {
                            Directory.CreateDirectory(destinationPath);
                        }
                    }
                    catch (Exception exception)
                    {
                        this.isBackupOperation = false;
                        Console.WriteLine(StringTable.con(-925657728) + Translator.GetTrad(StringTable.con(-925659233)) + StringTable.con(-925691740) + destinationPath + StringTable.con(-925656228) + exception.Message);
                        return;
                    }
                    // Local runs write under an extra subfolder constant appended to the
                    // destination, while remote runs write directly into it. The local printout in
                    // beginBackup strips that constant again.
                    if (this.isRemoteHost)
                    {
                        this.choosenBackupPath = destinationPath;
                    }
                    else
                    {
                        this.choosenBackupPath = destinationPath + StringTable.con(-925659162);
                    }
                    // Blocks until the backup ends. Afterwards the watcher thread is released and
                    // the connection opened above is closed, unless it already existed beforehand.
                    this.beginBackup(false);
                    this.isBackupOperation = false;
                    if (!this.UseCurrentCredentials && !alreadyConnected)
                    {
                        PinvokeWindowsNetworking.disconnectRemote(StringTable.con(-925756153) + serverName);
                    }
                }
                // Create: the editor starts empty, with the start button disabled until a
                // successful load enables it. Without local Hyper-V only the remote option is left
                // and no initial load starts.
                if (backupOperation == BackupOperation.Create)
                {
                    this.InitializeComponent();
                    MachineInfo.checkFrameworkAndRedist();
                    this.remoteSetupPanelGrid.Margin = new Thickness(0.0, 31.0, 0.0, 0.0);
                    this.quitButton.Focus();
                    this.startBackupButton.IsEnabled = false;
                    this.quitButton.Content = Translator.GetTrad(StringTable.con(-925659139));
                    this.saveButton.Content = StringTable.con(-925754893);
                    this.treeTitleLabel.Content = Translator.GetTrad(StringTable.con(-925659389));
                    this.locationLabel.Content = Translator.GetTrad(StringTable.con(-925659340));
                    this.statusLabel.Content = Translator.GetTrad(StringTable.con(-925659306)) + StringTable.con(-925659283);
                    this.chooseBackupDestinationButton.Content = Translator.GetTrad(StringTable.con(-925659274));
                    this.credentialsButton.ToolTip = Translator.GetTrad(StringTable.con(-925659516));
                    this.searchButton.Content = StringTable.con(-925754754) + Translator.GetTrad(StringTable.con(-925659487)) + StringTable.con(-925754754);
                    this.backupsToKeepLabel.Content = Translator.GetTrad(StringTable.con(-925659472));
                    this.printFoldersCheckBox.Content = Translator.GetTrad(StringTable.con(-925659420));
                    this.refreshButton.ToolTip = Translator.GetTrad(StringTable.con(-925659613));
                    this.checkAllButton.ToolTip = Translator.GetTrad(StringTable.con(-925659598));
                    this.uncheckAllButton.ToolTip = Translator.GetTrad(StringTable.con(-925659576));
                    this.remoteEnabledRadioButton.Content = Translator.GetTrad(StringTable.con(-925659552));
                    this.localHostRadioButton.Content = Translator.GetTrad(StringTable.con(-925659541));
                    this.options_Label.Content = Translator.GetTrad(StringTable.con(-925659528)) + StringTable.con(-925735355);
                    this.remoteIpLabel.Content = Translator.GetTrad(StringTable.con(-925660785));
                    this.remotePortLabel.Content = Translator.GetTrad(StringTable.con(-925660769));
                    this.noMachinesLabel.Content = Translator.GetTrad(StringTable.con(-925660765));
                    // The port box starts with the text shown for an automatic port, which
                    // saveButtonClick turns into the automatic flag.
                    this.remotePortTextBox.Text = StringTable.con(-925660715);
                    this.noMachinesLabel.Visibility = Visibility.Hidden;
                    this.loadingBorder.Visibility = Visibility.Hidden;
                    this.loadingProgressBar.IsIndeterminate = false;
                    if (!HyperVClass.IsHyperVInstalled())
                    {
                        this.localHostRadioButton.IsEnabled = false;
                        this.remoteEnabledRadioButton.IsChecked = true;
                        hyperVMissing = true;
                    }
                    if (!hyperVMissing)
                    {
                        this.refreshAllVMs(true, this.remoteHost.Text, string.Empty);
                    }
                }
                // Edit: the same labels as Create, but the host and port boxes are disabled, which
                // also makes loadMachines treat every refresh as the same host. Each stored value
                // is then read inside its own try, so one bad entry only logs an alert.
                if (backupOperation == BackupOperation.Edit)
                {
                    this.InitializeComponent();
                    this.quitButton.Focus();
                    this.startBackupButton.IsEnabled = false;
                    this.quitButton.Content = Translator.GetTrad(StringTable.con(-925659139));
                    this.saveButton.Content = StringTable.con(-925754893);
                    this.treeTitleLabel.Content = Translator.GetTrad(StringTable.con(-925659389));
                    this.locationLabel.Content = Translator.GetTrad(StringTable.con(-925659340)) + StringTable.con(-925735355);
                    this.statusLabel.Content = Translator.GetTrad(StringTable.con(-925659306)) + StringTable.con(-925659283);
                    this.chooseBackupDestinationButton.Content = Translator.GetTrad(StringTable.con(-925659274));
                    this.credentialsButton.ToolTip = Translator.GetTrad(StringTable.con(-925659516));
                    this.searchButton.Content = StringTable.con(-925754754) + Translator.GetTrad(StringTable.con(-925659487)) + StringTable.con(-925754754);
                    this.backupsToKeepLabel.Content = Translator.GetTrad(StringTable.con(-925659472));
                    this.printFoldersCheckBox.Content = Translator.GetTrad(StringTable.con(-925659420));
                    this.refreshButton.ToolTip = Translator.GetTrad(StringTable.con(-925659613));
                    this.checkAllButton.ToolTip = Translator.GetTrad(StringTable.con(-925659598));
                    this.uncheckAllButton.ToolTip = Translator.GetTrad(StringTable.con(-925659576));
                    this.remoteEnabledRadioButton.Content = Translator.GetTrad(StringTable.con(-925659552));
                    this.localHostRadioButton.Content = Translator.GetTrad(StringTable.con(-925659541));
                    this.options_Label.Content = Translator.GetTrad(StringTable.con(-925659528)) + StringTable.con(-925735355);
                    this.remoteIpLabel.Content = Translator.GetTrad(StringTable.con(-925660785));
                    this.remotePortLabel.Content = Translator.GetTrad(StringTable.con(-925660769));
                    this.remotePortTextBox.Text = StringTable.con(-925660715);
                    this.noMachinesLabel.Visibility = Visibility.Hidden;
                    this.loadingBorder.Visibility = Visibility.Hidden;
                    this.loadingProgressBar.IsIndeterminate = false;
                    this.remoteHost.IsEnabled = false;
                    this.remotePortTextBox.IsEnabled = false;
                    this.isRemoteHost = false;
                    // A remote set switches the window to remote mode and shows the saved host.
                    if ((backupHostNameArg != StringTable.con(-925656464)) && (backupHostNameArg != string.Empty))
                    {
                        this.isRemoteHost = true;
                        this.remoteEnabledRadioButton.IsChecked = true;
                        this.remoteHost.Text = backupHostNameArg;
                    }
                    else
                    {
                        if (!HyperVClass.IsHyperVInstalled())
                        {
                            this.localHostRadioButton.IsEnabled = false;
                            this.remoteEnabledRadioButton.IsChecked = true;
                            hyperVMissing = true;
                        }
                        // Local sets are read from the section named with the local-host constant.
                        backupHostNameArg = StringTable.con(-925656464);
                    }
                    if (!hyperVMissing)
                    {
                        // The load runs in the background; because operation is Edit, loadMachines
                        // reapplies the saved selection once the list is rebuilt.
                        this.refreshAllVMs(true, this.remoteHost.Text, string.Empty);
                    }
                    IniFile iniFile = new IniFile(this.backupSetPath);
                    try
                    {
                        this.backupDestinationPath = iniFile.IniReadLongValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925659658));
                    }
                    catch (Exception exception)
                    {
                        Logger.alert(StringTable.con(-925660711) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    // Enables the credentials button when the stored destination is a network
                    // path.
                    this.checkIfIsNetworkLocation();
                    try
                    {
                        this.NetworkBackupHostPort = Convert.ToInt32(iniFile.IniReadLongValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925658270)));
                    }
                    catch (Exception exception)
                    {
                        Logger.alert(StringTable.con(-925660905) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    try
                    {
                        // When the saved automatic-port flag is set, the box shows the automatic
                        // placeholder instead of the stored number.
                        string automaticPort = iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925660851));
                        if (automaticPort == StringTable.con(-925730841))
                        {
                            this.remotePortTextBox.Text = StringTable.con(-925660715);
                        }
                        else
                        {
                            this.remotePortTextBox.Text = this.NetworkBackupHostPort.ToString();
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.alert(StringTable.con(-925660836) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    try
                    {
                        this.backupPathDomain = iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925659876));
                    }
                    catch (Exception exception)
                    {
                        Logger.alert(StringTable.con(-925660836) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    try
                    {
                        this.backupPathUser = iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925659864));
                    }
                    catch (Exception exception)
                    {
                        Logger.alert(StringTable.con(-925661035) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    try
                    {
                        this.backupPathPassword = iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925659834));
                    }
                    catch (Exception exception)
                    {
                        Logger.alert(StringTable.con(-925660984) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    try
                    {
                        if (iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925659897)) == StringTable.con(-925730841))
                        {
                            this.savedUseCurrentCredentials = true;
                        }
                        else
                        {
                            this.savedUseCurrentCredentials = false;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.alert(StringTable.con(-925661181) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    try
                    {
                        if (this.isRemoteHost)
                        {
                            this.backupsToKeep = Convert.ToInt32(iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925660073)));
                        }
                        else
                        {
                            this.backupsToKeep = Convert.ToInt32(iniFile.IniReadValue(StringTable.con(-925658567), StringTable.con(-925660073)));
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.alert(StringTable.con(-925660049) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    try
                    {
                        if (iniFile.IniReadValue(StringTable.con(-925658158) + backupHostNameArg, StringTable.con(-925658287)) == StringTable.con(-925730841))
                        {
                            this.printCompletedFoldersSetting = true;
                        }
                        else
                        {
                            this.printCompletedFoldersSetting = false;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.alert(StringTable.con(-925661117) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    if (this.backupDestinationPath.Length > 0)
                    {
                        this.locationPathTextBox.Text = this.backupDestinationPath;
                    }
                    if (this.backupPathDomain.Length > 0)
                    {
                        this.NetworkDomain = this.backupPathDomain;
                    }
                    if (this.backupPathUser.Length > 0)
                    {
                        this.NetworkUserName = this.backupPathUser;
                    }
                    // Only the password is stored encrypted; it is decrypted with the computer key
                    // into NetworkPassword for the credentials dialog.
                    if (this.backupPathPassword.Length > 0)
                    {
                        this.NetworkPassword = PelvavioCryptoUtils.AES128_Decrypt(this.backupPathPassword, KeyCollector.RequestKey(KeyCollector.KeyType.computerPass));
                    }
                    // Current credentials come from the saved flag, which was read separately
                    // above.
                    this.UseCurrentCredentials = this.savedUseCurrentCredentials;
                    this.printFoldersCheckBox.IsChecked = this.printCompletedFoldersSetting;
                    this.backupsToKeepTextBlock.Text = this.backupsToKeep.ToString();
                }
            }
            catch (Exception exception)
            {
                // Covers all three branches. In the Run path this includes exceptions that
                // beginBackup lets escape from the streamed transfer or the token check.
                Logger.error(StringTable.con(-925660274) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                Console.WriteLine(StringTable.con(-925657728) + exception.Message);
                this.isBackupOperation = false;
            }
        }

        /// <summary>
        /// Selects the constructor branch; loadMachines reapplies the saved selection only when it
        /// is Edit.
        /// </summary>
        public BackupOperation operation { get; set; }

        /// <summary>
        /// Set by beginBackup for the path it takes. pauseBackup, resumeBackup and stopBackup
        /// switch on it, and do nothing for any other value.
        /// </summary>
        public static BackupType currentBackupType { get; set; }

        /// <summary>
        /// Bound to the VM tree. Replacing the collection raises PropertyChanged, while Add and
        /// Clear notify through the ObservableCollection itself; background loads add items through
        /// the tree's Dispatcher.
        /// </summary>
        public ObservableCollection<VirtualMachine> loadedVMs
        {
            get
            {
                return this.loadedVMsList;
            }
            set
            {
                this.loadedVMsList = value;
                this.NotifyPropertyChanged(StringTable.con(-925660254));
            }
        }

        public string backupSetPath { get; set; }

        public string backupHostName { get; set; }

        /// <summary>
        /// Native handle that closeWindow posts to; IntPtr.Zero means nobody is notified.
        /// </summary>
        public IntPtr callingWindow { get; set; }

        private string NetworkDomain { get; set; }

        private string NetworkUserName { get; set; }

        private string NetworkPassword { get; set; }

        private bool UseCurrentCredentials { get; set; }

        private string NetworkBackupHostName { get; set; }

        private int NetworkBackupHostPort { get; set; }

        /// <summary>
        /// Created by beginBackup with an initial count of 0 and a maximum of 1 for each
        /// StandardNetwork transfer.
        /// </summary>
        public static Semaphore remoteStandardBackupPauseSemaphore { get; set; }

        /// <summary>
        /// Filled by loadMachines or beginBackup. saveButtonClick and the refresh code store its
        /// ToCypherString form in the set.
        /// </summary>
        private HostInfo HostMachineInfo { get; set; }

        /// <summary>
        /// Raises PropertyChanged so bound controls follow changes made by the folder picker or the
        /// Run path.
        /// </summary>
        public string choosenBackupPath
        {
            get
            {
                return this.choosenBackupPathValue;
            }
            set
            {
                this.choosenBackupPathValue = value;
                this.NotifyPropertyChanged(StringTable.con(-925660238));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when there are subscribers.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Builds new thread objects on each call, because a started Thread cannot be started
        /// again; refreshAllVMs and startBackupButtonClick call it before each start. The loading
        /// thread disables the refresh, gear and search controls through their Dispatchers around
        /// loadMachines(true) and re-enables them afterwards. The window position is copied to
        /// MyLeft and MyTop for the service proxy, and a failed conversion keeps the previous
        /// values.
        /// </summary>
        public void PrepareThreads()
        {
            this.loadingVMTreeThread = new Thread(new ThreadStart(delegate {
                this.refreshButton.Dispatcher.Invoke(new Action(this.disableRefreshButton), new object[0]);
                this.gearImage.Dispatcher.Invoke(new Action(delegate { this.gearImage.IsEnabled = false; }), new object[0]);
                this.searchButton.Dispatcher.Invoke(new Action(delegate { this.searchButton.IsEnabled = false; }), new object[0]);
                this.loadMachines(true);
                this.refreshButton.Dispatcher.Invoke(new Action(this.enableRefreshButton), new object[0]);
                this.gearImage.Dispatcher.Invoke(new Action(delegate { this.gearImage.IsEnabled = true; }), new object[0]);
                this.searchButton.Dispatcher.Invoke(new Action(delegate { this.searchButton.IsEnabled = true; }), new object[0]);
            }));
            this.startBackupThread = new Thread(new ThreadStart(delegate {
                this.beginBackup(true);
            }));
            try
            {
                this.MyLeft = Convert.ToInt32(this.Left);
                this.MyTop = Convert.ToInt32(this.Top);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills loadedVMs from Hyper-V locally or from the service remotely. With UI true it runs
        /// on a background thread, shows a loading overlay and touches controls only through
        /// Dispatcher.Invoke. With UI false it runs on the caller's thread and, for a remote host,
        /// uses the static client already opened. In Edit mode it ends by reapplying the saved
        /// selection.
        /// </summary>
        private void loadMachines(bool UI)
        {
            if (UI)
            {
                this.loadingBorder.Dispatcher.Invoke(new Action(delegate {
                    this.noMachinesLabel.Visibility = Visibility.Hidden;
                    this.loadingBorder.Visibility = Visibility.Visible;
                }), new object[0]);
            }
            if (UI)
            {
                this.loadingProgressBar.Dispatcher.Invoke(new Action(this.startLoadingProgress), new object[0]);
            }
            // Each UI refresh of a remote host uses a new proxy. The port defaults to 47500 and is
            // replaced by the port box value only if that parses, so the automatic placeholder
            // text leaves 47500.
            if (UI && this.isRemoteHost)
            {
                int port;
                bool sameHost;
                this.serviceProxy = new BackupServiceProxy();
                this.serviceProxy.AddStatusHandler(new EventHandler<BackupServiceProxy.BackupStatusArgs>(this.serviceStatusChanged));
                this.serviceProxy.useManualWindowPosition = true;
                this.serviceProxy.windowTop = this.MyTop;
                this.serviceProxy.windowLeft = this.MyLeft;
                port = 47500;
                this.remotePortTextBox.Dispatcher.Invoke(new Action(delegate {
                    try
                    {
                        port = Convert.ToInt32(this.remotePortTextBox.Text);
                    }
                    catch
                    {
                    }
                }), new object[0]);
                // The connection counts as the same host when the requested host matches the last
                // connected one, or when the host box is disabled as in Edit mode.
                sameHost = false;
                if ((this.lastConnectedHost != string.Empty) && (this.lastConnectedHost == this.requestedHostName))
                {
                    sameHost = true;
                }
                this.remoteHost.Dispatcher.Invoke(new Action(delegate {
                    if (!this.remoteHost.IsEnabled)
                    {
                        sameHost = true;
                    }
                }), new object[0]);
                client = this.serviceProxy.EnsureServiceConnection(this.requestedHostName, new InstanceContext(this), port, sameHost);
                // After connecting, the box is re-read (0 when it is not a number). If that
                // differs from the service's actual port, the box shows the actual port; the
                // placeholder text, for example, gives 0, and the box then displays the discovered
                // port. A servicePort that does not parse is ignored.
                port = 0;
                try
                {
                    this.remotePortTextBox.Dispatcher.Invoke(new Action(delegate {
                        try
                        {
                            port = Convert.ToInt32(this.remotePortTextBox.Text);
                        }
                        catch
                        {
                            port = 0;
                        }
                    }), new object[0]);
                    if ((client != null) && (port != Convert.ToInt32(this.serviceProxy.servicePort)))
                    {
                        this.remotePortTextBox.Dispatcher.Invoke(new Action(delegate {
                            this.remotePortTextBox.Text = this.serviceProxy.servicePort;
                        }), new object[0]);
                    }
                }
                catch
                {
                }
                // Without a connection the overlay is hidden and the method returns, leaving
                // loadedVMs empty and the status label untouched.
                if (!this.serviceProxy.serviceConnected || (client == null))
                {
                    this.loadingBorder.Dispatcher.Invoke(new Action(delegate {
                        this.noMachinesLabel.Visibility = Visibility.Hidden;
                        this.loadingBorder.Visibility = Visibility.Hidden;
                    }), new object[0]);
                    this.loadingProgressBar.Dispatcher.Invoke(new Action(delegate {
                        this.loadingProgressBar.IsIndeterminate = false;
                    }), new object[0]);
                    return;
                }
                // Host and port are recorded only after a successful connection; the retry loop
                // below and beginBackup reconnect with them.
                this.NetworkBackupHostName = this.requestedHostName;
                this.NetworkBackupHostPort = Convert.ToInt32(this.serviceProxy.servicePort);
                this.lastConnectedHost = this.NetworkBackupHostName;
            }
            if (UI)
            {
                this.statusLabel.Dispatcher.Invoke(new Action(this.resetStatusLabel), new object[0]);
            }
            // A new HyperVClass is made on every load, also for remote hosts.
            this.hyperV = new HyperVClass();
            if (!this.isRemoteHost)
            {
                try
                {
                    try
                    {
                        // Host information is optional here; a failure logs an alert and the
                        // machine list is still loaded.
                        this.HostMachineInfo = MachineInfo.GetMachineInfo();
                    }
                    catch (Exception exception)
                    {
                        Logger.alert(StringTable.con(-925660214) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    Logger.message(StringTable.con(-925660169), ServiceEvent.genericEvent, string.Empty);
                    // Corrupted machines are counted but not added. When currentOS is Windows2016
                    // the disk list comes from HyperV2016.ListVMFromPowershell, otherwise from
                    // LoadHDsFromFile; LoadObservableHdList then builds the list the tree binds
                    // to.
                    List<VirtualMachine> machines = this.hyperV.ListVMs();
                    int corruptedCount = 0;
                    if (!this.isRemoteHost)
                    {
                        foreach (VirtualMachine machine in machines)
                        {
                            if (machine.corrupted)
                            {
                                corruptedCount++;
                            }
                            else
                            {
                                if (MachineInfo.currentOS == MachineInfo.OsVersion.Windows2016)
                                {
                                    machine.hdList = HyperV2016.ListVMFromPowershell(machine.GUID);
                                }
                                else
                                {
                                    this.hyperV.LoadHDsFromFile(machine);
                                }
                                machine.LoadObservableHdList();
                                if (UI)
                                {
                                    VirtualMachine machineToAdd = machine;
                                    this.vmTreeView.Dispatcher.Invoke(new Action(delegate {
                                        this.loadedVMs.Add(machineToAdd);
                                    }), new object[0]);
                                }
                                else
                                {
                                    this.loadedVMs.Add(machine);
                                }
                            }
                        }
                    }
                    Logger.message(StringTable.con(-925660389), ServiceEvent.genericEvent, string.Empty);
                    if (UI)
                    {
                        // The no-machines label appears when every listed machine was corrupted or
                        // none exist; the start button is enabled either way.
                        if ((machines.Count - corruptedCount) == 0)
                        {
                            this.noMachinesLabel.Dispatcher.Invoke(new Action(this.showNoMachinesLabel), new object[0]);
                        }
                        this.startBackupButton.Dispatcher.Invoke(new Action(delegate {
                            this.startBackupButton.IsEnabled = true;
                        }), new object[0]);
                    }
                }
                catch (Exception exception)
                {
                    Logger.error(StringTable.con(-925660359) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                }
            }
            else
            {
                try
                {
                    // Up to three attempts to get a UID, subscribe and list machines. After a
                    // failure the client is closed, the thread waits one second and a new client
                    // is opened with the recorded host and port. The third failure goes to the
                    // catch below, which logs it and shows a message box. On success the remote
                    // UID becomes guid, so later status events are matched against it.
                    int attempts = 3;
                    bool loaded = false;
                    SerializableVirtualMachine[] remoteMachines = null;
                    while (!loaded && (attempts > 0))
                    {
                        try
                        {
                            string remoteUid = client.GetUID(StringTable.con(-925658164));
                            client.Subscribe(remoteUid);
                            remoteMachines = client.ListVMs(remoteUid);
                            lock (guid)
                            {
                                guid = remoteUid;
                            }
                            loaded = true;
                        }
                        catch
                        {
                            attempts--;
                            if (attempts == 0)
                            {
                                throw;
                            }
                            Logger.alert(StringTable.con(-925660313) + attempts.ToString(), ServiceEvent.genericEvent, string.Empty);
                            try
                            {
                                client.Close();
                            }
                            catch
                            {
                            }
                            Thread.Sleep(1000);
                            client = this.serviceProxy.OpenServiceClient(this.NetworkBackupHostName, this.NetworkBackupHostPort.ToString(), new InstanceContext(this), 1);
                        }
                    }
                    // Host information is optional; a failure leaves HostMachineInfo unchanged.
                    try
                    {
                        this.HostMachineInfo = client.GetMachineInfo();
                    }
                    catch
                    {
                    }
                    int corruptedCount = 0;
                    if (this.isRemoteHost)
                    {
                        foreach (SerializableVirtualMachine remoteMachine in remoteMachines)
                        {
                            if (remoteMachine.corrupted)
                            {
                                corruptedCount++;
                            }
                            else
                            {
                                // Remote machines are copied field by field into new
                                // VirtualMachine and VirtualHD objects, so the tree edits local
                                // objects rather than the received ones; the copies are never
                                // marked corrupted.
                                List<VirtualHD> hdList = new List<VirtualHD>();
                                ObservableCollection<VirtualHD> observableHdList = new ObservableCollection<VirtualHD>();
                                foreach (VirtualHD disk in remoteMachine.hdList)
                                {
                                    hdList.Add(new VirtualHD {
                                        controllerNumber = disk.controllerNumber,
                                        driveNumber = disk.driveNumber,
                                        driveType = disk.driveType,
                                        enabledForBackup = disk.enabledForBackup,
                                        istanceID = disk.istanceID,
                                        parent = disk.parent,
                                        path = disk.path,
                                        type = disk.type
                                    });
                                }
                                foreach (VirtualHD disk in remoteMachine.observableHdList)
                                {
                                    observableHdList.Add(new VirtualHD {
                                        controllerNumber = disk.controllerNumber,
                                        driveNumber = disk.driveNumber,
                                        driveType = disk.driveType,
                                        enabledForBackup = disk.enabledForBackup,
                                        istanceID = disk.istanceID,
                                        parent = disk.parent,
                                        path = disk.path,
                                        type = disk.type
                                    });
                                }
                                VirtualMachine machine = new VirtualMachine {
                                    backupEnabled = remoteMachine.backupEnabled,
                                    Description = remoteMachine.Description,
                                    generation = remoteMachine.generation,
                                    GUID = remoteMachine.GUID,
                                    hdList = hdList,
                                    Name = remoteMachine.Name,
                                    DirectorySafeName = remoteMachine.DirectorySafeName,
                                    observableHdList = observableHdList,
                                    PowerState = remoteMachine.PowerState,
                                    settingsPath = remoteMachine.settingsPath,
                                    snapshotPath = remoteMachine.snapshotPath,
                                    usedWMI = remoteMachine.usedWMI,
                                    XmlPath = remoteMachine.XmlPath,
                                    corrupted = false
                                };
                                if (UI)
                                {
                                    this.vmTreeView.Dispatcher.Invoke(new Action(delegate {
                                        this.loadedVMs.Add(machine);
                                    }), new object[0]);
                                }
                                else
                                {
                                    this.loadedVMs.Add(machine);
                                }
                                if (UI)
                                {
                                    this.startBackupButton.Dispatcher.Invoke(new Action(delegate {
                                        this.startBackupButton.IsEnabled = true;
                                    }), new object[0]);
                                }
                            }
                        }
                    }
                    // The label shows when every remote machine was corrupted or the list is
                    // empty.
                    if ((remoteMachines.Length - corruptedCount) == 0)
                    {
                        this.noMachinesLabel.Dispatcher.Invoke(new Action(delegate {
                            this.noMachinesLabel.Visibility = Visibility.Visible;
                        }), new object[0]);
                    }
                }
                catch (Exception exception)
                {
                    Logger.error(Translator.GetTrad(StringTable.con(-925660524)) + StringTable.con(-925656228) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    MessageBox.Show(StringTable.con(-925660457) + exception.Message);
                }
            }
            if (UI)
            {
                this.loadingBorder.Dispatcher.Invoke(new Action(this.hideLoadingBorder), new object[0]);
            }
            if (UI)
            {
                this.loadingProgressBar.Dispatcher.Invoke(new Action(this.stopLoadingProgress), new object[0]);
            }
            // Edit mode: after the list is rebuilt, every machine and disk is cleared and the
            // saved selection reapplied. The format is the one read in the constructor, but here
            // only hard-disk drives can be re-enabled, and the section is named with
            // NetworkBackupHostName. The save button state and the tree are then refreshed on the
            // UI thread.
            if (this.operation == BackupOperation.Edit)
            {
                foreach (VirtualMachine machine in this.loadedVMs)
                {
                    machine.backupEnabled = false;
                    foreach (VirtualHD disk in machine.hdList)
                    {
                        disk.enabledForBackup = false;
                    }
                    foreach (VirtualHD disk in machine.observableHdList)
                    {
                        disk.enabledForBackup = false;
                    }
                }
                IniFile iniFile = new IniFile(this.backupSetPath);
                string selection = iniFile.IniReadLongValue(StringTable.con(-925658158) + this.NetworkBackupHostName, StringTable.con(-925658335));
                foreach (string entry in selection.Split(new char[] { '|' }))
                {
                    string[] parts = entry.Split(new char[] { '.' });
                    foreach (VirtualMachine machine in this.loadedVMs)
                    {
                        if (machine.GUID == parts[0])
                        {
                            machine.backupEnabled = true;
                            if (parts.Length <= 1)
                            {
                                break;
                            }
                            foreach (VirtualHD disk in machine.hdList)
                            {
                                if (disk.driveType == VirtualHD.DriveType.hardDisk)
                                {
                                    if (parts.Contains<string>(this.escapeSelection(disk.type.ToString() + StringTable.con(-925730676) + disk.controllerNumber.ToString() + StringTable.con(-925730676) + disk.driveNumber.ToString())))
                                    {
                                        disk.enabledForBackup = true;
                                    }
                                }
                            }
                            foreach (VirtualHD disk in machine.observableHdList)
                            {
                                if (disk.driveType == VirtualHD.DriveType.hardDisk)
                                {
                                    if (parts.Contains<string>(this.escapeSelection(disk.type.ToString() + StringTable.con(-925730676) + disk.controllerNumber.ToString() + StringTable.con(-925730676) + disk.driveNumber.ToString())))
                                    {
                                        disk.enabledForBackup = true;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
                this.saveButton.Dispatcher.Invoke(new Action(delegate {
                    this.checkBackupEnable();
                }), new object[0]);
                this.vmTreeView.Dispatcher.Invoke(new Action(delegate {
                    this.vmTreeView.Items.Refresh();
                }), new object[0]);
            }
        }

        /// <summary>
        /// Shows proxy status messages in the status label; Invoke runs the update on the label's
        /// dispatcher thread, whichever thread raised the event.
        /// </summary>
        private void serviceStatusChanged(object sender, BackupServiceProxy.BackupStatusArgs e)
        {
            this.statusLabel.Dispatcher.Invoke(new Action(delegate {
                this.statusLabel.Content = e.GetMessage();
            }), new object[0]);
        }

        /// <summary>
        /// Runs one backup of the machines enabled in loadedVMs. A local host goes through
        /// vssClassHyper. For a remote host the service first checks whether it can reach
        /// backupDestinationPath itself; if it can, it runs the backup (HostNetwork) and this
        /// method only pings until the run ends. Otherwise files are streamed one by one and
        /// written under choosenBackupPath (StandardNetwork). UI controls dispatcher use and the
        /// incremental option.
        /// </summary>
        private void beginBackup(bool UI)
        {
            // Copy unless the UI's incremental radio is checked; console runs always use Copy.
            VssBackupType vssBackupType = VssBackupType.Copy;
            if (!this.isRemoteHost)
            {
                currentBackupType = BackupType.Local;
                Logger.message(StringTable.con(-925660432), ServiceEvent.genericEvent, string.Empty);
                try
                {
                    if (UI)
                    {
                        this.incrementalBackupRadio.Dispatcher.Invoke(new Action(delegate {
                            if (this.incrementalBackupRadio.IsChecked == true)
                            {
                                Logger.alert(StringTable.con(-925659106), ServiceEvent.genericEvent, string.Empty);
                                vssBackupType = VssBackupType.Incremental;
                            }
                        }), new object[0]);
                    }
                    List<VirtualMachine> machinesToBackup = new List<VirtualMachine>();
                    // Fresh machine info and the current ticks are written to the host section.
                    // Only the Run path sets mustRefreshMachineInfo, and write failures are
                    // ignored.
                    if (this.mustRefreshMachineInfo)
                    {
                        try
                        {
                            this.HostMachineInfo = MachineInfo.GetMachineInfo();
                            IniFile iniFile = new IniFile(this.backupSetPath);
                            iniFile.IniWriteValue(StringTable.con(-925658158) + this.backupHostName, StringTable.con(-925658124), this.HostMachineInfo.ToCypherString());
                            iniFile.IniWriteValue(StringTable.con(-925658158) + this.backupHostName, StringTable.con(-925658115), DateTime.Now.Ticks.ToString());
                        }
                        catch
                        {
                        }
                    }
                    // Only enabled machines with at least one hard-disk drive are backed up; the
                    // others get a console note.
                    foreach (VirtualMachine machine in this.loadedVMs)
                    {
                        if (machine.backupEnabled)
                        {
                            bool noHardDisk = true;
                            foreach (VirtualHD disk in machine.hdList)
                            {
                                if (disk.driveType == VirtualHD.DriveType.hardDisk)
                                {
                                    noHardDisk = false;
                                    break;
                                }
                            }
                            if (!noHardDisk)
                            {
                                machinesToBackup.Add(machine);
                            }
                            else
                            {
                                Console.WriteLine(StringTable.con(-925657728) + machine.Name + StringTable.con(-925656228) + Translator.GetTrad(StringTable.con(-925660653)));
                            }
                        }
                    }
                    // A fresh unique ID becomes both guid and the engine's UID, so the engine's
                    // status events pass the filter in logStatusEvent. It is released with
                    // killUniqueID after the backup or on failure.
                    guid = Logger.getUniqueID(StringTable.con(-925660622));
                    vssClassHyper.UID = guid;
                    // Removing before adding leaves exactly one subscription, including when the
                    // constructor already added one.
                    Logger.StatusEvent -= new EventHandler<Logger.StatusEventArgs>(this.logStatusEvent);
                    Logger.StatusEvent += new EventHandler<Logger.StatusEventArgs>(this.logStatusEvent);
                    this.localFilesProcessed = 0;
                    this.localBytesProcessed = 0L;
                    this.fileToProcess = string.Empty;
                    // -1 means no retention count was read, so the engine keeps its own value.
                    if (this.backupsToKeep != -1)
                    {
                        vssClassHyper.backupToSave = this.backupsToKeep;
                    }
                    // With no eligible machine the engine is not called, but the summary is still
                    // printed.
                    if (machinesToBackup.Count > 0)
                    {
                        vssClassHyper.backupHyperV(machinesToBackup, this.choosenBackupPath, vssBackupType, new BackupGlobalSettings(GUI.commandLine, BackupLocation.local, BackupLocation.local));
                    }
                    Logger.killUniqueID(guid);
                    // Folders come from the engine's file list, which maps a path to a success
                    // flag. A folder counts as completed only if none of its files failed, and a
                    // failed folder with exactly two backslashes also removes its parent: a
                    // failure in VM1\set\Disks drops VM1\set. Only completed folders with one
                    // backslash are printed, joined to the destination without the local subfolder
                    // constant.
                    if (this.printCompletedFolders)
                    {
                        List<string> completedFolders = new List<string>();
                        List<string> failedFolders = new List<string>();
                        string folder = string.Empty;
                        foreach (KeyValuePair<string, bool> file in vssClassHyper.localBackupFileList)
                        {
                            folder = Path.GetDirectoryName(file.Key);
                            if (file.Value)
                            {
                                if (!completedFolders.Contains(folder))
                                {
                                    completedFolders.Add(folder);
                                }
                            }
                            else if (!failedFolders.Contains(folder))
                            {
                                failedFolders.Add(folder);
                            }
                        }
                        foreach (string failedFolder in failedFolders)
                        {
                            if (completedFolders.Contains(failedFolder))
                            {
                                completedFolders.Remove(failedFolder);
                            }
                            if (StringHelper.CountOccurence(failedFolder, '\\') == 2)
                            {
                                try
                                {
                                    completedFolders.Remove(failedFolder.Substring(0, failedFolder.LastIndexOf('\\')));
                                }
                                catch
                                {
                                }
                            }
                        }
                        foreach (string completedFolder in completedFolders)
                        {
                            if (StringHelper.CountOccurence(completedFolder, '\\') == 1)
                            {
                                Console.WriteLine(StringTable.con(-925660603) + Path.Combine(this.choosenBackupPath.Replace(StringTable.con(-925659162), string.Empty), completedFolder));
                            }
                        }
                    }
                    Console.WriteLine(StringTable.con(-925660590) + this.localFilesProcessed.ToString() + StringTable.con(-925660567) + this.localBytesProcessed.ToString());
                }
                catch (Exception exception)
                {
                    // Re-enables the start button in UI mode, prints in console mode, logs unless
                    // the run was aborted, then releases the unique ID and returns.
                    if (UI)
                    {
                        this.startBackupButton.Dispatcher.Invoke(new Action(this.enableStartBackupButton), new object[0]);
                    }
                    if (!UI)
                    {
                        Console.WriteLine(StringTable.con(-925657728) + exception.Message);
                    }
                    if (!vssClassHyper.aborted)
                    {
                        Logger.error(StringTable.con(-925660559) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    }
                    Logger.killUniqueID(guid);
                    return;
                }
            }
            else
            {
                // A challenge string from the service and a key from KeyProvider.njd, read as text
                // with Encoding.Default, are combined into a token request. The decoded token then
                // authorises the service calls below.
                this.errorLog = new StringBuilder();
                string backupToken = string.Empty;
                this.challengeString = client.GenerateString();
                string keyText = Encoding.Default.GetString(KeyProvider.njd());
                backupToken = Token.DecodeToken(client.GetToken(Token.CallServiceForToken(keyText, this.challengeString)));
                // Heartbeat: sends SendBeat with guid every 60 seconds until keepPinging is
                // cleared or the shared client is closed or faulted. A failed beat closes the
                // client, opens a new one with the longer timeout argument and subscribes it
                // again. Because keepPinging is checked only between sleeps, a stop takes effect
                // within one minute.
                this.pingThread = new Thread(new ThreadStart(delegate {
                    bool keepRunning;
                    lock (this.thisLock)
                    {
                        keepRunning = this.keepPinging;
                    }
                    while (keepRunning && (client.State != CommunicationState.Closed) && (client.State != CommunicationState.Faulted))
                    {
                        try
                        {
                            client.SendBeat(guid);
                        }
                        catch
                        {
                            try
                            {
                                client.Close();
                            }
                            catch
                            {
                            }
                            client = this.serviceProxy.OpenServiceClient(this.backupHostName, this.NetworkBackupHostPort.ToString(), new InstanceContext(this), 20);
                            client.Subscribe(guid);
                        }
                        Thread.Sleep(60000);
                        lock (this.thisLock)
                        {
                            keepRunning = this.keepPinging;
                        }
                    }
                }));
                // Set under the same lock the thread reads, so a false value left by an earlier
                // run cannot end the new heartbeat at once.
                lock (this.thisLock)
                {
                    this.keepPinging = true;
                }
                this.pingThread.SetApartmentState(ApartmentState.STA);
                this.pingThread.IsBackground = true;
                this.pingThread.Start();
                // Either of two constant tokens means the request was refused. The exception
                // leaves beginBackup, and in the Run path it reaches the constructor's catch.
                if ((backupToken == StringTable.con(-925661801)) || (backupToken == StringTable.con(-925661797)))
                {
                    Logger.message(StringTable.con(-925661777) + backupToken, ServiceEvent.genericEvent, string.Empty);
                    throw new Exception(Translator.GetTrad(StringTable.con(-925661757)));
                }
                // The array is sized by the number of enabled machines, but the fill index
                // advances only for machines with a hard-disk drive, so selectedCount ends as the
                // number of entries actually filled.
                int selectedCount = 0;
                foreach (VirtualMachine machine in this.loadedVMs)
                {
                    if (machine.backupEnabled)
                    {
                        selectedCount++;
                    }
                }
                VirtualMachine[] machinesToSave = new VirtualMachine[selectedCount];
                selectedCount = 0;
                foreach (VirtualMachine machine in this.loadedVMs)
                {
                    if (machine.backupEnabled)
                    {
                        bool noHardDisk = true;
                        foreach (VirtualHD disk in machine.hdList)
                        {
                            if (disk.driveType == VirtualHD.DriveType.hardDisk)
                            {
                                noHardDisk = false;
                                break;
                            }
                        }
                        if (noHardDisk)
                        {
                            Console.WriteLine(StringTable.con(-925657728) + machine.Name + StringTable.con(-925656228) + Translator.GetTrad(StringTable.con(-925660653)));
                        }
                        else
                        {
                            // Only disks with enabledForBackup are sent, copied into new objects
                            // from both hdList and observableHdList and marked enabled.
                            int diskCount = 0;
                            foreach (VirtualHD disk in machine.hdList)
                            {
                                if (disk.enabledForBackup)
                                {
                                    diskCount++;
                                }
                            }
                            VirtualHD[] selectedDisks = new VirtualHD[diskCount];
                            diskCount = 0;
                            foreach (VirtualHD disk in machine.hdList)
                            {
                                if (disk.enabledForBackup)
                                {
                                    selectedDisks[diskCount] = new VirtualHD {
                                        controllerNumber = disk.controllerNumber,
                                        driveNumber = disk.driveNumber,
                                        driveType = disk.driveType,
                                        enabledForBackup = true,
                                        istanceID = disk.istanceID,
                                        parent = disk.parent,
                                        path = disk.path,
                                        type = disk.type
                                    };
                                    diskCount++;
                                }
                            }
                            diskCount = 0;
                            foreach (VirtualHD disk in machine.observableHdList)
                            {
                                if (disk.enabledForBackup)
                                {
                                    diskCount++;
                                }
                            }
                            VirtualHD[] selectedObservableDisks = new VirtualHD[diskCount];
                            diskCount = 0;
                            foreach (VirtualHD disk in machine.observableHdList)
                            {
                                if (disk.enabledForBackup)
                                {
                                    selectedObservableDisks[diskCount] = new VirtualHD {
                                        controllerNumber = disk.controllerNumber,
                                        driveNumber = disk.driveNumber,
                                        driveType = disk.driveType,
                                        enabledForBackup = true,
                                        istanceID = disk.istanceID,
                                        parent = disk.parent,
                                        path = disk.path,
                                        type = disk.type
                                    };
                                    diskCount++;
                                }
                            }
                            VirtualMachine machineToSave = new VirtualMachine {
                                backupEnabled = true,
                                Description = machine.Description,
                                generation = machine.generation,
                                GUID = machine.GUID,
                                Name = machine.Name,
                                PowerState = machine.PowerState,
                                settingsPath = machine.settingsPath,
                                snapshotPath = machine.snapshotPath,
                                usedWMI = machine.usedWMI,
                                XmlPath = machine.XmlPath,
                                hdList = selectedDisks.ToList<VirtualHD>(),
                                observableHdList = new ObservableCollection<VirtualHD>(selectedObservableDisks.ToList<VirtualHD>())
                            };
                            machinesToSave[selectedCount] = machineToSave;
                            selectedCount++;
                        }
                    }
                }
                // Nothing to back up: the client is closed and the run ends after a console note.
                if (selectedCount == 0)
                {
                    Console.WriteLine(StringTable.con(-925661726));
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }
                    return;
                }
                try
                {
                    // SetBackup registers the machines under guid and returns the value kept as
                    // backupOTP, which identifies this backup in every later file call. A failure
                    // closes the client and ends the run.
                    this.backupOTP = client.SetBackup(machinesToSave, guid);
                }
                catch (Exception exception)
                {
                    Logger.error(StringTable.con(-925661948) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    Console.WriteLine(StringTable.con(-925657728) + Translator.GetTrad(StringTable.con(-925661757)) + StringTable.con(-925656228) + exception.Message);
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }
                    return;
                }
                // The same machine-info refresh as the local path, but the info is fetched from
                // the service.
                if (this.mustRefreshMachineInfo)
                {
                    try
                    {
                        this.HostMachineInfo = client.GetMachineInfo();
                        IniFile iniFile = new IniFile(this.backupSetPath);
                        iniFile.IniWriteValue(StringTable.con(-925658158) + this.backupHostName, StringTable.con(-925658124), this.HostMachineInfo.ToCypherString());
                        iniFile.IniWriteValue(StringTable.con(-925658158) + this.backupHostName, StringTable.con(-925658115), DateTime.Now.Ticks.ToString());
                    }
                    catch
                    {
                    }
                }
                // Reachability is asked only for destinations starting with the network-prefix
                // constant; any other destination stays unreachable and is streamed. The stored
                // password is re-encrypted with the keyword key, or sent empty when there is none.
                ServiceRemotePathReachability reachability = ServiceRemotePathReachability.unreachable;
                if ((this.backupDestinationPath != null) && this.backupDestinationPath.StartsWith(StringTable.con(-925756153)))
                {
                    reachability = client.CheckNetworkPathWithCreds(guid, this.backupDestinationPath, this.backupPathUser, ((this.backupPathPassword != null) && (this.backupPathPassword != string.Empty)) ? PelvavioCryptoUtils.AES128_Encrypt(this.backupPathPassword, KeyCollector.RequestKey(KeyCollector.KeyType.keyword)) : string.Empty);
                }
                // HostNetwork: localMachineInProcess is set to the array length, the service
                // starts the backup, and this thread pings every 2 seconds until beating is
                // cleared. With two machines, the second machineCompletation event ends the loop;
                // a failed Ping also ends it and prints the error.
                if (reachability == ServiceRemotePathReachability.reachable)
                {
                    currentBackupType = BackupType.HostNetwork;
                    localMachineInProcess = machinesToSave.Length;
                    client.StartLocalBackup(backupToken, guid, this.backupsToKeep);
                    beating = true;
                    try
                    {
                        while (beating)
                        {
                            client.Ping();
                            Thread.Sleep(2000);
                        }
                    }
                    catch (Exception exception)
                    {
                        beating = false;
                        Console.WriteLine(StringTable.con(-925657728) + exception.Message);
                    }
                    return;
                }
                // StandardNetwork from here on: files are pulled from the service and written
                // locally.
                currentBackupType = BackupType.StandardNetwork;
                lock (this.activeBackupOTP)
                {
                    this.activeBackupOTP = this.backupOTP;
                }
                GUIDSetting setting = new GUIDSetting();
                string fileName = string.Empty;
                long fileSize = 0L;
                string transferState = string.Empty;
                string machineGuid = string.Empty;
                string machineName = string.Empty;
                string relativePath = string.Empty;
                Stream remoteStream = null;
                string destinationFolder = string.Empty;
                string fileId = string.Empty;
                bool allFilesTracked = true;
                setting.Guid = this.backupOTP;
                PathParser pathParser = new PathParser();
                // The client is reopened with the longer timeout argument for the file-list call,
                // then reopened again with the saved callback context before streaming starts.
                try
                {
                    client.Close();
                }
                catch
                {
                }
                client = this.serviceProxy.OpenServiceClient(this.backupHostName, this.NetworkBackupHostPort.ToString(), new InstanceContext(this), 20);
                client.Subscribe(guid);
                SingleVMFileInfo[] fileList = client.GetFileList(backupToken, this.backupOTP);
                // A null or empty file list ends the run with the same note as an empty selection.
                if ((fileList == null) || (fileList.Length == 0))
                {
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }
                    Console.WriteLine(StringTable.con(-925661726));
                    return;
                }
                // Each listed machine's folder under the destination is cleaned by BackupCleaner
                // before new files arrive, once per list entry.
                foreach (SingleVMFileInfo info in fileList)
                {
                    BackupCleaner.CleanBackupFolder(Path.Combine(this.choosenBackupPath, FSHelper.ValidateStringForPath(info.VMName)));
                }
                try
                {
                    client.Close();
                }
                catch
                {
                }
                client = this.serviceProxy.OpenServiceClient(this.backupHostName, this.NetworkBackupHostPort.ToString(), this.callbackContext, 1);
                client.Subscribe(guid);
                // File contents come over a separate stream client for the same host and port.
                ServiceFileStreamClient fileStreamClient = this.serviceProxy.CreateFileStreamClient(this.NetworkBackupHostName, this.NetworkBackupHostPort);
                List<SingleVMFileInfo> backupFilesInfo = fileList.OfType<SingleVMFileInfo>().ToList<SingleVMFileInfo>();
                // Entries whose path begins with the machine's path-safe name get the segment
                // after it replaced with another constant and are run through PathParser. This
                // lets them be compared with the tracked paths computed after each file.
                foreach (SingleVMFileInfo info in backupFilesInfo)
                {
                    if (info.filePathAndName.StartsWith(FSHelper.ValidateStringForPath(info.VMName)))
                    {
                        info.filePathAndName = pathParser.ParsePath(info.filePathAndName.Replace(FSHelper.ValidateStringForPath(info.VMName) + StringTable.con(-925756003), FSHelper.ValidateStringForPath(info.VMName) + StringTable.con(-925661909)));
                    }
                }
                // GetNextFile returns the first file's name, size, relative path, transfer state,
                // machine GUID, file id, machine name and stream. A failure here ends the run and
                // stops the heartbeat.
                try
                {
                    fileStreamClient.GetNextFile(this.backupOTP, backupToken, out fileName, out fileSize, out relativePath, out transferState, out machineGuid, out fileId, out machineName, out remoteStream);
                }
                catch (Exception exception)
                {
                    Logger.error(StringTable.con(-925661882) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    Console.WriteLine(StringTable.con(-925657728) + Translator.GetTrad(StringTable.con(-925661846)));
                    try
                    {
                        client.Close();
                    }
                    catch
                    {
                    }
                    lock (this.thisLock)
                    {
                        this.keepPinging = false;
                    }
                    return;
                }
                // The list entry of the first file's machine becomes currentMachine and starts out
                // successful; later failures mark it false.
                SingleVMFileInfo currentMachine = null;
                string trackedPath = string.Empty;
                foreach (SingleVMFileInfo info in backupFilesInfo)
                {
                    if (info.VMGUID == machineGuid)
                    {
                        currentMachine = info;
                        currentMachine.success = true;
                        break;
                    }
                }
                bool hasErrors = false;
                Dictionary<string, string> referenceFiles = new Dictionary<string, string>();
                // Pause state is reset and a new semaphore with count 0 and maximum 1 is made for
                // this transfer, so a pause blocks until exactly one Release.
                remoteStandardBackupPaused = false;
                remoteStandardBackupPauseSemaphore = new Semaphore(0, 1);
                // A null stream skips the transfer. Otherwise files are processed until
                // transferState equals one of two end constants or the engine's aborted flag is
                // set.
                if (remoteStream != null)
                {
                    while ((transferState != StringTable.con(-925661427)) && (transferState != StringTable.con(-925661797)))
                    {
                        if (vssClassHyper.aborted)
                        {
                            break;
                        }
                        // Each file is read through a ProgressStream whose handler reports
                        // percentages against this file's size and honours the engine's pause and
                        // abort flags.
                        Stream localStream = new MemoryStream();
                        ProgressStream progressStream = new ProgressStream(remoteStream);
                        this.progressBarMaximum = fileSize;
                        progressStream.setMsToWait(5000L);
                        progressStream.ProgressChanged += new EventHandler<ProgressChangedEventArgs>(this.remoteProgressChanged);
                        // Files ending with one constant go into a fixed folder under the
                        // destination with no relative path. For other files the first
                        // relativePath segment names the machine folder and is dropped afterwards.
                        if (fileName.ToUpperInvariant().EndsWith(StringTable.con(-925662030)))
                        {
                            destinationFolder = pathParser.ParsePath(this.choosenBackupPath + StringTable.con(-925662011));
                            relativePath = string.Empty;
                        }
                        else
                        {
                            if (fileName.ToUpperInvariant().EndsWith(StringTable.con(-925661981)))
                            {
                                referenceFiles.Add(fileName.ToUpperInvariant().Replace(StringTable.con(-925661981), string.Empty), relativePath.Substring(0, relativePath.IndexOf('\\')));
                            }
                            // When machineName differs from pathParser.VM, machineEvent and
                            // backupPathEvent are logged in that order, so the console can print
                            // the machine with its new destination; the destination folder is
                            // recomputed in every case.
                            if (pathParser.VM != null)
                            {
                                if (pathParser.VM != machineName)
                                {
                                    Logger.message(relativePath.Substring(0, relativePath.IndexOf('\\')), ServiceEvent.machineEvent, guid);
                                    pathParser.VM = machineName;
                                    destinationFolder = pathParser.ParsePath(this.choosenBackupPath + StringTable.con(-925659162));
                                    Logger.message(destinationFolder, ServiceEvent.backupPathEvent, guid);
                                }
                                else
                                {
                                    pathParser.VM = machineName;
                                    destinationFolder = pathParser.ParsePath(this.choosenBackupPath + StringTable.con(-925659162));
                                }
                            }
                            else
                            {
                                Logger.message(relativePath.Substring(0, relativePath.IndexOf('\\')), ServiceEvent.machineEvent, guid);
                                pathParser.VM = machineName;
                                destinationFolder = pathParser.ParsePath(this.choosenBackupPath + StringTable.con(-925659162));
                                Logger.message(destinationFolder, ServiceEvent.backupPathEvent, guid);
                            }
                            relativePath = relativePath.Substring(relativePath.IndexOf('\\') + 1);
                        }
                        try
                        {
                            // Both targets are resolved to full paths that must lie inside
                            // destinationFolder; resolveInsideFolder throws IOException otherwise.
                            // The catch then marks the machine failed, records the error, closes
                            // both streams and stops the transfer.
                            string targetFolder = resolveInsideFolder(destinationFolder, relativePath);
                            string targetFile = resolveInsideFolder(destinationFolder, relativePath + fileName);
                            if (!Directory.Exists(targetFolder))
                            {
                                Directory.CreateDirectory(targetFolder);
                            }
                            localStream = new FileStream(targetFile, FileMode.Create, FileAccess.Write);
                        }
                        catch (Exception exception)
                        {
                            Logger.error(StringTable.con(-925661962) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                            hasErrors = true;
                            currentMachine.success = false;
                            this.errorLog.AppendLine(exception.Message);
                            try
                            {
                                progressStream.Close();
                            }
                            catch
                            {
                            }
                            try
                            {
                                remoteStream.Close();
                            }
                            catch
                            {
                            }
                            break;
                        }
                        // fileEvent before fileStartEvent, so the console start line names this
                        // file.
                        Logger.message(fileName, ServiceEvent.fileEvent, guid);
                        Logger.message(string.Empty, ServiceEvent.fileStartEvent, guid);
                        try
                        {
                            try
                            {
                                // processedBytes counts bytes returned by Read. read is set to -1
                                // before each Read, so after a Read exception the resumed pass
                                // skips the Write (read is not positive) and reads from the new
                                // stream. Each successful read resets retries to 3, so three
                                // failures in a row are needed to give up; after reads of 65535
                                // and 1000 bytes, a failure resumes at offset 66535. The loop ends
                                // when Read returns 0.
                                long processedBytes = 0L;
                                byte[] buffer = new byte[65535];
                                int read = progressStream.Read(buffer, 0, buffer.Length);
                                processedBytes = read;
                                int retries = 3;
                                while (retries > 0)
                                {
                                    try
                                    {
                                        while (read != 0)
                                        {
                                            if (read > 0)
                                            {
                                                localStream.Write(buffer, 0, read);
                                            }
                                            read = -1;
                                            read = progressStream.Read(buffer, 0, buffer.Length);
                                            processedBytes += read;
                                            retries = 3;
                                            // A pause blocks here on the semaphore. An abort
                                            // becomes an exception, which the catch below rethrows
                                            // without retrying.
                                            if (remoteStandardBackupPaused)
                                            {
                                                remoteStandardBackupPauseSemaphore.WaitOne();
                                            }
                                            if (vssClassHyper.aborted)
                                            {
                                                throw new Exception(StringTable.con(-925662177));
                                            }
                                        }
                                        retries = 0;
                                    }
                                    catch
                                    {
                                        if (vssClassHyper.aborted)
                                        {
                                            throw;
                                        }
                                        // Before resuming, a Ping checks the shared client. If the
                                        // Ping fails, a new client is opened and subscribed; if
                                        // that also fails, the thread waits 2 seconds.
                                        retries--;
                                        if (retries < 1)
                                        {
                                            throw;
                                        }
                                        Logger.message(StringTable.con(-925662163) + retries.ToString() + StringTable.con(-925731449), ServiceEvent.genericEvent, string.Empty);
                                        try
                                        {
                                            client.Ping();
                                        }
                                        catch
                                        {
                                            try
                                            {
                                                client = this.serviceProxy.OpenServiceClient(this.backupHostName, this.NetworkBackupHostPort.ToString(), this.callbackContext, 1);
                                                client.Subscribe(guid);
                                                Logger.message(StringTable.con(-925662094), ServiceEvent.genericEvent, string.Empty);
                                            }
                                            catch
                                            {
                                                Thread.Sleep(2000);
                                            }
                                        }
                                        // ResumeFile reopens the same file id at processedBytes
                                        // and wraps it in a new ProgressStream. If it fails, the
                                        // next pass reads from the previous stream after a
                                        // 2-second wait.
                                        try
                                        {
                                            fileStreamClient.ResumeFile(this.backupOTP, backupToken, fileId, processedBytes, out remoteStream);
                                            progressStream = new ProgressStream(remoteStream);
                                            progressStream.setMsToWait(5000L);
                                            progressStream.ProgressChanged += new EventHandler<ProgressChangedEventArgs>(this.remoteProgressChanged);
                                            Logger.message(StringTable.con(-925661294), ServiceEvent.genericEvent, string.Empty);
                                        }
                                        catch
                                        {
                                            Thread.Sleep(2000);
                                        }
                                    }
                                }
                                // The finished file is matched against backupFilesInfo. Names
                                // ending with one constant are compared as they are; others are
                                // compared as the destination-relative folder plus relativePath
                                // plus the file name. The first equal entry is marked successful.
                                // If this matching throws, allFilesTracked is cleared and the
                                // final check that every entry succeeded is skipped.
                                try
                                {
                                    foreach (SingleVMFileInfo info in backupFilesInfo)
                                    {
                                        if (fileName.EndsWith(StringTable.con(-925661251)))
                                        {
                                            trackedPath = fileName;
                                        }
                                        else
                                        {
                                            trackedPath = destinationFolder.Replace(this.choosenBackupPath, string.Empty) + relativePath + fileName;
                                        }
                                        if (info.filePathAndName == trackedPath)
                                        {
                                            info.success = true;
                                            break;
                                        }
                                    }
                                }
                                catch (Exception exception)
                                {
                                    allFilesTracked = false;
                                    Logger.alert(StringTable.con(-925661248) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                                }
                                // fileSizeEvent comes before fileCompletedEvent, so the console
                                // adds this file's size before printing the completion line.
                                Logger.message(this.progressBarMaximum.ToString(), ServiceEvent.fileSizeEvent, guid);
                                Logger.message(fileName, ServiceEvent.fileCompletedEvent, guid);
                            }
                            catch (Exception exception)
                            {
                                // On abort the streams are closed and continue returns to the loop
                                // head, which sees aborted and breaks. Any other failure marks the
                                // machine failed, records the message and rethrows out of
                                // beginBackup.
                                if (vssClassHyper.aborted)
                                {
                                    try
                                    {
                                        remoteStream.Close();
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        progressStream.Close();
                                    }
                                    catch
                                    {
                                    }
                                    continue;
                                }
                                string errorText = exception.Message;
                                if (exception.InnerException != null)
                                {
                                    errorText = errorText + StringTable.con(-925659775) + exception.InnerException;
                                }
                                Logger.error(fileName + StringTable.con(-925660567) + errorText, ServiceEvent.genericEvent, string.Empty);
                                hasErrors = true;
                                currentMachine.success = false;
                                this.errorLog.AppendLine(exception.Message);
                                throw;
                            }
                        }
                        finally
                        {
                            // Both streams are closed after every file, whatever happened; close
                            // failures are ignored.
                            try
                            {
                                localStream.Close();
                            }
                            catch
                            {
                            }
                            try
                            {
                                remoteStream.Close();
                            }
                            catch
                            {
                            }
                        }
                        // The next file is requested; a failure marks the current machine failed
                        // and ends the transfer.
                        try
                        {
                            fileStreamClient.GetNextFile(this.backupOTP, backupToken, out fileName, out fileSize, out relativePath, out transferState, out machineGuid, out fileId, out machineName, out remoteStream);
                        }
                        catch (Exception exception)
                        {
                            Logger.error(StringTable.con(-925661882) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                            Console.WriteLine(StringTable.con(-925657728) + Translator.GetTrad(StringTable.con(-925661846)));
                            hasErrors = true;
                            currentMachine.success = false;
                            this.errorLog.AppendLine(exception.Message);
                            break;
                        }
                        // When the next file belongs to another machine (entries ending with the
                        // tracking constant are skipped), the finished machine's result is logged
                        // as machineCompletation. The new machine then becomes currentMachine and
                        // starts out successful.
                        foreach (SingleVMFileInfo info in backupFilesInfo)
                        {
                            if (!info.filePathAndName.EndsWith(StringTable.con(-925661251)) && (info.VMGUID == machineGuid))
                            {
                                if (currentMachine.VMGUID == info.VMGUID)
                                {
                                    break;
                                }
                                Logger.message(currentMachine.VMName + (currentMachine.success ? StringTable.con(-925661190) : StringTable.con(-925661200)), ServiceEvent.machineCompletation, guid);
                                currentMachine = info;
                                currentMachine.success = true;
                                break;
                            }
                        }
                    }
                }
                // After the loop the client is closed and the heartbeat told to stop. The last
                // machine's result is logged unless the run was aborted.
                try
                {
                    client.Close();
                }
                catch
                {
                }
                lock (this.thisLock)
                {
                    this.keepPinging = false;
                }
                if (!vssClassHyper.aborted)
                {
                    Logger.message(currentMachine.VMName + (currentMachine.success ? StringTable.con(-925661190) : StringTable.con(-925661200)), ServiceEvent.machineCompletation, guid);
                }
                // Reference files are moved into their machine folders; a false result or an
                // exception counts as an error.
                bool referencesMoved = false;
                try
                {
                    referencesMoved = this.relocateReferenceFiles(this.choosenBackupPath, pathParser.GetCurrentTime(StringTable.con(-925661411)));
                }
                catch (Exception exception)
                {
                    hasErrors = true;
                    Logger.error(StringTable.con(-925661396) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                    this.errorLog.AppendLine(exception.Message);
                }
                if (!referencesMoved)
                {
                    hasErrors = true;
                }
                // Every tracked entry must be marked successful, unless tracking itself failed
                // earlier.
                if (allFilesTracked)
                {
                    foreach (SingleVMFileInfo info in backupFilesInfo)
                    {
                        if (!info.success)
                        {
                            hasErrors = true;
                            break;
                        }
                    }
                }
                // Only a transfer that ended in the completion state with no errors prunes old
                // backups and prints the completed folders. There is one DeleteOldBackups call per
                // moved reference file, using backupsToKeep, and the same folder rules as the
                // local path, without removing a subfolder constant.
                if ((transferState == StringTable.con(-925661427)) && !hasErrors)
                {
                    try
                    {
                        foreach (KeyValuePair<string, string> pair in this.movedReferenceFiles)
                        {
                            vssClassHyper.backupToSave = this.backupsToKeep;
                            vssClassHyper.DeleteOldBackups(this.choosenBackupPath, pair.Value, pair.Key);
                        }
                        if (this.printCompletedFolders)
                        {
                            List<string> completedFolders = new List<string>();
                            List<string> failedFolders = new List<string>();
                            string folder = string.Empty;
                            foreach (SingleVMFileInfo info in backupFilesInfo)
                            {
                                folder = Path.GetDirectoryName(info.filePathAndName);
                                if (info.success)
                                {
                                    if (!completedFolders.Contains(folder))
                                    {
                                        completedFolders.Add(folder);
                                    }
                                }
                                else if (!failedFolders.Contains(folder))
                                {
                                    failedFolders.Add(folder);
                                }
                            }
                            foreach (string failedFolder in failedFolders)
                            {
                                if (completedFolders.Contains(failedFolder))
                                {
                                    completedFolders.Remove(failedFolder);
                                }
                                if (StringHelper.CountOccurence(failedFolder, '\\') == 2)
                                {
                                    try
                                    {
                                        completedFolders.Remove(failedFolder.Substring(0, failedFolder.LastIndexOf('\\')));
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            foreach (string completedFolder in completedFolders)
                            {
                                if (StringHelper.CountOccurence(completedFolder, '\\') == 1)
                                {
                                    Console.WriteLine(StringTable.con(-925660603) + Path.Combine(this.choosenBackupPath, completedFolder));
                                }
                            }
                        }
                        Console.WriteLine(StringTable.con(-925660590) + this.localFilesProcessed.ToString() + StringTable.con(-925660567) + this.localBytesProcessed.ToString());
                    }
                    catch (Exception exception)
                    {
                        // A failure here sets the failure state, so the recovery block below runs
                        // as well.
                        Logger.error(StringTable.con(-925661363) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                        transferState = StringTable.con(-925661797);
                        hasErrors = true;
                        this.errorLog.AppendLine(exception.Message);
                    }
                }
                // On failure, error or abort, distinct machine GUIDs are collected. The machine
                // folders under the destination are searched for files, in the current-time
                // subfolder, whose name minus its last four characters is one of those GUIDs. The
                // first such file with an existing companion config has one constant replaced by
                // another inside that config; then the search stops, so at most one config is
                // rewritten.
                if ((transferState == StringTable.con(-925661797)) || hasErrors || vssClassHyper.aborted)
                {
                    if (backupFilesInfo.Count > 0)
                    {
                        List<string> machineGuids = new List<string>();
                        foreach (SingleVMFileInfo info in backupFilesInfo)
                        {
                            if (!machineGuids.Contains(info.VMGUID))
                            {
                                machineGuids.Add(info.VMGUID);
                            }
                        }
                        string currentTime = pathParser.GetCurrentTime(StringTable.con(-925661411));
                        bool configRestored = false;
                        foreach (string folder in Directory.GetDirectories(this.choosenBackupPath))
                        {
                            if (configRestored)
                            {
                                break;
                            }
                            string[] files = null;
                            try
                            {
                                files = Directory.GetFiles(Path.Combine(folder, currentTime), StringTable.con(-925661321));
                            }
                            catch
                            {
                            }
                            if (files != null)
                            {
                                foreach (string file in files)
                                {
                                    string shortName = file.Substring(file.LastIndexOf('\\') + 1);
                                    if (machineGuids.Contains(shortName.Substring(0, shortName.Length - 4)))
                                    {
                                        // The companion config is the matched file's folder plus a
                                        // constant; if it is missing, the rest of that folder's
                                        // files are skipped.
                                        string configPath = file.Substring(0, file.LastIndexOf('\\')) + StringTable.con(-925661317);
                                        if (!File.Exists(configPath))
                                        {
                                            break;
                                        }
                                        StringBuilder content = new StringBuilder();
                                        bool readFailed = false;
                                        try
                                        {
                                            using (StreamReader reader = new StreamReader(configPath))
                                            {
                                                string text = reader.ReadToEnd();
                                                content.Append(text.Replace(StringTable.con(-925661550), StringTable.con(-925661492)));
                                            }
                                        }
                                        catch (Exception exception)
                                        {
                                            Logger.alert(StringTable.con(-925661441) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                                            readFailed = true;
                                        }
                                        // The file is rewritten only if it was read completely.
                                        if (!readFailed)
                                        {
                                            try
                                            {
                                                using (StreamWriter writer = new StreamWriter(configPath))
                                                {
                                                    writer.Write(content.ToString());
                                                }
                                            }
                                            catch (Exception exception)
                                            {
                                                Logger.alert(StringTable.con(-925661642) + exception.Message, ServiceEvent.genericEvent, string.Empty);
                                            }
                                        }
                                        configRestored = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // An abort prints a status message; otherwise the collected errors are
                    // printed, or a generic failure message when none were collected.
                    if (vssClassHyper.aborted)
                    {
                        Console.WriteLine(StringTable.con(-925658251) + Translator.GetTrad(StringTable.con(-925661586)));
                    }
                    else if (this.errorLog.Length > 0)
                    {
                        Console.WriteLine(StringTable.con(-925657728) + this.errorLog.ToString());
                    }
                    else
                    {
                        Console.WriteLine(StringTable.con(-925657728) + Translator.GetTrad(StringTable.con(-925661570)));
                    }
                    Console.WriteLine(StringTable.con(-925660590) + this.localFilesProcessed.ToString() + StringTable.con(-925660567) + this.localBytesProcessed.ToString());
                }
            }
            // Reached after a local run or a streamed transfer that ran to its end; the local
            // error path re-enables the button in its own catch.
            if (UI)
            {
                this.startBackupButton.Dispatcher.Invoke(new Action(delegate {
                    this.startBackupButton.IsEnabled = true;
                }), new object[0]);
            }
        }

        /// <summary>
        /// Returns the full path of baseFolder + relative, throwing IOException with relative as
        /// the message when the result falls outside baseFolder. The base gets a trailing
        /// separator, so a sibling such as C:\b2 does not pass as inside C:\b, and the comparison
        /// ignores case. The inputs are concatenated rather than combined. Example: base C:\b\ with
        /// ..\x\ gives C:\x\ and throws; with VM\a.vhdx it returns C:\b\VM\a.vhdx.
        /// </summary>
        private static string resolveInsideFolder(string baseFolder, string relative)
        {
            string basePath = Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(baseFolder + relative);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && !string.Equals(fullPath + Path.DirectorySeparatorChar, basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(relative);
            }
            return fullPath;
        }

        /// <summary>
        /// Moves each reference file found in basePath + constant + folderName into the machine
        /// folder that holds a disk file of the same base name, recording each move in
        /// movedReferenceFiles. Returns true only when every reference file was moved, and only
        /// then deletes the directory basePath + another constant; with no reference files the
        /// counts are 0 and 0, so it also returns true. A missing source folder makes GetFiles
        /// throw to the caller.
        /// </summary>
        private bool relocateReferenceFiles(string basePath, string folderName)
        {
            this.movedReferenceFiles = new Dictionary<string, string>();
            string[] referenceFiles = Directory.GetFiles(basePath + StringTable.con(-925662845) + folderName, StringTable.con(-925662810));
            int movedCount = 0;
            foreach (string referenceFile in referenceFiles)
            {
                string baseName = referenceFile.Substring(referenceFile.LastIndexOf('\\') + 1);
                // The base name is the file name with one constant removed, cut to its length
                // before removal minus 17 characters.
                baseName = baseName.Replace(StringTable.con(-925662806), string.Empty).Substring(0, baseName.Length - 17);
                bool found = false;
                foreach (string folder in Directory.GetDirectories(basePath))
                {
                    if (found)
                    {
                        break;
                    }
                    IEnumerable<string> candidates = null;
                    // Candidates are files anywhere under a machine folder's folderName subfolder
                    // that end with one of two suffixes; a folder without that subfolder makes
                    // GetFiles throw and is skipped.
                    try
                    {
                        candidates = Directory.GetFiles(Path.Combine(folder, folderName), StringTable.con(-925662778), SearchOption.AllDirectories)
                            .Where<string>(element => element.ToUpperInvariant().EndsWith(StringTable.con(-925661981)) || element.ToUpperInvariant().EndsWith(StringTable.con(-925662776)));
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (string candidate in candidates)
                    {
                        string candidateName = candidate.Substring(candidate.LastIndexOf('\\') + 1);
                        // Where already limits candidates to the two suffixes, so the cut is 4 or
                        // 5 characters; the comparison with the base name is case-sensitive.
                        int extensionLength = 0;
                        if (candidateName.ToUpperInvariant().EndsWith(StringTable.con(-925661981)))
                        {
                            extensionLength = 4;
                        }
                        if (candidateName.ToUpperInvariant().EndsWith(StringTable.con(-925662776)))
                        {
                            extensionLength = 5;
                        }
                        if (string.Compare(baseName, candidateName.Substring(0, candidateName.Length - extensionLength)) == 0)
                        {
                            // The file moves to a fixed name inside the matching machine's
                            // folderName folder; the recorded value is that machine folder's last
                            // path segment.
                            File.Move(referenceFile, folder + StringTable.con(-925756003) + folderName + StringTable.con(-925662756));
                            found = true;
                            movedCount++;
                            this.movedReferenceFiles.Add(folder + StringTable.con(-925756003) + folderName + StringTable.con(-925662756), folder.Substring(folder.LastIndexOf('\\') + 1));
                            break;
                        }
                    }
                }
            }
            if (movedCount == referenceFiles.Length)
            {
                FSHelper.SafeDeleteDirectory(basePath + StringTable.con(-925662732), true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Progress handler for each streamed file. A paused engine logs pauseEvent, blocks on
        /// vssClassHyper.pauseSemaphore, then clears paused and logs resumeEvent; an aborted engine
        /// closes the stream instead. The percentage is computed in integer arithmetic before
        /// becoming a double: position 512 of 2048 gives 51200 / 2048 = 25. A size of 0 throws
        /// DivideByZeroException, which is caught and leaves 0.
        /// </summary>
        private void remoteProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (vssClassHyper.paused)
            {
                Logger.message(string.Empty, ServiceEvent.pauseEvent, guid);
                vssClassHyper.pauseSemaphore.WaitOne();
                vssClassHyper.paused = false;
                Logger.message(string.Empty, ServiceEvent.resumeEvent, guid);
            }
            if (vssClassHyper.aborted)
            {
                ((ProgressStream)sender).Close();
                return;
            }
            ProgressStream stream = (ProgressStream)sender;
            double percent = 0.0;
            try
            {
                percent = (stream.Position * 100L) / this.progressBarMaximum;
            }
            catch
            {
            }
            // Reported through the Logger with guid, so logStatusEvent routes it back to this
            // window.
            Logger.triggerEvent(ServiceEvent.progressEvent, guid, string.Empty, percent);
        }

        /// <summary>
        /// Created-event handler of the watcher; it takes PingLock like the polling loop, so the
        /// two never scan at once.
        /// </summary>
        private static void fileWatcher(object sender, FileSystemEventArgs e)
        {
            lock (PingLock)
            {
                checkCommandFiles();
            }
        }

        /// <summary>
        /// Scans localDir for command files and acts on the stop, resume and pause markers,
        /// recognised by their name endings. The flags are read before anything is deleted. Stop
        /// deletes all three files and stops the backup. Pause with resume deletes both and does
        /// nothing else; pause alone is deleted and pauses; resume alone is deleted and resumes.
        /// Because the flags stay set, a stop found with a pause still runs the pause branch.
        /// </summary>
        private static void checkCommandFiles()
        {
            bool stopRequested = false;
            bool resumeRequested = false;
            bool pauseRequested = false;
            string[] files = Directory.GetFiles(localDir, StringTable.con(-925657679));
            foreach (string file in files)
            {
                if (file.EndsWith(StringTable.con(-925657659)))
                {
                    stopRequested = true;
                }
                if (file.EndsWith(StringTable.con(-925657643)))
                {
                    resumeRequested = true;
                }
                if (file.EndsWith(StringTable.con(-925657626)))
                {
                    pauseRequested = true;
                }
            }
            if (stopRequested)
            {
                deleteFile(StringTable.con(-925657659));
                deleteFile(StringTable.con(-925657643));
                deleteFile(StringTable.con(-925657626));
                stopBackup();
            }
            if (pauseRequested)
            {
                if (resumeRequested)
                {
                    deleteFile(StringTable.con(-925657643));
                    deleteFile(StringTable.con(-925657626));
                    return;
                }
                deleteFile(StringTable.con(-925657626));
                pauseBackup();
            }
            if (resumeRequested)
            {
                deleteFile(StringTable.con(-925657643));
                resumeBackup();
            }
        }

        /// <summary>
        /// Local sets the engine's paused flag. HostNetwork asks the service to pause the run for
        /// guid. StandardNetwork logs pauseEvent and sets the flag the copy loop checks after each
        /// read. Failures are ignored, and any other backup type does nothing.
        /// </summary>
        private static void pauseBackup()
        {
            switch (currentBackupType)
            {
                case BackupType.Local:
                    try
                    {
                        vssClassHyper.paused = true;
                    }
                    catch
                    {
                    }
                    break;

                case BackupType.HostNetwork:
                    try
                    {
                        client.PauseLocalBackup(guid);
                    }
                    catch
                    {
                    }
                    break;

                case BackupType.StandardNetwork:
                    Logger.message(string.Empty, ServiceEvent.pauseEvent, guid);
                    remoteStandardBackupPaused = true;
                    break;

                default:
                    return;
            }
        }

        /// <summary>
        /// Local releases the engine's pause semaphore and HostNetwork asks the service to resume.
        /// StandardNetwork clears the flag and releases the transfer semaphore; releasing it while
        /// its count is already 1 throws SemaphoreFullException, and that, like a semaphore not yet
        /// created, is swallowed by the catch.
        /// </summary>
        private static void resumeBackup()
        {
            switch (currentBackupType)
            {
                case BackupType.Local:
                    try
                    {
                        vssClassHyper.pauseSemaphore.Release();
                    }
                    catch
                    {
                    }
                    break;

                case BackupType.HostNetwork:
                    try
                    {
                        client.ResumeLocalBackup(guid);
                    }
                    catch
                    {
                    }
                    break;

                case BackupType.StandardNetwork:
                    remoteStandardBackupPaused = false;
                    try
                    {
                        remoteStandardBackupPauseSemaphore.Release();
                    }
                    catch
                    {
                    }
                    Logger.message(string.Empty, ServiceEvent.resumeEvent, guid);
                    break;

                default:
                    return;
            }
        }

        /// <summary>
        /// Local and StandardNetwork set vssClassHyper.aborted and release the matching semaphore,
        /// so a paused loop wakes up and sees the abort. HostNetwork ends the ping loop and asks
        /// the service to abort the run for guid.
        /// </summary>
        private static void stopBackup()
        {
            switch (currentBackupType)
            {
                case BackupType.Local:
                    try
                    {
                        vssClassHyper.aborted = true;
                        try
                        {
                            vssClassHyper.pauseSemaphore.Release();
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                    }
                    break;

                case BackupType.HostNetwork:
                    try
                    {
                        beating = false;
                        client.AbortLocalBackup(guid);
                    }
                    catch
                    {
                    }
                    break;

                case BackupType.StandardNetwork:
                    vssClassHyper.aborted = true;
                    remoteStandardBackupPaused = false;
                    try
                    {
                        remoteStandardBackupPauseSemaphore.Release();
                    }
                    catch
                    {
                    }
                    break;

                default:
                    return;
            }
        }

        /// <summary>
        /// Deletes a command file from localDir; missing files and IO errors are ignored.
        /// </summary>
        private static void deleteFile(string fileName)
        {
            try
            {
                File.Delete(localDir + StringTable.con(-925756003) + fileName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Window-closing handler: detaches the status handler (an equal delegate removes it),
        /// releases the unique ID, and posts message 1093 to the calling window when a handle was
        /// given.
        /// </summary>
        private void closeWindow(object sender, CancelEventArgs e)
        {
            Logger.StatusEvent -= new EventHandler<Logger.StatusEventArgs>(this.logStatusEvent);
            Logger.killUniqueID(guid);
            if (this.callingWindow != IntPtr.Zero)
            {
                NativeMethods.PostMessage(new HandleRef(null, this.callingWindow), 1093u, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Handles only events whose ID matches guid.
        /// </summary>
        private void logStatusEvent(object sender, Logger.StatusEventArgs e)
        {
            if (e.IdString == guid)
            {
                this.logStatusEventSerial(e);
            }
        }

        /// <summary>
        /// Turns a status event into console output in console mode, or into control updates
        /// otherwise; the UI branches write controls directly without a Dispatcher. Exceptions are
        /// logged, not rethrown.
        /// </summary>
        private void logStatusEventSerial(Logger.StatusEventArgs e)
        {
            try
            {
                switch (e.Status)
                {
                    case ServiceEvent.genericEvent:
                        Logger.message(StringTable.con(-925662962) + e.ErrorText, ServiceEvent.genericEvent, string.Empty);
                        break;

                    case ServiceEvent.statusEvent:
                        if (this.isConsoleMode)
                        {
                            Console.WriteLine(StringTable.con(-925658251) + Translator.GetTrad(e.ErrorText));
                        }
                        else
                        {
                            this.backupStatusLabel.Content = Translator.GetTrad(e.ErrorText);
                        }
                        break;

                    case ServiceEvent.progressEvent:
                        if (this.isConsoleMode)
                        {
                            // Console line: files done, bytes done, current file and percentage.
                            Console.WriteLine(StringTable.con(-925662958) + this.localFilesProcessed.ToString() + StringTable.con(-925660567) + this.localBytesProcessed.ToString() + StringTable.con(-925660567) + this.fileToProcess + StringTable.con(-925660567) + e.Progress.ToString());
                        }
                        else
                        {
                            this.backupProgressBar.Value = (double)e.Progress;
                        }
                        break;

                    case ServiceEvent.errorEvent:
                        // An error also ends the HostNetwork ping loop.
                        beating = false;
                        if (this.isConsoleMode)
                        {
                            Console.WriteLine(StringTable.con(-925657728) + Translator.GetTrad(e.ErrorText));
                        }
                        else
                        {
                            MessageBox.Show(StringTable.con(-925662935) + Translator.GetTrad(e.ErrorText));
                        }
                        Logger.error(this.isConsoleMode ? StringTable.con(-925662900) : (StringTable.con(-925662913) + Translator.GetTrad(e.ErrorText)), ServiceEvent.genericEvent, string.Empty);
                        break;

                    case ServiceEvent.fileCompletedEvent:
                        if (this.isConsoleMode)
                        {
                            // The completion line is printed before localFilesProcessed is
                            // incremented. A second line follows with the event's file name and
                            // the size kept from the last fileSizeEvent.
                            Console.WriteLine(StringTable.con(-925662958) + this.localFilesProcessed.ToString() + StringTable.con(-925660567) + this.localBytesProcessed.ToString() + StringTable.con(-925660567) + this.fileToProcess + StringTable.con(-925662894));
                            this.localFilesProcessed++;
                            Console.WriteLine(StringTable.con(-925662875) + e.ErrorText + StringTable.con(-925660567) + this.lastFileSize);
                        }
                        break;

                    case ServiceEvent.infoEvent:
                        if (this.isConsoleMode)
                        {
                            Console.WriteLine(StringTable.con(-925662862) + Translator.GetTrad(e.ErrorText));
                        }
                        break;

                    case ServiceEvent.fileSizeEvent:
                        if (this.isConsoleMode)
                        {
                            // Keeps the raw size text for the completion line and adds it to the
                            // byte total; a non-numeric size is ignored.
                            try
                            {
                                this.lastFileSize = e.ErrorText;
                                this.localBytesProcessed += Convert.ToInt64(e.ErrorText);
                            }
                            catch
                            {
                            }
                        }
                        break;

                    case ServiceEvent.fileEvent:
                        if (this.isConsoleMode)
                        {
                            this.fileToProcess = e.ErrorText;
                        }
                        break;

                    case ServiceEvent.fileStartEvent:
                        if (this.isConsoleMode)
                        {
                            Console.WriteLine(StringTable.con(-925662958) + this.localFilesProcessed.ToString() + StringTable.con(-925660567) + this.localBytesProcessed.ToString() + StringTable.con(-925660567) + this.fileToProcess + StringTable.con(-925663094));
                        }
                        break;

                    case ServiceEvent.pauseEvent:
                        if (this.isConsoleMode)
                        {
                            Console.WriteLine(StringTable.con(-925663085));
                        }
                        break;

                    case ServiceEvent.resumeEvent:
                        if (this.isConsoleMode)
                        {
                            Console.WriteLine(StringTable.con(-925663057));
                        }
                        break;

                    case ServiceEvent.doneEvent:
                        if (this.isConsoleMode)
                        {
                            Console.WriteLine(StringTable.con(-925663036));
                        }
                        break;

                    case ServiceEvent.machineEvent:
                        if (this.isConsoleMode)
                        {
                            // Remembered for the next backupPathEvent line, so machineEvent must
                            // arrive first.
                            this.machineInProcess = e.ErrorText;
                        }
                        break;

                    case ServiceEvent.backupPathEvent:
                        if (this.isConsoleMode)
                        {
                            Console.WriteLine(StringTable.con(-925663023) + this.machineInProcess + StringTable.con(-925660567) + e.ErrorText);
                        }
                        break;

                    case ServiceEvent.machineCompletation:
                        // Counts down machines in a HostNetwork run; at zero or below the ping
                        // loop ends. With 2 machines, the second event ends it.
                        localMachineInProcess--;
                        if (localMachineInProcess <= 0)
                        {
                            beating = false;
                        }
                        if (this.isConsoleMode)
                        {
                            Console.WriteLine(StringTable.con(-925662995) + e.ErrorText);
                        }
                        break;

                    case ServiceEvent.failureEvent:
                        if (this.isConsoleMode)
                        {
                            Console.WriteLine(StringTable.con(-925662995) + Translator.GetTrad(e.ErrorText));
                        }
                        else
                        {
                            MessageBox.Show(Translator.GetTrad(StringTable.con(-925661757)), Translator.GetTrad(StringTable.con(-925661570)), MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        break;

                    default:
                        // Unknown statuses are logged as alerts together with their ID.
                        Logger.alert(StringTable.con(-925663226) + e.Status.ToString() + StringTable.con(-925663206) + e.IdString, ServiceEvent.genericEvent, string.Empty);
                        break;
                }
            }
            catch (Exception exception)
            {
                Logger.error(StringTable.con(-925663192) + exception.Message, ServiceEvent.genericEvent, string.Empty);
            }
        }

        /// <summary>
        /// Picks a destination with FolderPickerDialog, falling back to the WinForms
        /// FolderBrowserDialog if the picker throws; cancelling either dialog returns without
        /// changes. A chosen path sets choosenBackupPath and enables saving only when a machine is
        /// selected. The credentials button is re-evaluated whenever the method does not return
        /// early.
        /// </summary>
        private void chooseBackupDestinationButtonClick(object sender, RoutedEventArgs e)
        {
            string selectedPath = string.Empty;
            try
            {
                FolderPickerDialog picker = new FolderPickerDialog();
                picker.SetFolderMode(true);
                PickerResult result = picker.ShowPicker();
                if (result != PickerResult.Ok)
                {
                    return;
                }
                selectedPath = picker.GetSelectedPath();
            }
            catch (Exception)
            {
                Logger.alert(StringTable.con(-925663153), ServiceEvent.genericEvent, string.Empty);
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.Description = StringTable.con(-925657797);
                dialog.ShowDialog();
                if (dialog.SelectedPath == string.Empty)
                {
                    return;
                }
                selectedPath = dialog.SelectedPath;
            }
            if (selectedPath.Length > 0)
            {
                this.choosenBackupPath = selectedPath;
                bool anySelected = false;
                foreach (VirtualMachine machine in this.loadedVMs)
                {
                    if (machine.backupEnabled)
                    {
                        anySelected = true;
                        break;
                    }
                }
                if (anySelected)
                {
                    this.saveButton.IsEnabled = true;
                }
                else
                {
                    this.saveButton.IsEnabled = false;
                }
            }
            this.checkIfIsNetworkLocation();
        }

        /// <summary>
        /// The credentials button is enabled only for a location that starts with the
        /// network-prefix constant and is longer than two characters.
        /// </summary>
        private void checkIfIsNetworkLocation()
        {
            if (this.locationPathTextBox.Text.StartsWith(StringTable.con(-925756153)) && (this.locationPathTextBox.Text.Length > 2))
            {
                this.credentialsButton.IsEnabled = true;
                return;
            }
            this.credentialsButton.IsEnabled = false;
        }

        /// <summary>
        /// The button stays disabled until beginBackup re-enables it; PrepareThreads supplies a
        /// new, unstarted thread.
        /// </summary>
        private void startBackupButtonClick(object sender, RoutedEventArgs e)
        {
            this.startBackupButton.IsEnabled = false;
            this.PrepareThreads();
            this.startBackupThread.SetApartmentState(ApartmentState.STA);
            this.startBackupThread.IsBackground = true;
            this.startBackupThread.Start();
        }

        /// <summary>
        /// Clears the list and reloads it: on the prepared background thread when inBackground is
        /// true, synchronously otherwise. requestedHostName changes only in remote mode; the port
        /// argument is not read here.
        /// </summary>
        private void refreshAllVMs(bool inBackground, string hostName, string port)
        {
            this.loadedVMs.Clear();
            this.PrepareThreads();
            if (this.isRemoteHost)
            {
                this.requestedHostName = hostName;
            }
            if (inBackground)
            {
                this.loadingVMTreeThread.SetApartmentState(ApartmentState.STA);
                this.loadingVMTreeThread.IsBackground = true;
                this.loadingVMTreeThread.Start();
                return;
            }
            this.loadMachines(false);
        }

        /// <summary>
        /// A local address typed in remote mode checks the local option before the refresh.
        /// </summary>
        private void refreshButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.isRemoteHost && NetworkHelper.IsLocalIpAddress(this.remoteHost.Text))
            {
                this.localHostRadioButton.IsChecked = true;
            }
            this.refreshAllVMs(true, this.remoteHost.Text, string.Empty);
        }

        /// <summary>
        /// Service callback. The log call is posted to the captured context, so it runs there
        /// asynchronously rather than on the callback thread.
        /// </summary>
        public void NotifyStatus(string status)
        {
            this._syncContext.Post(new SendOrPostCallback(delegate (object state) {
                Logger.message(StringTable.con(-925659023) + status, ServiceEvent.genericEvent, string.Empty);
            }), guid);
        }

        public void NotifyAlert(string alert)
        {
            this._syncContext.Post(new SendOrPostCallback(delegate (object state) {
                Logger.alert(StringTable.con(-925658218) + alert, ServiceEvent.genericEvent, string.Empty);
            }), guid);
        }

        public void NotifyError(string error)
        {
            this._syncContext.Post(new SendOrPostCallback(delegate (object state) {
                Logger.error(StringTable.con(-925658199) + error, ServiceEvent.genericEvent, string.Empty);
            }), guid);
        }

        /// <summary>
        /// Handles only events for guid, processing them synchronously on the callback thread, then
        /// posts an empty callback to the captured context.
        /// </summary>
        public void NotifyEvent(ServiceEvent serviceEvent, string idString = "", string errorText = "", float progress = 0f)
        {
            if (idString == guid)
            {
                this.logStatusEventSerial(new Logger.StatusEventArgs(serviceEvent, progress, idString, errorText));
                this._syncContext.Post(new SendOrPostCallback(emptyCallback), guid);
            }
        }

        /// <summary>
        /// Writes the selection and options to the backup set and shuts the application down; at
        /// least one enabled machine is required. Each enabled machine adds its GUID (its name in
        /// the names string), with one separator constant between machines and another before each
        /// enabled hard-disk key. Machine G1 with disk k1 followed by G2 gives
        /// G1&lt;d&gt;k1&lt;m&gt;G2. Remote sets also record the port, the automatic-port flag and
        /// the hash checked by the Run path.
        /// </summary>
        private void saveButtonClick(object sender, RoutedEventArgs e)
        {
            bool anySelected = false;
            foreach (VirtualMachine machine in this.loadedVMs)
            {
                if (machine.backupEnabled)
                {
                    anySelected = true;
                    break;
                }
            }
            if (!anySelected)
            {
                MessageBox.Show(Translator.GetTrad(StringTable.con(-925662308)));
                return;
            }
            string selectionGuids = string.Empty;
            string selectionNames = string.Empty;
            string diskEntry = string.Empty;
            bool first = true;
            foreach (VirtualMachine machine in this.loadedVMs)
            {
                if (machine.backupEnabled)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        selectionGuids += StringTable.con(-925660567);
                        selectionNames += StringTable.con(-925660567);
                    }
                    selectionGuids += machine.GUID;
                    selectionNames += machine.Name;
                    foreach (VirtualHD disk in machine.observableHdList)
                    {
                        if (disk.enabledForBackup && (disk.driveType == VirtualHD.DriveType.hardDisk))
                        {
                            diskEntry = StringTable.con(-925728898) + this.escapeSelection(disk.type.ToString() + StringTable.con(-925730676) + disk.controllerNumber.ToString() + StringTable.con(-925730676) + disk.driveNumber.ToString());
                            selectionGuids += diskEntry;
                            selectionNames += diskEntry;
                        }
                    }
                }
            }
            // Locations without the network prefix force current credentials.
            if (!this.locationPathTextBox.Text.StartsWith(StringTable.con(-925756153)))
            {
                this.UseCurrentCredentials = true;
            }
            IniFile iniFile = new IniFile(this.backupSetPath);
            // Local sets use the section named with the local-host constant; remote sets use
            // NetworkBackupHostName from the last successful load.
            string hostName = StringTable.con(-925656464);
            if (this.isRemoteHost)
            {
                hostName = this.NetworkBackupHostName;
                iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925658270), this.NetworkBackupHostPort.ToString());
                // The automatic flag is set when the port box holds the placeholder or is empty.
                if ((this.remotePortTextBox.Text.ToUpperInvariant() == StringTable.con(-925662244)) || (this.remotePortTextBox.Text.Length == 0))
                {
                    iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925660851), StringTable.con(-925730841));
                }
                else
                {
                    iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925660851), StringTable.con(-925754334));
                }
                iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925658352), StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(selectionGuids, KeyCollector.RequestKey(KeyCollector.KeyType.keyword)))));
            }
            iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925658335), selectionGuids);
            iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925662233), selectionNames);
            iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925659658), this.choosenBackupPath);
            iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925658287), (this.printFoldersCheckBox.IsChecked == true) ? StringTable.con(-925730841) : StringTable.con(-925754334));
            iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925659876), this.NetworkDomain);
            iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925659864), this.NetworkUserName);
            // An empty password is stored empty; otherwise it is encrypted with the computer key,
            // which the Run and Edit paths use to decrypt it.
            string encryptedPassword = string.Empty;
            if (this.NetworkPassword.Length > 0)
            {
                encryptedPassword = PelvavioCryptoUtils.AES128_Encrypt(this.NetworkPassword, KeyCollector.RequestKey(KeyCollector.KeyType.computerPass));
            }
            iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925659834), encryptedPassword);
            iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925659897), this.UseCurrentCredentials ? StringTable.con(-925730841) : StringTable.con(-925754334));
            // Stored as the box's text, which the Run and Edit paths parse into backupsToKeep.
            iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925660073), this.backupsToKeepTextBlock.Text);
            iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925658124), this.HostMachineInfo.ToCypherString());
            iniFile.IniWriteValue(StringTable.con(-925658366) + hostName, StringTable.con(-925658115), DateTime.Now.Ticks.ToString());
            // Saving ends the whole application.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Replaces the two separator constants used by saveButtonClick with other constants, so a
        /// disk key cannot add a split point. The Run and Edit paths build keys the same way before
        /// matching.
        /// </summary>
        private string escapeSelection(string text)
        {
            return text.Replace(StringTable.con(-925660567), StringTable.con(-925662222)).Replace(StringTable.con(-925728898), StringTable.con(-925662463));
        }

        /// <summary>
        /// Saving is enabled only with a non-empty destination and at least one enabled machine; a
        /// null destination disables it.
        /// </summary>
        private void checkBackupEnable()
        {
            if (this.choosenBackupPath == null)
            {
                this.saveButton.IsEnabled = false;
                return;
            }
            bool anySelected = false;
            foreach (VirtualMachine machine in this.loadedVMs)
            {
                if (machine.backupEnabled)
                {
                    anySelected = true;
                    break;
                }
            }
            if (anySelected && (this.choosenBackupPath.Length > 0))
            {
                this.saveButton.IsEnabled = true;
                return;
            }
            this.saveButton.IsEnabled = false;
        }

        /// <summary>
        /// Finds the machine owning the checked disk by path (first match wins) and enables it,
        /// then refreshes the tree and the save button.
        /// </summary>
        private void diskChecked(object sender, RoutedEventArgs e)
        {
            VirtualHD checkedDisk = (VirtualHD)((CheckBox)sender).DataContext;
            bool found = false;
            foreach (VirtualMachine machine in this.loadedVMs)
            {
                foreach (VirtualHD disk in machine.observableHdList)
                {
                    if (disk.path == checkedDisk.path)
                    {
                        machine.backupEnabled = true;
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    break;
                }
            }
            this.updateTree();
            this.checkBackupEnable();
        }

        /// <summary>
        /// Disables the owning machine only when none of its observable disks still has
        /// enabledForBackup set when this runs; otherwise the machine stays enabled.
        /// </summary>
        private void diskUnchecked(object sender, RoutedEventArgs e)
        {
            VirtualHD uncheckedDisk = (VirtualHD)((CheckBox)sender).DataContext;
            bool noneEnabled = true;
            bool found = false;
            foreach (VirtualMachine machine in this.loadedVMs)
            {
                noneEnabled = true;
                foreach (VirtualHD disk in machine.observableHdList)
                {
                    if (disk.enabledForBackup)
                    {
                        noneEnabled = false;
                    }
                    if (disk.path == uncheckedDisk.path)
                    {
                        found = true;
                    }
                }
                if (found)
                {
                    if (!noneEnabled)
                    {
                        break;
                    }
                    machine.backupEnabled = false;
                    break;
                }
            }
            this.updateTree();
            this.checkBackupEnable();
        }

        /// <summary>
        /// Checking a machine enables all of its disks in both lists.
        /// </summary>
        private void machineChecked(object sender, RoutedEventArgs e)
        {
            VirtualMachine machine = (VirtualMachine)((CheckBox)sender).DataContext;
            foreach (VirtualHD disk in machine.hdList)
            {
                disk.enabledForBackup = true;
            }
            foreach (VirtualHD disk in machine.observableHdList)
            {
                disk.enabledForBackup = true;
            }
            this.updateTree();
            this.checkBackupEnable();
        }

        /// <summary>
        /// Unchecking a machine disables all of its disks in both lists.
        /// </summary>
        private void machineUnchecked(object sender, RoutedEventArgs e)
        {
            VirtualMachine machine = (VirtualMachine)((CheckBox)sender).DataContext;
            foreach (VirtualHD disk in machine.hdList)
            {
                disk.enabledForBackup = false;
            }
            foreach (VirtualHD disk in machine.observableHdList)
            {
                disk.enabledForBackup = false;
            }
            this.updateTree();
            this.checkBackupEnable();
        }

        /// <summary>
        /// Expansion and selection are recorded per machine GUID from the current containers before
        /// Items.Refresh and reapplied to the containers found afterwards. A machine is expanded
        /// when the saved entry whose zcg() equals its GUID has zci() true.
        /// </summary>
        private void updateTree()
        {
            string selectedGuid = string.Empty;
            List<TreeItemState> states = new List<TreeItemState>();
            for (int i = 0; i < this.vmTreeView.Items.Count; i++)
            {
                TreeViewItem item = (TreeViewItem)this.vmTreeView.ItemContainerGenerator.ContainerFromIndex(i);
                string machineGuid = ((VirtualMachine)item.DataContext).GUID;
                states.Add(new TreeItemState(machineGuid, item.IsExpanded));
                if (item.IsSelected)
                {
                    selectedGuid = machineGuid;
                }
            }
            this.vmTreeView.Items.Refresh();
            for (int i = 0; i < this.vmTreeView.Items.Count; i++)
            {
                TreeViewItem item = (TreeViewItem)this.vmTreeView.ItemContainerGenerator.ContainerFromIndex(i);
                VirtualMachine machine = (VirtualMachine)item.DataContext;
                if (machine.GUID == selectedGuid)
                {
                    item.IsSelected = true;
                }
                foreach (TreeItemState state in states)
                {
                    if (state.zcg() == machine.GUID)
                    {
                        if (!state.zci())
                        {
                            break;
                        }
                        item.IsExpanded = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens CredentialsWindow for the host section and the current location, pre-filled with
        /// the stored values and locked when current credentials are in use. After OK, unlocked
        /// fields become explicit credentials, while locked fields clear them and select current
        /// credentials. Cancel changes nothing.
        /// </summary>
        private void credentialsButtonClick(object sender, RoutedEventArgs e)
        {
            string hostName = StringTable.con(-925656464);
            if (this.isRemoteHost)
            {
                hostName = this.remoteHost.Text;
            }
            CredentialsWindow credentialsWindow = new CredentialsWindow(StringTable.con(-925658366) + hostName, this.locationPathTextBox.Text);
            if (this.NetworkDomain != null)
            {
                credentialsWindow.SetSavedDomain(this.NetworkDomain);
            }
            if (this.NetworkUserName != null)
            {
                credentialsWindow.SetSavedUserName(this.NetworkUserName);
            }
            if (this.NetworkPassword != null)
            {
                credentialsWindow.SetSavedPassword(this.NetworkPassword);
            }
            credentialsWindow.SetFieldsLocked(this.UseCurrentCredentials);
            credentialsWindow.Owner = this;
            credentialsWindow.ShowDialog();
            if (credentialsWindow.OkClicked)
            {
                if (!credentialsWindow.GetFieldsLocked())
                {
                    this.NetworkDomain = credentialsWindow.GetSavedDomain();
                    this.NetworkUserName = credentialsWindow.GetSavedUserName();
                    this.NetworkPassword = credentialsWindow.GetSavedPassword();
                    this.UseCurrentCredentials = false;
                    return;
                }
                this.NetworkDomain = string.Empty;
                this.NetworkUserName = string.Empty;
                this.NetworkPassword = string.Empty;
                this.UseCurrentCredentials = true;
            }
        }

        private void addBackupButtonClick(object sender, RoutedEventArgs e)
        {
            // No upper limit; non-numeric text makes Convert.ToInt32 throw.
            int value = Convert.ToInt32(this.backupsToKeepTextBlock.Text);
            this.backupsToKeepTextBlock.Text = (value + 1).ToString();
        }

        private void removeBackupButtonClick(object sender, RoutedEventArgs e)
        {
            int value = Convert.ToInt32(this.backupsToKeepTextBlock.Text);
            // Never goes below 1 through this button; a value of 1 or less is left unchanged.
            if (value > 1)
            {
                this.backupsToKeepTextBlock.Text = (value - 1).ToString();
            }
        }

        /// <summary>
        /// Switching mode moves the panel, shows or hides the remote fields and clears the loaded
        /// machines, which belong to the other host.
        /// </summary>
        private void remoteEnabled(object sender, RoutedEventArgs e)
        {
            this.isRemoteHost = true;
            this.remoteSetupPanelGrid.Margin = new Thickness(0.0, 62.0, 0.0, 0.0);
            this.remoteSetupPanel.Visibility = Visibility.Visible;
            this.loadedVMs.Clear();
            this.checkBackupEnable();
        }

        /// <summary>
        /// Layout failures are ignored; the list is cleared in either case.
        /// </summary>
        private void remoteDisabled(object sender, RoutedEventArgs e)
        {
            this.isRemoteHost = false;
            try
            {
                this.remoteSetupPanelGrid.Margin = new Thickness(0.0, 31.0, 0.0, 0.0);
                this.remoteSetupPanel.Visibility = Visibility.Hidden;
                this.checkBackupEnable();
            }
            catch
            {
            }
            this.loadedVMs.Clear();
        }

        private void remoteHostKeyDown(object sender, KeyEventArgs e)
        {
            // Return in the host box refreshes like the search button, checking the local option
            // first for a local address.
            if (e.Key == Key.Return)
            {
                if (this.isRemoteHost && NetworkHelper.IsLocalIpAddress(this.remoteHost.Text))
                {
                    this.localHostRadioButton.IsChecked = true;
                }
                this.refreshAllVMs(true, this.remoteHost.Text, string.Empty);
            }
        }

        private void searchButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.isRemoteHost && NetworkHelper.IsLocalIpAddress(this.remoteHost.Text))
            {
                this.localHostRadioButton.IsChecked = true;
            }
            this.refreshAllVMs(true, this.remoteHost.Text, string.Empty);
        }

        private void enableAllVMsForBackup(object sender, RoutedEventArgs e)
        {
            foreach (VirtualMachine machine in this.loadedVMs)
            {
                machine.backupEnabled = true;
                foreach (VirtualHD disk in machine.hdList)
                {
                    disk.enabledForBackup = true;
                }
                foreach (VirtualHD disk in machine.observableHdList)
                {
                    disk.enabledForBackup = true;
                }
            }
            this.updateTree();
            this.checkBackupEnable();
        }

        private void disableAllVMsForBackup(object sender, RoutedEventArgs e)
        {
            foreach (VirtualMachine machine in this.loadedVMs)
            {
                machine.backupEnabled = false;
                foreach (VirtualHD disk in machine.hdList)
                {
                    disk.enabledForBackup = false;
                }
                foreach (VirtualHD disk in machine.observableHdList)
                {
                    disk.enabledForBackup = false;
                }
            }
            this.updateTree();
            this.checkBackupEnable();
        }

        /// <summary>
        /// While the box shows the automatic placeholder, a valid typed text replaces it and the
        /// caret moves to the end. The input is always marked handled there, so it is not inserted
        /// a second time. Otherwise input is rejected when isInvalidPortText says so.
        /// </summary>
        private void onlyNumericPort(object sender, TextCompositionEventArgs e)
        {
            if (this.remotePortTextBox.Text.ToUpperInvariant() == StringTable.con(-925662244))
            {
                if (!isInvalidPortText(e.Text))
                {
                    this.remotePortTextBox.Text = e.Text;
                    if (this.remotePortTextBox.Text.Length > 0)
                    {
                        this.remotePortTextBox.SelectionStart = this.remotePortTextBox.Text.Length;
                    }
                }
                e.Handled = true;
                return;
            }
            e.Handled = isInvalidPortText(e.Text);
        }

        /// <summary>
        /// Invalid when the pattern from the string table matches, or when the upper-cased text
        /// equals the automatic placeholder; the Regex is built on every call.
        /// </summary>
        private static bool isInvalidPortText(string text)
        {
            Regex regex = new Regex(StringTable.con(-925662441));
            bool matches = regex.IsMatch(text);
            if (matches || (text.ToUpperInvariant() == StringTable.con(-925662244)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pastes are cancelled unless they carry a string that isInvalidPortText accepts.
        /// </summary>
        private void remotePortPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));
                if (isInvalidPortText(text))
                {
                    e.CancelCommand();
                    return;
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void remotePortPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Back or Delete on the placeholder clears it entirely; Return refreshes with the host
            // box value.
            if (this.remotePortTextBox.Text.ToUpperInvariant() == StringTable.con(-925662244))
            {
                if ((e.Key == Key.Back) || (e.Key == Key.Delete))
                {
                    this.remotePortTextBox.Text = string.Empty;
                }
            }
            if (e.Key == Key.Return)
            {
                if (this.isRemoteHost && NetworkHelper.IsLocalIpAddress(this.remoteHost.Text))
                {
                    this.localHostRadioButton.IsChecked = true;
                }
                this.refreshAllVMs(true, this.remoteHost.Text, this.remotePortTextBox.Text);
            }
        }

        private void locationPathTextChanged(object sender, TextChangedEventArgs e)
        {
            this.checkIfIsNetworkLocation();
            this.checkBackupEnable();
        }

        private void quitButtonClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Starts a process for one of the table constants, chosen by the lower-cased
        /// Translator.lang; unmatched languages use the same target as the last two matches.
        /// </summary>
        private void openURL(object sender, MouseButtonEventArgs e)
        {
            if (Translator.lang.ToLowerInvariant() == StringTable.con(-925662425))
            {
                Process.Start(StringTable.con(-925662411));
                return;
            }
            if (Translator.lang.ToLowerInvariant() == StringTable.con(-925662344))
            {
                Process.Start(StringTable.con(-925662578));
                return;
            }
            if (Translator.lang.ToLowerInvariant() == StringTable.con(-925662511))
            {
                Process.Start(StringTable.con(-925662489));
                return;
            }
            if (Translator.lang.ToLowerInvariant() == StringTable.con(-925662678))
            {
                Process.Start(StringTable.con(-925662489));
                return;
            }
            Process.Start(StringTable.con(-925662489));
        }

        private void portLostFocus(object sender, RoutedEventArgs e)
        {
            // An empty box, or one holding the constant written elsewhere for unset flags, is
            // reset to the automatic placeholder.
            if ((this.remotePortTextBox.Text.Length == 0) || (this.remotePortTextBox.Text == StringTable.con(-925754334)))
            {
                this.remotePortTextBox.Text = StringTable.con(-925660715);
            }
        }

        /// <summary>
        /// This and the following one-line helpers are passed to Dispatcher.Invoke by the loading
        /// and backup threads, so they run on the UI thread.
        /// </summary>
        private void disableRefreshButton()
        {
            this.refreshButton.IsEnabled = false;
        }

        private void enableRefreshButton()
        {
            this.refreshButton.IsEnabled = true;
        }

        private void startLoadingProgress()
        {
            this.loadingProgressBar.IsIndeterminate = true;
        }

        private void resetStatusLabel()
        {
            this.statusLabel.Content = Translator.GetTrad(StringTable.con(-925659306)) + StringTable.con(-925659283);
        }

        private void showNoMachinesLabel()
        {
            this.noMachinesLabel.Visibility = Visibility.Visible;
        }

        private void hideLoadingBorder()
        {
            this.loadingBorder.Visibility = Visibility.Hidden;
        }

        private void stopLoadingProgress()
        {
            this.loadingProgressBar.IsIndeterminate = false;
        }

        private void enableStartBackupButton()
        {
            this.startBackupButton.IsEnabled = true;
        }

        /// <summary>
        /// Posted by NotifyEvent; does nothing when it runs.
        /// </summary>
        private static void emptyCallback(object state)
        {
        }
    }
}
