/*
 * Drives Hyper-V virtual machine backups in two ways: as a WPF window where VMs, disks, a target
 * folder and credentials are picked and saved to an INI backup set, and as a console run (cmdline
 * mode) that reads that set and runs the backup from the constructor. LoadVirtualMachines fills
 * loadedVMs either locally through HyperVClass or from a remote service over a duplex WCF client,
 * whose callbacks arrive in the Notify methods. RunBackup then does one of three things: it hands
 * the selection to the shared HyperVBackupVSS instance, lets the service write straight to a share
 * it can reach, or pulls each file through a stream client into the local folder, resuming after
 * errors. Status travels as Logger events or service callbacks tagged with uniqueId, and
 * HandleStatus prints it or shows it in controls. Pause, resume and abort come from control files
 * in triggerFolder, checked under triggerLock, and act through static fields shared with the
 * running backup.
 */
using Alphaleonis.Win32.Vss;
using CommonLogic.Components;
using CommonLogic.Components.Backup;
using CommonLogic.Components.Backup.Enums;
using CommonLogic.Components.FileSystem;
using CommonLogic.Const;
using CommonLogic.Enums;
using CommonLogic.Objects;
using ServiceLogic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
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
using Virtualization.HyperV;

namespace CredentialDialogs
{
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Single, UseSynchronizationContext = false)]
    public sealed partial class BackupWindow :
        Window,
        UraniumServiceClientCallback,
        INotifyPropertyChanged
    {
        /// <summary>
        /// Backing store for loadedVMs; the window binds to the collection, so while the background
        /// load thread runs, items are added through the tree's Dispatcher.
        /// </summary>
        private ObservableCollection<VirtualMachine> vmList = new ObservableCollection<VirtualMachine>();
        private HyperVClass hyperV;
        /// <summary>
        /// Static so the static PauseBackup, ResumeBackup and AbortBackup handlers can reach the
        /// client. RunBackup, LoadVirtualMachines and SendHeartbeats all replace it when they
        /// reopen a connection, so the object behind it can change during a run.
        /// </summary>
        private static UraniumServiceClientClient serviceClient = null;
        /// <summary>
        /// InitThreads creates new Thread objects for these two fields before each start, because a
        /// Thread instance can be started only once.
        /// </summary>
        private Thread loadThread;
        private Thread backupThread;
        /// <summary>
        /// Captured on the constructing thread; NotifyStatus, NotifyAlert, NotifyError and
        /// NotifyEvent post their work to this context instead of running it on the service
        /// callback thread.
        /// </summary>
        private SynchronizationContext syncContext;
        /// <summary>
        /// Folder scanned for control files. triggerLock keeps the five-second loop in
        /// WatchControlFiles and the watcher's Created handler from running CheckControlFiles at
        /// the same time.
        /// </summary>
        public static string triggerFolder = FolderManager.LocalDirectory;
        public static object triggerLock = new object();
        private bool savedUseSessionCredentials = true;
        private string currentBackupGuid = string.Empty;
        public string displayText = string.Empty;
        /// <summary>
        /// Size of the file being streamed, used as the divisor in OnProgressChanged. It starts at
        /// 1 so a progress event before the first file arrives cannot divide by zero.
        /// </summary>
        private long currentFileSize = 1;
        private string targetHost = string.Empty;
        /// <summary>
        /// Console counters that HandleStatus updates: processedVmCount counts VMNameMessage
        /// events, totalSize sums the sizes carried by NameMessage events, and the next three
        /// fields hold the latest file name, size text and VM name for the printed lines.
        /// </summary>
        private int processedVmCount;
        private long totalSize;
        private string currentFileName = string.Empty;
        private string lastFileSize = string.Empty;
        private string currentVmName = string.Empty;
        public string chosenBackupPathValue = string.Empty;
        public string backupGuid = string.Empty;
        private string serviceChallenge = string.Empty;
        /// <summary>
        /// The watcher thread loops while watchingControlFiles is true. The cmdline constructor
        /// sets the flag before starting the thread and clears it on its exits after the backup, on
        /// a failed share connection, on a failed folder creation and in the outer handler.
        /// </summary>
        private Thread controlFileWatcherThread;
        public bool watchingControlFiles;
        private BackupServiceManager serviceManager = new BackupServiceManager();
        /// <summary>
        /// MoveBackupInfoFiles fills this map with the moved info file path as key and the VM
        /// directory name as value. After a completed streamed run, RunBackup passes each pair to
        /// DeleteOldBackups.
        /// </summary>
        private Dictionary<string, string> movedBackupInfos = new Dictionary<string, string>();
        /// <summary>
        /// One instance shared by every run. Local backups run through it, and its paused, aborted
        /// and pauseSemaphore members are the signals that the static control handlers and
        /// OnProgressChanged use.
        /// </summary>
        public static HyperVBackupVSS vssBackup = new HyperVBackupVSS(string.Empty, false);
        /// <summary>
        /// Host of the last successful GUI connection; LoadVirtualMachines treats a new connection
        /// to the same host as a sameHost one.
        /// </summary>
        public string lastHostKey = string.Empty;
        private string backupFolder;
        private string savedDomain;
        private string savedUser;
        private string savedPassword;
        /// <summary>
        /// keepBeating ends the SendHeartbeats loop and is only read or written inside
        /// lock(beatLock). Each return in the remote branch of RunBackup first sets it false.
        /// </summary>
        public bool keepBeating = true;
        public object beatLock = new object();
        /// <summary>
        /// Set to -1 when no count could be read. A local run then leaves vssBackup.backupToSave
        /// unchanged; a streamed run copies this value into it before deleting old backups.
        /// </summary>
        private int backupsToKeep;
        private bool savedReportFolders;
        private bool consoleMode;
        /// <summary>
        /// Id that tags log events and service calls for the current run; OnLoggerStatus and
        /// NotifyEvent ignore events carrying any other id. It is replaced when a local backup
        /// starts and when a remote VM list is fetched.
        /// </summary>
        private static string uniqueId = string.Empty;
        private StringBuilder errorLog = new StringBuilder();
        /// <summary>
        /// waitingForRemoteBackup keeps the ping loop of the remote-write path alive. It is cleared
        /// when StopPing events bring remainingVms to zero, when an error event arrives, or when
        /// AbortBackup runs.
        /// </summary>
        private static bool waitingForRemoteBackup = false;
        private static int remainingVms = 0;
        public InstanceContext instanceContext;
        /// <summary>
        /// PauseBackup sets remoteBackupPaused during a streamed copy. The copy loop then blocks on
        /// remoteStandardBackupPauseSemaphore until ResumeBackup or AbortBackup releases it.
        /// </summary>
        public static bool remoteBackupPaused = false;
        private bool remoteMode;
        private bool reportFolders;
        public int windowTop;
        public int windowLeft;
        public Thread backupWorkerThread;
        /// <summary>
        /// The cmdline constructor sets updateHostInfo when the stored host info is empty or more
        /// than a month old. RunBackup then reads the machine info again and writes it back with a
        /// new timestamp.
        /// </summary>
        private bool updateHostInfo;

        /// <summary>
        /// Chooses which constructor path runs. In normal mode it also makes LoadVirtualMachines
        /// reapply the saved selection after loading.
        /// </summary>
        private WindowMode operationMode;
        private static BackupMethod backupMethod;
        private string backupSetPathValue;
        private string backupHostNameValue;
        private IntPtr callingWindowHandle;
        private string credentialDomain;
        private string credentialUser;
        private string credentialPassword;
        private bool usesSessionCredentials;
        private string hostKey;
        private int servicePort;
        /// <summary>
        /// RunBackup creates this semaphore as (0, 1) for each streamed run. With a maximum count
        /// of 1, a second Release before any wait throws, and the callers swallow that.
        /// </summary>
        private static Semaphore pauseSemaphore;
        private CommonLogic.Objects.HostInfo hostInfo;

        /// <summary>
        /// admin and normal build the window; cmdline never calls InitializeComponent and runs the
        /// whole backup from the constructor; none does neither.
        /// </summary>
        public enum WindowMode
        {
            admin,
            cmdline,
            normal,
            none
        }
        public WindowMode operation
        {
            get => operationMode;
            set => operationMode = value;
        }

        /// <summary>
        /// RunBackup sets this once the path is decided: local for a vssBackup run, remote when the
        /// service writes to a share itself, streamed when files are pulled into this process. The
        /// static pause, resume and abort handlers branch on it.
        /// </summary>
        public enum BackupMethod
        {
            local,
            streamed,
            remote
        }
        public static BackupMethod currentBackupType
        {
            get => backupMethod;
            set => backupMethod = value;
        }
        /// <summary>
        /// Replacing the collection raises PropertyChanged so bindings move to the new instance.
        /// Adding and removing items is reported by the ObservableCollection itself.
        /// </summary>
        public ObservableCollection<VirtualMachine> loadedVMs
        {
            get => vmList;
            set
            {
                vmList = value;
                RaisePropertyChanged(StringDecoder.nzz(-1487140942));
            }
        }
        public string backupSetPath
        {
            get => backupSetPathValue;
            set => backupSetPathValue = value;
        }
        public string backupHostName
        {
            get => backupHostNameValue;
            set => backupHostNameValue = value;
        }
        public IntPtr callingWindow
        {
            get => callingWindowHandle;
            set => callingWindowHandle = value;
        }
        /// <summary>
        /// The constructor passes the password to SetCredentialPassword only after decrypting it
        /// with the admin-password key. SaveButton_Click encrypts it again with that key before
        /// writing it to the set.
        /// </summary>
        private string GetCredentialDomain()
        {
            return credentialDomain;
        }
        private void SetCredentialDomain(string value)
        {
            credentialDomain = value;
        }
        private string GetCredentialUser()
        {
            return credentialUser;
        }
        private void SetCredentialUser(string value)
        {
            credentialUser = value;
        }
        private string GetCredentialPassword()
        {
            return credentialPassword;
        }
        private void SetCredentialPassword(string value)
        {
            credentialPassword = value;
        }
        private bool UsesSessionCredentials()
        {
            return usesSessionCredentials;
        }
        private void SetUsesSessionCredentials(bool value)
        {
            usesSessionCredentials = value;
        }
        private string GetHostKey()
        {
            return hostKey;
        }
        private void SetHostKey(string value)
        {
            hostKey = value;
        }
        private int GetServicePort()
        {
            return servicePort;
        }
        private void SetServicePort(int value)
        {
            servicePort = value;
        }
        public static Semaphore remoteStandardBackupPauseSemaphore
        {
            get => pauseSemaphore;
            set => pauseSemaphore = value;
        }
        private CommonLogic.Objects.HostInfo GetHostInfo()
        {
            return hostInfo;
        }
        private void SetHostInfo(CommonLogic.Objects.HostInfo value)
        {
            hostInfo = value;
        }
        /// <summary>
        /// The setter raises PropertyChanged so a bound view shows the new folder. Local and
        /// streamed runs write the backup beneath this path.
        /// </summary>
        public string choosenBackupPath
        {
            get => chosenBackupPathValue;
            set
            {
                chosenBackupPathValue = value;
                RaisePropertyChanged(StringDecoder.nzz(-1487140958));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Replaces both thread objects because a Thread cannot be restarted. It also records the
        /// window position as whole numbers; LoadVirtualMachines hands these to serviceManager
        /// together with useManualWindowPosition. If Left or Top is NaN, Convert.ToInt32 throws,
        /// and the empty catch leaves the previous position in place.
        /// </summary>
        public void InitThreads()
        {
            loadThread = new Thread(LoadVMsThread);
            backupThread = new Thread(() => RunBackup(true));
            try
            {
                windowLeft = Convert.ToInt32(this.Left);
                windowTop = Convert.ToInt32(this.Top);
            }
            catch { }
        }

        /// <summary>
        /// In cmdline mode the constructor checks the saved set, connects, loads VMs, applies the
        /// saved selection, prepares the share and runs the whole backup before it returns. In
        /// admin and normal modes it only builds the window, fills its texts and starts a
        /// background VM load. Any exception that escapes these steps is logged, printed, and stops
        /// the control-file watcher.
        /// </summary>
        public BackupWindow(WindowMode mode = WindowMode.none, string setPath = "", string hostName = "")
        {
            this.DataContext = this;
            SetCredentialDomain(string.Empty);
            SetCredentialUser(string.Empty);
            SetCredentialPassword(string.Empty);
            SetUsesSessionCredentials(true);
            Logger.StatusEvent += OnLoggerStatus;
            // The handler is attached and an id taken before any mode work, so log events raised
            // while loading already pass the id check in OnLoggerStatus.
            uniqueId = Logger.getUniqueID(StringDecoder.nzz(-1487134756));
            loadedVMs = new ObservableCollection<VirtualMachine>();
            if (hostName.Length > 0)
            {
                backupHostName = hostName;
            }
            if (setPath.Length > 0)
            {
                backupSetPath = setPath;
            }
            // Captured on the thread that builds the window; the Notify methods post to whatever
            // context this thread had.
            syncContext = SynchronizationContext.Current;
            try
            {
                bool hyperVMissing = false;
                operation = mode;
                SetHostKey(hostName);
                if (mode == WindowMode.cmdline)
                {
                    // consoleMode sends HandleStatus output to the console. In this mode no window
                    // controls are created, so the status cases must not reach them.
                    consoleMode = true;
                    watchingControlFiles = true;
                    IniFile setFile = new IniFile(backupSetPath);
                    // Host info is refreshed when its key is empty, when the stored tick count is
                    // empty, or when it is more than a month old. For example, a value stored 40
                    // days ago plus one month still lies before now, so updateHostInfo becomes
                    // true. An unparsable tick count throws into the empty catch and leaves the
                    // flag as it stood.
                    updateHostInfo = false;
                    try
                    {
                        if (setFile.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487134736)) == StringDecoder.nzz(-1487012873))
                        {
                            Logger.advancedLog = true;
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        if (setFile.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487134748)) == string.Empty)
                        {
                            updateHostInfo = true;
                        }
                        else
                        {
                            string lastUpdate = setFile.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487134739));
                            if (lastUpdate == string.Empty)
                            {
                                updateHostInfo = true;
                            }
                            else if (new DateTime(Convert.ToInt64(lastUpdate)).AddMonths(1) < DateTime.Now)
                            {
                                updateHostInfo = true;
                            }
                        }
                    }
                    catch { }
                    // Any host name other than the local section name and the empty string means a
                    // remote run. It must pass the selection hash check and reach a working
                    // service before anything else happens.
                    if ((hostName != StringDecoder.nzz(-1487137184)) && (hostName != string.Empty))
                    {
                        // The saved selection is encrypted with the local key, hashed with SHA-512
                        // and hex-encoded, the same steps SaveButton_Click uses when it writes the
                        // hash. A selection edited by hand gives a different hash, and the run
                        // stops before connecting.
                        string savedHash = setFile.IniReadVeryLongValue(StringDecoder.nzz(-1487134958) + hostName, StringDecoder.nzz(-1487134976));
                        string currentHash = StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(setFile.IniReadLongValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487134927)), KeyCollector.RequestKey(KeyCollector.KeyType.localkey))));
                        if (savedHash != currentHash)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487136368) + Translator.GetTrad(StringDecoder.nzz(-1487134940)));
                            return;
                        }

                        if (setFile.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487134911)) == StringDecoder.nzz(-1487012873))
                        {
                            reportFolders = true;
                        }
                        // An empty or non-numeric port throws, and the run ends here. Zero parses
                        // without error and is then used for the first connection attempt.
                        try
                        {
                            SetServicePort(Convert.ToInt32(setFile.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487134862))));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487136368) + ex.Message);
                            return;
                        }
                        remoteMode = true;
                        Console.WriteLine(StringDecoder.nzz(-1487134875) + Translator.GetTrad(StringDecoder.nzz(-1487135086)) + StringDecoder.nzz(-1487102796) + hostName + StringDecoder.nzz(-1487017387) + GetServicePort().ToString());
                        instanceContext = new InstanceContext(this);
                        try
                        {
                            serviceClient = serviceManager.OpenServiceClient(hostName, GetServicePort().ToString(), instanceContext, 1);
                        }
                        catch (Exception ex)
                        {
                            // When the open fails, the port is looked up through serviceManager. A
                            // result of 0 rethrows the first error into the handler below, which
                            // reports the host and ends the run. A port that is found replaces the
                            // stored one and is written back to the set.
                            try
                            {
                                if (GetServicePort() != 0)
                                {
                                    Console.WriteLine(StringDecoder.nzz(-1487134875) + Translator.GetTrad(StringDecoder.nzz(-1487135049)));
                                }
                                new ServiceHelper();
                                SetServicePort(serviceManager.GetServicePortNumber(hostName, new InstanceContext(this)));
                                if (GetServicePort() == 0)
                                {
                                    throw ex;
                                }
                            }
                            catch (Exception ex2)
                            {
                                Console.WriteLine(StringDecoder.nzz(-1487136368) + Translator.GetTrad(StringDecoder.nzz(-1487135000)) + StringDecoder.nzz(-1487102796) + hostName.ToString());
                                Logger.error(Translator.GetTrad(StringDecoder.nzz(-1487135000)) + StringDecoder.nzz(-1487102796) + hostName.ToString() + StringDecoder.nzz(-1487136948) + ex2.Message, ServiceEvent.NullEvent, string.Empty);
                                return;
                            }
                            setFile.IniWriteValue(StringDecoder.nzz(-1487134958) + hostName, StringDecoder.nzz(-1487134862), GetServicePort().ToString());
                        }
                        // A non-empty reply from CheckServiceVersion is an error text, and the run
                        // stops before any VM is loaded.
                        string connectionError = serviceManager.CheckServiceVersion(serviceClient, hostName);
                        if (connectionError.Length != 0)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487136368) + connectionError);
                            Logger.error(StringDecoder.nzz(-1487135224) + connectionError, ServiceEvent.NullEvent, string.Empty);
                            return;
                        }
                    }
                    else
                    {
                        // Local runs read the report flag from a global section of the set instead
                        // of the host section.
                        if (setFile.IniReadValue(StringDecoder.nzz(-1487135191), StringDecoder.nzz(-1487134911)) == StringDecoder.nzz(-1487012873))
                        {
                            reportFolders = true;
                        }

                        // Without Hyper-V a local run cannot list VMs, so the process exits with
                        // code 0 after printing the message.
                        if (HyperVClass.IsHyperVInstalled() == false)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487136368) + Translator.GetTrad(StringDecoder.nzz(-1487135168)).Replace(StringDecoder.nzz(-1487135111), StringDecoder.nzz(-1487135133)) + StringDecoder.nzz(-1487142511) + Translator.GetTrad(StringDecoder.nzz(-1487142502)));
                            Environment.Exit(0);
                            return;
                        }
                    }
                    // The watcher starts before loading and backing up, so pause, resume and abort
                    // files take effect for the whole run. Clearing watchingControlFiles stops it.
                    controlFileWatcherThread = new Thread(WatchControlFiles);
                    controlFileWatcherThread.Start();
                    Console.WriteLine(StringDecoder.nzz(-1487142479) + Translator.GetTrad(StringDecoder.nzz(-1487142488)));
                    // Loads on this thread (inBackground false), so loadedVMs is complete before
                    // the saved selection is applied below.
                    ReloadVMs(false, hostName, GetServicePort().ToString());
                    // Every VM and hdList disk is cleared first, so only what the saved set names
                    // gets backed up.
                    foreach (VirtualMachine vm in loadedVMs)
                    {
                        vm.backupEnabled = false;
                        foreach (VirtualHD hd in vm.hdList)
                        {
                            hd.enabledForBackup = false;
                        }
                    }
                    // The selection is split on '|' into entries, and each entry on '.' into a VM
                    // GUID followed by escaped disk keys. For "G1|G2.k1", VM G1 is enabled with
                    // its hdList disks left cleared, and G2 is enabled with only the disk whose
                    // escaped key is k1.
                    string selection = setFile.IniReadLongValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487134927));
                    char[] vmSeparator = new char[] {
                        '|'
                    };
                    string[] selectedVms = selection.Split(vmSeparator);
                    foreach (string selectedVm in selectedVms)
                    {
                        char[] partSeparator = new char[] {
                            '.'
                        };
                        string[] parts = selectedVm.Split(partSeparator);
                        foreach (VirtualMachine vm in loadedVMs)
                        {
                            if (vm.GUID == parts[0])
                            {
                                vm.backupEnabled = true;
                                if (parts.Length <= 1)
                                {
                                    break;
                                }
                                foreach (VirtualHD hd in vm.hdList)
                                {
                                    // The key is built from disk type, controller and drive number
                                    // and passed through EscapeDriveKey, exactly as
                                    // SaveButton_Click does when writing it, so both sides produce
                                    // the same text.
                                    if (parts.Contains(EscapeDriveKey(hd.type.ToString() + StringDecoder.nzz(-1487014756) + hd.controllerNumber.ToString() + StringDecoder.nzz(-1487014756) + hd.driveNumber.ToString())))
                                    {
                                        hd.enabledForBackup = true;
                                    }
                                }
                                // observableHdList is marked as well because RunBackup's remote
                                // copy reads hdList and observableHdList separately.
                                foreach (VirtualHD hd in vm.observableHdList)
                                {
                                    if (parts.Contains(EscapeDriveKey(hd.type.ToString() + StringDecoder.nzz(-1487014756) + hd.controllerNumber.ToString() + StringDecoder.nzz(-1487014756) + hd.driveNumber.ToString())))
                                    {
                                        hd.enabledForBackup = true;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    // A trailing separator is added so that later concatenations form paths
                    // beneath the folder.
                    string folder = setFile.IniReadLongValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142426));
                    if (!folder.EndsWith(StringDecoder.nzz(-1487038067)))
                    {
                        folder += StringDecoder.nzz(-1487038067);
                    }
                    // Session credentials are used when the stored flag equals the value that
                    // marks the set's other true flags.
                    SetUsesSessionCredentials(setFile.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142633)) == StringDecoder.nzz(-1487012873));
                    string domainName = string.Empty;
                    string shareHost = string.Empty;
                    bool alreadyConnected = false;
                    savedUser = string.Empty;
                    savedPassword = string.Empty;
                    backupFolder = folder;

                    // With explicit credentials, the password is decrypted with the admin-password
                    // key, and the account name is prefixed either with the upper-cased domain and
                    // a separator or, when no domain is stored, with a fixed prefix. A connection
                    // to the share host is then opened before the folder is touched.
                    if (!UsesSessionCredentials())
                    {
                        domainName = setFile.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142644)).ToUpperInvariant();
                        string userName = setFile.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142600));
                        string password = PelvavioCryptoUtils.AES128_Decrypt(setFile.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142570)), KeyCollector.RequestKey(KeyCollector.KeyType.adminPassword));

                        // For a folder that starts with the share prefix, the host is the text
                        // after its first two characters, up to the next backslash. Any other
                        // folder uses a fixed host string.
                        if (folder.StartsWith(StringDecoder.nzz(-1487038185)))
                        {
                            shareHost = folder.Substring(2);
                            shareHost = shareHost.Substring(0, shareHost.IndexOf('\\'));
                        }
                        else
                        {
                            shareHost = StringDecoder.nzz(-1487142580);
                        }

                        if (domainName.Length > 0)
                        {
                            userName = domainName + StringDecoder.nzz(-1487038067) + userName;
                        }
                        else
                        {
                            userName = StringDecoder.nzz(-1487142532) + userName;
                        }

                        // savedUser and savedPassword keep the plain credentials; RunBackup later
                        // passes them to the service's reachability check.
                        PinvokeWindowsNetworking.ErrorClass connectError = PinvokeWindowsNetworking.connectToRemote(StringDecoder.nzz(-1487038185) + shareHost, userName, password);
                        savedUser = userName;
                        savedPassword = password;
                        // Error number 1219 is not treated as a failure. It sets alreadyConnected,
                        // which also skips the disconnect after the backup. Any other error is
                        // logged and printed, and it ends the run and the watcher.
                        if ((connectError != null) && (connectError.num != 1219))
                        {
                            Logger.error(StringDecoder.nzz(-1487142555) + connectError.num.ToString() + StringDecoder.nzz(-1487142733) + connectError.message, ServiceEvent.NullEvent, string.Empty);
                            object[] messageParts = new object[] {
                                StringDecoder.nzz(-1487136368),
                                Translator.GetTrad(StringDecoder.nzz(-1487142739)),
                                StringDecoder.nzz(-1487136948),
                                connectError.message,
                                StringDecoder.nzz(-1487014298),
                                connectError.num,
                                StringDecoder.nzz(-1487013481)
                            };
                            Console.WriteLine(string.Concat(messageParts));
                            watchingControlFiles = false;
                            return;
                        }
                        if ((connectError != null) && (connectError.num == 1219))
                        {
                            alreadyConnected = true;
                            Logger.alert(StringDecoder.nzz(-1487142665), ServiceEvent.NullEvent, string.Empty);
                        }
                    }

                    // The count stays -1 when the value is absent or not numeric. The failure is
                    // only logged as an alert, and the backup still runs.
                    backupsToKeep = -1;
                    try
                    {
                        if (remoteMode)
                        {
                            backupsToKeep = Convert.ToInt32(setFile.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142841)));
                        }
                        else
                        {
                            backupsToKeep = Convert.ToInt32(setFile.IniReadValue(StringDecoder.nzz(-1487135191), StringDecoder.nzz(-1487142841)));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringDecoder.nzz(-1487142785) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }

                    // A folder that cannot be created ends the run before any backup work starts.
                    try
                    {
                        if (Directory.Exists(folder) == false)
                        {
                            Directory.CreateDirectory(folder);
                        }
                    }
                    catch (Exception ex)
                    {
                        watchingControlFiles = false;
                        Console.WriteLine(StringDecoder.nzz(-1487136368) + Translator.GetTrad(StringDecoder.nzz(-1487142001)) + StringDecoder.nzz(-1487102796) + folder + StringDecoder.nzz(-1487136948) + ex.Message);
                        return;
                    }

                    // Remote runs use the folder itself. Local runs write under a fixed subfolder
                    // appended to it, which the local folder report strips off again.
                    if (remoteMode)
                    {
                        choosenBackupPath = folder;
                    }
                    else
                    {
                        choosenBackupPath = folder + StringDecoder.nzz(-1487141898);
                    }
                    // Runs on this thread and returns when the backup is over. The share is then
                    // disconnected only when this run opened it with explicit credentials.
                    RunBackup(false);
                    watchingControlFiles = false;
                    if (!UsesSessionCredentials() && !alreadyConnected)
                    {
                        PinvokeWindowsNetworking.disconnectRemote(StringDecoder.nzz(-1487038185) + shareHost);
                    }
                }
                // Admin mode builds the window with Start disabled. It loads the local VM list in
                // the background, or, when Hyper-V is absent, disables the local option and forces
                // the remote one.
                if (mode == WindowMode.admin)
                {
                    InitializeComponent();
                    MachineInfo.checkFrameworkAndRedist();
                    // This is the same top margin LocalRadio_Checked uses for the local layout;
                    // RemoteRadio_Checked uses 62 to leave room for the remote panel.
                    mainGrid.Margin = new Thickness(0, 31, 0, 0);
                    closeButton.Focus();
                    startButton.IsEnabled = false;
                    closeButton.Content = Translator.GetTrad(StringDecoder.nzz(-1487141907));
                    saveButton.Content = StringDecoder.nzz(-1487039005);
                    stepLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487142125));
                    hostLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487142108));
                    statusLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487142074)) + StringDecoder.nzz(-1487142019);
                    browseButton.Content = Translator.GetTrad(StringDecoder.nzz(-1487142042));
                    credentialsButton.ToolTip = Translator.GetTrad(StringDecoder.nzz(-1487142252));
                    connectButton.Content = StringDecoder.nzz(-1487038866) + Translator.GetTrad(StringDecoder.nzz(-1487142223)) + StringDecoder.nzz(-1487038866);
                    optionLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487142240));
                    reportFoldersCheckBox.Content = Translator.GetTrad(StringDecoder.nzz(-1487142156));
                    refreshButton.ToolTip = Translator.GetTrad(StringDecoder.nzz(-1487142349));
                    selectAllButton.ToolTip = Translator.GetTrad(StringDecoder.nzz(-1487142366));
                    clearAllButton.ToolTip = Translator.GetTrad(StringDecoder.nzz(-1487142312));
                    remoteRadio.Content = Translator.GetTrad(StringDecoder.nzz(-1487142288));
                    localRadio.Content = Translator.GetTrad(StringDecoder.nzz(-1487142277));
                    localLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487142296)) + StringDecoder.nzz(-1487017387);
                    hostNameLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487141473));
                    portLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487141489));
                    noVmLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487141453));
                    portTextBox.Text = StringDecoder.nzz(-1487141435);
                    noVmLabel.Visibility = Visibility.Hidden;
                    loadingBorder.Visibility = Visibility.Hidden;
                    loadingProgressBar.IsIndeterminate = false;
                    if (HyperVClass.IsHyperVInstalled() == false)
                    {
                        localRadio.IsEnabled = false;
                        remoteRadio.IsChecked = true;
                        hyperVMissing = true;
                    }

                    if (!hyperVMissing)
                    {
                        ReloadVMs(true, hostTextBox.Text, string.Empty);
                    }
                }
                // Normal mode is like admin, but the host and port boxes are locked, the window
                // opens on the host it was given, and the settings saved for that host's section
                // are loaded into the controls.
                if (mode == WindowMode.normal)
                {
                    InitializeComponent();
                    closeButton.Focus();
                    startButton.IsEnabled = false;
                    closeButton.Content = Translator.GetTrad(StringDecoder.nzz(-1487141907));
                    saveButton.Content = StringDecoder.nzz(-1487039005);
                    stepLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487142125));
                    hostLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487142108)) + StringDecoder.nzz(-1487017387);
                    statusLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487142074)) + StringDecoder.nzz(-1487142019);
                    browseButton.Content = Translator.GetTrad(StringDecoder.nzz(-1487142042));
                    credentialsButton.ToolTip = Translator.GetTrad(StringDecoder.nzz(-1487142252));
                    connectButton.Content = StringDecoder.nzz(-1487038866) + Translator.GetTrad(StringDecoder.nzz(-1487142223)) + StringDecoder.nzz(-1487038866);
                    optionLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487142240));
                    reportFoldersCheckBox.Content = Translator.GetTrad(StringDecoder.nzz(-1487142156));
                    refreshButton.ToolTip = Translator.GetTrad(StringDecoder.nzz(-1487142349));
                    selectAllButton.ToolTip = Translator.GetTrad(StringDecoder.nzz(-1487142366));
                    clearAllButton.ToolTip = Translator.GetTrad(StringDecoder.nzz(-1487142312));
                    remoteRadio.Content = Translator.GetTrad(StringDecoder.nzz(-1487142288));
                    localRadio.Content = Translator.GetTrad(StringDecoder.nzz(-1487142277));
                    localLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487142296)) + StringDecoder.nzz(-1487017387);
                    hostNameLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487141473));
                    portLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487141489));
                    portTextBox.Text = StringDecoder.nzz(-1487141435);
                    noVmLabel.Visibility = Visibility.Hidden;
                    loadingBorder.Visibility = Visibility.Hidden;
                    loadingProgressBar.IsIndeterminate = false;
                    hostTextBox.IsEnabled = false;
                    portTextBox.IsEnabled = false;
                    remoteMode = false;
                    // A host other than the local section name or empty selects remote mode.
                    // Otherwise hostName is set to the local section name, so the settings below
                    // are read from the local section.
                    if ((hostName != StringDecoder.nzz(-1487137184)) && (hostName != string.Empty))
                    {
                        remoteMode = true;
                        remoteRadio.IsChecked = true;
                        hostTextBox.Text = hostName;
                    }
                    else
                    {
                        if (HyperVClass.IsHyperVInstalled() == false)
                        {
                            localRadio.IsEnabled = false;
                            remoteRadio.IsChecked = true;
                            hyperVMissing = true;
                        }
                        hostName = StringDecoder.nzz(-1487137184);
                    }

                    // The load runs on a background thread and may still be going while the
                    // settings below are read.
                    if (!hyperVMissing)
                    {
                        ReloadVMs(true, hostTextBox.Text, string.Empty);
                    }

                    // Each setting is read in its own try, so a bad value only logs an alert and
                    // leaves its field at the earlier value.
                    IniFile settings = new IniFile(backupSetPath);
                    try
                    {
                        backupFolder = settings.IniReadLongValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142426));
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringDecoder.nzz(-1487141431) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }
                    UpdateCredentialsButton();
                    try
                    {
                        SetServicePort(Convert.ToInt32(settings.IniReadLongValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487134862))));
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringDecoder.nzz(-1487141625) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }
                    try
                    {
                        string automaticPort = settings.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487141539));
                        if (automaticPort == StringDecoder.nzz(-1487012873))
                        {
                            portTextBox.Text = StringDecoder.nzz(-1487141435);
                        }
                        else
                        {
                            portTextBox.Text = GetServicePort().ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringDecoder.nzz(-1487141556) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }
                    try
                    {
                        savedDomain = settings.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142644));
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringDecoder.nzz(-1487141556) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }
                    try
                    {
                        savedUser = settings.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142600));
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringDecoder.nzz(-1487141755) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }
                    try
                    {
                        savedPassword = settings.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142570));
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringDecoder.nzz(-1487141672) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }
                    try
                    {
                        if (settings.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142633)) == StringDecoder.nzz(-1487012873))
                        {
                            savedUseSessionCredentials = true;
                        }
                        else
                        {
                            savedUseSessionCredentials = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringDecoder.nzz(-1487141869) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }
                    try
                    {
                        if (remoteMode)
                        {
                            backupsToKeep = Convert.ToInt32(settings.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487142841)));
                        }
                        else
                        {
                            backupsToKeep = Convert.ToInt32(settings.IniReadValue(StringDecoder.nzz(-1487135191), StringDecoder.nzz(-1487142841)));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringDecoder.nzz(-1487142785) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }
                    try
                    {
                        if (settings.IniReadValue(StringDecoder.nzz(-1487134782) + hostName, StringDecoder.nzz(-1487134911)) == StringDecoder.nzz(-1487012873))
                        {
                            savedReportFolders = true;
                        }
                        else
                        {
                            savedReportFolders = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringDecoder.nzz(-1487141805) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }
                    // Empty stored values leave the text box and credential defaults in place. The
                    // stored password is decrypted with the admin-password key only when one is
                    // present.
                    if (backupFolder.Length > 0)
                    {
                        backupPathTextBox.Text = backupFolder;
                    }
                    if (savedDomain.Length > 0)
                    {
                        SetCredentialDomain(savedDomain);
                    }
                    if (savedUser.Length > 0)
                    {
                        SetCredentialUser(savedUser);
                    }
                    if (savedPassword.Length > 0)
                    {
                        SetCredentialPassword(PelvavioCryptoUtils.AES128_Decrypt(savedPassword, KeyCollector.RequestKey(KeyCollector.KeyType.adminPassword)));
                    }
                    SetUsesSessionCredentials(savedUseSessionCredentials);
                    reportFoldersCheckBox.IsChecked = savedReportFolders;
                    // Shows -1 when no count could be read from the set.
                    backupCountText.Text = backupsToKeep.ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.error(StringDecoder.nzz(-1487140962) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                Console.WriteLine(StringDecoder.nzz(-1487136368) + ex.Message);
                watchingControlFiles = false;
            }
        }

        /// <summary>
        /// Fills loadedVMs from the local host or from the remote service. When fromGui is true it
        /// runs on loadThread, so control access and list changes go through Dispatcher.Invoke.
        /// When false it runs on the caller's thread and adds to loadedVMs directly. In normal mode
        /// it ends by reapplying the saved selection.
        /// </summary>
        private void LoadVirtualMachines(bool fromGui)
        {
            if (fromGui)
            {
                loadingBorder.Dispatcher.Invoke(new Action(ShowLoading));
            }
            if (fromGui)
            {
                loadingProgressBar.Dispatcher.Invoke(new Action(StartLoadingProgress));
            }
            // A GUI remote load builds a new serviceManager whose status messages are shown in
            // statusLabel. It connects on the port typed in portTextBox, and 47500 stays in place
            // when that text is not a number.
            if (fromGui && remoteMode)
            {
                serviceManager = new BackupServiceManager();
                serviceManager.AddStatusHandler((object sender, BackupServiceManager.ServiceEventArgs e) =>
                {
                    statusLabel.Dispatcher.Invoke(new Action(() => statusLabel.Content = e.GetMessage()));
                });
                serviceManager.useManualWindowPosition = true;
                serviceManager.windowTop = windowTop;
                serviceManager.windowLeft = windowLeft;
                int port = 47500;
                portTextBox.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        port = Convert.ToInt32(portTextBox.Text);
                    }
                    catch { }
                }));
                // sameHost is true when reconnecting to the last host, or when the host box is
                // disabled as normal mode leaves it. The flag is passed to
                // EnsureServiceConnection.
                bool sameHost = false;
                if ((lastHostKey != string.Empty) && (lastHostKey == targetHost))
                {
                    sameHost = true;
                }
                hostTextBox.Dispatcher.Invoke(new Action(() =>
                {
                    if (!hostTextBox.IsEnabled)
                    {
                        sameHost = true;
                    }
                }));
                serviceClient = serviceManager.EnsureServiceConnection(targetHost, new InstanceContext(this), port, sameHost);
                // The port box is read again, giving 0 if it is not numeric. When the manager
                // connected on a different port, the box is updated to show the port actually
                // used.
                port = 0;
                try
                {
                    portTextBox.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            port = Convert.ToInt32(portTextBox.Text);
                        }
                        catch
                        {
                            port = 0;
                        }
                    }));
                    if ((serviceClient != null) && (port != Convert.ToInt32(serviceManager.servicePort)))
                    {
                        portTextBox.Dispatcher.Invoke(new Action(ShowServicePort));
                    }
                }
                catch
                { }
                // Without a connection the loading indicators are hidden and the list stays empty.
                if (!serviceManager.serviceConnected || serviceClient == null)
                {
                    loadingBorder.Dispatcher.Invoke(new Action(HideLoadingPanels));
                    loadingProgressBar.Dispatcher.Invoke(new Action(StopLoadingProgress));
                    return;
                }

                // The host and port that worked are kept for later service calls. lastHostKey
                // makes the next connection to this host a sameHost one.
                SetHostKey(targetHost);
                SetServicePort(Convert.ToInt32(serviceManager.servicePort));

                lastHostKey = GetHostKey();
            }
            if (fromGui)
            {
                statusLabel.Dispatcher.Invoke(new Action(() => statusLabel.Content = Translator.GetTrad(StringDecoder.nzz(-1487142074)) + StringDecoder.nzz(-1487142019)));
            }
            hyperV = new HyperVClass();
            // A local listing skips VMs marked corrupted. It loads each remaining VM's disks
            // through PowerShell on a Windows 10 client and from the VM files otherwise, then
            // builds the observable disk list before adding the VM.
            if (!remoteMode)
            {
                try
                {
                    try
                    {
                        SetHostInfo(MachineInfo.GetMachineInfo());
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringDecoder.nzz(-1487140902) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }
                    Logger.message(StringDecoder.nzz(-1487140889), ServiceEvent.NullEvent, string.Empty);
                    List<VirtualMachine> vms = hyperV.ListVMs();
                    int corruptedCount = 0;
                    if (!remoteMode)
                    {
                        foreach (VirtualMachine vm in vms)
                        {
                            if (vm.corrupted)
                            {
                                corruptedCount++;
                                continue;
                            }

                            if (MachineInfo.currentOS == MachineInfo.OsVersion.Windows10Client)
                            {
                                vm.hdList = HyperV2016.ListVMFromPowershell(vm.GUID);
                            }
                            else
                            {
                                hyperV.LoadHDsFromFile(vm);
                            }
                            vm.LoadObservableHdList();
                            if (fromGui)
                            {
                                vmTree.Dispatcher.Invoke(new Action(() => loadedVMs.Add(vm)));
                            }
                            else
                            {
                                loadedVMs.Add(vm);
                            }
                        }
                    }
                    Logger.message(StringDecoder.nzz(-1487141109), ServiceEvent.NullEvent, string.Empty);
                    // The label appears only when no usable VM was listed; with 3 VMs of which 3
                    // are corrupted, 3 - 3 = 0 shows it. Start is enabled even in that case.
                    if (fromGui)
                    {
                        if ((vms.Count - corruptedCount) == 0)
                        {
                            noVmLabel.Dispatcher.Invoke(new Action(ShowNoVmLabel));
                        }
                        startButton.Dispatcher.Invoke(new Action(() => startButton.IsEnabled = true));
                    }
                }
                catch (Exception ex)
                {
                    Logger.error(StringDecoder.nzz(-1487141079) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                }
            }
            else
            {
                // Up to three attempts each get an id, subscribe and list VMs. After a failure the
                // client is closed, the thread waits one second and a new client is opened. The
                // third failure is rethrown to the catch below, which logs it and shows a message
                // box in the GUI. The id that succeeds becomes uniqueId, so later callbacks match
                // it.
                try
                {
                    int attempts = 3;
                    bool listed = false;
                    SerializableVirtualMachine[] remoteVms = null;
                    while (!listed && (attempts > 0))
                    {
                        try
                        {
                            string uid = serviceClient.GetUID(StringDecoder.nzz(-1487134756));
                            serviceClient.Subscribe(uid);
                            remoteVms = serviceClient.ListVMs(uid);
                            lock (uniqueId)
                            {
                                uniqueId = uid;
                            }
                            listed = true;
                        }
                        catch
                        {
                            attempts--;
                            if (attempts == 0)
                            {
                                throw;
                            }
                            Logger.alert(StringDecoder.nzz(-1487141001) + attempts.ToString(), ServiceEvent.NullEvent, string.Empty);
                            try
                            {
                                serviceClient.Close();
                            }
                            catch
                            { }
                            Thread.Sleep(1000);
                            serviceClient = serviceManager.OpenServiceClient(GetHostKey(), GetServicePort().ToString(), new InstanceContext(this), 1);
                        }
                    }
                    // Host info is optional here; a failure leaves the previous value in place.
                    try
                    {
                        SetHostInfo(serviceClient.GetMachineInfo());
                    }
                    catch
                    { }
                    int corruptedCount = 0;
                    if (remoteMode)
                    {
                        // Each remote VM is rebuilt as a new VirtualMachine with fresh VirtualHD
                        // objects for hdList and for observableHdList, so the two lists never
                        // share disk objects.
                        foreach (SerializableVirtualMachine remoteVm in remoteVms)
                        {
                            if (remoteVm.corrupted)
                            {
                                corruptedCount++;
                                continue;
                            }

                            List<VirtualHD> hdList = new List<VirtualHD>();
                            ObservableCollection<VirtualHD> observableHdList = new ObservableCollection<VirtualHD>();
                            foreach (VirtualHD remoteHd in remoteVm.hdList)
                            {
                                VirtualHD hd = new VirtualHD();
                                hd.controllerNumber = remoteHd.controllerNumber;
                                hd.driveNumber = remoteHd.driveNumber;
                                hd.driveType = remoteHd.driveType;
                                hd.enabledForBackup = remoteHd.enabledForBackup;
                                hd.istanceID = remoteHd.istanceID;
                                hd.parent = remoteHd.parent;
                                hd.path = remoteHd.path;
                                hd.type = remoteHd.type;
                                hdList.Add(hd);
                            }
                            foreach (VirtualHD remoteHd in remoteVm.observableHdList)
                            {
                                VirtualHD hd = new VirtualHD();
                                hd.controllerNumber = remoteHd.controllerNumber;
                                hd.driveNumber = remoteHd.driveNumber;
                                hd.driveType = remoteHd.driveType;
                                hd.enabledForBackup = remoteHd.enabledForBackup;
                                hd.istanceID = remoteHd.istanceID;
                                hd.parent = remoteHd.parent;
                                hd.path = remoteHd.path;
                                hd.type = remoteHd.type;
                                observableHdList.Add(hd);
                            }
                            VirtualMachine vm = new VirtualMachine();
                            vm.backupEnabled = remoteVm.backupEnabled;
                            vm.Description = remoteVm.Description;
                            vm.generation = remoteVm.generation;
                            vm.GUID = remoteVm.GUID;
                            vm.hdList = hdList;
                            vm.Name = remoteVm.Name;
                            vm.DirectorySafeName = remoteVm.DirectorySafeName;
                            vm.observableHdList = observableHdList;
                            vm.PowerState = remoteVm.PowerState;
                            vm.settingsPath = remoteVm.settingsPath;
                            vm.snapshotPath = remoteVm.snapshotPath;
                            vm.usedWMI = remoteVm.usedWMI;
                            vm.XmlPath = remoteVm.XmlPath;
                            vm.corrupted = false;
                            if (fromGui)
                            {
                                vmTree.Dispatcher.Invoke(new Action(() => loadedVMs.Add(vm)));
                            }
                            else
                            {
                                loadedVMs.Add(vm);
                            }
                            if (fromGui)
                            {
                                startButton.Dispatcher.Invoke(new Action(EnableStartButton));
                            }
                        }
                    }
                    // Corrupted VMs count as absent when deciding whether to show the no-VM label.
                    if ((remoteVms.Length - corruptedCount) == 0)
                    {
                        noVmLabel.Dispatcher.Invoke(new Action(() => noVmLabel.Visibility = Visibility.Visible));
                    }
                }
                catch (Exception ex)
                {
                    Logger.error(Translator.GetTrad(StringDecoder.nzz(-1487141244)) + StringDecoder.nzz(-1487136948) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    if (fromGui)
                    {
                        MessageBox.Show(StringDecoder.nzz(-1487141177) + ex.Message);
                    }
                }
            }
            if (fromGui)
            {
                loadingBorder.Dispatcher.Invoke(new Action(HideLoadingBorder));
            }
            if (fromGui)
            {
                loadingProgressBar.Dispatcher.Invoke(new Action(ResetLoadingProgress));
            }
            // In normal mode every selection is cleared, and then the saved one is reapplied from
            // the host's section (or the local section). Only read-write hard disks whose escaped
            // keys are listed are enabled; an entry with a GUID and no keys enables the VM with
            // none of its disks.
            if (operation == WindowMode.normal)
            {
                foreach (VirtualMachine vm in loadedVMs)
                {
                    vm.backupEnabled = false;
                    foreach (VirtualHD hd in vm.hdList)
                    {
                        hd.enabledForBackup = false;
                    }
                    foreach (VirtualHD hd in vm.observableHdList)
                    {
                        hd.enabledForBackup = false;
                    }
                }
                IniFile settings = new IniFile(backupSetPath);
                string selection = settings.IniReadLongValue(StringDecoder.nzz(-1487134782) + (remoteMode ? GetHostKey() : StringDecoder.nzz(-1487137184)), StringDecoder.nzz(-1487134927));
                char[] vmSeparator = new char[] {
                    '|'
                };
                string[] selectedVms = selection.Split(vmSeparator);
                foreach (string selectedVm in selectedVms)
                {
                    char[] partSeparator = new char[] {
                        '.'
                    };
                    string[] parts = selectedVm.Split(partSeparator);
                    foreach (VirtualMachine vm in loadedVMs)
                    {
                        if (vm.GUID == parts[0])
                        {
                            vm.backupEnabled = true;
                            if (parts.Length <= 1)
                            {
                                break;
                            }
                            foreach (VirtualHD hd in vm.hdList)
                            {
                                if (hd.driveType == VirtualHD.DriveType.hdd_readWrite)
                                {
                                    if (parts.Contains(EscapeDriveKey(hd.type.ToString() + StringDecoder.nzz(-1487014756) + hd.controllerNumber.ToString() + StringDecoder.nzz(-1487014756) + hd.driveNumber.ToString())))
                                    {
                                        hd.enabledForBackup = true;
                                    }
                                }
                            }
                            foreach (VirtualHD hd in vm.observableHdList)
                            {
                                if (hd.driveType == VirtualHD.DriveType.hdd_readWrite)
                                {
                                    if (parts.Contains(EscapeDriveKey(hd.type.ToString() + StringDecoder.nzz(-1487014756) + hd.controllerNumber.ToString() + StringDecoder.nzz(-1487014756) + hd.driveNumber.ToString())))
                                    {
                                        hd.enabledForBackup = true;
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
                // Runs on the UI thread because both the save button state and the tree refresh
                // touch controls.
                saveButton.Dispatcher.Invoke(new Action(() => UpdateSaveButton()));
                vmTree.Dispatcher.Invoke(new Action(() => vmTree.Items.Refresh()));
            }
        }

        /// <summary>
        /// Backs up the VMs whose backupEnabled is set. Local runs hand them to vssBackup. Remote
        /// runs authenticate, send a copy of the selection, and then either wait while the service
        /// writes to a reachable share or pull each file through the stream client into
        /// choosenBackupPath. From the GUI it runs on backupThread; from cmdline mode it prints
        /// results to the console.
        /// </summary>
        private void RunBackup(bool fromGui)
        {
            // Copy is the default backup type; incremental is chosen only through the GUI radio
            // button.
            VssBackupType backupType = VssBackupType.Copy;
            if (!remoteMode)
            {
                currentBackupType = BackupMethod.local;
                Logger.message(StringDecoder.nzz(-1487141152), ServiceEvent.NullEvent, string.Empty);
                try
                {
                    if (fromGui)
                    {
                        vssIncrementalRadio.Dispatcher.Invoke(new Action(() =>
                        {
                            if (vssIncrementalRadio.IsChecked == true)
                            {
                                Logger.alert(StringDecoder.nzz(-1487135730), ServiceEvent.NullEvent, string.Empty);
                                backupType = VssBackupType.Incremental;
                            }
                        }));
                    }
                    List<VirtualMachine> vmsToBackup = new List<VirtualMachine>();
                    // Errors while refreshing host info are ignored, so they never stop the
                    // backup.
                    if (updateHostInfo)
                    {
                        try
                        {
                            SetHostInfo(MachineInfo.GetMachineInfo());
                            IniFile settings = new IniFile(backupSetPath);
                            settings.IniWriteValue(StringDecoder.nzz(-1487134782) + backupHostName, StringDecoder.nzz(-1487134748), GetHostInfo().ToCypherString());
                            settings.IniWriteValue(StringDecoder.nzz(-1487134782) + backupHostName, StringDecoder.nzz(-1487134739), DateTime.Now.Ticks.ToString());
                        }
                        catch
                        { }
                    }
                    // A selected VM with no read-write hard disk is reported and left out. A VM
                    // that has one is passed with its whole disk list.
                    foreach (VirtualMachine vm in loadedVMs)
                    {
                        if (vm.backupEnabled)
                        {
                            bool noWritableDisk = true;
                            foreach (VirtualHD hd in vm.hdList)
                            {
                                if (hd.driveType == VirtualHD.DriveType.hdd_readWrite)
                                {
                                    noWritableDisk = false;
                                    break;
                                }
                            }
                            if (!noWritableDisk)
                            {
                                vmsToBackup.Add(vm);
                            }
                            else
                            {
                                Console.WriteLine(StringDecoder.nzz(-1487136368) + vm.Name + StringDecoder.nzz(-1487136948) + Translator.GetTrad(StringDecoder.nzz(-1487141373)));
                            }
                        }
                    }
                    // A new id is taken for this run and given to vssBackup so its events carry
                    // it. The handler is removed before it is added, so it ends up attached once,
                    // not twice.
                    uniqueId = Logger.getUniqueID(StringDecoder.nzz(-1487141342));
                    vssBackup.UID = uniqueId;
                    Logger.StatusEvent -= OnLoggerStatus;
                    Logger.StatusEvent += OnLoggerStatus;
                    // The counters are reset so the printed totals describe only this run.
                    processedVmCount = 0;
                    totalSize = 0;
                    currentFileName = string.Empty;
                    if (backupsToKeep != -1)
                    {
                        vssBackup.backupToSave = backupsToKeep;
                    }
                    // backupHyperV is not called for an empty list; the totals then print as zero.
                    if (vmsToBackup.Count > 0)
                    {
                        vssBackup.backupHyperV(vmsToBackup, choosenBackupPath, backupType, new BackupGlobalSettings(GUI.CommandLine, BackupLocation.Local, BackupLocation.Local));
                    }
                    Logger.killUniqueID(uniqueId);
                    // A folder is reported only if every file in it succeeded. A failing folder is
                    // dropped from the completed list, and a failing folder containing two
                    // backslashes also drops its parent. With P\Q completed and P\Q\R failed, P\Q
                    // is removed. Only folders containing exactly one backslash are printed.
                    if (reportFolders)
                    {
                        List<string> completedFolders = new List<string>();
                        List<string> failedFolders = new List<string>();
                        string folder = string.Empty;
                        foreach (KeyValuePair<string, bool> backupFile in vssBackup.localBackupFileList)
                        {
                            folder = Path.GetDirectoryName(backupFile.Key);
                            if (backupFile.Value)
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
                                { }
                            }
                        }
                        foreach (string completedFolder in completedFolders)
                        {
                            if (StringHelper.CountOccurence(completedFolder, '\\') == 1)
                            {
                                // The local subfolder suffix is removed from choosenBackupPath, so
                                // the printed path starts at the folder from the set.
                                Console.WriteLine(StringDecoder.nzz(-1487141291) + Path.Combine(choosenBackupPath.Replace(StringDecoder.nzz(-1487141898), string.Empty), completedFolder));
                            }
                        }
                    }
                    Console.WriteLine(StringDecoder.nzz(-1487141310) + processedVmCount.ToString() + StringDecoder.nzz(-1487141255) + totalSize.ToString());
                }
                catch (Exception ex)
                {
                    // Errors re-enable Start in the GUI or are printed on the console. They are
                    // logged as errors only when the backup was not aborted, and the run id is
                    // released either way.
                    if (fromGui)
                    {
                        startButton.Dispatcher.Invoke(new Action(() => startButton.IsEnabled = true));
                    }
                    if (!fromGui)
                    {
                        Console.WriteLine(StringDecoder.nzz(-1487136368) + ex.Message);
                    }
                    if (!vssBackup.aborted)
                    {
                        Logger.error(StringDecoder.nzz(-1487141279) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    }
                    Logger.killUniqueID(uniqueId);
                    return;
                }
            }
            else
            {
                // errorLog collects per-file error messages for the final console report of a
                // failed run.
                errorLog = new StringBuilder();
                backupHostName = GetHostKey();
                string token = string.Empty;
                // The service issues a challenge string. A token request is built from it and a
                // key from KeyProvider, and the decoded reply is the token used by the backup and
                // stream calls.
                serviceChallenge = serviceClient.GenerateString();
                string keyText = Encoding.Default.GetString(KeyProvider.pfc());
                token = Token.DecodeToken(serviceClient.GetToken(Token.CallServiceForToken(keyText, serviceChallenge)));
                // The heartbeat thread starts before the token is checked, so each refusal or
                // early exit below has to clear keepBeating to end it.
                backupWorkerThread = new Thread(SendHeartbeats);
                lock (beatLock)
                {
                    keepBeating = true;
                }
                backupWorkerThread.SetApartmentState(ApartmentState.STA);
                backupWorkerThread.IsBackground = true;
                backupWorkerThread.Start();
                // Two token values are treated as refusal. The run is logged and ends, either with
                // a GUI error or with an exception that reaches the cmdline constructor's handler.
                if (token == StringDecoder.nzz(-1487140473) || token == StringDecoder.nzz(-1487140469))
                {
                    Logger.message(StringDecoder.nzz(-1487140417) + token, ServiceEvent.NullEvent, string.Empty);
                    lock (beatLock)
                    {
                        keepBeating = false;
                    }
                    if (fromGui)
                    {
                        Logger.error(Translator.GetTrad(StringDecoder.nzz(-1487140397)), ServiceEvent.NullEvent, string.Empty);
                        startButton.Dispatcher.Invoke(new Action(EnableStartButton));
                        return;
                    }
                    throw new Exception(Translator.GetTrad(StringDecoder.nzz(-1487140397)));
                }
                // The selection is sent as copies. The array is sized from the enabled VMs, and
                // each one with a read-write disk gets a new VirtualMachine holding new VirtualHD
                // objects for only the disks marked enabledForBackup. selectedCount ends as the
                // number of copies made.
                int selectedCount = 0;
                foreach (VirtualMachine vm in loadedVMs)
                {
                    if (vm.backupEnabled)
                    {
                        selectedCount++;
                    }
                }
                VirtualMachine[] vmsToBackup = new VirtualMachine[selectedCount];
                selectedCount = 0;
                foreach (VirtualMachine vm in loadedVMs)
                {
                    if (vm.backupEnabled)
                    {
                        bool noWritableDisk = true;
                        foreach (VirtualHD hd in vm.hdList)
                        {
                            if (hd.driveType == VirtualHD.DriveType.hdd_readWrite)
                            {
                                noWritableDisk = false;
                                break;
                            }
                        }
                        if (noWritableDisk)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487136368) + vm.Name + StringDecoder.nzz(-1487136948) + Translator.GetTrad(StringDecoder.nzz(-1487141373)));
                        }
                        else
                        {
                            int diskCount = 0;
                            foreach (VirtualHD hd in vm.hdList)
                            {
                                if (hd.enabledForBackup)
                                {
                                    diskCount++;
                                }
                            }
                            VirtualHD[] disks = new VirtualHD[diskCount];
                            diskCount = 0;
                            foreach (VirtualHD hd in vm.hdList)
                            {
                                if (hd.enabledForBackup)
                                {
                                    VirtualHD disk = new VirtualHD();
                                    disk.controllerNumber = hd.controllerNumber;
                                    disk.driveNumber = hd.driveNumber;
                                    disk.driveType = hd.driveType;
                                    disk.enabledForBackup = true;
                                    disk.istanceID = hd.istanceID;
                                    disk.parent = hd.parent;
                                    disk.path = hd.path;
                                    disk.type = hd.type;
                                    disks[diskCount] = disk;
                                    diskCount++;
                                }
                            }
                            diskCount = 0;
                            foreach (VirtualHD hd in vm.observableHdList)
                            {
                                if (hd.enabledForBackup)
                                {
                                    diskCount++;
                                }
                            }
                            VirtualHD[] observableDisks = new VirtualHD[diskCount];
                            diskCount = 0;
                            foreach (VirtualHD hd in vm.observableHdList)
                            {
                                if (hd.enabledForBackup)
                                {
                                    VirtualHD disk = new VirtualHD();
                                    disk.controllerNumber = hd.controllerNumber;
                                    disk.driveNumber = hd.driveNumber;
                                    disk.driveType = hd.driveType;
                                    disk.enabledForBackup = true;
                                    disk.istanceID = hd.istanceID;
                                    disk.parent = hd.parent;
                                    disk.path = hd.path;
                                    disk.type = hd.type;
                                    observableDisks[diskCount] = disk;
                                    diskCount++;
                                }
                            }
                            VirtualMachine vmCopy = new VirtualMachine();
                            vmCopy.backupEnabled = true;
                            vmCopy.Description = vm.Description;
                            vmCopy.generation = vm.generation;
                            vmCopy.GUID = vm.GUID;
                            vmCopy.Name = vm.Name;
                            vmCopy.PowerState = vm.PowerState;
                            vmCopy.settingsPath = vm.settingsPath;
                            vmCopy.snapshotPath = vm.snapshotPath;
                            vmCopy.usedWMI = vm.usedWMI;
                            vmCopy.XmlPath = vm.XmlPath;
                            vmCopy.hdList = disks.ToList();
                            vmCopy.observableHdList = new ObservableCollection<VirtualHD>(observableDisks.ToList());
                            vmsToBackup[selectedCount] = vmCopy;
                            selectedCount++;
                        }
                    }
                }
                // With nothing to back up, heartbeats stop and the client is closed before
                // returning.
                if (selectedCount == 0)
                {
                    lock (beatLock)
                    {
                        keepBeating = false;
                    }
                    Console.WriteLine(StringDecoder.nzz(-1487140366));
                    try
                    {
                        serviceClient.Close();
                    }
                    catch
                    { }
                    return;
                }
                // SetBackup registers the selection under this run's id. It returns the backup
                // GUID that GetFileList, GetNextFile and ResumeFile use afterwards.
                try
                {
                    backupGuid = serviceClient.SetBackup(vmsToBackup, uniqueId);
                }
                catch (Exception ex)
                {
                    Logger.error(StringDecoder.nzz(-1487140588) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    lock (beatLock)
                    {
                        keepBeating = false;
                    }
                    Console.WriteLine(StringDecoder.nzz(-1487136368) + Translator.GetTrad(StringDecoder.nzz(-1487140397)) + StringDecoder.nzz(-1487136948) + ex.Message);
                    try
                    {
                        serviceClient.Close();
                    }
                    catch
                    { }
                    return;
                }
                // Host info is read from the remote machine this time, and written with a new
                // timestamp under the host's section.
                if (updateHostInfo)
                {
                    try
                    {
                        SetHostInfo(serviceClient.GetMachineInfo());
                        IniFile settings = new IniFile(backupSetPath);
                        settings.IniWriteValue(StringDecoder.nzz(-1487134782) + backupHostName, StringDecoder.nzz(-1487134748), GetHostInfo().ToCypherString());
                        settings.IniWriteValue(StringDecoder.nzz(-1487134782) + backupHostName, StringDecoder.nzz(-1487134739), DateTime.Now.Ticks.ToString());
                    }
                    catch
                    { }
                }
                // Only folders starting with the share prefix are checked. The service is asked
                // whether it can reach the folder itself, using the saved user and the password
                // encrypted again under the local key. Any other folder stays NotReachable and is
                // streamed.
                ServiceRemotePathReachability reachability = ServiceRemotePathReachability.NotReachable;
                if (backupFolder != null && backupFolder.StartsWith(StringDecoder.nzz(-1487038185)))
                {
                    reachability = serviceClient.CheckNetworkPathWithCreds(uniqueId, backupFolder, savedUser, !string.IsNullOrEmpty(savedPassword) ? PelvavioCryptoUtils.AES128_Encrypt(savedPassword, KeyCollector.RequestKey(KeyCollector.KeyType.localkey)) : string.Empty);
                }
                // When the share is reachable, the service writes the backup itself. remainingVms
                // starts at the number of VMs sent, and each StopPing event lowers it. The thread
                // pings every two seconds until the count reaches zero, an error event or abort
                // clears waitingForRemoteBackup, or a ping throws.
                if (reachability == ServiceRemotePathReachability.Reachable)
                {
                    currentBackupType = BackupMethod.remote;
                    remainingVms = selectedCount;
                    serviceClient.StartLocalBackup(token, uniqueId, backupsToKeep);
                    waitingForRemoteBackup = true;
                    try
                    {
                        while (waitingForRemoteBackup)
                        {
                            serviceClient.Ping();
                            Thread.Sleep(2000);
                        }
                    }
                    catch (Exception ex)
                    {
                        waitingForRemoteBackup = false;
                        Console.WriteLine(StringDecoder.nzz(-1487136368) + ex.Message);
                    }
                    lock (beatLock)
                    {
                        keepBeating = false;
                    }
                    return;
                }
                // Streaming path: the service prepares the files and this thread copies them one
                // at a time into choosenBackupPath.
                currentBackupType = BackupMethod.streamed;
                lock (currentBackupGuid)
                {
                    currentBackupGuid = backupGuid;
                }
                GUIDSetting guidSetting = new GUIDSetting();
                string fileName = string.Empty;
                long fileSize = 0;
                string status = string.Empty;
                string vmGuid = string.Empty;
                string vmName = string.Empty;
                string relativeFolder = string.Empty;
                Stream remoteStream = null;
                string targetFolder = string.Empty;
                string fileKey = string.Empty;
                // fileListChecked turns false only when marking a file as received throws. The
                // final check that every listed file arrived is then skipped.
                bool fileListChecked = true;
                guidSetting.Guid = backupGuid;
                PathParser pathParser = new PathParser();
                try
                {
                    serviceClient.Close();
                }
                catch
                { }
                // The file-list call uses a client opened with 20 as its last argument; the client
                // is reopened with 1 before the copy.
                serviceClient = serviceManager.OpenServiceClient(backupHostName, GetServicePort().ToString(), new InstanceContext(this), 20);
                serviceClient.Subscribe(uniqueId);
                SingleVMFileInfo[] fileInfos = serviceClient.GetFileList(token, backupGuid);
                // An empty file list means nothing to copy. Heartbeats stop, and the run ends with
                // the same message as an empty selection.
                if (fileInfos == null || fileInfos.Length == 0)
                {
                    lock (beatLock)
                    {
                        keepBeating = false;
                    }
                    try
                    {
                        serviceClient.Close();
                    }
                    catch
                    { }
                    Console.WriteLine(StringDecoder.nzz(-1487140366));
                    return;
                }
                // Each VM's target folder, named from the path-valid VM name, is passed to
                // BackupCleaner.CleanBackupFolder before any file is received.
                foreach (SingleVMFileInfo fileInfo in fileInfos)
                {
                    BackupCleaner.CleanBackupFolder(Path.Combine(choosenBackupPath, FSHelper.ValidateStringForPath(fileInfo.VMName)));
                }
                try
                {
                    serviceClient.Close();
                }
                catch
                { }
                serviceClient = serviceManager.OpenServiceClient(backupHostName, GetServicePort().ToString(), new InstanceContext(this), 1);
                serviceClient.Subscribe(uniqueId);
                ServiceFileStreamClient streamClient = serviceManager.CreateFileStreamClient(GetHostKey(), GetServicePort());
                // List entries under a VM folder name are rewritten through pathParser so they can
                // be compared with the local names built during the copy and marked as received.
                List<SingleVMFileInfo> files = fileInfos.OfType<SingleVMFileInfo>().ToList();
                foreach (SingleVMFileInfo fileInfo in files)
                {
                    if (fileInfo.filePathAndName.StartsWith(FSHelper.ValidateStringForPath(fileInfo.VMName)))
                    {
                        fileInfo.filePathAndName = pathParser.ParsePath(fileInfo.filePathAndName.Replace(FSHelper.ValidateStringForPath(fileInfo.VMName) + StringDecoder.nzz(-1487038067), FSHelper.ValidateStringForPath(fileInfo.VMName) + StringDecoder.nzz(-1487140549)));
                    }
                }
                // The first file is fetched before the loop. A failure here ends the run before
                // anything is written.
                try
                {
                    streamClient.GetNextFile(backupGuid, token, out fileName, out fileSize, out relativeFolder, out status, out vmGuid, out fileKey, out vmName, out remoteStream);
                }
                catch (Exception ex)
                {
                    Logger.error(StringDecoder.nzz(-1487140522) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    Console.WriteLine(StringDecoder.nzz(-1487136368) + Translator.GetTrad(StringDecoder.nzz(-1487140486)));
                    try
                    {
                        serviceClient.Close();
                    }
                    catch
                    { }
                    lock (beatLock)
                    {
                        keepBeating = false;
                    }
                    return;
                }
                // currentVm is the VM whose files are arriving. Its success flag turns false on
                // any file error, and it is reported in a StopPing event when the next VM starts
                // or the run ends.
                SingleVMFileInfo currentVm = null;
                string expectedName = string.Empty;
                foreach (SingleVMFileInfo fileInfo in files)
                {
                    if (fileInfo.VMGUID == vmGuid)
                    {
                        currentVm = fileInfo;
                        currentVm.success = true;
                        break;
                    }
                }
                bool failed = false;
                Dictionary<string, string> configFolders = new Dictionary<string, string>();
                remoteBackupPaused = false;
                // A new semaphore with no free slot. A paused copy blocks on it until ResumeBackup
                // or AbortBackup releases it.
                remoteStandardBackupPauseSemaphore = new Semaphore(0, 1);
                if (remoteStream != null)
                {
                    // Loops until status holds one of two end values; the second is the same value
                    // that later marks a failed run. An abort also ends the loop before the next
                    // file.
                    while (status != StringDecoder.nzz(-1487140067) && status != StringDecoder.nzz(-1487140469))
                    {
                        if (vssBackup.aborted)
                        {
                            break;
                        }
                        Stream localStream = new MemoryStream();
                        ProgressStream progressStream = new ProgressStream(remoteStream);
                        currentFileSize = fileSize;
                        progressStream.setMsToWait(5000);
                        progressStream.ProgressChanged += OnProgressChanged;
                        // Files with one particular suffix go to a fixed folder under
                        // choosenBackupPath with no relative folder; all other files go under
                        // their VM's folder.
                        if (fileName.ToUpperInvariant().EndsWith(StringDecoder.nzz(-1487140702)))
                        {
                            targetFolder = pathParser.ParsePath(choosenBackupPath + StringDecoder.nzz(-1487140651));
                            relativeFolder = string.Empty;
                        }
                        else
                        {
                            if (fileName.ToUpperInvariant().EndsWith(StringDecoder.nzz(-1487140621)))
                            {
                                configFolders.Add(fileName.ToUpperInvariant().Replace(StringDecoder.nzz(-1487140621), string.Empty), relativeFolder.Substring(0, relativeFolder.IndexOf('\\')));
                            }
                            // On the first file, and whenever the VM name changes, two events mark
                            // the switch. In console mode, HandleStatus stores the first path
                            // segment as the VM name and then prints it together with the new
                            // target folder.
                            if (pathParser.VM != null)
                            {
                                if (pathParser.VM != vmName)
                                {
                                    Logger.message(relativeFolder.Substring(0, relativeFolder.IndexOf('\\')), ServiceEvent.AdvancedHyperVBackupHeartBeatAlert, uniqueId);
                                    pathParser.VM = vmName;
                                    targetFolder = pathParser.ParsePath(choosenBackupPath + StringDecoder.nzz(-1487141898));
                                    Logger.message(targetFolder, ServiceEvent.AdvancedHyperVBackupHeartBeatKill, uniqueId);
                                }
                                else
                                {
                                    pathParser.VM = vmName;
                                    targetFolder = pathParser.ParsePath(choosenBackupPath + StringDecoder.nzz(-1487141898));
                                }
                            }
                            else
                            {
                                Logger.message(relativeFolder.Substring(0, relativeFolder.IndexOf('\\')), ServiceEvent.AdvancedHyperVBackupHeartBeatAlert, uniqueId);
                                pathParser.VM = vmName;
                                targetFolder = pathParser.ParsePath(choosenBackupPath + StringDecoder.nzz(-1487141898));
                                Logger.message(targetFolder, ServiceEvent.AdvancedHyperVBackupHeartBeatKill, uniqueId);
                            }
                            // The first segment of relativeFolder names the VM folder and is
                            // dropped, so A\B\ becomes B\ beneath targetFolder.
                            relativeFolder = relativeFolder.Substring(relativeFolder.IndexOf('\\') + 1);
                        }
                        try
                        {
                            // Both the folder and the full file path are resolved and must stay
                            // inside choosenBackupPath. A name from the service that climbs out
                            // with '..' segments throws here, fails the VM and ends the loop.
                            if (!IsPathInsideFolder(choosenBackupPath, targetFolder + relativeFolder) || !IsPathInsideFolder(choosenBackupPath, targetFolder + relativeFolder + fileName))
                            {
                                throw new IOException("Path is outside the backup folder: " + targetFolder + relativeFolder + fileName);
                            }
                            if (!Directory.Exists(targetFolder + relativeFolder))
                            {
                                Directory.CreateDirectory(targetFolder + relativeFolder);
                            }
                            localStream = new FileStream(targetFolder + relativeFolder + fileName, FileMode.Create, FileAccess.Write);
                        }
                        catch (Exception ex)
                        {
                            // A folder or file that cannot be created fails the current VM, closes
                            // the remote stream and ends the whole loop, not just this file.
                            Logger.error(StringDecoder.nzz(-1487140634) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                            failed = true;
                            currentVm.success = false;
                            errorLog.AppendLine(ex.Message);
                            try
                            {
                                remoteStream.Close();
                            }
                            catch
                            { }
                            break;
                        }
                        // These events carry the file name and then a blank status, which
                        // HandleStatus turns into the console progress line for this file.
                        Logger.message(fileName, ServiceEvent.AdvancedHyperVBackupVMGUIDMessage, uniqueId);
                        Logger.message(string.Empty, ServiceEvent.AdvancedHyperVBackupFinalStatusMessage, uniqueId);
                        try
                        {
                            try
                            {
                                // Copies in 65,535-byte chunks. Each successful read resets
                                // retries to 3, so only three failures in a row without progress
                                // rethrow. Setting read to -1 marks a failed attempt: if the
                                // resume also fails, the next pass throws at once and uses up
                                // another retry.
                                long received = 0;
                                byte[] buffer = new byte[65535];
                                int read = progressStream.Read(buffer, 0, buffer.Length);
                                received = read;
                                int retries = 3;
                                while (retries > 0)
                                {
                                    try
                                    {
                                        if (read < 0)
                                        {
                                            throw new IOException();
                                        }
                                        while (read > 0)
                                        {
                                            localStream.Write(buffer, 0, read);
                                            read = progressStream.Read(buffer, 0, buffer.Length);
                                            received += read;
                                            retries = 3;
                                            if (remoteBackupPaused)
                                            {
                                                remoteStandardBackupPauseSemaphore.WaitOne();
                                            }
                                            if (vssBackup.aborted)
                                            {
                                                throw new Exception(StringDecoder.nzz(-1487140849));
                                            }
                                        }
                                        retries = 0;
                                    }
                                    catch (Exception)
                                    {
                                        if (vssBackup.aborted)
                                        {
                                            throw;
                                        }
                                        retries--;
                                        if (retries < 1)
                                        {
                                            throw;
                                        }
                                        Logger.message(StringDecoder.nzz(-1487140803) + retries.ToString() + StringDecoder.nzz(-1487013481), ServiceEvent.NullEvent, string.Empty);
                                        // received counted the last chunk as soon as it was read.
                                        // Subtracting it sets the resume point back, so the local
                                        // position and the server offset stay equal even if that
                                        // chunk is then written a second time over the same bytes.
                                        if (read > 0)
                                        {
                                            received -= read;
                                        }
                                        read = -1;
                                        // A failed ping reopens and resubscribes the client. If
                                        // that fails too, the thread waits two seconds before
                                        // trying to resume.
                                        try
                                        {
                                            serviceClient.Ping();
                                        }
                                        catch
                                        {
                                            try
                                            {
                                                serviceClient = serviceManager.OpenServiceClient(backupHostName, GetServicePort().ToString(), new InstanceContext(this), 1);
                                                serviceClient.Subscribe(uniqueId);
                                                Logger.message(StringDecoder.nzz(-1487140766), ServiceEvent.NullEvent, string.Empty);
                                            }
                                            catch
                                            {
                                                Thread.Sleep(2000);
                                            }
                                        }
                                        // ResumeFile restarts the transfer at byte offset
                                        // received, and the local stream is moved to the same
                                        // offset. A new ProgressStream wraps the new remote stream
                                        // with the same wait time and handler.
                                        try
                                        {
                                            localStream.Position = received;
                                            streamClient.ResumeFile(backupGuid, token, fileKey, received, out remoteStream);
                                            progressStream = new ProgressStream(remoteStream);
                                            progressStream.setMsToWait(5000);
                                            progressStream.ProgressChanged += OnProgressChanged;
                                            read = progressStream.Read(buffer, 0, buffer.Length);
                                            received += read;
                                            Logger.message(StringDecoder.nzz(-1487139966), ServiceEvent.NullEvent, string.Empty);
                                        }
                                        catch
                                        {
                                            Thread.Sleep(2000);
                                        }
                                    }
                                }
                                // The file is marked received by its expected relative name: files
                                // with one suffix match by bare name, the rest by target folder
                                // less choosenBackupPath, then relative folder and name. A failure
                                // here only turns off the final list check.
                                try
                                {
                                    foreach (SingleVMFileInfo fileInfo in files)
                                    {
                                        if (fileName.EndsWith(StringDecoder.nzz(-1487139923)))
                                        {
                                            expectedName = fileName;
                                        }
                                        else
                                        {
                                            expectedName = targetFolder.Replace(choosenBackupPath, string.Empty) + relativeFolder + fileName;
                                        }
                                        if (fileInfo.filePathAndName == expectedName)
                                        {
                                            fileInfo.success = true;
                                            break;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    fileListChecked = false;
                                    Logger.alert(StringDecoder.nzz(-1487139888) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                                }
                                // The size is sent before the name, so HandleStatus adds it to
                                // totalSize and has lastFileSize set when it prints the name line.
                                Logger.message(currentFileSize.ToString(), ServiceEvent.AdvancedHyperVBackupNameMessage, uniqueId);
                                Logger.message(fileName, ServiceEvent.AdvancedHyperVBackupVMNameMessage, uniqueId);
                            }
                            catch (Exception ex)
                            {
                                // After an abort, both streams are closed and the loop continues.
                                // The finally block still runs, and the loop then sees the abort
                                // and stops.
                                if (vssBackup.aborted)
                                {
                                    try
                                    {
                                        remoteStream.Close();
                                    }
                                    catch
                                    { }
                                    try
                                    {
                                        progressStream.Close();
                                    }
                                    catch
                                    { }
                                    continue;
                                }
                                // Any other error marks the VM failed and is rethrown after
                                // logging; the finally closes both streams, and the exception
                                // leaves RunBackup.
                                string errorText = ex.Message;
                                if (ex.InnerException != null)
                                {
                                    errorText = string.Concat(errorText, StringDecoder.nzz(-1487142511), ex.InnerException);
                                }
                                Logger.error(fileName + StringDecoder.nzz(-1487141255) + errorText, ServiceEvent.NullEvent, string.Empty);
                                failed = true;
                                currentVm.success = false;
                                errorLog.AppendLine(ex.Message);
                                throw;
                            }
                        }
                        finally
                        {
                            try
                            {
                                localStream.Close();
                            }
                            catch
                            { }
                            try
                            {
                                remoteStream.Close();
                            }
                            catch
                            { }
                        }
                        // If the next file cannot be fetched, the VM is marked failed and the loop
                        // ends.
                        try
                        {
                            streamClient.GetNextFile(backupGuid, token, out fileName, out fileSize, out relativeFolder, out status, out vmGuid, out fileKey, out vmName, out remoteStream);
                        }
                        catch (Exception ex)
                        {
                            Logger.error(StringDecoder.nzz(-1487140522) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                            Console.WriteLine(StringDecoder.nzz(-1487136368) + Translator.GetTrad(StringDecoder.nzz(-1487140486)));
                            failed = true;
                            currentVm.success = false;
                            errorLog.AppendLine(ex.Message);
                            break;
                        }
                        // When the next file belongs to a different VM, the finished VM's result
                        // goes out as a StopPing event and the new VM becomes current, starting as
                        // successful.
                        foreach (SingleVMFileInfo fileInfo in files)
                        {
                            if (!fileInfo.filePathAndName.EndsWith(StringDecoder.nzz(-1487139923)) && fileInfo.VMGUID == vmGuid)
                            {
                                if (currentVm.VMGUID == fileInfo.VMGUID)
                                {
                                    break;
                                }
                                Logger.message(currentVm.VMName + (currentVm.success ? StringDecoder.nzz(-1487139862) : StringDecoder.nzz(-1487139872)), ServiceEvent.AdvancedHyperVBackupStopPing, uniqueId);
                                currentVm = fileInfo;
                                currentVm.success = true;
                                break;
                            }
                        }
                    }
                }
                try
                {
                    serviceClient.Close();
                }
                catch
                { }
                lock (beatLock)
                {
                    keepBeating = false;
                }
                // The last VM's result is reported here unless the run was aborted.
                if (!vssBackup.aborted)
                {
                    Logger.message(currentVm.VMName + (currentVm.success ? StringDecoder.nzz(-1487139862) : StringDecoder.nzz(-1487139872)), ServiceEvent.AdvancedHyperVBackupStopPing, uniqueId);
                }
                // Info files are moved into their VM folders for this backup time. An exception,
                // or any info file left unmoved, marks the run failed.
                bool infoFilesMoved = false;
                try
                {
                    infoFilesMoved = MoveBackupInfoFiles(choosenBackupPath, pathParser.GetCurrentTime(StringDecoder.nzz(-1487140083)));
                }
                catch (Exception ex)
                {
                    failed = true;
                    Logger.error(StringDecoder.nzz(-1487140036) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                    errorLog.AppendLine(ex.Message);
                }
                if (!infoFilesMoved)
                {
                    failed = true;
                }
                // Every listed file must have been marked received; a single one that was not
                // fails the run.
                if (fileListChecked)
                {
                    foreach (SingleVMFileInfo fileInfo in files)
                    {
                        if (!fileInfo.success)
                        {
                            failed = true;
                            break;
                        }
                    }
                }
                // Success needs the completed status and no failure. Old backups beyond the kept
                // count are then removed for each moved info file, the folder report is printed
                // and the totals shown. An error here switches status to the failure value.
                if (status == StringDecoder.nzz(-1487140067) && !failed)
                {
                    try
                    {
                        foreach (KeyValuePair<string, string> movedInfo in movedBackupInfos)
                        {
                            vssBackup.backupToSave = backupsToKeep;
                            vssBackup.DeleteOldBackups(choosenBackupPath, movedInfo.Value, movedInfo.Key);
                        }
                        if (reportFolders)
                        {
                            List<string> completedFolders = new List<string>();
                            List<string> failedFolders = new List<string>();
                            string folder = string.Empty;
                            foreach (SingleVMFileInfo fileInfo in files)
                            {
                                folder = Path.GetDirectoryName(fileInfo.filePathAndName);
                                if (fileInfo.success)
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
                                    { }
                                }
                            }
                            foreach (string completedFolder in completedFolders)
                            {
                                if (StringHelper.CountOccurence(completedFolder, '\\') == 1)
                                {
                                    Console.WriteLine(StringDecoder.nzz(-1487141291) + Path.Combine(choosenBackupPath, completedFolder));
                                }
                            }
                        }
                        Console.WriteLine(StringDecoder.nzz(-1487141310) + processedVmCount.ToString() + StringDecoder.nzz(-1487141255) + totalSize.ToString());
                    }
                    catch (Exception ex)
                    {
                        Logger.error(StringDecoder.nzz(-1487140003) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                        status = StringDecoder.nzz(-1487140469);
                        failed = true;
                        errorLog.AppendLine(ex.Message);
                    }
                }
                // Failed, refused or aborted runs mark the status file of the first VM found with
                // an info file for this backup time, and then print the reason and the totals.
                if (status == StringDecoder.nzz(-1487140469) || failed || vssBackup.aborted)
                {
                    if (files.Count > 0)
                    {
                        List<string> vmGuids = new List<string>();
                        foreach (SingleVMFileInfo fileInfo in files)
                        {
                            if (!vmGuids.Contains(fileInfo.VMGUID))
                            {
                                vmGuids.Add(fileInfo.VMGUID);
                            }
                        }
                        // Each VM directory is searched for info files in its backupTime subfolder
                        // whose names, minus their last four characters, are VM GUIDs of this
                        // backup. A folder without a status file moves the search on to the next
                        // directory; the search stops after the first file is marked.
                        string backupTime = pathParser.GetCurrentTime(StringDecoder.nzz(-1487140083));
                        bool marked = false;
                        foreach (string vmDirectory in Directory.GetDirectories(choosenBackupPath))
                        {
                            if (marked)
                            {
                                break;
                            }
                            string[] infoFiles = null;
                            try
                            {
                                infoFiles = Directory.GetFiles(Path.Combine(vmDirectory, backupTime), StringDecoder.nzz(-1487139993));
                            }
                            catch
                            { }
                            if (infoFiles != null)
                            {
                                foreach (string infoFile in infoFiles)
                                {
                                    string infoName = infoFile.Substring(infoFile.LastIndexOf('\\') + 1);
                                    if (vmGuids.Contains(infoName.Substring(0, infoName.Length - 4)))
                                    {
                                        // The status file sits in the same folder as the info file
                                        // that matched.
                                        string statusFile = infoFile.Substring(0, infoFile.LastIndexOf('\\')) + StringDecoder.nzz(-1487139989);
                                        if (!File.Exists(statusFile))
                                        {
                                            break;
                                        }
                                        // The status file is read whole, one text in it is
                                        // replaced by another, and it is written back. A failed
                                        // read skips the write.
                                        StringBuilder statusContent = new StringBuilder();
                                        bool readFailed = false;
                                        try
                                        {
                                            using (StreamReader reader = new StreamReader(statusFile))
                                            {
                                                string text = reader.ReadToEnd();
                                                statusContent.Append(text.Replace(StringDecoder.nzz(-1487140222), StringDecoder.nzz(-1487140132)));
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.alert(StringDecoder.nzz(-1487140113) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                                            readFailed = true;
                                        }
                                        if (!readFailed)
                                        {
                                            try
                                            {
                                                using (StreamWriter writer = new StreamWriter(statusFile))
                                                {
                                                    writer.Write(statusContent.ToString());
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.alert(StringDecoder.nzz(-1487140314) + ex.Message, ServiceEvent.NullEvent, string.Empty);
                                            }
                                        }
                                        marked = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // The console gets the abort notice, the collected errors, or a generic
                    // failure text, in that order of preference.
                    if (vssBackup.aborted)
                    {
                        Console.WriteLine(StringDecoder.nzz(-1487134875) + Translator.GetTrad(StringDecoder.nzz(-1487140226)));
                    }
                    else if (errorLog.Length > 0)
                    {
                        Console.WriteLine(StringDecoder.nzz(-1487136368) + errorLog.ToString());
                    }
                    else
                    {
                        Console.WriteLine(StringDecoder.nzz(-1487136368) + Translator.GetTrad(StringDecoder.nzz(-1487140242)));
                    }
                    Console.WriteLine(StringDecoder.nzz(-1487141310) + processedVmCount.ToString() + StringDecoder.nzz(-1487141255) + totalSize.ToString());
                }
            }
            // Re-enables Start after a GUI run that reaches the end of the method.
            if (fromGui)
            {
                startButton.Dispatcher.Invoke(new Action(() => startButton.IsEnabled = true));
            }
        }

        /// <summary>
        /// Moves each info file from the backupTime folder under backupPath into the VM directory
        /// holding the configuration file of the same base name, and records each move in
        /// movedBackupInfos. It returns true, after deleting a directory under backupPath, only
        /// when every info file found was moved; with no info files, 0 equals 0 and it also returns
        /// true. A missing source folder or a failed move throws to the caller.
        /// </summary>
        private bool MoveBackupInfoFiles(string backupPath, string backupTime)
        {
            movedBackupInfos = new Dictionary<string, string>();
            string[] infoFiles = Directory.GetFiles(backupPath + StringDecoder.nzz(-1487139437) + backupTime, StringDecoder.nzz(-1487139402));
            int movedCount = 0;
            foreach (string infoFile in infoFiles)
            {
                string infoName = infoFile.Substring(infoFile.LastIndexOf('\\') + 1);
                // The name loses one substring and is then cut to its pre-replacement length minus
                // 17 characters; for a 40-character name, the first 23 characters of the replaced
                // text remain.
                infoName = infoName.Replace(StringDecoder.nzz(-1487139398), string.Empty).Substring(0, infoName.Length - 17);
                bool found = false;
                foreach (string vmDirectory in Directory.GetDirectories(backupPath))
                {
                    if (found)
                    {
                        break;
                    }
                    IEnumerable<string> configFiles = null;
                    try
                    {
                        // Configuration files are searched in every subfolder of the VM's
                        // backupTime folder. A VM directory without that folder throws, and the
                        // catch skips to the next directory.
                        string[] candidates = Directory.GetFiles(Path.Combine(vmDirectory, backupTime), StringDecoder.nzz(-1487139370), SearchOption.AllDirectories);
                        configFiles = candidates.Where(IsVmConfigurationFile);
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (string configFile in configFiles)
                    {
                        string configName = configFile.Substring(configFile.LastIndexOf('\\') + 1);
                        int extensionLength = 0;
                        // The base name compared drops 4 or 5 trailing characters, depending on
                        // which of the two configuration suffixes matched.
                        if (configName.ToUpperInvariant().EndsWith(StringDecoder.nzz(-1487140621)))
                        {
                            extensionLength = 4;
                        }
                        if (configName.ToUpperInvariant().EndsWith(StringDecoder.nzz(-1487139368)))
                        {
                            extensionLength = 5;
                        }
                        if (string.Compare(infoName, configName.Substring(0, configName.Length - extensionLength)) == 0)
                        {
                            File.Move(infoFile, vmDirectory + StringDecoder.nzz(-1487038067) + backupTime + StringDecoder.nzz(-1487139380));
                            found = true;
                            movedCount++;
                            // The value is the last segment of the VM directory path.
                            // DeleteOldBackups later receives it together with the destination
                            // path.
                            movedBackupInfos.Add(vmDirectory + StringDecoder.nzz(-1487038067) + backupTime + StringDecoder.nzz(-1487139380), vmDirectory.Substring(vmDirectory.LastIndexOf('\\') + 1));
                            break;
                        }
                    }
                }
            }
            // The count must equal the number of files found. A single info file with no matching
            // VM leaves the directory in place and returns false.
            if (movedCount == infoFiles.Length)
            {
                FSHelper.SafeDeleteDirectory(backupPath + StringDecoder.nzz(-1487139356), true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs for each ProgressStream progress report during a streamed copy. A pending pause
        /// blocks the copying thread on vssBackup.pauseSemaphore until it is released. An abort
        /// closes the stream and skips the event; otherwise the percentage of currentFileSize is
        /// sent as a progress event.
        /// </summary>
        private void OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (vssBackup.paused)
            {
                Logger.message(string.Empty, ServiceEvent.AdvancedHyperVBackupPausing, uniqueId);
                vssBackup.pauseSemaphore.WaitOne();
                vssBackup.paused = false;
                Logger.message(string.Empty, ServiceEvent.AdvancedHyperVBackupResuming, uniqueId);
            }
            if (vssBackup.aborted)
            {
                ((ProgressStream)sender).Close();
                return;
            }
            ProgressStream stream = (ProgressStream)sender;
            double percent = 0;
            try
            {
                // Integer arithmetic on longs: 50 of 200 bytes gives 5000 / 200 = 25. A size of 0
                // throws DivideByZeroException into the empty catch, leaving 0 percent.
                percent = (stream.Position * 100) / currentFileSize;
            }
            catch
            {
            }
            Logger.triggerEvent(ServiceEvent.AdvancedHyperVBackupProgressMessage, uniqueId, string.Empty, percent);
        }

        /// <summary>
        /// Runs on controlFileWatcherThread. The FileSystemWatcher reacts to new control files at
        /// once, and the loop also checks every five seconds, so files that raise no Created event,
        /// such as ones already present, are still handled. The loop ends within five seconds of
        /// watchingControlFiles turning false.
        /// </summary>
        private void WatchControlFiles(object state)
        {
            FileSystemWatcher watcher = new FileSystemWatcher();
            watcher.Path = triggerFolder;
            watcher.Filter = StringDecoder.nzz(-1487136351);
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            watcher.IncludeSubdirectories = false;
            watcher.EnableRaisingEvents = true;
            watcher.Created += new FileSystemEventHandler(OnControlFileCreated);
            while (watchingControlFiles)
            {
                Thread.Sleep(5000);
                lock (triggerLock)
                {
                    CheckControlFiles();
                }
            }
        }

        private static void OnControlFileCreated(object sender, FileSystemEventArgs e)
        {
            lock (triggerLock)
            {
                CheckControlFiles();
            }
        }

        /// <summary>
        /// Acts on the control files present. An abort request deletes all three names and aborts.
        /// Pause and resume together cancel out, deleting both and doing nothing else. Otherwise a
        /// pause or resume acts alone after its file is deleted, so each file is acted on once.
        /// </summary>
        private static void CheckControlFiles()
        {
            bool resumeRequested;
            bool abortRequested = false;
            bool pauseRequested = false;
            resumeRequested = false;
            string[] controlFiles = Directory.GetFiles(triggerFolder, StringDecoder.nzz(-1487136351));
            foreach (string controlFile in controlFiles)
            {
                if (controlFile.EndsWith(StringDecoder.nzz(-1487136299)))
                {
                    abortRequested = true;
                }
                if (controlFile.EndsWith(StringDecoder.nzz(-1487136315)))
                {
                    resumeRequested = true;
                }
                if (controlFile.EndsWith(StringDecoder.nzz(-1487136266)))
                {
                    pauseRequested = true;
                }
            }
            // Abort does not return, so a pause or resume found in the same scan is still handled
            // after it.
            if (abortRequested)
            {
                DeleteControlFile(StringDecoder.nzz(-1487136299));
                DeleteControlFile(StringDecoder.nzz(-1487136315));
                DeleteControlFile(StringDecoder.nzz(-1487136266));
                AbortBackup();
            }
            if (pauseRequested)
            {
                if (resumeRequested)
                {
                    DeleteControlFile(StringDecoder.nzz(-1487136315));
                    DeleteControlFile(StringDecoder.nzz(-1487136266));
                    return;
                }
                DeleteControlFile(StringDecoder.nzz(-1487136266));
                PauseBackup();
            }
            if (resumeRequested)
            {
                DeleteControlFile(StringDecoder.nzz(-1487136315));
                ResumeBackup();
            }
        }

        /// <summary>
        /// In local mode it sets vssBackup.paused for the running vssBackup, and in remote mode it
        /// asks the service to pause. In streamed mode it sets remoteBackupPaused, which the copy
        /// loop checks after each chunk.
        /// </summary>
        private static void PauseBackup()
        {
            if (currentBackupType == BackupMethod.local)
            {
                try
                {
                    vssBackup.paused = true;
                }
                catch
                { }
            }
            else if (currentBackupType == BackupMethod.remote)
            {
                try
                {
                    serviceClient.PauseLocalBackup(uniqueId);
                }
                catch { }
            }
            else if (currentBackupType == BackupMethod.streamed)
            {
                Logger.message(string.Empty, ServiceEvent.AdvancedHyperVBackupPausing, uniqueId);
                remoteBackupPaused = true;
            }
        }

        /// <summary>
        /// Mirrors PauseBackup. Errors from Release, such as releasing a semaphore whose single
        /// slot is already free, are swallowed.
        /// </summary>
        private static void ResumeBackup()
        {
            if (currentBackupType == BackupMethod.local)
            {
                try
                {
                    vssBackup.pauseSemaphore.Release();
                }
                catch
                { }
            }
            else if (currentBackupType == BackupMethod.remote)
            {
                try
                {
                    serviceClient.ResumeLocalBackup(uniqueId);
                }
                catch { }
            }
            else if (currentBackupType == BackupMethod.streamed)
            {
                // The flag is cleared before the release, so the woken copy loop does not wait
                // again on its next chunk.
                remoteBackupPaused = false;
                try
                {
                    remoteStandardBackupPauseSemaphore.Release();
                }
                catch
                { }
                Logger.message(string.Empty, ServiceEvent.AdvancedHyperVBackupResuming, uniqueId);
            }
        }

        /// <summary>
        /// Local and streamed runs set vssBackup.aborted and release a pause semaphore, so a paused
        /// thread wakes and sees the abort. Remote runs clear waitingForRemoteBackup to end the
        /// ping loop and ask the service to abort.
        /// </summary>
        private static void AbortBackup()
        {
            if (currentBackupType == BackupMethod.local)
            {
                try
                {
                    vssBackup.aborted = true;
                    try
                    {
                        vssBackup.pauseSemaphore.Release();
                    }
                    catch { }
                }
                catch
                { }
            }
            else if (currentBackupType == BackupMethod.remote)
            {
                try
                {
                    waitingForRemoteBackup = false;
                    serviceClient.AbortLocalBackup(uniqueId);
                }
                catch { }
            }
            else if (currentBackupType == BackupMethod.streamed)
            {
                vssBackup.aborted = true;
                remoteBackupPaused = false;
                try
                {
                    remoteStandardBackupPauseSemaphore.Release();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// File.Delete does nothing for a file that does not exist, and any other failure is
        /// swallowed, so CheckControlFiles can delete every name without checking which ones are
        /// present.
        /// </summary>
        private static void DeleteControlFile(string fileName)
        {
            try
            {
                File.Delete(triggerFolder + StringDecoder.nzz(-1487038067) + fileName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logger events from other runs are ignored by comparing ids.
        /// </summary>
        private void OnLoggerStatus(object sender, Logger.StatusEventArgs e)
        {
            if (e.IdString == uniqueId)
            {
                HandleStatus(e);
            }
        }

        /// <summary>
        /// Turns status events into console lines in cmdline mode or control updates in the window,
        /// going through Dispatcher because events arrive on worker and service threads. Two cases
        /// also drive the remote-write wait: an error event and the StopPing count clear
        /// waitingForRemoteBackup. Exceptions are logged and not rethrown, so a bad event cannot
        /// break the thread that raised it.
        /// </summary>
        private void HandleStatus(Logger.StatusEventArgs a)
        {
            try
            {
                switch (a.Status)
                {
                    case ServiceEvent.NullEvent:
                        Logger.message(StringDecoder.nzz(-1487139554) + a.ErrorText, ServiceEvent.NullEvent, string.Empty);
                        break;
                    case ServiceEvent.AdvancedHyperVBackupStatusMessage:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487134875) + Translator.GetTrad(a.ErrorText));
                        }
                        else
                        {
                            backupStatusLabel.Dispatcher.Invoke(new Action(() => backupStatusLabel.Content = Translator.GetTrad(a.ErrorText)));
                        }
                        break;
                    case ServiceEvent.AdvancedHyperVBackupProgressMessage:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487139582) + processedVmCount + StringDecoder.nzz(-1487141255) + totalSize + StringDecoder.nzz(-1487141255) + currentFileName + StringDecoder.nzz(-1487141255) + a.Progress.ToString());
                        }
                        else
                        {
                            backupProgressBar.Dispatcher.Invoke(new Action(() => backupProgressBar.Value = a.Progress));
                        }
                        break;
                    case ServiceEvent.AdvancedHyperVBackupErrorMessage:
                        // An error event ends the remote-write wait loop at once.
                        waitingForRemoteBackup = false;
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487136368) + Translator.GetTrad(a.ErrorText));
                        }
                        else
                        {
                            MessageBox.Show(StringDecoder.nzz(-1487139527) + Translator.GetTrad(a.ErrorText));
                        }
                        Logger.error((consoleMode ? StringDecoder.nzz(-1487139492) : StringDecoder.nzz(-1487139537)) + Translator.GetTrad(a.ErrorText), ServiceEvent.NullEvent, string.Empty);
                        break;
                    // Prints the finished-file line, counts it, then prints the name with
                    // lastFileSize, which the NameMessage sent just before has set.
                    case ServiceEvent.AdvancedHyperVBackupVMNameMessage:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487139582) + processedVmCount + StringDecoder.nzz(-1487141255) + totalSize + StringDecoder.nzz(-1487141255) + currentFileName + StringDecoder.nzz(-1487139518));
                            processedVmCount++;
                            Console.WriteLine(StringDecoder.nzz(-1487139467) + a.ErrorText + StringDecoder.nzz(-1487141255) + lastFileSize);
                        }
                        break;
                    case ServiceEvent.AdvancedHyperVBackupFinishMessage:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487139486) + Translator.GetTrad(a.ErrorText));
                        }
                        break;
                    // lastFileSize keeps the text even when it is not a number; totalSize grows
                    // only by sizes that parse.
                    case ServiceEvent.AdvancedHyperVBackupNameMessage:
                        if (consoleMode)
                        {
                            try
                            {
                                lastFileSize = a.ErrorText;
                                totalSize = totalSize + Convert.ToInt64(a.ErrorText);
                            }
                            catch
                            { }
                        }
                        break;
                    case ServiceEvent.AdvancedHyperVBackupVMGUIDMessage:
                        if (consoleMode)
                        {
                            currentFileName = a.ErrorText;
                        }
                        break;
                    case ServiceEvent.AdvancedHyperVBackupFinalStatusMessage:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487139582) + processedVmCount + StringDecoder.nzz(-1487141255) + totalSize + StringDecoder.nzz(-1487141255) + currentFileName + StringDecoder.nzz(-1487139686));
                        }
                        break;
                    case ServiceEvent.AdvancedHyperVBackupPausing:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487139709));
                        }
                        break;
                    case ServiceEvent.AdvancedHyperVBackupResuming:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487139649));
                        }
                        break;
                    case ServiceEvent.AdvancedHyperVBackupFinalizing:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487139628));
                        }
                        break;
                    case ServiceEvent.AdvancedHyperVBackupHeartBeatAlert:
                        if (consoleMode)
                        {
                            currentVmName = a.ErrorText;
                        }
                        break;
                    case ServiceEvent.AdvancedHyperVBackupHeartBeatKill:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487139647) + currentVmName + StringDecoder.nzz(-1487141255) + a.ErrorText);
                        }
                        break;
                    // Each StopPing lowers remainingVms, and the remote-write wait ends at zero or
                    // below; for 2 VMs the second StopPing brings the count to 0. Streamed runs
                    // also send StopPing, which only moves the count further down.
                    case ServiceEvent.AdvancedHyperVBackupStopPing:
                        remainingVms--;
                        if (remainingVms <= 0)
                        {
                            waitingForRemoteBackup = false;
                        }
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487139587) + a.ErrorText);
                        }
                        break;
                    case ServiceEvent.AdvancedHyperVBackupAbort:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringDecoder.nzz(-1487139587) + Translator.GetTrad(a.ErrorText));
                        }
                        else
                        {
                            MessageBox.Show(Translator.GetTrad(StringDecoder.nzz(-1487140397)), Translator.GetTrad(StringDecoder.nzz(-1487140242)), MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        break;
                    default:
                        Logger.alert(StringDecoder.nzz(-1487139818) + a.Status.ToString() + StringDecoder.nzz(-1487139830) + a.IdString, ServiceEvent.NullEvent, string.Empty);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.error(StringDecoder.nzz(-1487139784) + ex.Message, ServiceEvent.NullEvent, string.Empty);
            }
        }

        /// <summary>
        /// Asks for a folder with FolderPicker and, if the picker throws, with the Windows Forms
        /// dialog instead; cancelling either one leaves everything unchanged. A chosen folder
        /// becomes choosenBackupPath, and the save button follows whether any VM is selected.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            string selectedPath = string.Empty;
            try
            {
                FolderPicker picker = new FolderPicker();
                picker.SetFolderMode(true);
                global::DialogResult result = picker.ShowPicker();
                if (result != global::DialogResult.OK)
                {
                    return;
                }
                selectedPath = picker.GetSelectedPath();
            }
            catch (Exception)
            {
                Logger.alert(StringDecoder.nzz(-1487139745), ServiceEvent.NullEvent, string.Empty);
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.Description = StringDecoder.nzz(-1487136469);
                dialog.ShowDialog();
                if (dialog.SelectedPath == string.Empty)
                {
                    return;
                }
                else
                {
                    selectedPath = dialog.SelectedPath;
                }
            }
            if (selectedPath.Length > 0)
            {
                choosenBackupPath = selectedPath;
                bool anySelected = false;
                foreach (VirtualMachine vm in loadedVMs)
                {
                    if (vm.backupEnabled)
                    {
                        anySelected = true;
                        break;
                    }
                }
                if (anySelected)
                {
                    saveButton.IsEnabled = true;
                }
                else
                {
                    saveButton.IsEnabled = false;
                }
            }
            UpdateCredentialsButton();
        }

        /// <summary>
        /// Credentials matter only for share paths, so the button is enabled only for text that
        /// starts with the share prefix and is longer than two characters.
        /// </summary>
        private void UpdateCredentialsButton()
        {
            if (backupPathTextBox.Text.StartsWith(StringDecoder.nzz(-1487038185)) && backupPathTextBox.Text.Length > 2)
            {
                credentialsButton.IsEnabled = true;
            }
            else
            {
                credentialsButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Runs RunBackup(true) on a new background STA thread, so the window stays responsive and
        /// the thread does not keep the process alive.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            startButton.IsEnabled = false;
            InitThreads();
            backupThread.SetApartmentState(ApartmentState.STA);
            backupThread.IsBackground = true;
            backupThread.Start();
        }

        /// <summary>
        /// Clears the list and loads either on a new background STA thread from the window or
        /// inline from cmdline mode. targetHost changes only in remote mode.
        /// </summary>
        private void ReloadVMs(bool inBackground, string host, string port)
        {
            loadedVMs.Clear();
            InitThreads();
            if (remoteMode)
            {
                targetHost = host;
            }
            if (inBackground)
            {
                loadThread.SetApartmentState(ApartmentState.STA);
                loadThread.IsBackground = true;
                loadThread.Start();
            }
            else
            {
                LoadVirtualMachines(false);
            }
        }

        /// <summary>
        /// A remote host that NetworkHelper reports as a local address switches the window to the
        /// local option before the list is reloaded.
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (remoteMode && NetworkHelper.IsLocalIpAddress(hostTextBox.Text))
            {
                localRadio.IsChecked = true;
            }
            ReloadVMs(true, hostTextBox.Text, string.Empty);
        }

        /// <summary>
        /// Logging is posted to syncContext, so this service callback returns without waiting for
        /// it.
        /// </summary>
        public void NotifyStatus(string message)
        {
            string text = message;
            SendOrPostCallback callback = delegate (object state)
            {
                Logger.message(StringDecoder.nzz(-1487135647) + text, ServiceEvent.NullEvent, string.Empty);
            };
            this.syncContext.Post(callback, uniqueId);
        }

        public void NotifyAlert(string message)
        {
            string text = message;
            SendOrPostCallback callback = delegate (object state)
            {
                Logger.alert(StringDecoder.nzz(-1487134842) + text, ServiceEvent.NullEvent, string.Empty);
            };
            this.syncContext.Post(callback, uniqueId);
        }

        public void NotifyError(string message)
        {
            ErrorNotifier notifier = new ErrorNotifier();
            notifier.message = message;
            SendOrPostCallback callback = new SendOrPostCallback(notifier.Notify);
            this.syncContext.Post(callback, uniqueId);
        }

        /// <summary>
        /// Only events carrying this run's id are handled. They are handled at once on the callback
        /// thread, because the CallbackBehavior turns off the synchronization context and allows
        /// one callback at a time.
        /// </summary>
        public void NotifyEvent(ServiceEvent eventType, string id = "", string text = "", float progress = 0)
        {
            if (id == uniqueId)
            {
                HandleStatus(new Logger.StatusEventArgs(eventType, progress, id, text));
                SendOrPostCallback callback = delegate (object state)
                {
                };
                this.syncContext.Post(callback, uniqueId);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Replaces the VM separator and the disk separator that SaveButton_Click uses inside a
        /// disk key, so a key cannot split the saved selection. Every place that writes or matches
        /// keys calls this, so the escaped forms compare equal.
        /// </summary>
        private string EscapeDriveKey(string key)
        {
            return key.Replace(StringDecoder.nzz(-1487141255), StringDecoder.nzz(-1487138846)).Replace(StringDecoder.nzz(-1487015058), StringDecoder.nzz(-1487139055));
        }

        /// <summary>
        /// Saving needs a non-empty target folder and at least one selected VM.
        /// </summary>
        private void UpdateSaveButton()
        {
            if (choosenBackupPath == null)
            {
                saveButton.IsEnabled = false;
                return;
            }

            bool anySelected = false;
            foreach (VirtualMachine vm in loadedVMs)
            {
                if (vm.backupEnabled)
                {
                    anySelected = true;
                    break;
                }
            }
            if (anySelected && choosenBackupPath.Length > 0)
            {
                saveButton.IsEnabled = true;
            }
            else
            {
                saveButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Checking a disk also selects its VM. The disk is found by path in observableHdList, and
        /// the first VM holding that path is the one selected.
        /// </summary>
        private void HdCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            bool found;
            VirtualHD checkedDisk = (VirtualHD)((CheckBox)sender).DataContext;
            found = false;
            foreach (VirtualMachine vm in loadedVMs)
            {
                foreach (VirtualHD hd in vm.observableHdList)
                {
                    if (hd.path == checkedDisk.path)
                    {
                        vm.backupEnabled = true;
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    break;
                }
            }
            RefreshTree();
            UpdateSaveButton();
        }

        /// <summary>
        /// Unchecking a disk deselects its VM only when none of that VM's observable disks is still
        /// enabledForBackup, read as the flags stand when the handler runs.
        /// </summary>
        private void HdCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            bool noDiskSelected, found;
            VirtualHD uncheckedDisk = (VirtualHD)((CheckBox)sender).DataContext;
            noDiskSelected = true;
            found = false;
            foreach (VirtualMachine vm in loadedVMs)
            {
                noDiskSelected = true;
                foreach (VirtualHD hd in vm.observableHdList)
                {
                    if (hd.enabledForBackup)
                    {
                        noDiskSelected = false;
                    }
                    if (hd.path == uncheckedDisk.path)
                    {
                        found = true;
                    }
                }
                if (found)
                {
                    if (!noDiskSelected)
                    {
                        break;
                    }
                    vm.backupEnabled = false;
                    break;
                }
            }
            RefreshTree();
            UpdateSaveButton();
        }

        /// <summary>
        /// Items.Refresh regenerates the tree containers, so expansion and selection are saved by
        /// VM GUID first and restored afterwards.
        /// </summary>
        private void RefreshTree()
        {
            int index, restoreIndex;
            TreeViewItem item, restoredItem;
            string selectedGuid = string.Empty;
            List<ExpansionState> states = new List<ExpansionState>();
            for (index = 0; index < vmTree.Items.Count; index++)
            {
                item = (TreeViewItem)vmTree.ItemContainerGenerator.ContainerFromIndex(index);
                string guid = ((VirtualMachine)item.DataContext).GUID;
                states.Add(new ExpansionState(guid, item.IsExpanded));
                if (item.IsSelected)
                {
                    selectedGuid = guid;
                }
            }
            vmTree.Items.Refresh();
            for (restoreIndex = 0; restoreIndex < vmTree.Items.Count; restoreIndex++)
            {
                restoredItem = (TreeViewItem)vmTree.ItemContainerGenerator.ContainerFromIndex(restoreIndex);
                VirtualMachine vm = (VirtualMachine)restoredItem.DataContext;
                if (vm.GUID == selectedGuid)
                {
                    restoredItem.IsSelected = true;
                }
                foreach (ExpansionState state in states)
                {
                    if (state.liv() == vm.GUID)
                    {
                        if (state.lix())
                        {
                            restoredItem.IsExpanded = true;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The dialog is keyed by the host section (the local section name or the typed host) and
        /// the current path. On confirm, entered credentials turn session credentials off, while
        /// choosing the existing mode clears the stored values and turns them on. Cancel changes
        /// nothing.
        /// </summary>
        private void CredentialsButton_Click(object sender, RoutedEventArgs e)
        {
            string host = StringDecoder.nzz(-1487137184);
            if (remoteMode)
            {
                host = hostTextBox.Text;
            }
            CredentialsWindow credentialsWindow = new CredentialsWindow(StringDecoder.nzz(-1487134958) + host, backupPathTextBox.Text);
            if (GetCredentialDomain() != null)
            {
                credentialsWindow.SetUserName(GetCredentialDomain());
            }
            if (GetCredentialUser() != null)
            {
                credentialsWindow.SetDomain(GetCredentialUser());
            }
            if (GetCredentialPassword() != null)
            {
                credentialsWindow.SetPassword(GetCredentialPassword());
            }
            credentialsWindow.SetExistingMode(UsesSessionCredentials());
            credentialsWindow.Owner = this;
            credentialsWindow.ShowDialog();
            if (credentialsWindow.Confirmed)
            {
                if (!credentialsWindow.IsExistingMode())
                {
                    SetCredentialDomain(credentialsWindow.GetUserName());
                    SetCredentialUser(credentialsWindow.GetDomain());
                    SetCredentialPassword(credentialsWindow.GetPassword());
                    SetUsesSessionCredentials(false);
                }
                else
                {
                    SetCredentialDomain(string.Empty);
                    SetCredentialUser(string.Empty);
                    SetCredentialPassword(string.Empty);
                    SetUsesSessionCredentials(true);
                }
            }
        }

        /// <summary>
        /// The kept-backup count cannot go below 1.
        /// </summary>
        private void DecreaseCountButton_Click(object sender, RoutedEventArgs e)
        {
            int count;
            count = Convert.ToInt32(backupCountText.Text);
            if (count > 1)
            {
                backupCountText.Text = (count - 1).ToString();
            }
        }

        /// <summary>
        /// Increasing has no upper limit.
        /// </summary>
        private void IncreaseCountButton_Click(object sender, RoutedEventArgs e)
        {
            int count;
            count = Convert.ToInt32(backupCountText.Text);
            backupCountText.Text = (count + 1).ToString();
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (remoteMode && NetworkHelper.IsLocalIpAddress(hostTextBox.Text))
            {
                localRadio.IsChecked = true;
            }
            ReloadVMs(true, hostTextBox.Text, string.Empty);
        }

        private void HostTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (remoteMode && NetworkHelper.IsLocalIpAddress(hostTextBox.Text))
                {
                    localRadio.IsChecked = true;
                }
                ReloadVMs(true, hostTextBox.Text, string.Empty);
            }
        }

        private void BackupPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCredentialsButton();
            UpdateSaveButton();
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (VirtualMachine vm in loadedVMs)
            {
                vm.backupEnabled = true;
                foreach (VirtualHD hd in vm.hdList)
                {
                    hd.enabledForBackup = true;
                }
                foreach (VirtualHD hd in vm.observableHdList)
                {
                    hd.enabledForBackup = true;
                }
            }
            RefreshTree();
            UpdateSaveButton();
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (VirtualMachine vm in loadedVMs)
            {
                vm.backupEnabled = false;
                foreach (VirtualHD hd in vm.hdList)
                {
                    hd.enabledForBackup = false;
                }
                foreach (VirtualHD hd in vm.observableHdList)
                {
                    hd.enabledForBackup = false;
                }
            }
            RefreshTree();
            UpdateSaveButton();
        }

        /// <summary>
        /// Returns true for text the pattern matches or for one special value compared without
        /// case; the port input handlers reject such text.
        /// </summary>
        private static bool IsBlockedPortInput(string text)
        {
            Regex pattern = new Regex(StringDecoder.nzz(-1487139065));
            bool matches = pattern.IsMatch(text);
            if (matches || text.ToUpperInvariant() == StringDecoder.nzz(-1487138868))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Non-text pastes are always cancelled; text pastes are cancelled when IsBlockedPortInput
        /// rejects them.
        /// </summary>
        private void PortTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));
                if (IsBlockedPortInput(text))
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
        /// While the box shows the special value, Backspace or Delete empties it at once instead of
        /// editing it. Return reloads the list with the host and port entered.
        /// </summary>
        private void PortTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (portTextBox.Text.ToUpperInvariant() == StringDecoder.nzz(-1487138868))
            {
                if (e.Key == Key.Back || e.Key == Key.Delete)
                {
                    portTextBox.Text = string.Empty;
                }
            }
            if (e.Key == Key.Return)
            {
                if (remoteMode && NetworkHelper.IsLocalIpAddress(hostTextBox.Text))
                {
                    localRadio.IsChecked = true;
                }
                ReloadVMs(true, hostTextBox.Text, portTextBox.Text);
            }
        }

        /// <summary>
        /// While the box holds the special value, allowed typed text replaces it entirely with the
        /// caret at the end, and the event is marked handled so WPF does not insert it again.
        /// Otherwise only blocked text is suppressed.
        /// </summary>
        private void PortTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (portTextBox.Text.ToUpperInvariant() == StringDecoder.nzz(-1487138868))
            {
                if (IsBlockedPortInput(e.Text) == false)
                {
                    portTextBox.Text = e.Text;
                    if (portTextBox.Text.Length > 0)
                    {
                        portTextBox.SelectionStart = portTextBox.Text.Length;
                    }
                }
                e.Handled = true;
            }
            else
            {
                e.Handled = IsBlockedPortInput(e.Text);
            }
        }

        /// <summary>
        /// An empty box, or one particular value, is reset to the default text when focus leaves.
        /// </summary>
        private void PortTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (portTextBox.Text.Length == 0 || portTextBox.Text == StringDecoder.nzz(-1487040462))
            {
                portTextBox.Text = StringDecoder.nzz(-1487141435);
            }
        }

        /// <summary>
        /// Detaches the logger handler and releases the id. When a calling window handle was given,
        /// a message is posted to it without waiting for a reply.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Logger.StatusEvent -= OnLoggerStatus;
            Logger.killUniqueID(uniqueId);
            if (callingWindow != IntPtr.Zero)
            {
                NativeMethods.PostMessage(new HandleRef(null, callingWindow), 1093u, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Opens one of several strings chosen by Translator.lang; every language except the first
        /// two opens the same one.
        /// </summary>
        private void HelpImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Translator.lang.ToLowerInvariant() == StringDecoder.nzz(-1487139017))
            {
                System.Diagnostics.Process.Start(StringDecoder.nzz(-1487139035));
            }
            else if (Translator.lang.ToLowerInvariant() == StringDecoder.nzz(-1487138968))
            {
                System.Diagnostics.Process.Start(StringDecoder.nzz(-1487139170));
            }
            else if (Translator.lang.ToLowerInvariant() == StringDecoder.nzz(-1487139135))
            {
                System.Diagnostics.Process.Start(StringDecoder.nzz(-1487139081));
            }
            else if (Translator.lang.ToLowerInvariant() == StringDecoder.nzz(-1487139270))
            {
                System.Diagnostics.Process.Start(StringDecoder.nzz(-1487139081));
            }
            else
            {
                System.Diagnostics.Process.Start(StringDecoder.nzz(-1487139081));
            }
        }

        /// <summary>
        /// The layout changes sit in a try, so an exception there still lets the list be cleared
        /// for the local option.
        /// </summary>
        private void LocalRadio_Checked(object sender, RoutedEventArgs e)
        {
            remoteMode = false;
            try
            {
                mainGrid.Margin = new Thickness(0, 31, 0, 0);
                remoteWrapPanel.Visibility = Visibility.Hidden;
                UpdateSaveButton();
            }
            catch { }
            loadedVMs.Clear();
        }

        /// <summary>
        /// Remote mode lowers the grid to make room for the remote panel, and empties the list
        /// until a host is connected.
        /// </summary>
        private void RemoteRadio_Checked(object sender, RoutedEventArgs e)
        {
            remoteMode = true;
            mainGrid.Margin = new Thickness(0, 62, 0, 0);
            remoteWrapPanel.Visibility = Visibility.Visible;
            loadedVMs.Clear();
            UpdateSaveButton();
        }

        /// <summary>
        /// Checking a VM selects all its disks in both lists.
        /// </summary>
        private void VmCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            VirtualMachine vm = (VirtualMachine)((CheckBox)sender).DataContext;
            foreach (VirtualHD hd in vm.hdList)
            {
                hd.enabledForBackup = true;
            }
            foreach (VirtualHD hd in vm.observableHdList)
            {
                hd.enabledForBackup = true;
            }
            RefreshTree();
            UpdateSaveButton();
        }

        private void VmCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            VirtualMachine vm = (VirtualMachine)((CheckBox)sender).DataContext;
            foreach (VirtualHD hd in vm.hdList)
            {
                hd.enabledForBackup = false;
            }
            foreach (VirtualHD hd in vm.observableHdList)
            {
                hd.enabledForBackup = false;
            }
            RefreshTree();
            UpdateSaveButton();
        }

        /// <summary>
        /// Writes the selection and options to the host's section of the set, then shuts the
        /// application down. selection holds GUIDs joined by the VM separator, each followed by its
        /// enabled read-write disk keys; selectionNames is the same with VM names in place of
        /// GUIDs.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            bool anySelected = false;
            foreach (VirtualMachine vm in loadedVMs)
            {
                if (vm.backupEnabled)
                {
                    anySelected = true;
                    break;
                }
            }
            if (anySelected == false)
            {
                MessageBox.Show(Translator.GetTrad(StringDecoder.nzz(-1487138932)));
                return;
            }
            string selection = string.Empty;
            string selectionNames = string.Empty;
            string diskKey = string.Empty;
            bool first = true;
            foreach (VirtualMachine vm in loadedVMs)
            {
                if (vm.backupEnabled)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        selection = selection + StringDecoder.nzz(-1487141255);
                        selectionNames = selectionNames + StringDecoder.nzz(-1487141255);
                    }
                    selection = selection + vm.GUID;
                    selectionNames = selectionNames + vm.Name;
                    foreach (VirtualHD hd in vm.observableHdList)
                    {
                        if (hd.enabledForBackup && hd.driveType == VirtualHD.DriveType.hdd_readWrite)
                        {
                            diskKey = StringDecoder.nzz(-1487015058) + EscapeDriveKey(hd.type.ToString() + StringDecoder.nzz(-1487014756) + hd.controllerNumber.ToString() + StringDecoder.nzz(-1487014756) + hd.driveNumber.ToString());
                            selection = selection + diskKey;
                            selectionNames = selectionNames + diskKey;
                        }
                    }
                }
            }
            // A path that is not a share never uses explicit credentials.
            if (backupPathTextBox.Text.StartsWith(StringDecoder.nzz(-1487038185)) == false)
            {
                SetUsesSessionCredentials(true);
            }
            IniFile settings = new IniFile(backupSetPath);
            string section = StringDecoder.nzz(-1487137184);
            // Remote sections also store the port, whether it is automatic (box empty or holding
            // the special value), and the hash of the encrypted selection that a cmdline run
            // checks before connecting.
            if (remoteMode)
            {
                section = GetHostKey();
                settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487134862), GetServicePort().ToString());
                if (portTextBox.Text.ToUpperInvariant() == StringDecoder.nzz(-1487138868) || portTextBox.Text.Length == 0)
                {
                    settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487141539), StringDecoder.nzz(-1487012873));
                }
                else
                {
                    settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487141539), StringDecoder.nzz(-1487040462));
                }

                settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487134976), StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(selection, KeyCollector.RequestKey(KeyCollector.KeyType.localkey)))));
            }
            settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487134927), selection);
            settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487138825), selectionNames);
            settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487142426), choosenBackupPath);
            settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487134911), (reportFoldersCheckBox.IsChecked == true) ? StringDecoder.nzz(-1487012873) : StringDecoder.nzz(-1487040462));
            settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487142644), GetCredentialDomain());
            settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487142600), GetCredentialUser());
            // The password is stored encrypted with the admin-password key, or as an empty string
            // when none is set.
            string encryptedPassword = string.Empty;
            if (GetCredentialPassword().Length > 0)
            {
                encryptedPassword = PelvavioCryptoUtils.AES128_Encrypt(GetCredentialPassword(), KeyCollector.RequestKey(KeyCollector.KeyType.adminPassword));
            }
            settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487142570), encryptedPassword);
            settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487142633), (UsesSessionCredentials()) ? StringDecoder.nzz(-1487012873) : StringDecoder.nzz(-1487040462));
            settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487142841), backupCountText.Text);
            // Host info and the current tick count are stored so a later cmdline run can tell how
            // old they are.
            settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487134748), GetHostInfo().ToCypherString());
            settings.IniWriteValue(StringDecoder.nzz(-1487134958) + section, StringDecoder.nzz(-1487134739), DateTime.Now.Ticks.ToString());

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Holds the message for a callback posted to syncContext; Notify logs it with a prefix.
        /// </summary>
        private sealed class ErrorNotifier
        {
            public string message;
            public ErrorNotifier()
            {
            }
            public void Notify(object state)
            {
                Logger.error(StringDecoder.nzz(-1487134791) + message, ServiceEvent.NullEvent, string.Empty);
            }
        }

        /// <summary>
        /// Body of loadThread. Refresh and Connect are disabled during the load, so those buttons
        /// cannot start a second load on top of it, and are enabled again when LoadVirtualMachines
        /// returns.
        /// </summary>
        private void LoadVMsThread()
        {
            refreshButton.Dispatcher.Invoke(new Action(DisableRefreshButton));
            refreshIcon.Dispatcher.Invoke(new Action(DisableRefreshIcon));
            connectButton.Dispatcher.Invoke(new Action(() => connectButton.IsEnabled = false));
            LoadVirtualMachines(true);
            refreshButton.Dispatcher.Invoke(new Action(EnableRefreshButton));
            refreshIcon.Dispatcher.Invoke(new Action(() => refreshIcon.IsEnabled = true));
            connectButton.Dispatcher.Invoke(new Action(EnableConnectButton));
        }

        private void DisableRefreshButton()
        {
            refreshButton.IsEnabled = false;
        }

        private void DisableRefreshIcon()
        {
            refreshIcon.IsEnabled = false;
        }

        private void EnableRefreshButton()
        {
            refreshButton.IsEnabled = true;
        }

        private void EnableConnectButton()
        {
            connectButton.IsEnabled = true;
        }

        private void ShowLoading()
        {
            noVmLabel.Visibility = Visibility.Hidden;
            loadingBorder.Visibility = Visibility.Visible;
        }

        private void StartLoadingProgress()
        {
            loadingProgressBar.IsIndeterminate = true;
        }

        /// <summary>
        /// Shows the port the service manager actually connected on.
        /// </summary>
        private void ShowServicePort()
        {
            portTextBox.Text = serviceManager.servicePort;
        }

        private void HideLoadingPanels()
        {
            noVmLabel.Visibility = Visibility.Hidden;
            loadingBorder.Visibility = Visibility.Hidden;
        }

        private void StopLoadingProgress()
        {
            loadingProgressBar.IsIndeterminate = false;
        }

        private void ShowNoVmLabel()
        {
            noVmLabel.Visibility = Visibility.Visible;
        }

        private void EnableStartButton()
        {
            startButton.IsEnabled = true;
        }

        private void HideLoadingBorder()
        {
            loadingBorder.Visibility = Visibility.Hidden;
        }

        private void ResetLoadingProgress()
        {
            loadingProgressBar.IsIndeterminate = false;
        }

        /// <summary>
        /// Runs on backupWorkerThread during a remote backup, sending a beat every 60 seconds while
        /// keepBeating is true and the client is neither closed nor faulted. Because the flag is
        /// read only after each sleep, the thread can outlive the backup by up to a minute; as a
        /// background thread, it does not keep the process alive.
        /// </summary>
        private void SendHeartbeats()
        {
            bool beating;
            lock (beatLock)
            {
                beating = this.keepBeating;
            }
            while (beating && (serviceClient.State != CommunicationState.Closed && serviceClient.State != CommunicationState.Faulted))
            {
                try
                {
                    serviceClient.SendBeat(uniqueId);
                }
                catch
                {
                    try
                    {
                        serviceClient.Close();
                    }
                    catch
                    { }
                    // A failed beat replaces the shared serviceClient with a newly opened and
                    // subscribed client, which RunBackup then uses too.
                    serviceClient = serviceManager.OpenServiceClient(this.backupHostName, GetServicePort().ToString(), new InstanceContext(this), 20);
                    serviceClient.Subscribe(uniqueId);
                }
                Thread.Sleep(60000);
                lock (beatLock)
                {
                    beating = this.keepBeating;
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute, which resolves '..', given a trailing separator and
        /// compared by prefix without case. The separator stops sibling names from matching: a base
        /// of C:\B becomes C:\B\, which C:\Backup2\x\ does not start with. An empty base means the
        /// current directory, and a path equal to the base counts as inside.
        /// </summary>
        private static bool IsPathInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullPath += Path.DirectorySeparatorChar;
            }
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches, without case, the same two suffixes that MoveBackupInfoFiles strips when
        /// comparing names.
        /// </summary>
        private static bool IsVmConfigurationFile(string fileName)
        {
            return fileName.ToUpperInvariant().EndsWith(StringDecoder.nzz(-1487140621)) || fileName.ToUpperInvariant().EndsWith(StringDecoder.nzz(-1487139368));
        }
    }
}
