/*
 * Drives a Hyper-V backup window in three modes chosen by the constructor: an interactive picker,
 * a settings editor that reloads and rewrites one host's section of a backup-set INI file, and a
 * headless command-line run that reads that section and performs the backup with console output.
 * Machines are loaded either from the local host through HyperVClass or from a remote service
 * through a duplex WCF client, and placed in loadedVMs, which the tree view binds to. RunBackup
 * then does one of three things: it runs the in-process backupVss engine, asks the remote service
 * to write straight to a share it can reach, or pulls each file over a stream and writes it under
 * choosenBackupPath. Pause, resume and abort arrive as control files in localDirectory, and static
 * handlers act on whichever path currentBackupType names, so that value must be set before a run
 * starts. Status from the logger and from service callbacks is filtered by the shared uniqueId and
 * rendered by HandleStatus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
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
using ServiceLogic;

namespace Converters
{
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Single, UseSynchronizationContext = false)]
    public sealed partial class HyperVBackupWindow : Window, INotifyPropertyChanged, Virtualization.HyperV.UraniumServiceClientCallback
    {
        /// <summary>
        /// Chooses which branch of the constructor runs. Interactive and EditSettings build the
        /// window, while CommandLine runs a whole backup without ever calling InitializeComponent.
        /// None only sets up fields, so every named control stays null.
        /// </summary>
        public enum OperationMode
        {
            Interactive,
            CommandLine,
            EditSettings,
            None
        }

        /// <summary>
        /// Tells the static PauseBackup, ResumeBackup and AbortBackup how to reach the running
        /// backup. standard drives the in-process backupVss engine, and vss forwards to the remote
        /// service's own local backup. semaphore controls the file-streaming loop in RunBackup
        /// through remotePaused and remoteStandardBackupPauseSemaphore.
        /// </summary>
        public enum BackupMethod
        {
            standard,
            semaphore,
            vss
        }

        /// <summary>
        /// Set by the constructor from its stype argument; LoadVirtualMachines checks it after each
        /// load to decide whether to reapply the saved selection for the settings editor.
        /// </summary>
        private OperationMode operationMode;

        public OperationMode operation
        {
            get
            {
                return this.operationMode;
            }
            set
            {
                this.operationMode = value;
            }
        }

        /// <summary>
        /// Static so the static control-file handlers can read it without an instance. RunBackup
        /// writes it before each kind of run starts; a pause or abort that arrives earlier acts on
        /// the previous value, which is standard by default.
        /// </summary>
        private static BackupMethod backupMethod;

        public static BackupMethod currentBackupType
        {
            get
            {
                return HyperVBackupWindow.backupMethod;
            }
            set
            {
                HyperVBackupWindow.backupMethod = value;
            }
        }

        /// <summary>
        /// Backing list for the tree view. In the window, worker threads change it only through the
        /// tree's Dispatcher, because a bound ObservableCollection must change on the UI thread.
        /// The command-line run has no window and adds to it directly.
        /// </summary>
        private ObservableCollection<Virtualization.HyperV.VirtualMachine> loadedVmsValue = new ObservableCollection<Virtualization.HyperV.VirtualMachine>();

        /// <summary>
        /// Replacing the collection raises PropertyChanged so the ItemsSource binding picks up the
        /// new instance; adding to or clearing it relies on the collection's own change
        /// notifications instead.
        /// </summary>
        public ObservableCollection<Virtualization.HyperV.VirtualMachine> loadedVMs
        {
            get
            {
                return this.loadedVmsValue;
            }
            set
            {
                this.loadedVmsValue = value;
                this.RaisePropertyChanged(at.ecz(690703711));
            }
        }

        /// <summary>
        /// Path of the backup-set INI file; every read and write of saved settings opens an IniFile
        /// on it.
        /// </summary>
        private string backupSetPathValue;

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
        /// Host whose section the command-line run uses. RunBackup and HeartbeatLoop reconnect to
        /// this host whenever the service client has to be rebuilt.
        /// </summary>
        private string backupHostNameValue;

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
        /// Handle of the window that opened this one, or IntPtr.Zero; Window_Closing posts a
        /// message to it only when it is set.
        /// </summary>
        private IntPtr callingWindowValue;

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

        /// <summary>
        /// Share credentials as edited in CredentialsDialog and written by
        /// SaveSettingsButton_Click. The password is held decrypted here and is encrypted only when
        /// it is saved.
        /// </summary>
        private string credentialDomain;
        private string credentialUser;
        private string credentialPassword;
        private bool useCurrentUser;
        /// <summary>
        /// Host and port of the last successful service connection. They feed reconnects, the
        /// file-stream client and the INI section chosen when saving.
        /// </summary>
        private string connectedHostName;
        private int servicePort;

        /// <summary>
        /// Plain accessors over the fields above; the constructor and the handlers route all
        /// credential, host and port changes through them.
        /// </summary>
        private string GetCredentialDomain()
        {
            return this.credentialDomain;
        }

        private void SetCredentialDomain(string value)
        {
            this.credentialDomain = value;
        }

        private string GetCredentialUser()
        {
            return this.credentialUser;
        }

        private void SetCredentialUser(string value)
        {
            this.credentialUser = value;
        }

        private string GetCredentialPassword()
        {
            return this.credentialPassword;
        }

        private void SetCredentialPassword(string value)
        {
            this.credentialPassword = value;
        }

        private bool GetUseCurrentUser()
        {
            return this.useCurrentUser;
        }

        private void SetUseCurrentUser(bool value)
        {
            this.useCurrentUser = value;
        }

        private string GetHostName()
        {
            return this.connectedHostName;
        }

        private void SetHostName(string value)
        {
            this.connectedHostName = value;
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
        /// Created anew, with an initial count of zero, for each streamed remote run. The copy loop
        /// blocks on it while remotePaused is set, and ResumeBackup or AbortBackup releases it.
        /// </summary>
        private static Semaphore remotePauseSemaphore;

        public static Semaphore remoteStandardBackupPauseSemaphore
        {
            get
            {
                return HyperVBackupWindow.remotePauseSemaphore;
            }
            set
            {
                HyperVBackupWindow.remotePauseSemaphore = value;
            }
        }

        /// <summary>
        /// Target folder, bound two-way to backupPathTextBox with UpdateSourceTrigger
        /// PropertyChanged, so typing updates it at once. The setter raises PropertyChanged so
        /// assignments from code, such as after browsing, appear in the box.
        /// </summary>
        public string choosenBackupPath
        {
            get
            {
                return this.backupPathValue;
            }
            set
            {
                this.backupPathValue = value;
                this.RaisePropertyChanged(at.ecz(690703695));
            }
        }

        private Virtualization.HyperV.HyperVClass hyperVClass;
        /// <summary>
        /// Threads are single-use, so InitializeWorkerThreads builds new ones before each load or
        /// backup.
        /// </summary>
        private Thread loadVmsThread;
        private Thread backupThread;
        /// <summary>
        /// Context captured during construction; the WCF Notify callbacks post their logging to it.
        /// </summary>
        private SynchronizationContext syncContext;
        /// <summary>
        /// Backup folder read from the INI file. In a remote run, a share path here makes RunBackup
        /// ask the service whether it can write there before choosing how to back up.
        /// </summary>
        private string savedBackupPath;
        private string savedDomain;
        /// <summary>
        /// Share credentials remembered from the INI file. The command-line run stores the
        /// decrypted password here, while the settings editor stores the still-encrypted text and
        /// decrypts it into credentialPassword.
        /// </summary>
        private string savedUser;
        private string savedPassword;
        /// <summary>
        /// Number of backup versions to keep, as read from the INI file. -1 means no value could be
        /// read, and a local run then leaves backupVss.backupToSave untouched.
        /// </summary>
        private int backupsToKeep;
        private bool compressChecked;
        /// <summary>
        /// True only for the command-line run. HandleStatus then prints to the console instead of
        /// touching controls, which do not exist in that mode.
        /// </summary>
        private bool consoleMode;
        /// <summary>
        /// Running totals for console output. The FileCompleted and FileSize events in HandleStatus
        /// advance them, and a local run resets them at its start.
        /// </summary>
        private int fileCount;
        private long totalSize;
        /// <summary>
        /// Thread that watches localDirectory for control files. As a foreground thread it keeps
        /// running, and keeps the process alive, until watchFiles is cleared.
        /// </summary>
        private Thread fileWatchThread;
        public bool watchFiles;
        /// <summary>
        /// True when machines come from a remote service. The host radio buttons or the constructor
        /// set it, and it selects every remote branch in loading, backing up and saving.
        /// </summary>
        private bool remoteMode;
        /// <summary>
        /// When set, a finished run prints the top-level folders whose files all succeeded. The
        /// constructor reads it from the same INI key name that SaveSettingsButton_Click fills from
        /// compressCheckBox.
        /// </summary>
        private bool reportNewFolders;
        /// <summary>
        /// Window position in whole pixels, captured by InitializeWorkerThreads and handed to the
        /// service connector as windowTop and windowLeft before a remote load.
        /// </summary>
        public int windowTop;
        public int windowLeft;
        /// <summary>
        /// Runs HeartbeatLoop during a remote backup. heartbeatActive tells it when to stop, and is
        /// read and written only under heartbeatLock.
        /// </summary>
        public Thread heartbeatThread;
        /// <summary>
        /// Callback context that binds service callbacks to this window. The command-line remote
        /// run creates it, and later reconnects in RunBackup reuse it.
        /// </summary>
        public InstanceContext instanceContext;

        /// <summary>
        /// Value read by the settings editor before it is copied into useCurrentUser. Its default
        /// of true is kept only if reading the key throws.
        /// </summary>
        private bool useCurrentUserSetting = true;
        /// <summary>
        /// Guid returned by SetBackup for the streaming run in progress.
        /// </summary>
        private string currentBackupGuid = string.Empty;
        public string lastHostName = string.Empty;
        /// <summary>
        /// Size of the file being streamed, used as the divisor for progress percentages. It starts
        /// at 1, so a progress event before the first file does not divide by zero.
        /// </summary>
        private long currentFileSize = 1L;
        /// <summary>
        /// Host typed in the box when a remote load began. LoadVirtualMachines connects to it and
        /// compares it with previousHostName.
        /// </summary>
        private string requestedHostName = string.Empty;
        private string currentFileName = string.Empty;
        /// <summary>
        /// Text of the last FileSize event; it is printed with the FileCompleted line that follows.
        /// </summary>
        private string lastFileSize = string.Empty;
        private string currentVmName = string.Empty;
        public string backupPathValue = string.Empty;
        public string backupGuid = string.Empty;
        private string serviceToken = string.Empty;
        /// <summary>
        /// Replaced by a fresh connector for each interactive remote load, so the status handler is
        /// attached to a new instance every time.
        /// </summary>
        private ServiceConnector serviceConnector = new ServiceConnector();
        /// <summary>
        /// Filled by MoveSettingsFiles. Each key is the new path of a moved settings file, and each
        /// value is the name of the VM folder it went to; a successful streaming run prunes old
        /// versions from these pairs.
        /// </summary>
        private Dictionary<string, string> movedSettingsFiles = new Dictionary<string, string>();
        /// <summary>
        /// Host of the last successful interactive connection; reconnecting to the same host sets
        /// skipBandwidthCheck.
        /// </summary>
        public string previousHostName = string.Empty;
        public bool heartbeatActive = true;
        public object heartbeatLock = new object();
        /// <summary>
        /// Collects messages from a failed streaming run, which are printed together at its end.
        /// </summary>
        private StringBuilder errorLog = new StringBuilder();

        /// <summary>
        /// A single duplex client shared by loading, backing up, the heartbeat and the static
        /// pause, resume and abort handlers. Any of them may close it and assign a new one.
        /// </summary>
        private static Virtualization.HyperV.UraniumServiceClientClient serviceClient = null;

        /// <summary>
        /// Folder watched for pause, resume and abort control files; DeleteControlFile builds its
        /// paths from it.
        /// </summary>
        public static string localDirectory = FolderManager.LocalDirectory;

        /// <summary>
        /// Keeps the watcher event and the five-second poll from running CheckControlFiles at the
        /// same time.
        /// </summary>
        public static object fileWatchLock = new object();

        /// <summary>
        /// Log identifier of the current session or run. Logger_StatusEvent and NotifyEvent drop
        /// any status whose identifier differs, and a remote load replaces it with the identifier
        /// the service hands out.
        /// </summary>
        private static string uniqueId = string.Empty;

        /// <summary>
        /// Local backup engine shared with the static control handlers. Its aborted flag also stops
        /// the streaming remote run.
        /// </summary>
        public static Virtualization.HyperV.HyperVBackupVSS backupVss = new Virtualization.HyperV.HyperVBackupVSS(string.Empty, false);

        /// <summary>
        /// Keeps the ping loop of a service-driven run alive. HandleStatus, AbortBackup or a failed
        /// ping clears it.
        /// </summary>
        private static bool remoteBackupRunning = false;

        /// <summary>
        /// Number of VMs still expected to report VmCompleted in a service-driven run; the ping
        /// loop ends when it reaches zero.
        /// </summary>
        private static int remainingVms = 0;

        /// <summary>
        /// When set, the streaming loop blocks on remoteStandardBackupPauseSemaphore after its next
        /// chunk.
        /// </summary>
        public static bool remotePaused = false;

        /// <summary>
        /// Cached delegate for IgnoreCallback, created by NotifyEvent on first use.
        /// </summary>
        private static SendOrPostCallback emptyCallback;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when no binding has subscribed yet, which is the case for the assignments
        /// made before InitializeComponent.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Empty arguments leave backupHostName and backupSetPath unset, so the branches that read
        /// the INI file depend on params_path. In CommandLine mode the whole backup runs inside
        /// this constructor before it returns.
        /// </summary>
        public HyperVBackupWindow(OperationMode stype = OperationMode.None, string params_path = "", string hostNameForBackup = "")
        {
            // Set first so the bindings created by InitializeComponent resolve against this
            // window's own properties.
            this.DataContext = this;
            this.SetCredentialDomain(string.Empty);
            this.SetCredentialUser(string.Empty);
            this.SetCredentialPassword(string.Empty);
            this.SetUseCurrentUser(true);

            // Receives logger status events for the lifetime of the window; Window_Closing removes
            // the subscription.
            Logger.StatusEvent += this.Logger_StatusEvent;
            // Identifier for this session; every status this window shows must carry it.
            HyperVBackupWindow.uniqueId = Logger.getUniqueID(at.ecz(690701764));

            this.loadedVMs = new ObservableCollection<Virtualization.HyperV.VirtualMachine>();

            if (hostNameForBackup.Length > 0)
            {
                this.backupHostName = hostNameForBackup;
            }

            if (params_path.Length > 0)
            {
                this.backupSetPath = params_path;
            }

            // Captured here on the constructing thread; the Notify callbacks post to it later.
            this.syncContext = SynchronizationContext.Current;

            try
            {
                bool hyperVMissing = false;
                this.operation = stype;
                this.SetHostName(hostNameForBackup);

                // The command-line run does all its work here. It checks the saved section,
                // connects if the host is remote, loads machines, applies the saved selection,
                // connects the share and then backs up.
                if (stype == OperationMode.CommandLine)
                {
                    this.consoleMode = true;
                    this.watchFiles = true;
                    IniFile iniFile = new IniFile(this.backupSetPath);

                    // A missing or unreadable flag leaves advanced logging as it was.
                    try
                    {
                        if (iniFile.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701816)) == at.ecz(690588235))
                        {
                            Logger.advancedLog = new bool?(true);
                        }
                    }
                    catch
                    {
                    }

                    // Any host other than the local section name means a remote service, and the
                    // section for that host is used for every key below.
                    if (hostNameForBackup != at.ecz(690693792) && hostNameForBackup != string.Empty)
                    {
                        // The selection list must still hash to the value saved with it.
                        // SaveSettingsButton_Click stores the hex SHA-512 of the AES-encrypted
                        // selection, and the same chain runs here over the list read back. A
                        // changed list or a different key stops the run before it connects.
                        string storedHash = iniFile.IniReadVeryLongValue(at.ecz(690701804) + hostNameForBackup, at.ecz(690701330));
                        string passHash = StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(iniFile.IniReadLongValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701315)), KeyCollector.RequestKey(KeyCollector.KeyType.BackupSet))));

                        if (storedHash != passHash)
                        {
                            Console.WriteLine(at.ecz(690693840) + Translator.GetTrad(at.ecz(690701366)));
                            return;
                        }

                        if (iniFile.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701395)) == at.ecz(690588235))
                        {
                            this.reportNewFolders = true;
                        }

                        // A port that is missing or not a number ends the run here, before any
                        // connection attempt.
                        try
                        {
                            this.SetServicePort(Convert.ToInt32(iniFile.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701388))));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(at.ecz(690693840) + ex.Message);
                            return;
                        }

                        this.remoteMode = true;

                        Console.WriteLine(at.ecz(690701431) + Translator.GetTrad(at.ecz(690701420)) + at.ecz(690548347) + hostNameForBackup + at.ecz(690593279) + this.GetServicePort().ToString());
                        // This window becomes the callback object for the duplex connection.
                        this.instanceContext = new InstanceContext(this);

                        try
                        {
                            // The stored port is tried first. If that throws, the catch falls back
                            // to GetServicePortNumber, which yields a port, and a result of zero counts as failure.
                            HyperVBackupWindow.serviceClient = this.serviceConnector.OpenServiceClient(hostNameForBackup, this.GetServicePort().ToString(), this.instanceContext, 1);
                        }
                        catch (Exception connectException)
                        {
                            try
                            {
                                if (this.GetServicePort() != 0)
                                {
                                    Console.WriteLine(at.ecz(690701431) + Translator.GetTrad(at.ecz(690701441)));
                                }

                                new ServiceHelper();
                                this.SetServicePort(this.serviceConnector.GetServicePortNumber(hostNameForBackup, new InstanceContext(this)));

                                // Zero rethrows the first connection error, so the outer handler
                                // reports the host as unreachable.
                                if (this.GetServicePort() == 0)
                                {
                                    throw connectException;
                                }
                            }
                            catch (Exception discoveryException)
                            {
                                Console.WriteLine(at.ecz(690693840) + Translator.GetTrad(at.ecz(690701562)) + at.ecz(690548347) + hostNameForBackup);
                                Logger.error(Translator.GetTrad(at.ecz(690701562)) + at.ecz(690548347) + hostNameForBackup + at.ecz(690693969) + discoveryException.Message, ServiceEvent.General, string.Empty);
                                return;
                            }

                            // The port that worked is written back to the host section, so the
                            // next run tries it first.
                            iniFile.IniWriteValue(at.ecz(690701804) + hostNameForBackup, at.ecz(690701388), this.GetServicePort().ToString());
                        }

                        // A non-empty text from CheckServiceVersion is an error and ends the run.
                        string serviceError = this.serviceConnector.CheckServiceVersion(HyperVBackupWindow.serviceClient, hostNameForBackup);

                        if (serviceError.Length != 0)
                        {
                            Console.WriteLine(at.ecz(690693840) + serviceError);
                            Logger.error(at.ecz(690702106) + serviceError, ServiceEvent.General, string.Empty);
                            return;
                        }
                    }
                    else
                    {
                        // A local run reads the report flag from the fixed local section instead
                        // of a host section.
                        if (iniFile.IniReadValue(at.ecz(690702139), at.ecz(690701395)) == at.ecz(690588235))
                        {
                            this.reportNewFolders = true;
                        }

                        // Without Hyper-V there is nothing to back up locally, so the process
                        // prints the reason and exits at once.
                        if (!Virtualization.HyperV.HyperVClass.IsHyperVInstalled())
                        {
                            Console.WriteLine(at.ecz(690693840) + Translator.GetTrad(at.ecz(690702162)).Replace(at.ecz(690702155), at.ecz(690702205)) + at.ecz(690702179) + Translator.GetTrad(at.ecz(690702228)));
                            Environment.Exit(0);
                            return;
                        }
                    }

                    // The watcher reacts to new control files at once, and the loop below also
                    // polls every five seconds, so a file is still seen if its event is missed.
                    // Both paths take fileWatchLock.
                    this.fileWatchThread = new Thread(delegate (object o)
                    {
                        FileSystemWatcher fileSystemWatcher = new FileSystemWatcher();
                        fileSystemWatcher.Path = HyperVBackupWindow.localDirectory;
                        fileSystemWatcher.Filter = at.ecz(690694609);
                        fileSystemWatcher.NotifyFilter = (NotifyFilters.FileName | NotifyFilters.LastAccess | NotifyFilters.LastWrite);
                        fileSystemWatcher.IncludeSubdirectories = false;
                        fileSystemWatcher.EnableRaisingEvents = true;
                        fileSystemWatcher.Created += new FileSystemEventHandler(HyperVBackupWindow.ControlFileCreated);

                        // Checked only after each sleep, so the thread can outlive the run by up
                        // to five seconds.
                        while (this.watchFiles)
                        {
                            Thread.Sleep(5000);
                            object lockObject = null;
                            bool lockTaken = false;

                            try
                            {
                                Monitor.Enter(lockObject = HyperVBackupWindow.fileWatchLock, ref lockTaken);
                                HyperVBackupWindow.CheckControlFiles();
                            }
                            finally
                            {
                                if (lockTaken)
                                {
                                    Monitor.Exit(lockObject);
                                }
                            }
                        }
                    });
                    this.fileWatchThread.Start();
                    Console.WriteLine(at.ecz(690702211) + Translator.GetTrad(at.ecz(690702266)));
                    // Synchronous load: loadedVMs is complete when this returns, so the saved
                    // selection can be applied next.
                    this.StartLoadingVirtualMachines(false, hostNameForBackup, this.GetServicePort().ToString());

                    // Everything is cleared first, so only what the section lists ends up
                    // selected.
                    foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
                    {
                        virtualMachine.backupEnabled = false;

                        foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.hdList)
                        {
                            virtualHD.enabledForBackup = false;
                        }
                    }

                    // Entries are separated by '|', and each one is split on '.' into the VM GUID
                    // followed by encoded disk IDs. An entry holding only a GUID selects the VM
                    // but leaves all its disks cleared. A GUID that matches no loaded VM is
                    // ignored.
                    string selectedItems = iniFile.IniReadLongValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701315));

                    foreach (string selectedItem in selectedItems.Split(new char[]
                    {
                        '|'
                    }))
                    {
                        string[] itemParts = selectedItem.Split(new char[]
                        {
                            '.'
                        });

                        foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
                        {
                            if (virtualMachine.GUID == itemParts[0])
                            {
                                virtualMachine.backupEnabled = true;

                                // Disks are matched on the encoded type, controller and drive
                                // triple that SaveSettingsButton_Click writes. Both disk lists are
                                // checked so the two stay in step.
                                if (itemParts.Length > 1)
                                {
                                    foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.hdList)
                                    {
                                        if (itemParts.Contains(this.EncodeDiskId(virtualHD.type.ToString() + at.ecz(690587408) + virtualHD.controllerNumber.ToString() + at.ecz(690587408) + virtualHD.driveNumber.ToString())))
                                        {
                                            virtualHD.enabledForBackup = true;
                                        }
                                    }

                                    foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.observableHdList)
                                    {
                                        if (itemParts.Contains(this.EncodeDiskId(virtualHD.type.ToString() + at.ecz(690587408) + virtualHD.controllerNumber.ToString() + at.ecz(690587408) + virtualHD.driveNumber.ToString())))
                                        {
                                            virtualHD.enabledForBackup = true;
                                        }
                                    }
                                }

                                // The search for this entry stops at the first VM with a matching
                                // GUID.
                                break;
                            }
                        }
                    }

                    // A separator is appended when missing, so later path building always starts
                    // from a folder name that ends with one.
                    string targetPath = iniFile.IniReadLongValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690702320));

                    if (!targetPath.EndsWith(at.ecz(690612311)))
                    {
                        targetPath += at.ecz(690612311);
                    }

                    // Unless the section asks for the current account, the share is opened with
                    // the stored domain, user and password before any file is written.
                    this.SetUseCurrentUser(iniFile.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690702305)) == at.ecz(690588235));
                    string server = string.Empty;
                    string shareHost = string.Empty;
                    bool alreadyConnected = false;
                    this.savedUser = string.Empty;
                    this.savedPassword = string.Empty;
                    this.savedBackupPath = targetPath;

                    if (!this.GetUseCurrentUser())
                    {
                        // The domain is upper-cased, and the password is decrypted with the same
                        // credentials key SaveSettingsButton_Click used to encrypt it.
                        server = iniFile.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701854)).ToUpperInvariant();
                        string userName = iniFile.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701834));
                        string password = PelvavioCryptoUtils.AES128_Decrypt(iniFile.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701856)), KeyCollector.RequestKey(KeyCollector.KeyType.Credentials));

                        // For a share path, the server name is the text between the two-character
                        // prefix and the next backslash, so srv\share\ after the prefix gives srv.
                        // Any other path uses a fixed host name instead.
                        if (targetPath.StartsWith(at.ecz(690612409)))
                        {
                            shareHost = targetPath.Substring(2);
                            shareHost = shareHost.Substring(0, shareHost.IndexOf('\\'));
                        }
                        else
                        {
                            shareHost = at.ecz(690718129);
                        }

                        // A stored domain is joined to the user name with a separator; without
                        // one, a fixed prefix is put in front.
                        if (server.Length > 0)
                        {
                            userName = server + at.ecz(690612311) + userName;
                        }
                        else
                        {
                            userName = at.ecz(690701918) + userName;
                        }

                        // The connection is opened to the server name alone, not to the full share
                        // path.
                        PinvokeWindowsNetworking.ErrorClass errorClass = PinvokeWindowsNetworking.connectToRemote(at.ecz(690612409) + shareHost, userName, password);
                        this.savedUser = userName;
                        this.savedPassword = password;

                        // Error 1219 is not fatal: the run continues on the connection already in
                        // place, and alreadyConnected keeps the share from being disconnected at
                        // the end. Any other error ends the run.
                        if (errorClass != null && errorClass.num != 1219)
                        {
                            Logger.error(at.ecz(690701895) + errorClass.num.ToString() + at.ecz(690701981) + errorClass.message, ServiceEvent.General, string.Empty);
                            Console.WriteLine(at.ecz(690693840) + Translator.GetTrad(at.ecz(690701967)) + at.ecz(690693969) + errorClass.message + at.ecz(690588154) + errorClass.num + at.ecz(690588139));
                            this.watchFiles = false;
                            return;
                        }

                        if (errorClass != null && errorClass.num == 1219)
                        {
                            alreadyConnected = true;
                            Logger.alert(at.ecz(690702033), ServiceEvent.General, string.Empty);
                        }
                    }

                    // Stays -1 when the value cannot be read or parsed; a remote run reads it from
                    // the host section, and a local run from the fixed local section.
                    this.backupsToKeep = -1;
                    try
                    {
                        if (this.remoteMode)
                        {
                            this.backupsToKeep = Convert.ToInt32(iniFile.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690702625)));
                        }
                        else
                        {
                            this.backupsToKeep = Convert.ToInt32(iniFile.IniReadValue(at.ecz(690702139), at.ecz(690702625)));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(at.ecz(690702681) + ex.Message, ServiceEvent.General, string.Empty);
                    }

                    // The target folder is created up front, so a bad path stops the run before
                    // any backup work. watchFiles is cleared before that return so the watcher
                    // thread ends.
                    try
                    {
                        if (!Directory.Exists(targetPath))
                        {
                            Directory.CreateDirectory(targetPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.watchFiles = false;
                        Console.WriteLine(at.ecz(690693840) + Translator.GetTrad(at.ecz(690702697)) + at.ecz(690548347) + targetPath + at.ecz(690693969) + ex.Message);
                        return;
                    }

                    // A local run writes under a fixed suffix appended to the target, while a
                    // remote run uses the target itself.
                    if (this.remoteMode)
                        this.choosenBackupPath = targetPath;
                    else
                        this.choosenBackupPath = targetPath + at.ecz(690702800);

                    // Runs on this thread and returns once the backup has finished, failed or been
                    // aborted.
                    this.RunBackup(false);

                    // Ends the control-file watcher so the process can exit.
                    this.watchFiles = false;

                    // Only a connection opened by this run is closed.
                    if (!this.GetUseCurrentUser() && !alreadyConnected)
                    {
                        PinvokeWindowsNetworking.disconnectRemote(at.ecz(690612409) + shareHost);
                    }
                }

                // Interactive mode shows the picker: for the local host, or for a remote host when
                // Hyper-V is missing here.
                if (stype == OperationMode.Interactive)
                {
                    this.InitializeComponent();
                    MachineInfo.checkFrameworkAndRedist();
                    // A 31-pixel top margin leaves room for the host-type row;
                    // RemoteHostRadio_Checked raises it to 62 to show the host and port row as
                    // well.
                    this.contentGrid.Margin = new Thickness(0.0, 31.0, 0.0, 0.0);
                    this.closeButton.Focus();
                    this.startBackupButton.IsEnabled = false;
                    this.closeButton.Content = Translator.GetTrad(at.ecz(690696311));
                    this.saveSettingsButton.Content = at.ecz(690611381);
                    this.vmListLabel.Content = Translator.GetTrad(at.ecz(690702799));
                    this.hostTypeLabel.Content = Translator.GetTrad(at.ecz(690702352));
                    this.loadingLabel.Content = Translator.GetTrad(at.ecz(690697071)) + at.ecz(690696344);
                    this.browseButton.Content = Translator.GetTrad(at.ecz(690702386));
                    this.credentialsButton.ToolTip = Translator.GetTrad(at.ecz(690702368));
                    this.connectButton.Content = at.ecz(690612272) + Translator.GetTrad(at.ecz(690702413)) + at.ecz(690612272);
                    this.compressLabel.Content = Translator.GetTrad(at.ecz(690702460));
                    this.compressCheckBox.Content = Translator.GetTrad(at.ecz(690702464));
                    this.refreshButton.ToolTip = Translator.GetTrad(at.ecz(690696631));
                    this.selectAllButton.ToolTip = Translator.GetTrad(at.ecz(690702543));
                    this.deselectAllButton.ToolTip = Translator.GetTrad(at.ecz(690702565));
                    this.remoteHostRadio.Content = Translator.GetTrad(at.ecz(690703133));
                    this.localHostRadio.Content = Translator.GetTrad(at.ecz(690703104));
                    this.sourceLabel.Content = Translator.GetTrad(at.ecz(690703157)) + at.ecz(690593279);
                    this.hostNameLabel.Content = Translator.GetTrad(at.ecz(690703140));
                    this.portLabel.Content = Translator.GetTrad(at.ecz(690703188));
                    this.noVmsLabel.Content = Translator.GetTrad(at.ecz(690703192));
                    // The port box starts with a default text, which PortTextBox_LostFocus puts
                    // back whenever the box is left empty.
                    this.portTextBox.Text = at.ecz(690703202);
                    this.noVmsLabel.Visibility = Visibility.Hidden;
                    this.loadingBorder.Visibility = Visibility.Hidden;
                    this.loadingProgressBar.IsIndeterminate = false;

                    // Checking the remote radio here runs RemoteHostRadio_Checked, which turns
                    // remoteMode on before any load.
                    if (!Virtualization.HyperV.HyperVClass.IsHyperVInstalled())
                    {
                        this.localHostRadio.IsEnabled = false;
                        this.remoteHostRadio.IsChecked = new bool?(true);
                        hyperVMissing = true;
                    }

                    // Local machines load in the background at once; when Hyper-V is missing the
                    // user has to connect to a host first.
                    if (!hyperVMissing)
                    {
                        this.StartLoadingVirtualMachines(true, this.hostNameTextBox.Text, string.Empty);
                    }
                }

                // The settings editor loads machines the same way and then reads every stored
                // value of one section. Each read has its own try, so a bad key is only logged and
                // the rest still load.
                if (stype == OperationMode.EditSettings)
                {
                    this.InitializeComponent();
                    this.closeButton.Focus();
                    this.startBackupButton.IsEnabled = false;
                    this.closeButton.Content = Translator.GetTrad(at.ecz(690696311));
                    this.saveSettingsButton.Content = at.ecz(690611381);
                    this.vmListLabel.Content = Translator.GetTrad(at.ecz(690702799));
                    this.hostTypeLabel.Content = Translator.GetTrad(at.ecz(690702352)) + at.ecz(690593279);
                    this.loadingLabel.Content = Translator.GetTrad(at.ecz(690697071)) + at.ecz(690696344);
                    this.browseButton.Content = Translator.GetTrad(at.ecz(690702386));
                    this.credentialsButton.ToolTip = Translator.GetTrad(at.ecz(690702368));
                    this.connectButton.Content = at.ecz(690612272) + Translator.GetTrad(at.ecz(690702413)) + at.ecz(690612272);
                    this.compressLabel.Content = Translator.GetTrad(at.ecz(690702460));
                    this.compressCheckBox.Content = Translator.GetTrad(at.ecz(690702464));
                    this.refreshButton.ToolTip = Translator.GetTrad(at.ecz(690696631));
                    this.selectAllButton.ToolTip = Translator.GetTrad(at.ecz(690702543));
                    this.deselectAllButton.ToolTip = Translator.GetTrad(at.ecz(690702565));
                    this.remoteHostRadio.Content = Translator.GetTrad(at.ecz(690703133));
                    this.localHostRadio.Content = Translator.GetTrad(at.ecz(690703104));
                    this.sourceLabel.Content = Translator.GetTrad(at.ecz(690703157)) + at.ecz(690593279);
                    this.hostNameLabel.Content = Translator.GetTrad(at.ecz(690703140));
                    this.portLabel.Content = Translator.GetTrad(at.ecz(690703188));
                    this.portTextBox.Text = at.ecz(690703202);
                    this.noVmsLabel.Visibility = Visibility.Hidden;
                    this.loadingBorder.Visibility = Visibility.Hidden;
                    this.loadingProgressBar.IsIndeterminate = false;
                    // Host and port are fixed while an existing section is being edited.
                    this.hostNameTextBox.IsEnabled = false;
                    this.portTextBox.IsEnabled = false;
                    this.remoteMode = false;

                    // A host name selects remote mode and that host's section; otherwise the local
                    // section name is used for every read below.
                    if (hostNameForBackup != at.ecz(690693792) && hostNameForBackup != string.Empty)
                    {
                        this.remoteMode = true;
                        this.remoteHostRadio.IsChecked = new bool?(true);
                        this.hostNameTextBox.Text = hostNameForBackup;
                    }
                    else
                    {
                        if (!Virtualization.HyperV.HyperVClass.IsHyperVInstalled())
                        {
                            this.localHostRadio.IsEnabled = false;
                            this.remoteHostRadio.IsChecked = new bool?(true);
                            hyperVMissing = true;
                        }

                        hostNameForBackup = at.ecz(690693792);
                    }

                    // The load runs in the background while the INI values below are read, and
                    // reapplies the saved selection itself once the machines are in.
                    if (!hyperVMissing)
                    {
                        this.StartLoadingVirtualMachines(true, this.hostNameTextBox.Text, string.Empty);
                    }

                    IniFile iniFile2 = new IniFile(this.backupSetPath);

                    try
                    {
                        this.savedBackupPath = iniFile2.IniReadLongValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690702320));
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(at.ecz(690703254) + ex.Message, ServiceEvent.General, string.Empty);
                    }

                    this.UpdateCredentialsButton();

                    try
                    {
                        this.SetServicePort(Convert.ToInt32(iniFile2.IniReadLongValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701388))));
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(at.ecz(690703276) + ex.Message, ServiceEvent.General, string.Empty);
                    }

                    // When the flag under this key holds the value used for true elsewhere, the
                    // box shows its default text; otherwise it shows the saved port.
                    try
                    {
                        this.portTextBox.Text = ((iniFile2.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690703354)) == at.ecz(690588235)) ? at.ecz(690703202) : this.GetServicePort().ToString());
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(at.ecz(690703337) + ex.Message, ServiceEvent.General, string.Empty);
                    }

                    try
                    {
                        this.savedDomain = iniFile2.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701854));
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(at.ecz(690703337) + ex.Message, ServiceEvent.General, string.Empty);
                    }

                    try
                    {
                        this.savedUser = iniFile2.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701834));
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(at.ecz(690702882) + ex.Message, ServiceEvent.General, string.Empty);
                    }

                    try
                    {
                        // Kept encrypted here; it is decrypted only when copied into the
                        // credential fields below.
                        this.savedPassword = iniFile2.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701856));
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(at.ecz(690702949) + ex.Message, ServiceEvent.General, string.Empty);
                    }

                    try
                    {
                        if (iniFile2.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690702305)) == at.ecz(690588235))
                        {
                            this.useCurrentUserSetting = true;
                        }
                        else
                        {
                            this.useCurrentUserSetting = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(at.ecz(690703032) + ex.Message, ServiceEvent.General, string.Empty);
                    }

                    try
                    {
                        if (this.remoteMode)
                        {
                            this.backupsToKeep = Convert.ToInt32(iniFile2.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690702625)));
                        }
                        else
                        {
                            this.backupsToKeep = Convert.ToInt32(iniFile2.IniReadValue(at.ecz(690702139), at.ecz(690702625)));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(at.ecz(690702681) + ex.Message, ServiceEvent.General, string.Empty);
                    }

                    try
                    {
                        // The compress option is read from the same key name the command-line run
                        // treats as its report flag.
                        if (iniFile2.IniReadValue(at.ecz(690701770) + hostNameForBackup, at.ecz(690701395)) == at.ecz(690588235))
                        {
                            this.compressChecked = true;
                        }
                        else
                        {
                            this.compressChecked = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(at.ecz(690703096) + ex.Message, ServiceEvent.General, string.Empty);
                    }

                    // Only non-empty stored values override the defaults set at the top of the
                    // constructor.
                    if (this.savedBackupPath.Length > 0)
                    {
                        this.backupPathTextBox.Text = this.savedBackupPath;
                    }

                    if (this.savedDomain.Length > 0)
                    {
                        this.SetCredentialDomain(this.savedDomain);
                    }

                    if (this.savedUser.Length > 0)
                    {
                        this.SetCredentialUser(this.savedUser);
                    }

                    if (this.savedPassword.Length > 0)
                    {
                        // Decrypted with the same credentials key used when saving.
                        this.SetCredentialPassword(PelvavioCryptoUtils.AES128_Decrypt(this.savedPassword, KeyCollector.RequestKey(KeyCollector.KeyType.Credentials)));
                    }

                    this.SetUseCurrentUser(this.useCurrentUserSetting);
                    this.compressCheckBox.IsChecked = new bool?(this.compressChecked);
                    // Shows -1 when the versions value could not be read.
                    this.versionsText.Text = this.backupsToKeep.ToString();
                }
            }
            catch (Exception ex)
            {
                // Any failure during setup is logged and printed, and the watcher loop is told to
                // stop.
                Logger.error(at.ecz(690703675) + ex.Message, ServiceEvent.General, string.Empty);
                Console.WriteLine(at.ecz(690693840) + ex.Message);
                this.watchFiles = false;
            }
        }

        /// <summary>
        /// A started Thread cannot be started again, so fresh load and backup threads are built
        /// before each use. Left and Top can be NaN before layout; Convert.ToInt32 then throws,
        /// which is ignored and keeps the previous position.
        /// </summary>
        public void InitializeWorkerThreads()
        {
            this.loadVmsThread = new Thread(new ThreadStart(this.LoadVirtualMachinesWorker));
            this.backupThread = new Thread(new ThreadStart(this.BackupWorker));
            try
            {
                this.windowLeft = Convert.ToInt32(base.Left);
                this.windowTop = Convert.ToInt32(base.Top);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills loadedVMs from the local host or from the remote service. With interactive set it
        /// runs on a worker thread, and every control access goes through Dispatcher.Invoke, which
        /// waits for the UI thread; without it, as in the command-line run, machines are added
        /// directly. Failures are logged rather than thrown, so callers see only an empty or
        /// partial loadedVMs.
        /// </summary>
        private void LoadVirtualMachines(bool interactive)
        {
            if (interactive)
            {
                this.loadingBorder.Dispatcher.Invoke(new Action(delegate
                {
                    this.noVmsLabel.Visibility = Visibility.Hidden;
                    this.loadingBorder.Visibility = Visibility.Visible;
                }), new object[0]);
            }

            if (interactive)
            {
                this.loadingProgressBar.Dispatcher.Invoke(new Action(this.StartLoadingAnimation), new object[0]);
            }

            // An interactive remote load opens a fresh connection each time, and reports
            // connection progress through ServiceConnector_StatusChanged.
            if (interactive && this.remoteMode)
            {
                this.serviceConnector = new ServiceConnector();
                this.serviceConnector.AddStatusHandler(new EventHandler<ServiceConnector.ServiceConnectionEventArgs>(this.ServiceConnector_StatusChanged));
                this.serviceConnector.useManualWindowPosition = true;
                this.serviceConnector.windowTop = this.windowTop;
                this.serviceConnector.windowLeft = this.windowLeft;
                // Holds the number typed in portTextBox, or 47500 when the text is not a number,
                // and is passed to EnsureServiceConnection below.
                int bandwidthLimit = 47500;
                this.portTextBox.Dispatcher.Invoke(new Action(delegate
                {
                    try
                    {
                        bandwidthLimit = Convert.ToInt32(this.portTextBox.Text);
                    }
                    catch
                    {
                    }
                }), new object[0]);
                bool skipBandwidthCheck = false;

                // skipBandwidthCheck is set when reconnecting to the host of the last successful
                // connection, or when the host box is disabled, as it is in the settings editor.
                if (this.previousHostName != string.Empty && this.previousHostName == this.requestedHostName)
                {
                    skipBandwidthCheck = true;
                }

                this.hostNameTextBox.Dispatcher.Invoke(new Action(delegate
                {
                    if (!this.hostNameTextBox.IsEnabled)
                    {
                        skipBandwidthCheck = true;
                    }
                }), new object[0]);
                HyperVBackupWindow.serviceClient = this.serviceConnector.EnsureServiceConnection(this.requestedHostName, new InstanceContext(this), bandwidthLimit, skipBandwidthCheck);
                // The port box is read again after connecting; if it differs from servicePort, the box is
                // updated to show servicePort.
                bandwidthLimit = 0;

                try
                {
                    this.portTextBox.Dispatcher.Invoke(new Action(delegate
                    {
                        try
                        {
                            bandwidthLimit = Convert.ToInt32(this.portTextBox.Text);
                        }
                        catch
                        {
                            bandwidthLimit = 0;
                        }
                    }), new object[0]);

                    // servicePort is text, so Convert.ToInt32 throws if it is not a number; the empty
                    // catch then leaves the box alone.
                    if (HyperVBackupWindow.serviceClient != null && bandwidthLimit != Convert.ToInt32(this.serviceConnector.servicePort))
                    {
                        this.portTextBox.Dispatcher.Invoke(new Action(delegate
                        {
                            this.portTextBox.Text = this.serviceConnector.servicePort;
                        }), new object[0]);
                    }
                }
                catch
                {
                }

                // A failed connection leaves loadedVMs empty and hides the loading overlay, and
                // host and port keep their previous values.
                if (!this.serviceConnector.serviceConnected || HyperVBackupWindow.serviceClient == null)
                {
                    this.loadingBorder.Dispatcher.Invoke(new Action(this.HideLoadingPanels), new object[0]);
                    this.loadingProgressBar.Dispatcher.Invoke(new Action(delegate
                    {
                        this.loadingProgressBar.IsIndeterminate = false;
                    }), new object[0]);
                    return;
                }
                // Host and port are committed only after success, and previousHostName lets the
                // next load to the same host pass skipBandwidthCheck.
                this.SetHostName(this.requestedHostName);
                this.SetServicePort(Convert.ToInt32(this.serviceConnector.servicePort));
                this.previousHostName = this.GetHostName();
            }

            if (interactive)
            {
                this.loadingLabel.Dispatcher.Invoke(new Action(delegate
                {
                    this.loadingLabel.Content = Translator.GetTrad(at.ecz(690697071)) + at.ecz(690696344);
                }), new object[0]);
            }

            // Created anew for each load.
            this.hyperVClass = new Virtualization.HyperV.HyperVClass();
            if (!this.remoteMode)
            {
                try
                {
                    Logger.message(at.ecz(690703719), ServiceEvent.General, string.Empty);
                    // Corrupted machines are counted and left out; every other machine has its
                    // disks read before it is shown.
                    List<Virtualization.HyperV.VirtualMachine> list = this.hyperVClass.ListVMs();
                    int corruptedCount = 0;
                    if (!this.remoteMode)
                    {
                        foreach (Virtualization.HyperV.VirtualMachine virtualMachine in list)
                        {
                            if (virtualMachine.corrupted)
                            {
                                corruptedCount++;
                            }
                            else
                            {
                                this.hyperVClass.LoadHDsFromFile(virtualMachine);
                                virtualMachine.LoadObservableHdList();

                                if (interactive)
                                {
                                    // Added through the tree view's dispatcher because the bound
                                    // collection must change on the UI thread.
                                    this.vmTreeView.Dispatcher.Invoke(new Action(delegate
                                    {
                                        this.loadedVMs.Add(virtualMachine);
                                    }), new object[0]);
                                }
                                else
                                {
                                    this.loadedVMs.Add(virtualMachine);
                                }
                            }
                        }
                    }
                    Logger.message(at.ecz(690703755), ServiceEvent.General, string.Empty);

                    if (interactive)
                    {
                        // The empty-list label counts only usable machines, so 3 listed with 3
                        // corrupted shows it. The start button is enabled either way.
                        if (list.Count - corruptedCount == 0)
                        {
                            this.noVmsLabel.Dispatcher.Invoke(new Action(this.ShowNoLocalVmsLabel), new object[0]);
                        }
                        this.startBackupButton.Dispatcher.Invoke(new Action(delegate
                        {
                            this.startBackupButton.IsEnabled = true;
                        }), new object[0]);
                    }
                }
                catch (Exception ex)
                {
                    Logger.error(at.ecz(690703785) + ex.Message, ServiceEvent.General, string.Empty);
                }
            }
            else
            {
                try
                {
                    // Up to three attempts. Each failure closes the client, waits a second and
                    // reconnects with the stored host and port. The third failure is rethrown to
                    // the outer catch, which logs it and, in the window, shows a message box.
                    int retries = 3;
                    bool loaded = false;
                    Virtualization.HyperV.SerializableVirtualMachine[] remoteVms = null;
                    while (!loaded && retries > 0)
                    {
                        try
                        {
                            // The service issues the identifier. This window subscribes with it
                            // and adopts it as uniqueId, so status callbacks for this session pass
                            // the filter.
                            string uid = HyperVBackupWindow.serviceClient.GetUID(at.ecz(690701764));
                            HyperVBackupWindow.serviceClient.Subscribe(uid);
                            remoteVms = HyperVBackupWindow.serviceClient.ListVMs(uid);
                            bool lockTaken = false;
                            object lockObject = null;
                            try
                            {
                                Monitor.Enter(lockObject = HyperVBackupWindow.uniqueId, ref lockTaken);
                                HyperVBackupWindow.uniqueId = uid;
                            }
                            finally
                            {
                                if (lockTaken)
                                {
                                    Monitor.Exit(lockObject);
                                }
                            }
                            loaded = true;
                        }
                        catch
                        {
                            retries--;
                            if (retries == 0)
                            {
                                throw;
                            }
                            Logger.alert(at.ecz(690703863) + retries.ToString(), ServiceEvent.General, string.Empty);
                            try
                            {
                                HyperVBackupWindow.serviceClient.Close();
                            }
                            catch
                            {
                            }
                            Thread.Sleep(1000);
                            HyperVBackupWindow.serviceClient = this.serviceConnector.OpenServiceClient(this.GetHostName(), this.GetServicePort().ToString(), new InstanceContext(this), 1);
                        }
                    }

                    int corruptedCount = 0;
                    if (this.remoteMode)
                    {
                        foreach (Virtualization.HyperV.SerializableVirtualMachine serializableVirtualMachine in remoteVms)
                        {
                            if (serializableVirtualMachine.corrupted)
                            {
                                corruptedCount++;
                            }
                            else
                            {
                                // Service results are rebuilt field by field as local
                                // VirtualMachine and VirtualHD objects with fresh disk lists.
                                // Corrupted machines are counted and skipped, as in the local
                                // branch.
                                List<Virtualization.HyperV.VirtualHD> hdList = new List<Virtualization.HyperV.VirtualHD>();
                                ObservableCollection<Virtualization.HyperV.VirtualHD> observableCollection = new ObservableCollection<Virtualization.HyperV.VirtualHD>();
                                foreach (Virtualization.HyperV.VirtualHD sourceHD in serializableVirtualMachine.hdList)
                                {
                                    Virtualization.HyperV.VirtualHD virtualHD = new Virtualization.HyperV.VirtualHD();
                                    virtualHD.controllerNumber = sourceHD.controllerNumber;
                                    virtualHD.driveNumber = sourceHD.driveNumber;
                                    virtualHD.driveType = sourceHD.driveType;
                                    virtualHD.enabledForBackup = sourceHD.enabledForBackup;
                                    virtualHD.istanceID = sourceHD.istanceID;
                                    virtualHD.parent = sourceHD.parent;
                                    virtualHD.path = sourceHD.path;
                                    virtualHD.type = sourceHD.type;
                                    hdList.Add(virtualHD);
                                }
                                foreach (Virtualization.HyperV.VirtualHD sourceHD in serializableVirtualMachine.observableHdList)
                                {
                                    Virtualization.HyperV.VirtualHD virtualHD = new Virtualization.HyperV.VirtualHD();
                                    virtualHD.controllerNumber = sourceHD.controllerNumber;
                                    virtualHD.driveNumber = sourceHD.driveNumber;
                                    virtualHD.driveType = sourceHD.driveType;
                                    virtualHD.enabledForBackup = sourceHD.enabledForBackup;
                                    virtualHD.istanceID = sourceHD.istanceID;
                                    virtualHD.parent = sourceHD.parent;
                                    virtualHD.path = sourceHD.path;
                                    virtualHD.type = sourceHD.type;
                                    observableCollection.Add(virtualHD);
                                }
                                Virtualization.HyperV.VirtualMachine virtualMachine = new Virtualization.HyperV.VirtualMachine();
                                virtualMachine.backupEnabled = serializableVirtualMachine.backupEnabled;
                                virtualMachine.Description = serializableVirtualMachine.Description;
                                virtualMachine.generation = serializableVirtualMachine.generation;
                                virtualMachine.GUID = serializableVirtualMachine.GUID;
                                virtualMachine.hdList = hdList;
                                virtualMachine.Name = serializableVirtualMachine.Name;
                                virtualMachine.DirectorySafeName = serializableVirtualMachine.DirectorySafeName;
                                virtualMachine.observableHdList = observableCollection;
                                virtualMachine.PowerState = serializableVirtualMachine.PowerState;
                                virtualMachine.settingsPath = serializableVirtualMachine.settingsPath;
                                virtualMachine.snapshotPath = serializableVirtualMachine.snapshotPath;
                                virtualMachine.usedWMI = serializableVirtualMachine.usedWMI;
                                virtualMachine.XmlPath = serializableVirtualMachine.XmlPath;
                                virtualMachine.corrupted = false;
                                if (interactive)
                                {
                                    this.vmTreeView.Dispatcher.Invoke(new Action(delegate
                                    {
                                        this.loadedVMs.Add(virtualMachine);
                                    }), new object[0]);
                                }
                                else
                                {
                                    this.loadedVMs.Add(virtualMachine);
                                }
                                if (interactive)
                                {
                                    this.startBackupButton.Dispatcher.Invoke(new Action(delegate
                                    {
                                        this.startBackupButton.IsEnabled = true;
                                    }), new object[0]);
                                }
                            }
                        }
                    }
                    // Shows the empty label when every returned machine was corrupted or none came
                    // back.
                    if (remoteVms.Length - corruptedCount == 0)
                    {
                        this.noVmsLabel.Dispatcher.Invoke(new Action(this.ShowNoRemoteVmsLabel), new object[0]);
                    }
                }
                catch (Exception ex)
                {
                    Logger.error(Translator.GetTrad(at.ecz(690703364)) + at.ecz(690693969) + ex.Message, ServiceEvent.General, string.Empty);
                    if (interactive)
                    {
                        MessageBox.Show(at.ecz(690703431) + ex.Message);
                    }
                }
            }

            // The overlay is hidden on every path that reaches here, including after a failed
            // load.
            if (interactive)
            {
                this.loadingBorder.Dispatcher.Invoke(new Action(delegate
                {
                    this.loadingBorder.Visibility = Visibility.Hidden;
                }), new object[0]);
            }
            if (interactive)
            {
                this.loadingProgressBar.Dispatcher.Invoke(new Action(delegate
                {
                    this.loadingProgressBar.IsIndeterminate = false;
                }), new object[0]);
            }

            // In the settings editor the saved selection is reapplied after every load, so
            // reconnecting or refreshing restores it. Unlike the command-line run, only hard-disk
            // drives can be selected here.
            if (this.operation == OperationMode.EditSettings)
            {
                foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
                {
                    virtualMachine.backupEnabled = false;

                    foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.hdList)
                    {
                        virtualHD.enabledForBackup = false;
                    }

                    foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.observableHdList)
                    {
                        virtualHD.enabledForBackup = false;
                    }
                }
                IniFile iniFile = new IniFile(this.backupSetPath);
                string selectedItems = iniFile.IniReadLongValue(at.ecz(690701770) + (this.remoteMode ? this.GetHostName() : at.ecz(690693792)), at.ecz(690701315));

                foreach (string selectedItem in selectedItems.Split(new char[]
                {
                    '|'
                }))
                {
                    string[] itemParts = selectedItem.Split(new char[]
                    {
                        '.'
                    });

                    foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
                    {
                        if (virtualMachine.GUID == itemParts[0])
                        {
                            virtualMachine.backupEnabled = true;

                            if (itemParts.Length > 1)
                            {
                                foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.hdList)
                                {
                                    if (virtualHD.driveType == Virtualization.HyperV.VirtualHD.DriveType.HardDisk)
                                    {
                                        if (itemParts.Contains(this.EncodeDiskId(virtualHD.type.ToString() + at.ecz(690587408) + virtualHD.controllerNumber.ToString() + at.ecz(690587408) + virtualHD.driveNumber.ToString())))
                                        {
                                            virtualHD.enabledForBackup = true;
                                        }
                                    }
                                }

                                foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.observableHdList)
                                {
                                    if (virtualHD.driveType == Virtualization.HyperV.VirtualHD.DriveType.HardDisk)
                                    {
                                        if (itemParts.Contains(this.EncodeDiskId(virtualHD.type.ToString() + at.ecz(690587408) + virtualHD.controllerNumber.ToString() + at.ecz(690587408) + virtualHD.driveNumber.ToString())))
                                        {
                                            virtualHD.enabledForBackup = true;
                                        }
                                    }
                                }
                            }

                            break;
                        }
                    }
                }
                // Both calls run on the UI thread. The save button state depends on the new
                // selection, and refreshing the items makes the check boxes show it.
                this.saveSettingsButton.Dispatcher.Invoke(new Action(this.RefreshSaveButtonState), new object[0]);
                this.vmTreeView.Dispatcher.Invoke(new Action(this.RefreshTreeItems), new object[0]);
            }
        }

        /// <summary>
        /// The connector raises this off the UI thread while connecting, so the text from e.GetMessage()
        /// is put on the loading label through the dispatcher.
        /// </summary>
        private void ServiceConnector_StatusChanged(object sender, ServiceConnector.ServiceConnectionEventArgs e)
        {
            this.loadingLabel.Dispatcher.Invoke(new Action(delegate
            {
                this.loadingLabel.Content = e.GetMessage();
            }), new object[0]);
        }

        /// <summary>
        /// Performs one backup of the checked machines. Locally it hands them to backupVss.
        /// Remotely it obtains a token, starts the heartbeat and registers the selection with
        /// SetBackup. If the service reports it can write to the share in savedBackupPath, the
        /// service runs the backup while this thread pings it; otherwise every file is pulled
        /// through the file-stream client into choosenBackupPath, settings files are moved into
        /// place, old versions are pruned and the results are printed.
        /// </summary>
        private void RunBackup(bool interactive)
        {
            object lockObject = null;
            // Copy unless the interactive user chose otherwise; the command-line run always uses
            // Copy.
            VssBackupType vssBackupType = VssBackupType.Copy;

            if (!this.remoteMode)
            {
                HyperVBackupWindow.currentBackupType = BackupMethod.standard;
                Logger.message(at.ecz(690703456), ServiceEvent.General, string.Empty);
                try
                {
                    if (interactive)
                    {
                        this.copyOnlyRadio.Dispatcher.Invoke(new Action(delegate
                        {
                            // Checking fullBackupRadio selects Incremental; otherwise Copy is kept.
                            if (this.fullBackupRadio.IsChecked != null)
                            {
                                if ((bool)this.fullBackupRadio.IsChecked)
                                {
                                    Logger.alert(at.ecz(690701622), ServiceEvent.General, string.Empty);
                                    vssBackupType = VssBackupType.Incremental;
                                }
                            }
                        }), new object[0]);
                    }

                    // Only checked machines with at least one hard-disk drive are backed up; the
                    // others are named on the console with a reason.
                    List<Virtualization.HyperV.VirtualMachine> list = new List<Virtualization.HyperV.VirtualMachine>();
                    foreach (Virtualization.HyperV.VirtualMachine vm in this.loadedVMs)
                    {
                        if (vm.backupEnabled)
                        {
                            bool hasNoDisk = true;
                            foreach (Virtualization.HyperV.VirtualHD hd in vm.hdList)
                            {
                                if (hd.driveType == Virtualization.HyperV.VirtualHD.DriveType.HardDisk)
                                {
                                    hasNoDisk = false;
                                    break;
                                }
                            }

                            if (!hasNoDisk)
                                list.Add(vm);
                            else
                                Console.WriteLine(at.ecz(690693840) + vm.Name + at.ecz(690693969) + Translator.GetTrad(at.ecz(690703491)));
                        }
                    }

                    // A new identifier for this run, so only its own status events reach
                    // HandleStatus. It is released again once the engine returns.
                    HyperVBackupWindow.uniqueId = Logger.getUniqueID(at.ecz(690703522));
                    HyperVBackupWindow.backupVss.UID = HyperVBackupWindow.uniqueId;
                    Logger.StatusEvent -= this.Logger_StatusEvent;
                    Logger.StatusEvent += this.Logger_StatusEvent;
                    // Console totals start from zero for each local run.
                    this.fileCount = 0;
                    this.totalSize = 0L;
                    this.currentFileName = string.Empty;

                    if (this.backupsToKeep != -1)
                    {
                        HyperVBackupWindow.backupVss.backupToSave = this.backupsToKeep;
                    }

                    // Nothing is started when no machine qualified, but the summary still prints
                    // zero files.
                    if (list.Count > 0)
                    {
                        HyperVBackupWindow.backupVss.backupHyperV(list, this.choosenBackupPath, vssBackupType, new BackupGlobalSettings(GUI.HyperV, BackupLocation.local, BackupLocation.local));
                    }

                    Logger.killUniqueID(HyperVBackupWindow.uniqueId);

                    // Builds the list of finished top-level folders from the engine's map of paths
                    // to success. A folder counts as succeeded only if none of its files failed. A
                    // failure in a folder with two backslashes, such as p\q\r, also drops its
                    // parent p\q, and only folders with exactly one backslash are printed.
                    if (this.reportNewFolders)
                    {
                        List<string> succeededFolders = new List<string>();
                        List<string> failedFolders = new List<string>();
                        string folder = string.Empty;

                        foreach (string key in HyperVBackupWindow.backupVss.localBackupFileList.Keys)
                        {
                            folder = Path.GetDirectoryName(key);

                            if (HyperVBackupWindow.backupVss.localBackupFileList[key])
                            {
                                if (!succeededFolders.Contains(folder))
                                {
                                    succeededFolders.Add(folder);
                                }
                            }
                            else
                            {
                                if (!failedFolders.Contains(folder))
                                {
                                    failedFolders.Add(folder);
                                }
                            }
                        }

                        foreach (string failedFolder in failedFolders)
                        {
                            if (succeededFolders.Contains(failedFolder))
                            {
                                succeededFolders.Remove(failedFolder);
                            }

                            if (StringHelper.CountOccurence(failedFolder, '\\') == 2)
                            {
                                try
                                {
                                    succeededFolders.Remove(failedFolder.Substring(0, failedFolder.LastIndexOf('\\')));
                                }
                                catch
                                {
                                }
                            }
                        }

                        foreach (string succeededFolder in succeededFolders)
                        {
                            if (StringHelper.CountOccurence(succeededFolder, '\\') == 1)
                            {
                                // The printed path removes the local run's subfolder suffix from
                                // the target before joining the folder to it.
                                Console.WriteLine(at.ecz(690703573) + Path.Combine(this.choosenBackupPath.Replace(at.ecz(690702800), string.Empty), succeededFolder));
                            }
                        }
                    }

                    // Final totals: files completed and bytes, as counted by HandleStatus.
                    Console.WriteLine(at.ecz(690703554) + this.fileCount.ToString() + at.ecz(690694172) + this.totalSize.ToString());
                }
                catch (Exception ex)
                {
                    // A failure re-enables the start button in the window, or prints the message
                    // on the console, and is logged unless it came from an abort.
                    if (interactive)
                    {
                        this.startBackupButton.Dispatcher.Invoke(new Action(this.EnableStartButton), new object[0]);
                    }
                    if (!interactive)
                    {
                        Console.WriteLine(at.ecz(690693840) + ex.Message);
                    }

                    if (!HyperVBackupWindow.backupVss.aborted)
                    {
                        Logger.error(at.ecz(690703609) + ex.Message, ServiceEvent.General, string.Empty);
                    }

                    Logger.killUniqueID(HyperVBackupWindow.uniqueId);
                    return;
                }

                // The start button comes back after a local run that did not throw.
                if (interactive)
                {
                    this.startBackupButton.Dispatcher.Invoke(new Action(this.ReenableStartButton), new object[0]);
                }
                return;
            }

            // From here on the backup is remote.
            this.errorLog = new StringBuilder();
            // Reconnects below use the connected host and this window's callback context.
            this.backupHostName = this.GetHostName();
            if (this.instanceContext == null)
            {
                this.instanceContext = new InstanceContext(this);
            }
            string token = string.Empty;
            // Token handshake: the service's generated string and the seed bytes are combined by
            // CallServiceForToken, sent to GetToken, and the answer is decoded. The result is
            // passed to every later file call.
            this.serviceToken = HyperVBackupWindow.serviceClient.GenerateString();
            string seed = Encoding.Default.GetString(SeedBytesProvider.abyy());
            token = CommonLogic.Objects.Token.DecodeToken(HyperVBackupWindow.serviceClient.GetToken(CommonLogic.Objects.Token.CallServiceForToken(seed, this.serviceToken)));
            // The heartbeat starts before the token is checked, and sends one beat a minute until
            // heartbeatActive is cleared.
            this.heartbeatThread = new Thread(new ThreadStart(this.HeartbeatLoop));
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject = this.heartbeatLock, ref lockTaken);
                this.heartbeatActive = true;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
            this.heartbeatThread.SetApartmentState(ApartmentState.STA);
            this.heartbeatThread.IsBackground = true;
            this.heartbeatThread.Start();
            // Two token values are treated as a refusal and end the run: the heartbeat is stopped,
            // and outside the window an exception is thrown.
            if (token == at.ecz(690704159) || token == at.ecz(690722328))
            {
                Logger.message(at.ecz(690704131) + token, ServiceEvent.General, string.Empty);
                this.StopHeartbeat();
                if (interactive)
                {
                    Logger.error(Translator.GetTrad(at.ecz(690704167)), ServiceEvent.General, string.Empty);
                    this.startBackupButton.Dispatcher.Invoke(new Action(this.EnableStartButton), new object[0]);
                    return;
                }
                throw new Exception(Translator.GetTrad(at.ecz(690704167)));
            }

            // Two passes: the first sizes the array by checked machines and the second fills it. A
            // checked machine with no hard disk is reported and leaves its slot null at the end,
            // and vmCount ends as the number of slots actually filled.
            int vmCount = 0;

            foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
            {
                if (virtualMachine.backupEnabled)
                {
                    vmCount++;
                }
            }

            Virtualization.HyperV.VirtualMachine[] selectedVms = new Virtualization.HyperV.VirtualMachine[vmCount];
            vmCount = 0;

            foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
            {
                if (virtualMachine.backupEnabled)
                {
                    bool hasNoDisk = true;
                    foreach (Virtualization.HyperV.VirtualHD hd in virtualMachine.hdList)
                    {
                        if (hd.driveType == Virtualization.HyperV.VirtualHD.DriveType.HardDisk)
                        {
                            hasNoDisk = false;
                            break;
                        }
                    }

                    if (hasNoDisk)
                    {
                        Console.WriteLine(at.ecz(690693840) + virtualMachine.Name + at.ecz(690693969) + Translator.GetTrad(at.ecz(690703491)));
                    }
                    else
                    {
                        // Only enabled disks are copied, into fresh objects, so the service gets
                        // exactly the chosen disks and the tree's objects stay untouched.
                        int diskCount = 0;

                        foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.hdList)
                        {
                            if (virtualHD.enabledForBackup)
                            {
                                diskCount++;
                            }
                        }

                        Virtualization.HyperV.VirtualHD[] disks = new Virtualization.HyperV.VirtualHD[diskCount];
                        diskCount = 0;

                        foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.hdList)
                        {
                            if (virtualHD.enabledForBackup)
                            {
                                Virtualization.HyperV.VirtualHD diskCopy = new Virtualization.HyperV.VirtualHD();
                                diskCopy.controllerNumber = virtualHD.controllerNumber;
                                diskCopy.driveNumber = virtualHD.driveNumber;
                                diskCopy.driveType = virtualHD.driveType;
                                diskCopy.enabledForBackup = true;
                                diskCopy.istanceID = virtualHD.istanceID;
                                diskCopy.parent = virtualHD.parent;
                                diskCopy.path = virtualHD.path;
                                diskCopy.type = virtualHD.type;
                                disks[diskCount] = diskCopy;
                                diskCount++;
                            }
                        }

                        diskCount = 0;

                        foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.observableHdList)
                        {
                            if (virtualHD.enabledForBackup)
                            {
                                diskCount++;
                            }
                        }

                        Virtualization.HyperV.VirtualHD[] observableDisks = new Virtualization.HyperV.VirtualHD[diskCount];
                        diskCount = 0;

                        foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.observableHdList)
                        {
                            if (virtualHD.enabledForBackup)
                            {
                                Virtualization.HyperV.VirtualHD diskCopy = new Virtualization.HyperV.VirtualHD();
                                diskCopy.controllerNumber = virtualHD.controllerNumber;
                                diskCopy.driveNumber = virtualHD.driveNumber;
                                diskCopy.driveType = virtualHD.driveType;
                                diskCopy.enabledForBackup = true;
                                diskCopy.istanceID = virtualHD.istanceID;
                                diskCopy.parent = virtualHD.parent;
                                diskCopy.path = virtualHD.path;
                                diskCopy.type = virtualHD.type;
                                observableDisks[diskCount] = diskCopy;
                                diskCount++;
                            }
                        }

                        // The copy carries identity, settings and snapshot paths plus the chosen
                        // disks; this is what SetBackup receives.
                        Virtualization.HyperV.VirtualMachine vmCopy = new Virtualization.HyperV.VirtualMachine();
                        vmCopy.backupEnabled = true;
                        vmCopy.Description = virtualMachine.Description;
                        vmCopy.generation = virtualMachine.generation;
                        vmCopy.GUID = virtualMachine.GUID;
                        vmCopy.Name = virtualMachine.Name;
                        vmCopy.PowerState = virtualMachine.PowerState;
                        vmCopy.settingsPath = virtualMachine.settingsPath;
                        vmCopy.snapshotPath = virtualMachine.snapshotPath;
                        vmCopy.usedWMI = virtualMachine.usedWMI;
                        vmCopy.XmlPath = virtualMachine.XmlPath;
                        vmCopy.hdList = disks.ToList<Virtualization.HyperV.VirtualHD>();
                        vmCopy.observableHdList = new ObservableCollection<Virtualization.HyperV.VirtualHD>(observableDisks.ToList<Virtualization.HyperV.VirtualHD>());
                        selectedVms[vmCount] = vmCopy;
                        vmCount++;
                    }
                }
            }

            // No checked machine with a disk: print the notice, stop the heartbeat and close the
            // client.
            if (vmCount == 0)
            {
                Console.WriteLine(at.ecz(690704198));
                this.StopHeartbeat();

                try
                {
                    HyperVBackupWindow.serviceClient.Close();
                }
                catch
                {
                }

                return;
            }

            try
            {
                // SetBackup registers the selection and returns the guid that names this run in
                // every later file call.
                this.backupGuid = HyperVBackupWindow.serviceClient.SetBackup(selectedVms, HyperVBackupWindow.uniqueId);
            }
            catch (Exception ex)
            {
                Logger.error(at.ecz(690704248) + ex.Message, ServiceEvent.General, string.Empty);
                Console.WriteLine(at.ecz(690693840) + Translator.GetTrad(at.ecz(690704167)) + at.ecz(690693969) + ex.Message);
                this.StopHeartbeat();

                try
                {
                    HyperVBackupWindow.serviceClient.Close();
                }
                catch
                {
                }

                return;
            }

            // Only a share path is checked; any other path keeps ServiceLocal and leads to
            // streaming. The saved password is re-encrypted with the backup-set key before it is
            // sent, and an empty string is sent when there is none.
            ServiceRemotePathReachability serviceRemotePathReachability = ServiceRemotePathReachability.ServiceLocal;

            if (this.savedBackupPath != null && this.savedBackupPath.StartsWith(at.ecz(690612409)))
            {
                serviceRemotePathReachability = HyperVBackupWindow.serviceClient.CheckNetworkPathWithCreds(HyperVBackupWindow.uniqueId, this.savedBackupPath, this.savedUser, (this.savedPassword != null && this.savedPassword != string.Empty) ? PelvavioCryptoUtils.AES128_Encrypt(this.savedPassword, KeyCollector.RequestKey(KeyCollector.KeyType.BackupSet)) : string.Empty);
            }

            // When the service can write to the share itself, it runs the backup there. This
            // thread only pings every two seconds until remoteBackupRunning is cleared by an error
            // event, the VmCompleted countdown, an abort or a failed ping.
            if (serviceRemotePathReachability == ServiceRemotePathReachability.ReachableWrite)
            {
                HyperVBackupWindow.currentBackupType = BackupMethod.vss;
                // Set to the number of filled slots; each VmCompleted event takes one off.
                HyperVBackupWindow.remainingVms = vmCount;
                HyperVBackupWindow.serviceClient.StartLocalBackup(token, HyperVBackupWindow.uniqueId, this.backupsToKeep);
                HyperVBackupWindow.remoteBackupRunning = true;
                try
                {
                    while (HyperVBackupWindow.remoteBackupRunning)
                    {
                        HyperVBackupWindow.serviceClient.Ping();
                        Thread.Sleep(2000);
                    }
                }
                catch (Exception ex)
                {
                    HyperVBackupWindow.remoteBackupRunning = false;
                    Console.WriteLine(at.ecz(690693840) + ex.Message);
                }
                this.StopHeartbeat();
                return;
            }

            // Otherwise the service streams each file to this process, which writes it locally.
            HyperVBackupWindow.currentBackupType = BackupMethod.semaphore;
            bool lockTaken2 = false;
            try
            {
                Monitor.Enter(lockObject = this.currentBackupGuid, ref lockTaken2);
                this.currentBackupGuid = this.backupGuid;
            }
            finally
            {
                if (lockTaken2)
                {
                    Monitor.Exit(lockObject);
                }
            }
            string fileName = string.Empty;
            long fileSize = 0L;
            string status = string.Empty;
            string vmGuid = string.Empty;
            string fileDir = string.Empty;
            string vmName = string.Empty;
            Stream remoteStream = null;
            string targetPath = string.Empty;
            string fileId = string.Empty;
            bool checkFileResults = true;
            PathParser pathParser = new PathParser();

            // The file list is fetched over a fresh client, built with 20 passed to OpenServiceClient, and a new
            // subscription. An empty list ends the run with the nothing-to-do notice.
            try
            {
                HyperVBackupWindow.serviceClient.Close();
            }
            catch
            {
            }

            HyperVBackupWindow.serviceClient = this.serviceConnector.OpenServiceClient(this.backupHostName, this.GetServicePort().ToString(), new InstanceContext(this), 20);
            HyperVBackupWindow.serviceClient.Subscribe(HyperVBackupWindow.uniqueId);
            Virtualization.HyperV.SingleVMFileInfo[] fileList = HyperVBackupWindow.serviceClient.GetFileList(token, this.backupGuid);
            if (fileList == null || fileList.Length == 0)
            {
                this.StopHeartbeat();
                try
                {
                    HyperVBackupWindow.serviceClient.Close();
                }
                catch
                {
                }
                Console.WriteLine(at.ecz(690704198));
                return;
            }
            // Each VM's folder under the target, named through ValidateStringForPath, is passed to
            // CleanBackupFolder before any file arrives.
            foreach (Virtualization.HyperV.SingleVMFileInfo fileInfo in fileList)
            {
                Virtualization.HyperV.BackupCleaner.CleanBackupFolder(Path.Combine(this.choosenBackupPath, FSHelper.ValidateStringForPath(fileInfo.VMName)));
            }

            try
            {
                HyperVBackupWindow.serviceClient.Close();
            }
            catch
            {
            }

            // The client is rebuilt again with instanceContext and 1, and then the file-stream
            // client is created from the connected host and port.
            HyperVBackupWindow.serviceClient = this.serviceConnector.OpenServiceClient(this.backupHostName, this.GetServicePort().ToString(), this.instanceContext, 1);
            HyperVBackupWindow.serviceClient.Subscribe(HyperVBackupWindow.uniqueId);

            Virtualization.HyperV.ServiceFileStreamClient serviceFileStreamClient = this.serviceConnector.CreateFileStreamClient(this.GetHostName(), this.GetServicePort());
            List<Virtualization.HyperV.SingleVMFileInfo> files = fileList.OfType<Virtualization.HyperV.SingleVMFileInfo>().ToList<Virtualization.HyperV.SingleVMFileInfo>();
            // Entries inside a VM folder have their first separator after the folder name replaced
            // by a fixed text, and are run through pathParser.ParsePath. This puts them in the
            // form later compared with relativePath when a file completes.
            foreach (Virtualization.HyperV.SingleVMFileInfo fileInfo in files)
            {
                if (fileInfo.filePathAndName.StartsWith(FSHelper.ValidateStringForPath(fileInfo.VMName)))
                {
                    fileInfo.filePathAndName = pathParser.ParsePath(fileInfo.filePathAndName.Replace(FSHelper.ValidateStringForPath(fileInfo.VMName) + at.ecz(690612311), FSHelper.ValidateStringForPath(fileInfo.VMName) + at.ecz(690704271)));
                }
            }

            try
            {
                // The first file arrives together with its stream. If this call fails, the
                // heartbeat is stopped and the run ends.
                serviceFileStreamClient.GetNextFile(this.backupGuid, token, out fileName, out fileSize, out fileDir, out status, out vmGuid, out fileId, out vmName, out remoteStream);
            }
            catch (Exception ex)
            {
                Logger.error(at.ecz(690704314) + ex.Message, ServiceEvent.General, string.Empty);
                Console.WriteLine(at.ecz(690693840) + Translator.GetTrad(at.ecz(690704334)));

                try
                {
                    HyperVBackupWindow.serviceClient.Close();
                }
                catch
                {
                }

                bool lockTaken3 = false;
                try
                {
                    Monitor.Enter(lockObject = this.heartbeatLock, ref lockTaken3);
                    this.heartbeatActive = false;
                }
                finally
                {
                    if (lockTaken3)
                    {
                        Monitor.Exit(lockObject);
                    }
                }
                return;
            }
            // currentVmFile tracks the VM whose files are arriving. It starts at the first list
            // entry for the first file's VM and is marked successful until something fails.
            Virtualization.HyperV.SingleVMFileInfo currentVmFile = null;
            string relativePath = string.Empty;
            foreach (Virtualization.HyperV.SingleVMFileInfo fileInfo in files)
            {
                if (fileInfo.VMGUID == vmGuid)
                {
                    currentVmFile = fileInfo;
                    currentVmFile.success = true;
                    break;
                }
            }

            bool failed = false;
            HyperVBackupWindow.remotePaused = false;
            // Initial count 0 and maximum 1: WaitOne blocks until a release, and a release while
            // the count is already 1 throws SemaphoreFullException, which the callers ignore.
            HyperVBackupWindow.remoteStandardBackupPauseSemaphore = new Semaphore(0, 1);

            // A null stream skips the transfer and goes straight to the final checks.
            if (remoteStream != null)
            {
                // Runs until the service reports one of two final statuses; the value left in
                // status then decides success or failure.
                while (status != at.ecz(690704755) && status != at.ecz(690722328))
                {
                    // An abort is honoured before each new file.
                    if (HyperVBackupWindow.backupVss.aborted)
                    {
                        break;
                    }
                    // Placeholder stream so output is always assigned; the real file replaces it
                    // below.
                    Stream output = new MemoryStream();
                    // ProgressStream reports progress to ProgressStream_ProgressChanged.
                    // currentFileSize is set for each file so the percentage uses that file's own
                    // size.
                    ProgressStream progressStream = new ProgressStream(remoteStream);
                    this.currentFileSize = fileSize;
                    progressStream.setMsToWait(5000L);
                    progressStream.ProgressChanged += this.ProgressStream_ProgressChanged;

                    // Files with a certain ending go to a fixed path under the target with no
                    // subfolder; all others are placed by VM.
                    if (fileName.ToUpperInvariant().EndsWith(at.ecz(690703926)))
                    {
                        targetPath = pathParser.ParsePath(this.choosenBackupPath + at.ecz(690703929));
                        fileDir = string.Empty;
                    }
                    else
                    {
                        // When the VM changes, or for the first file, the first segment of fileDir
                        // is logged as the VM name and the new destination is logged as well.
                        // Either way pathParser.VM is updated before ParsePath builds the target.
                        if (pathParser.VM != null)
                        {
                            if (pathParser.VM != vmName)
                            {
                                Logger.message(fileDir.Substring(0, fileDir.IndexOf('\\')), ServiceEvent.VmName, HyperVBackupWindow.uniqueId);
                                pathParser.VM = vmName;
                                targetPath = pathParser.ParsePath(this.choosenBackupPath + at.ecz(690702800));
                                Logger.message(targetPath, ServiceEvent.VmDestination, HyperVBackupWindow.uniqueId);
                            }
                            else
                            {
                                pathParser.VM = vmName;
                                targetPath = pathParser.ParsePath(this.choosenBackupPath + at.ecz(690702800));
                            }
                        }
                        else
                        {
                            Logger.message(fileDir.Substring(0, fileDir.IndexOf('\\')), ServiceEvent.VmName, HyperVBackupWindow.uniqueId);
                            pathParser.VM = vmName;
                            targetPath = pathParser.ParsePath(this.choosenBackupPath + at.ecz(690702800));
                            Logger.message(targetPath, ServiceEvent.VmDestination, HyperVBackupWindow.uniqueId);
                        }

                        // Drops the VM segment: a fileDir of VM1\Disks\ becomes Disks\, which is
                        // then appended to the VM's target path.
                        fileDir = fileDir.Substring(fileDir.IndexOf('\\') + 1);
                    }

                    try
                    {
                        // The final path must resolve inside choosenBackupPath. A fileDir or name
                        // that climbs out with .. raises IOException, which fails the run here.
                        if (!HyperVBackupWindow.IsPathInsideFolder(this.choosenBackupPath, targetPath + fileDir + fileName))
                        {
                            throw new IOException("Invalid file path: " + fileDir + fileName);
                        }

                        if (!Directory.Exists(targetPath + fileDir))
                        {
                            Directory.CreateDirectory(targetPath + fileDir);
                        }

                        // FileMode.Create overwrites any file left from before.
                        output = new FileStream(targetPath + fileDir + fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be opened marks the VM failed and stops the whole
                        // transfer.
                        Logger.error(at.ecz(690703946) + ex.Message, ServiceEvent.General, string.Empty);
                        failed = true;
                        currentVmFile.success = false;
                        this.errorLog.AppendLine(ex.Message);
                        try
                        {
                            remoteStream.Close();
                        }
                        catch
                        {
                        }
                        break;
                    }
                    // FileStarted and TransferStarted feed the console lines that HandleStatus
                    // prints.
                    Logger.message(fileName, ServiceEvent.FileStarted, HyperVBackupWindow.uniqueId);
                    Logger.message(string.Empty, ServiceEvent.TransferStarted, HyperVBackupWindow.uniqueId);

                    try
                    {
                        try
                        {
                            long received = 0L;
                            // Chunks of 65,535 bytes; received counts the bytes read so far and is
                            // the offset passed to ResumeFile.
                            byte[] buffer = new byte[65535];
                            int read = progressStream.Read(buffer, 0, buffer.Length);
                            received = read;
                            // retries counts consecutive failures and is reset to 3 after every
                            // good chunk, so a transfer fails only after three failed attempts in
                            // a row.
                            int retries = 3;

                            while (retries > 0)
                            {
                                try
                                {
                                    // A negative count means the stream still has to be resumed.
                                    if (read < 0)
                                    {
                                        throw new IOException();
                                    }

                                    while (read > 0)
                                    {
                                        output.Write(buffer, 0, read);
                                        read = progressStream.Read(buffer, 0, buffer.Length);
                                        received += read;
                                        retries = 3;

                                        // A pause takes effect between chunks: the thread blocks
                                        // here until ResumeBackup or AbortBackup releases the
                                        // semaphore.
                                        if (HyperVBackupWindow.remotePaused)
                                        {
                                            HyperVBackupWindow.remoteStandardBackupPauseSemaphore.WaitOne();
                                        }

                                        // An abort becomes an exception, which the catch below
                                        // rethrows at once, leaving the copy loop.
                                        if (HyperVBackupWindow.backupVss.aborted)
                                        {
                                            throw new Exception(at.ecz(690695981));
                                        }
                                    }

                                    // A zero-byte read means end of stream and leaves both loops.
                                    retries = 0;
                                }
                                catch (Exception)
                                {
                                    // An abort is not retried.
                                    if (HyperVBackupWindow.backupVss.aborted)
                                    {
                                        throw;
                                    }

                                    retries--;

                                    if (retries < 1)
                                    {
                                        throw;
                                    }

                                    Logger.message(at.ecz(690704019) + retries.ToString() + at.ecz(690588139), ServiceEvent.General, string.Empty);

                                    // The last chunk is fetched again, so received goes back to
                                    // its start.
                                    if (read > 0)
                                    {
                                        received -= read;
                                    }
                                    read = -1;

                                    // Before resuming, the control client is pinged. If that
                                    // fails, it is rebuilt and resubscribed, with a two-second
                                    // wait if even that fails.
                                    try
                                    {
                                        HyperVBackupWindow.serviceClient.Ping();
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            HyperVBackupWindow.serviceClient = this.serviceConnector.OpenServiceClient(this.backupHostName, this.GetServicePort().ToString(), this.instanceContext, 1);
                                            HyperVBackupWindow.serviceClient.Subscribe(HyperVBackupWindow.uniqueId);
                                            Logger.message(at.ecz(690704064), ServiceEvent.General, string.Empty);
                                        }
                                        catch
                                        {
                                            Thread.Sleep(2000);
                                        }
                                    }

                                    try
                                    {
                                        // Rewinds the file to the byte offset in received, asks
                                        // the service to continue this file from there, wraps the
                                        // new stream for progress and reads its first chunk.
                                        output.Position = received;
                                        serviceFileStreamClient.ResumeFile(this.backupGuid, token, fileId, received, out remoteStream);
                                        progressStream = new ProgressStream(remoteStream);
                                        progressStream.setMsToWait(5000L);
                                        progressStream.ProgressChanged += this.ProgressStream_ProgressChanged;
                                        read = progressStream.Read(buffer, 0, buffer.Length);
                                        received += read;
                                        Logger.message(at.ecz(690704096), ServiceEvent.General, string.Empty);
                                    }
                                    catch
                                    {
                                        Thread.Sleep(2000);
                                    }
                                }
                            }

                            // Marks the list entry for this file. Files with the special ending
                            // are compared by name alone, and others by their path relative to the
                            // target. If this throws, checkFileResults turns off the final
                            // per-file check.
                            try
                            {
                                foreach (Virtualization.HyperV.SingleVMFileInfo fileInfo in files)
                                {
                                    if (fileName.EndsWith(at.ecz(690704643)))
                                    {
                                        relativePath = fileName;
                                    }
                                    else
                                    {
                                        relativePath = targetPath.Replace(this.choosenBackupPath, string.Empty) + fileDir + fileName;
                                    }

                                    if (fileInfo.filePathAndName == relativePath)
                                    {
                                        fileInfo.success = true;
                                        break;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                checkFileResults = false;
                                Logger.alert(at.ecz(690704694) + ex.Message, ServiceEvent.General, string.Empty);
                            }
                            // FileSize is logged before FileCompleted so HandleStatus has the size
                            // ready when it prints the completed line.
                            Logger.message(this.currentFileSize.ToString(), ServiceEvent.FileSize, HyperVBackupWindow.uniqueId);
                            Logger.message(fileName, ServiceEvent.FileCompleted, HyperVBackupWindow.uniqueId);
                        }
                        catch (Exception ex)
                        {
                            // After an abort the streams are closed, and continue returns to the
                            // loop head, whose abort check leaves the loop.
                            if (HyperVBackupWindow.backupVss.aborted)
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

                            // Any other error is logged with its inner exception, marks the VM
                            // failed and is rethrown. It therefore leaves RunBackup after the
                            // finally below closes both streams.
                            string errorText = ex.Message;

                            if (ex.InnerException != null)
                            {
                                errorText = errorText + at.ecz(690702179) + ex.InnerException;
                            }

                            Logger.error(fileName + at.ecz(690694172) + errorText, ServiceEvent.General, string.Empty);
                            failed = true;
                            currentVmFile.success = false;
                            this.errorLog.AppendLine(ex.Message);
                            throw;
                        }
                    }
                    finally
                    {
                        // Each close has its own try, so a failure closing one stream still closes
                        // the other.
                        try
                        {
                            output.Close();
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

                    // Fetches the next file; a failure here marks the VM failed and ends the
                    // transfer.
                    try
                    {
                        serviceFileStreamClient.GetNextFile(this.backupGuid, token, out fileName, out fileSize, out fileDir, out status, out vmGuid, out fileId, out vmName, out remoteStream);
                    }
                    catch (Exception ex)
                    {
                        Logger.error(at.ecz(690704314) + ex.Message, ServiceEvent.General, string.Empty);
                        Console.WriteLine(at.ecz(690693840) + Translator.GetTrad(at.ecz(690704334)));

                        failed = true;
                        currentVmFile.success = false;
                        this.errorLog.AppendLine(ex.Message);
                        break;
                    }

                    // When the next file belongs to another VM, VmCompleted is logged for the
                    // finished VM with its success or failure text, and tracking moves to the new
                    // VM. Entries with the special ending are skipped in this lookup.
                    foreach (Virtualization.HyperV.SingleVMFileInfo fileInfo in files)
                    {
                        if (!fileInfo.filePathAndName.EndsWith(at.ecz(690704643)) && fileInfo.VMGUID == vmGuid)
                        {
                            if (currentVmFile.VMGUID != fileInfo.VMGUID)
                            {
                                Logger.message(currentVmFile.VMName + (currentVmFile.success ? at.ecz(690704712) : at.ecz(690704710)), ServiceEvent.VmCompleted, HyperVBackupWindow.uniqueId);
                                currentVmFile = fileInfo;
                                currentVmFile.success = true;
                            }
                            break;
                        }
                    }
                }
            }

            // Ends the session: the client is closed and the heartbeat stopped, which
            // HeartbeatLoop notices after its current one-minute sleep.
            try
            {
                HyperVBackupWindow.serviceClient.Close();
            }
            catch
            {
            }
            bool lockTaken4 = false;
            try
            {
                Monitor.Enter(lockObject = this.heartbeatLock, ref lockTaken4);
                this.heartbeatActive = false;
            }
            finally
            {
                if (lockTaken4)
                {
                    Monitor.Exit(lockObject);
                }
            }
            // The last VM is reported here, because the loop reports a VM only when the next one
            // starts.
            if (!HyperVBackupWindow.backupVss.aborted)
            {
                Logger.message(currentVmFile.VMName + (currentVmFile.success ? at.ecz(690704712) : at.ecz(690704710)), ServiceEvent.VmCompleted, HyperVBackupWindow.uniqueId);
            }
            bool settingsMoved = false;

            try
            {
                // Settings files arrive in a staging folder and are moved into each VM's version
                // folder; an exception or an incomplete move both count as failure.
                settingsMoved = this.MoveSettingsFiles(this.choosenBackupPath, pathParser.GetCurrentTime(at.ecz(690704739)));
            }
            catch (Exception ex)
            {
                failed = true;
                Logger.error(at.ecz(690704786) + ex.Message, ServiceEvent.General, string.Empty);
                this.errorLog.AppendLine(ex.Message);
            }
            if (!settingsMoved)
            {
                failed = true;
            }
            // Any list entry never marked successful fails the run.
            if (checkFileResults)
            {
                foreach (Virtualization.HyperV.SingleVMFileInfo fileInfo in files)
                {
                    if (!fileInfo.success)
                    {
                        failed = true;
                        break;
                    }
                }
            }

            // A run that reached the final success status with no failure prunes old versions for
            // each moved settings file, keeping backupsToKeep, then prints the finished folders
            // and totals. An error here turns the run into a failure.
            if (status == at.ecz(690704755) && !failed)
            {
                try
                {
                    foreach (KeyValuePair<string, string> keyValuePair in this.movedSettingsFiles)
                    {
                        HyperVBackupWindow.backupVss.backupToSave = this.backupsToKeep;
                        HyperVBackupWindow.backupVss.DeleteOldBackups(this.choosenBackupPath, keyValuePair.Value, keyValuePair.Key);
                    }
                    // Same folder rules as in the local run, applied to the service's file list.
                    if (this.reportNewFolders)
                    {
                        List<string> succeededFolders = new List<string>();
                        List<string> failedFolders = new List<string>();
                        string folder = string.Empty;
                        foreach (Virtualization.HyperV.SingleVMFileInfo fileInfo in files)
                        {
                            folder = Path.GetDirectoryName(fileInfo.filePathAndName);
                            if (fileInfo.success)
                            {
                                if (!succeededFolders.Contains(folder))
                                {
                                    succeededFolders.Add(folder);
                                }
                            }
                            else if (!failedFolders.Contains(folder))
                            {
                                failedFolders.Add(folder);
                            }
                        }
                        foreach (string failedFolder in failedFolders)
                        {
                            if (succeededFolders.Contains(failedFolder))
                            {
                                succeededFolders.Remove(failedFolder);
                            }
                            if (StringHelper.CountOccurence(failedFolder, '\\') == 2)
                            {
                                try
                                {
                                    succeededFolders.Remove(failedFolder.Substring(0, failedFolder.LastIndexOf('\\')));
                                }
                                catch
                                {
                                }
                            }
                        }
                        foreach (string succeededFolder in succeededFolders)
                        {
                            if (StringHelper.CountOccurence(succeededFolder, '\\') == 1)
                            {
                                Console.WriteLine(at.ecz(690703573) + Path.Combine(this.choosenBackupPath, succeededFolder));
                            }
                        }
                    }
                    Console.WriteLine(at.ecz(690703554) + this.fileCount.ToString() + at.ecz(690694172) + this.totalSize.ToString());
                }
                catch (Exception ex)
                {
                    Logger.error(at.ecz(690704819) + ex.Message, ServiceEvent.General, string.Empty);
                    status = at.ecz(690722328);
                    failed = true;
                    this.errorLog.AppendLine(ex.Message);
                }
            }
            // On failure or abort, one status file is rewritten, replacing one fixed text with
            // another. It is the file beside the first settings file, in this run's version
            // folder, whose name without its last four characters is one of the run's VM GUIDs.
            if (status == at.ecz(690722328) || failed || HyperVBackupWindow.backupVss.aborted)
            {
                if (files.Count > 0)
                {
                    List<string> vmGuids = new List<string>();
                    foreach (Virtualization.HyperV.SingleVMFileInfo fileInfo in files)
                    {
                        if (!vmGuids.Contains(fileInfo.VMGUID))
                        {
                            vmGuids.Add(fileInfo.VMGUID);
                        }
                    }
                    string currentTime = pathParser.GetCurrentTime(at.ecz(690704739));
                    bool statusFileUpdated = false;
                    foreach (string vmFolder in Directory.GetDirectories(this.choosenBackupPath))
                    {
                        if (statusFileUpdated)
                        {
                            break;
                        }
                        string[] settingsFiles = null;
                        try
                        {
                            settingsFiles = Directory.GetFiles(Path.Combine(vmFolder, currentTime), at.ecz(690704837));
                        }
                        catch
                        {
                        }
                        if (settingsFiles != null)
                        {
                            foreach (string settingsFile in settingsFiles)
                            {
                                string settingsName = settingsFile.Substring(settingsFile.LastIndexOf('\\') + 1);
                                if (vmGuids.Contains(settingsName.Substring(0, settingsName.Length - 4)))
                                {
                                    string statusFile = settingsFile.Substring(0, settingsFile.LastIndexOf('\\')) + at.ecz(690704841);
                                    // A missing status file stops the scan of this folder's
                                    // settings files; other VM folders are still tried.
                                    if (!File.Exists(statusFile))
                                    {
                                        break;
                                    }
                                    StringBuilder stringBuilder = new StringBuilder();
                                    bool readFailed = false;
                                    try
                                    {
                                        using (StreamReader streamReader = new StreamReader(statusFile))
                                        {
                                            string content = streamReader.ReadToEnd();
                                            stringBuilder.Append(content.Replace(at.ecz(690704864), at.ecz(690704434)));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.alert(at.ecz(690704461) + ex.Message, ServiceEvent.General, string.Empty);
                                        readFailed = true;
                                    }
                                    if (!readFailed)
                                    {
                                        try
                                        {
                                            using (StreamWriter streamWriter = new StreamWriter(statusFile))
                                            {
                                                streamWriter.Write(stringBuilder.ToString());
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.alert(at.ecz(690704516) + ex.Message, ServiceEvent.General, string.Empty);
                                        }
                                    }
                                    statusFileUpdated = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Console verdict: aborted, the collected errors, or a generic failure text when
                // no error was recorded; the totals follow.
                if (HyperVBackupWindow.backupVss.aborted)
                {
                    Console.WriteLine(at.ecz(690701431) + Translator.GetTrad(at.ecz(690695997)));
                }
                else if (this.errorLog.Length > 0)
                {
                    Console.WriteLine(at.ecz(690693840) + this.errorLog.ToString());
                }
                else
                {
                    Console.WriteLine(at.ecz(690693840) + Translator.GetTrad(at.ecz(690695021)));
                }
                Console.WriteLine(at.ecz(690703554) + this.fileCount.ToString() + at.ecz(690694172) + this.totalSize.ToString());
            }
            // In the window, the start button comes back after a remote run that did not throw.
            if (interactive)
            {
                this.startBackupButton.Dispatcher.Invoke(new Action(this.ReenableStartButton), new object[0]);
            }
        }

        /// <summary>
        /// Tests whether path resolves inside folder after GetFullPath has removed . and ..
        /// segments. The base gets a trailing separator so C:\B does not accept C:\B2\x, the match
        /// ignores case, and an empty folder means the current directory. Example: folder C:\B and
        /// path C:\B\vm\..\..\x resolve to C:\B\ and C:\x, so the result is false.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? Directory.GetCurrentDirectory() : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves each settings file from the staging folder for versionSelected into the version
        /// folder of the VM that holds a settings file with the same GUID, and records each move in
        /// movedSettingsFiles. It returns true, deleting the staging folder, only when every file
        /// was moved; an empty staging folder also counts as complete. A missing staging folder
        /// makes Directory.GetFiles throw.
        /// </summary>
        private bool MoveSettingsFiles(string serverPath, string versionSelected)
        {
            this.movedSettingsFiles = new Dictionary<string, string>();
            string[] files = Directory.GetFiles(serverPath + at.ecz(690704604) + versionSelected, at.ecz(690704631));
            int movedCount = 0;

            foreach (string file in files)
            {
                string vmGuid = file.Substring(file.LastIndexOf('\\') + 1);
                // The length comes from the name before Replace, because vmGuid is reassigned only
                // after the whole expression: a 53-character name keeps the first 36 characters of
                // the replaced text.
                vmGuid = vmGuid.Replace(at.ecz(690704635), string.Empty).Substring(0, vmGuid.Length - 17);
                bool moved = false;

                foreach (string vmFolder in Directory.GetDirectories(serverPath))
                {
                    if (moved)
                    {
                        break;
                    }
                    string[] settingsFiles = null;

                    // VM folders without a subfolder for this version are skipped.
                    try
                    {
                        settingsFiles = Directory.GetFiles(Path.Combine(vmFolder, versionSelected), at.ecz(690704837));
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (string settingsFile in settingsFiles)
                    {
                        string settingsName = settingsFile.Substring(settingsFile.LastIndexOf('\\') + 1);

                        // A VM folder matches when one of its settings files, minus its last four
                        // characters, equals the GUID.
                        if (string.Compare(vmGuid, settingsName.Substring(0, settingsName.Length - 4)) == 0)
                        {
                            File.Move(file, vmFolder + at.ecz(690612311) + versionSelected + at.ecz(690705175));
                            moved = true;
                            movedCount++;
                            this.movedSettingsFiles.Add(vmFolder + at.ecz(690612311) + versionSelected + at.ecz(690705175), vmFolder.Substring(vmFolder.LastIndexOf('\\') + 1));
                            break;
                        }
                    }
                }
            }

            if (movedCount == files.Length)
            {
                FSHelper.SafeDeleteDirectory(serverPath + at.ecz(690705167), true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Raised by ProgressStream while a file is read. A pause through backupVss.paused blocks
        /// this thread on backupVss.pauseSemaphore until ResumeBackup or AbortBackup releases it,
        /// and an abort closes the stream so the next read fails. Progress is a whole percent of
        /// currentFileSize by integer division: 3,000,000 of 12,000,000 bytes gives 25. A zero size
        /// throws, which is caught and reports 0.
        /// </summary>
        private void ProgressStream_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (HyperVBackupWindow.backupVss.paused)
            {
                Logger.message(string.Empty, ServiceEvent.Paused, HyperVBackupWindow.uniqueId);
                HyperVBackupWindow.backupVss.pauseSemaphore.WaitOne();
                HyperVBackupWindow.backupVss.paused = false;
                Logger.message(string.Empty, ServiceEvent.Resumed, HyperVBackupWindow.uniqueId);
            }

            if (HyperVBackupWindow.backupVss.aborted)
            {
                ((ProgressStream)sender).Close();
                return;
            }
            ProgressStream progressStream = (ProgressStream)sender;
            double progress = 0.0;

            try
            {
                progress = (double)(progressStream.Position * 100L / this.currentFileSize);
            }
            catch
            {
            }
            Logger.triggerEvent(ServiceEvent.Progress, HyperVBackupWindow.uniqueId, string.Empty, progress);
        }

        /// <summary>
        /// Runs on the watcher's thread for each new matching file, and takes the same lock as the
        /// polling loop before scanning.
        /// </summary>
        private static void ControlFileCreated(object sender, FileSystemEventArgs e)
        {
            object lockObject = null;

            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObject = HyperVBackupWindow.fileWatchLock, ref lockTaken);
                HyperVBackupWindow.CheckControlFiles();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

        /// <summary>
        /// Reads every matching file in localDirectory and acts on which of three endings are
        /// present: abort, pause or resume. Each file is deleted as it is handled, so it takes
        /// effect only once.
        /// </summary>
        private static void CheckControlFiles()
        {
            bool resumeRequested = false;
            bool abortRequested = false;
            bool pauseRequested = false;
            string[] files = Directory.GetFiles(HyperVBackupWindow.localDirectory, at.ecz(690694609));
            foreach (string file in files)
            {
                if (file.EndsWith(at.ecz(690694528)))
                {
                    abortRequested = true;
                }
                if (file.EndsWith(at.ecz(690694576)))
                {
                    resumeRequested = true;
                }
                if (file.EndsWith(at.ecz(690694561)))
                {
                    pauseRequested = true;
                }
            }

            // Abort deletes all three files first. The pause and resume flags from this scan still
            // hold, so their branches below also run.
            if (abortRequested)
            {
                HyperVBackupWindow.DeleteControlFile(at.ecz(690694528));
                HyperVBackupWindow.DeleteControlFile(at.ecz(690694576));
                HyperVBackupWindow.DeleteControlFile(at.ecz(690694561));
                HyperVBackupWindow.AbortBackup();
            }

            // Pause and resume seen in the same scan cancel out: both files are deleted and
            // nothing else happens.
            if (pauseRequested)
            {
                if (resumeRequested)
                {
                    HyperVBackupWindow.DeleteControlFile(at.ecz(690694576));
                    HyperVBackupWindow.DeleteControlFile(at.ecz(690694561));
                    return;
                }

                HyperVBackupWindow.DeleteControlFile(at.ecz(690694561));
                HyperVBackupWindow.PauseBackup();
            }

            if (resumeRequested)
            {
                HyperVBackupWindow.DeleteControlFile(at.ecz(690694576));
                HyperVBackupWindow.ResumeBackup();
            }
        }

        /// <summary>
        /// Pauses in the way the current run supports; errors from the flag or the service call are
        /// ignored.
        /// </summary>
        private static void PauseBackup()
        {
            switch (HyperVBackupWindow.currentBackupType)
            {
                case BackupMethod.standard:
                    try
                    {
                        HyperVBackupWindow.backupVss.paused = true;
                    }
                    catch
                    {
                    }
                    break;
                case BackupMethod.vss:
                    try
                    {
                        HyperVBackupWindow.serviceClient.PauseLocalBackup(HyperVBackupWindow.uniqueId);
                    }
                    catch
                    {
                    }
                    break;
                case BackupMethod.semaphore:
                    Logger.message(string.Empty, ServiceEvent.Paused, HyperVBackupWindow.uniqueId);
                    HyperVBackupWindow.remotePaused = true;
                    break;
            }
        }

        /// <summary>
        /// Undoes PauseBackup for the current run: it releases the engine's semaphore, asks the
        /// service, or clears remotePaused and releases the streaming semaphore. A release with
        /// nothing to release throws, which is ignored.
        /// </summary>
        private static void ResumeBackup()
        {
            switch (HyperVBackupWindow.currentBackupType)
            {
                case BackupMethod.standard:
                    try
                    {
                        HyperVBackupWindow.backupVss.pauseSemaphore.Release();
                    }
                    catch
                    {
                    }
                    break;
                case BackupMethod.vss:
                    try
                    {
                        HyperVBackupWindow.serviceClient.ResumeLocalBackup(HyperVBackupWindow.uniqueId);
                    }
                    catch
                    {
                    }
                    break;
                case BackupMethod.semaphore:
                    HyperVBackupWindow.remotePaused = false;
                    try
                    {
                        HyperVBackupWindow.remoteStandardBackupPauseSemaphore.Release();
                    }
                    catch
                    {
                    }
                    Logger.message(string.Empty, ServiceEvent.Resumed, HyperVBackupWindow.uniqueId);
                    break;
            }
        }

        /// <summary>
        /// Stops the current run. In standard and semaphore modes the aborted flag is set and the
        /// pause semaphore released, so a thread blocked in a pause wakes and sees the abort. In
        /// vss mode the ping loop is ended and the service is asked to abort.
        /// </summary>
        private static void AbortBackup()
        {
            switch (HyperVBackupWindow.currentBackupType)
            {
                case BackupMethod.standard:
                    try
                    {
                        HyperVBackupWindow.backupVss.aborted = true;
                        try
                        {
                            HyperVBackupWindow.backupVss.pauseSemaphore.Release();
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                    }
                    break;
                case BackupMethod.vss:
                    try
                    {
                        HyperVBackupWindow.remoteBackupRunning = false;
                        HyperVBackupWindow.serviceClient.AbortLocalBackup(HyperVBackupWindow.uniqueId);
                    }
                    catch
                    {
                    }
                    break;
                case BackupMethod.semaphore:
                    HyperVBackupWindow.backupVss.aborted = true;
                    HyperVBackupWindow.remotePaused = false;
                    try
                    {
                        HyperVBackupWindow.remoteStandardBackupPauseSemaphore.Release();
                    }
                    catch
                    {
                    }
                    break;
            }
        }

        /// <summary>
        /// Errors, such as the file already being gone, are ignored.
        /// </summary>
        private static void DeleteControlFile(string fileName)
        {
            try
            {
                File.Delete(HyperVBackupWindow.localDirectory + at.ecz(690612311) + fileName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logger events from other runs or sessions are ignored.
        /// </summary>
        private void Logger_StatusEvent(object sender, Logger.StatusEventArgs e)
        {
            if (e.IdString == HyperVBackupWindow.uniqueId)
            {
                this.HandleStatus(e);
            }
        }

        /// <summary>
        /// Renders one status for this run: on the console in command-line mode, and on the
        /// window's controls otherwise. It also keeps the console counters, and ends the
        /// service-driven ping loop on Error or when the last VmCompleted arrives. Any exception
        /// while handling is logged, not thrown.
        /// </summary>
        private void HandleStatus(Logger.StatusEventArgs a)
        {
            try
            {
                switch (a.Status)
                {
                    case ServiceEvent.General:
                        Logger.message(at.ecz(690705185) + a.ErrorText, ServiceEvent.General, string.Empty);
                        break;
                    case ServiceEvent.Status:
                        {
                            if (this.consoleMode)
                            {
                                Console.WriteLine(at.ecz(690701431) + Translator.GetTrad(a.ErrorText));
                            }
                            else
                            {
                                this.statusLabel.Dispatcher.BeginInvoke(new Action(delegate
                                {
                                    this.statusLabel.Content = Translator.GetTrad(a.ErrorText);
                                }), new object[0]);
                            }

                            break;
                        }
                    case ServiceEvent.Progress:
                        {
                            if (this.consoleMode)
                            {
                                // Progress line: files done, bytes done, current file name and
                                // percent.
                                Console.WriteLine(at.ecz(690705237) + this.fileCount.ToString() + at.ecz(690694172) + this.totalSize.ToString() + at.ecz(690694172) + this.currentFileName + at.ecz(690694172) + a.Progress.ToString());
                            }
                            else
                            {
                                this.backupProgressBar.Dispatcher.BeginInvoke(new Action(delegate
                                {
                                    this.backupProgressBar.Value = a.Progress;
                                }), new object[0]);
                            }
                            break;
                        }
                    case ServiceEvent.Error:
                        // An error ends a service-driven run's ping loop.
                        HyperVBackupWindow.remoteBackupRunning = false;
                        if (this.consoleMode)
                        {
                            Console.WriteLine(at.ecz(690693840) + Translator.GetTrad(a.ErrorText));
                        }
                        else
                        {
                            MessageBox.Show(at.ecz(690705228) + Translator.GetTrad(a.ErrorText));
                        }
                        // The fixed text depends on the mode, and the error text follows it in
                        // both.
                        Logger.error((this.consoleMode ? at.ecz(690705255) : at.ecz(690705266)) + Translator.GetTrad(a.ErrorText), ServiceEvent.General, string.Empty);
                        break;
                    case ServiceEvent.FileCompleted:
                        {
                            if (this.consoleMode)
                            {
                                // The line is printed with the old count, then fileCount goes up,
                                // then the name is printed with the size from the preceding
                                // FileSize event.
                                Console.WriteLine(at.ecz(690705237) + this.fileCount.ToString() + at.ecz(690694172) + this.totalSize.ToString() + at.ecz(690694172) + this.currentFileName + at.ecz(690705301));
                                this.fileCount++;
                                Console.WriteLine(at.ecz(690705304) + a.ErrorText + at.ecz(690694172) + this.lastFileSize);
                            }
                            break;
                        }
                    case ServiceEvent.Notice:
                        {
                            if (this.consoleMode)
                            {
                                Console.WriteLine(at.ecz(690705333) + Translator.GetTrad(a.ErrorText));
                            }

                            break;
                        }
                    case ServiceEvent.FileSize:
                        {
                            if (this.consoleMode)
                            {
                                // Sizes that are not numbers are ignored and leave totalSize
                                // unchanged.
                                try
                                {
                                    this.lastFileSize = a.ErrorText;
                                    this.totalSize += Convert.ToInt64(a.ErrorText);
                                }
                                catch
                                {
                                }
                            }

                            break;
                        }
                    case ServiceEvent.FileStarted:
                        {
                            if (this.consoleMode)
                            {
                                this.currentFileName = a.ErrorText;
                            }

                            break;
                        }
                    case ServiceEvent.TransferStarted:
                        {
                            if (this.consoleMode)
                            {
                                Console.WriteLine(at.ecz(690705237) + this.fileCount.ToString() + at.ecz(690694172) + this.totalSize.ToString() + at.ecz(690694172) + this.currentFileName + at.ecz(690705325));
                            }

                            break;
                        }
                    case ServiceEvent.Paused:
                        {
                            if (this.consoleMode)
                            {
                                Console.WriteLine(at.ecz(690705366));
                            }

                            break;
                        }
                    case ServiceEvent.Resumed:
                        {
                            if (this.consoleMode)
                            {
                                Console.WriteLine(at.ecz(690705346));
                            }
                            break;
                        }
                    case ServiceEvent.Interrupted:
                        {
                            if (this.consoleMode)
                            {
                                Console.WriteLine(at.ecz(690705407));
                            }
                            break;
                        }
                    case ServiceEvent.VmName:
                        {
                            if (this.consoleMode)
                            {
                                this.currentVmName = a.ErrorText;
                            }

                            break;
                        }
                    case ServiceEvent.VmDestination:
                        {
                            if (this.consoleMode)
                            {
                                Console.WriteLine(at.ecz(690704916) + this.currentVmName + at.ecz(690694172) + a.ErrorText);
                            }

                            break;
                        }
                    case ServiceEvent.VmCompleted:
                        {
                            // Counts down the VMs of a service-driven run, and the ping loop in
                            // RunBackup stops at zero or below. Streaming runs also send this
                            // event, which then only moves the counter.
                            HyperVBackupWindow.remainingVms -= 1;
                            if (HyperVBackupWindow.remainingVms <= 0)
                            {
                                HyperVBackupWindow.remoteBackupRunning = false;
                            }
                            if (this.consoleMode)
                            {
                                Console.WriteLine(at.ecz(690704896) + a.ErrorText);
                            }
                            break;
                        }
                    case ServiceEvent.BackupFailed:
                        {
                            if (this.consoleMode)
                            {
                                Console.WriteLine(at.ecz(690704896) + Translator.GetTrad(a.ErrorText));
                            }
                            else
                            {
                                MessageBox.Show(Translator.GetTrad(at.ecz(690704167)), Translator.GetTrad(at.ecz(690695021)), MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                            break;
                        }
                    // Unknown events are logged with their identifier.
                    default:
                        Logger.alert(at.ecz(690704953) + a.Status.ToString() + at.ecz(690704989) + a.IdString, ServiceEvent.General, string.Empty);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.error(at.ecz(690704963) + ex.Message, ServiceEvent.General, string.Empty);
            }
        }

        /// <summary>
        /// Credentials apply only to share paths, so the button is enabled only when the path
        /// starts with the share prefix and has something after those two characters.
        /// </summary>
        private void UpdateCredentialsButton()
        {
            if (this.backupPathTextBox.Text.StartsWith(at.ecz(690612409)) && this.backupPathTextBox.Text.Length > 2)
            {
                this.credentialsButton.IsEnabled = true;
                return;
            }
            this.credentialsButton.IsEnabled = false;
        }

        /// <summary>
        /// The button is disabled first so a second click cannot start a second run, and RunBackup
        /// re-enables it. The backup runs on a background STA thread, which does not keep the
        /// process alive.
        /// </summary>
        private void StartBackupButton_Click(object sender, RoutedEventArgs e)
        {
            this.startBackupButton.IsEnabled = false;
            this.InitializeWorkerThreads();
            this.backupThread.SetApartmentState(ApartmentState.STA);
            this.backupThread.IsBackground = true;
            this.backupThread.Start();
        }

        /// <summary>
        /// Clears the list and starts a load, on a new background thread when async is set or on
        /// this thread otherwise. requestedHostName is set only in remote mode.
        /// </summary>
        private void StartLoadingVirtualMachines(bool async, string hostName, string portNo)
        {
            this.loadedVMs.Clear();
            this.InitializeWorkerThreads();

            if (this.remoteMode)
            {
                this.requestedHostName = hostName;
            }

            if (async)
            {
                this.loadVmsThread.SetApartmentState(ApartmentState.STA);
                this.loadVmsThread.IsBackground = true;
                this.loadVmsThread.Start();
                return;
            }
            this.LoadVirtualMachines(false);
        }

        /// <summary>
        /// A host name that is one of this machine's own addresses switches to local mode first, so
        /// the load reads the local host instead of connecting to the service.
        /// </summary>
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.remoteMode && NetworkHelper.IsLocalIpAddress(this.hostNameTextBox.Text))
            {
                this.localHostRadio.IsChecked = new bool?(true);
            }
            this.StartLoadingVirtualMachines(true, this.hostNameTextBox.Text, string.Empty);
        }

        /// <summary>
        /// Service callback. With UseSynchronizationContext off it arrives on a WCF thread, so the
        /// logging is posted to the captured context instead of running here.
        /// </summary>
        public void NotifyStatus(string text)
        {
            SendOrPostCallback d = delegate (object state)
            {
                Logger.message(at.ecz(690701673) + text, ServiceEvent.General, string.Empty);
            };
            this.syncContext.Post(d, HyperVBackupWindow.uniqueId);
        }

        /// <summary>
        /// Same pattern as NotifyStatus, logged as an alert.
        /// </summary>
        public void NotifyAlert(string text)
        {
            SendOrPostCallback d = delegate (object state)
            {
                Logger.alert(at.ecz(690701710) + text, ServiceEvent.General, string.Empty);
            };
            this.syncContext.Post(d, HyperVBackupWindow.uniqueId);
        }

        /// <summary>
        /// Same pattern as NotifyStatus, logged as an error.
        /// </summary>
        public void NotifyError(string text)
        {
            SendOrPostCallback d = delegate (object state)
            {
                Logger.error(at.ecz(690701729) + text, ServiceEvent.General, string.Empty);
            };
            this.syncContext.Post(d, HyperVBackupWindow.uniqueId);
        }

        /// <summary>
        /// Status for this session is handled at once, on the callback thread, through
        /// HandleStatus, and events for other identifiers are dropped. An empty callback is then
        /// posted to the captured context.
        /// </summary>
        public void NotifyEvent(ServiceEvent status, string id = "", string text = "", float progr = 0f)
        {
            if (id == HyperVBackupWindow.uniqueId)
            {
                this.HandleStatus(new Logger.StatusEventArgs(status, progr, id, text));
                if (HyperVBackupWindow.emptyCallback == null)
                {
                    HyperVBackupWindow.emptyCallback = new SendOrPostCallback(HyperVBackupWindow.IgnoreCallback);
                }
                SendOrPostCallback d = HyperVBackupWindow.emptyCallback;
                this.syncContext.Post(d, HyperVBackupWindow.uniqueId);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Writes the selection and options to the section for this host and then shuts the
        /// application down. value holds VM GUIDs with their encoded disk IDs, and value2 the same
        /// with VM names in place of GUIDs. Remote sections also get the port, the flag for the
        /// port box's default text, and the hash of the selection that the command-line run checks
        /// before it starts.
        /// </summary>
        private void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            bool anySelected = false;

            foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
            {
                if (virtualMachine.backupEnabled)
                {
                    anySelected = true;
                    break;
                }
            }

            // Nothing is written unless at least one machine is checked.
            if (!anySelected)
            {
                MessageBox.Show(Translator.GetTrad(at.ecz(690705040)));
                return;
            }

            string value = string.Empty;
            string value2 = string.Empty;
            bool first = true;

            foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
            {
                if (virtualMachine.backupEnabled)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        value += at.ecz(690694172);
                        value2 += at.ecz(690694172);
                    }

                    value += virtualMachine.GUID;
                    value2 += virtualMachine.Name;

                    // Only checked hard-disk drives from the displayed list are written.
                    foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.observableHdList)
                    {
                        if (virtualHD.enabledForBackup && virtualHD.driveType == Virtualization.HyperV.VirtualHD.DriveType.HardDisk)
                        {
                            string diskId = at.ecz(690586566) + this.EncodeDiskId(virtualHD.type.ToString() + at.ecz(690587408) + virtualHD.controllerNumber.ToString() + at.ecz(690587408) + virtualHD.driveNumber.ToString());
                            value += diskId;
                            value2 += diskId;
                        }
                    }
                }
            }

            // Credentials are kept only for share paths; any other path is saved as using the
            // current account.
            if (!this.backupPathTextBox.Text.StartsWith(at.ecz(690612409)))
            {
                this.SetUseCurrentUser(true);
            }

            IniFile iniFile = new IniFile(this.backupSetPath);
            string section = at.ecz(690693792);

            if (this.remoteMode)
            {
                section = this.GetHostName();
                iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690701388), this.GetServicePort().ToString());

                // The flag is set when the port box holds its placeholder text or is empty.
                if (this.portTextBox.Text.ToUpperInvariant() == at.ecz(690705104) || this.portTextBox.Text.Length == 0)
                {
                    iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690703354), at.ecz(690588235));
                }
                else
                {
                    iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690703354), at.ecz(690611140));
                }

                // Hex SHA-512 of the AES-encrypted selection. The command-line run recomputes it
                // and refuses to start if the stored selection no longer matches.
                iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690701330), StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(value, KeyCollector.RequestKey(KeyCollector.KeyType.BackupSet)))));
            }

            iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690701315), value);
            iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690705115), value2);
            iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690702320), this.choosenBackupPath);
            bool? isChecked = this.compressCheckBox.IsChecked;
            iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690701395), (isChecked.GetValueOrDefault() && isChecked != null) ? at.ecz(690588235) : at.ecz(690611140));
            iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690701854), this.GetCredentialDomain());
            iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690701834), this.GetCredentialUser());

            // An empty password is stored as empty text rather than encrypted.
            string encryptedPassword = string.Empty;

            if (this.GetCredentialPassword().Length > 0)
            {
                encryptedPassword = PelvavioCryptoUtils.AES128_Encrypt(this.GetCredentialPassword(), KeyCollector.RequestKey(KeyCollector.KeyType.Credentials));
            }

            iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690701856), encryptedPassword);
            iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690702305), this.GetUseCurrentUser() ? at.ecz(690588235) : at.ecz(690611140));
            iniFile.IniWriteValue(at.ecz(690701804) + section, at.ecz(690702625), this.versionsText.Text);
            // Saving ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Replaces two fixed texts in a disk ID with others. Saving and matching both pass the
        /// same triple through it, so the stored and computed IDs agree.
        /// </summary>
        private string EncodeDiskId(string value)
        {
            return value.Replace(at.ecz(690694172), at.ecz(690705142)).Replace(at.ecz(690586566), at.ecz(690705125));
        }

        /// <summary>
        /// Save is enabled only with a non-empty target path and at least one checked machine.
        /// </summary>
        private void UpdateSaveButton()
        {
            if (this.choosenBackupPath == null)
            {
                this.saveSettingsButton.IsEnabled = false;
                return;
            }

            bool anySelected = false;

            foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
            {
                if (virtualMachine.backupEnabled)
                {
                    anySelected = true;
                    break;
                }
            }

            if (anySelected && this.choosenBackupPath.Length > 0)
            {
                this.saveSettingsButton.IsEnabled = true;
                return;
            }

            this.saveSettingsButton.IsEnabled = false;
        }

        /// <summary>
        /// Items.Refresh recreates the tree's containers, which loses expansion and selection, so
        /// both are recorded by VM GUID first and put back afterwards. Items whose containers have
        /// not been generated are skipped both times.
        /// </summary>
        private void RefreshTreeView()
        {
            string selectedGuid = string.Empty;
            List<VmTreeItemState> states = new List<VmTreeItemState>();

            for (int i = 0; i < this.vmTreeView.Items.Count; i++)
            {
                TreeViewItem item = (TreeViewItem)this.vmTreeView.ItemContainerGenerator.ContainerFromIndex(i);
                if (item == null)
                {
                    continue;
                }
                string guid = ((Virtualization.HyperV.VirtualMachine)item.DataContext).GUID;
                states.Add(new VmTreeItemState(guid, item.IsExpanded));
                if (item.IsSelected)
                {
                    selectedGuid = guid;
                }
            }

            this.vmTreeView.Items.Refresh();

            for (int i = 0; i < this.vmTreeView.Items.Count; i++)
            {
                TreeViewItem item = (TreeViewItem)this.vmTreeView.ItemContainerGenerator.ContainerFromIndex(i);
                if (item == null)
                {
                    continue;
                }
                Virtualization.HyperV.VirtualMachine virtualMachine = (Virtualization.HyperV.VirtualMachine)item.DataContext;
                if (virtualMachine.GUID == selectedGuid)
                {
                    item.IsSelected = true;
                }
                foreach (VmTreeItemState state in states)
                {
                    if (state.aerh() == virtualMachine.GUID)
                    {
                        if (state.aerj())
                        {
                            item.IsExpanded = true;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens CredentialsDialog for this host's section and the current path, pre-filled with
        /// the stored values. When anlh is set after it closes, anmq() decides: false takes the
        /// dialog's domain, user and password and turns off the current account, while true clears
        /// them and uses the current account. Otherwise nothing changes.
        /// </summary>
        private void CredentialsButton_Click(object sender, RoutedEventArgs e)
        {
            string serverConnectionId = at.ecz(690693792);
            if (this.remoteMode)
            {
                serverConnectionId = this.hostNameTextBox.Text;
            }
            CredentialsDialog credentialsDialog = new CredentialsDialog(at.ecz(690701804) + serverConnectionId, this.backupPathTextBox.Text);
            if (this.GetCredentialDomain() != null)
            {
                credentialsDialog.anmp(this.GetCredentialDomain());
            }

            if (this.GetCredentialUser() != null)
            {
                credentialsDialog.anml(this.GetCredentialUser());
            }

            if (this.GetCredentialPassword() != null)
            {
                credentialsDialog.anmn(this.GetCredentialPassword());
            }

            credentialsDialog.anmr(this.GetUseCurrentUser());
            credentialsDialog.Owner = this;
            credentialsDialog.ShowDialog();

            if (credentialsDialog.anlh)
            {
                if (!credentialsDialog.anmq())
                {
                    this.SetCredentialDomain(credentialsDialog.anmo());
                    this.SetCredentialUser(credentialsDialog.anmk());
                    this.SetCredentialPassword(credentialsDialog.anmm());
                    this.SetUseCurrentUser(false);
                    return;
                }
                this.SetCredentialDomain(string.Empty);
                this.SetCredentialUser(string.Empty);
                this.SetCredentialPassword(string.Empty);
                this.SetUseCurrentUser(true);
            }
        }

        /// <summary>
        /// Shows the host row, pushes the content down to 62 pixels and empties the list, since the
        /// machines shown came from the other source.
        /// </summary>
        private void RemoteHostRadio_Checked(object sender, RoutedEventArgs e)
        {
            this.remoteMode = true;
            this.contentGrid.Margin = new Thickness(0.0, 62.0, 0.0, 0.0);
            this.remoteHostPanel.Visibility = Visibility.Visible;
            this.loadedVMs.Clear();
            this.UpdateSaveButton();
        }

        /// <summary>
        /// Hides the host row and empties the list. This handler does not reload; the callers that
        /// check this radio start a load themselves.
        /// </summary>
        private void LocalHostRadio_Checked(object sender, RoutedEventArgs e)
        {
            this.remoteMode = false;

            try
            {
                this.contentGrid.Margin = new Thickness(0.0, 31.0, 0.0, 0.0);
                this.remoteHostPanel.Visibility = Visibility.Hidden;
                this.UpdateSaveButton();
            }
            catch
            {
            }
            this.loadedVMs.Clear();
        }

        /// <summary>
        /// Same local-address check as RefreshButton_Click, then a background load from the typed
        /// host.
        /// </summary>
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.remoteMode && NetworkHelper.IsLocalIpAddress(this.hostNameTextBox.Text))
            {
                this.localHostRadio.IsChecked = new bool?(true);
            }
            this.StartLoadingVirtualMachines(true, this.hostNameTextBox.Text, string.Empty);
        }

        /// <summary>
        /// Enter in the host box connects, with the same local-address check as the Connect button.
        /// </summary>
        private void HostNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (this.remoteMode && NetworkHelper.IsLocalIpAddress(this.hostNameTextBox.Text))
                {
                    this.localHostRadio.IsChecked = new bool?(true);
                }

                this.StartLoadingVirtualMachines(true, this.hostNameTextBox.Text, string.Empty);
            }
        }

        /// <summary>
        /// Checks every machine and every disk in both disk lists. The tree is then refreshed,
        /// because the change is made in the data rather than through the check boxes.
        /// </summary>
        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
            {
                virtualMachine.backupEnabled = true;

                foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.hdList)
                {
                    virtualHD.enabledForBackup = true;
                }

                foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.observableHdList)
                {
                    virtualHD.enabledForBackup = true;
                }
            }
            this.RefreshTreeView();
            this.UpdateSaveButton();
        }

        /// <summary>
        /// Mirror of SelectAllButton_Click that clears every machine and disk.
        /// </summary>
        private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
            {
                virtualMachine.backupEnabled = false;

                foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.hdList)
                {
                    virtualHD.enabledForBackup = false;
                }

                foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.observableHdList)
                {
                    virtualHD.enabledForBackup = false;
                }
            }
            this.RefreshTreeView();
            this.UpdateSaveButton();
        }

        /// <summary>
        /// While the box holds its placeholder text, an accepted character replaces the whole text
        /// and the caret moves to the end. The input is always marked handled, so the character is
        /// not inserted a second time. Otherwise input is blocked whenever IsRejectedPortText says
        /// so.
        /// </summary>
        private void PortTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (this.portTextBox.Text.ToUpperInvariant() == at.ecz(690705104))
            {
                if (!HyperVBackupWindow.IsRejectedPortText(e.Text))
                {
                    this.portTextBox.Text = e.Text;
                    if (this.portTextBox.Text.Length > 0)
                    {
                        this.portTextBox.SelectionStart = this.portTextBox.Text.Length;
                    }
                }
                e.Handled = true;
                return;
            }
            e.Handled = HyperVBackupWindow.IsRejectedPortText(e.Text);
        }

        /// <summary>
        /// Input is rejected when it matches the pattern or is the placeholder text itself.
        /// </summary>
        private static bool IsRejectedPortText(string text)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(at.ecz(690705131));
            bool matches = regex.IsMatch(text);
            if (matches || text.ToUpperInvariant() == at.ecz(690705104))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty box, or one holding a fixed value, gets its default text back.
        /// </summary>
        private void PortTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.portTextBox.Text.Length == 0 || this.portTextBox.Text == at.ecz(690611140))
            {
                this.portTextBox.Text = at.ecz(690703202);
            }
        }

        private void PortTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string pastedText = (string)e.DataObject.GetData(typeof(string));
                if (HyperVBackupWindow.IsRejectedPortText(pastedText))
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
        /// Backspace or Delete on the placeholder clears it entirely, and Enter reloads the
        /// machines.
        /// </summary>
        private void PortTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (this.portTextBox.Text.ToUpperInvariant() == at.ecz(690705104))
            {
                if ((e.Key == Key.Back) || (e.Key == Key.Delete))
                {
                    this.portTextBox.Text = string.Empty;
                }
            }
            if (e.Key == Key.Return)
            {
                if (this.remoteMode && NetworkHelper.IsLocalIpAddress(this.hostNameTextBox.Text))
                {
                    this.localHostRadio.IsChecked = new bool?(true);
                }
                this.StartLoadingVirtualMachines(true, this.hostNameTextBox.Text, this.portTextBox.Text);
            }
        }

        /// <summary>
        /// Detaches from the logger and releases the session identifier. If a calling window was
        /// given, message 0x045D is posted to it.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Logger.StatusEvent -= this.Logger_StatusEvent;
            Logger.killUniqueID(HyperVBackupWindow.uniqueId);
            if (this.callingWindow != IntPtr.Zero)
            {
                NativeMethods.PostMessage(new HandleRef(null, this.callingWindow), 0x045D, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Every edit of the path re-evaluates both the credentials and save buttons.
        /// </summary>
        private void BackupPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.UpdateCredentialsButton();
            this.UpdateSaveButton();
        }

        /// <summary>
        /// Uses ModernFolderDialog and falls back to the Windows Forms folder browser if that
        /// throws. Any result other than OK, or an empty path, leaves the target unchanged. Setting
        /// choosenBackupPath updates the bound text box.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            string selectedPath = string.Empty;

            try
            {
                ModernFolderDialog folderDialog = new ModernFolderDialog();
                folderDialog.abov(true);
                DialogResultKind result = folderDialog.aarv();
                if (result != DialogResultKind.OK)
                {
                    return;
                }
                selectedPath = folderDialog.aarf();
            }
            catch (Exception)
            {
                Logger.alert(at.ecz(690698561), ServiceEvent.General, string.Empty);
                System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderBrowserDialog.Description = at.ecz(690698624);
                folderBrowserDialog.ShowDialog();
                if (folderBrowserDialog.SelectedPath == string.Empty)
                {
                    return;
                }

                selectedPath = folderBrowserDialog.SelectedPath;
            }

            if (selectedPath.Length > 0)
            {
                this.choosenBackupPath = selectedPath;
                bool anySelected = false;

                foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
                {
                    if (virtualMachine.backupEnabled)
                    {
                        anySelected = true;
                        break;
                    }
                }

                if (anySelected)
                {
                    this.saveSettingsButton.IsEnabled = true;
                }
                else
                {
                    this.saveSettingsButton.IsEnabled = false;
                }
            }
            this.UpdateCredentialsButton();
        }

        /// <summary>
        /// Convert.ToInt32 throws if the text is not a number; no upper limit is enforced.
        /// </summary>
        private void IncreaseVersionsButton_Click(object sender, RoutedEventArgs e)
        {
            int versions = Convert.ToInt32(this.versionsText.Text);
            this.versionsText.Text = (versions + 1).ToString();
        }

        /// <summary>
        /// This button never takes the value below 1; a value already at or below 1, such as -1, is
        /// left as it is.
        /// </summary>
        private void DecreaseVersionsButton_Click(object sender, RoutedEventArgs e)
        {
            int versions = Convert.ToInt32(this.versionsText.Text);
            if (versions > 1)
            {
                this.versionsText.Text = (versions - 1).ToString();
            }
        }

        /// <summary>
        /// The binding has already set backupEnabled. This handler also checks every disk of that
        /// machine in both lists, and refreshes the tree so the disk check boxes show it.
        /// </summary>
        private void VmCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            Virtualization.HyperV.VirtualMachine virtualMachine = (Virtualization.HyperV.VirtualMachine)((CheckBox)sender).DataContext;

            foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.hdList)
            {
                virtualHD.enabledForBackup = true;
            }

            foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.observableHdList)
            {
                virtualHD.enabledForBackup = true;
            }
            this.RefreshTreeView();
            this.UpdateSaveButton();
        }

        /// <summary>
        /// Mirror of VmCheckBox_Checked that clears all of the machine's disks.
        /// </summary>
        private void VmCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            Virtualization.HyperV.VirtualMachine virtualMachine = (Virtualization.HyperV.VirtualMachine)((CheckBox)sender).DataContext;

            foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.hdList)
            {
                virtualHD.enabledForBackup = false;
            }

            foreach (Virtualization.HyperV.VirtualHD virtualHD in virtualMachine.observableHdList)
            {
                virtualHD.enabledForBackup = false;
            }
            this.RefreshTreeView();
            this.UpdateSaveButton();
        }

        /// <summary>
        /// Checking a disk checks the first machine whose displayed list has a disk at the same
        /// path, so a disk cannot be selected without its machine.
        /// </summary>
        private void DiskCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            Virtualization.HyperV.VirtualHD virtualHD = (Virtualization.HyperV.VirtualHD)((CheckBox)sender).DataContext;
            bool found = false;

            foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
            {
                foreach (Virtualization.HyperV.VirtualHD otherHD in virtualMachine.observableHdList)
                {
                    if (otherHD.path == virtualHD.path)
                    {
                        virtualMachine.backupEnabled = true;
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    break;
                }
            }
            this.RefreshTreeView();
            this.UpdateSaveButton();
        }

        /// <summary>
        /// Finds the machine holding a disk at the same path, and unchecks it if none of its disks
        /// is still checked. Unchecking the last of two checked disks therefore unchecks the
        /// machine, while unchecking one of two leaves it checked.
        /// </summary>
        private void DiskCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            Virtualization.HyperV.VirtualHD virtualHD = (Virtualization.HyperV.VirtualHD)((CheckBox)sender).DataContext;
            bool noneEnabled = true;
            bool found = false;
            foreach (Virtualization.HyperV.VirtualMachine virtualMachine in this.loadedVMs)
            {
                noneEnabled = true;
                foreach (Virtualization.HyperV.VirtualHD otherHD in virtualMachine.observableHdList)
                {
                    if (otherHD.enabledForBackup)
                    {
                        noneEnabled = false;
                    }

                    if (otherHD.path == virtualHD.path)
                    {
                        found = true;
                    }
                }
                if (found)
                {
                    if (noneEnabled)
                    {
                        virtualMachine.backupEnabled = false;
                    }
                    break;
                }
            }

            this.RefreshTreeView();
            this.UpdateSaveButton();
        }

        /// <summary>
        /// Thread body for interactive loads. Refresh and connect are disabled while
        /// LoadVirtualMachines runs, so a second load cannot start over it, and are enabled again
        /// afterwards.
        /// </summary>
        private void LoadVirtualMachinesWorker()
        {
            this.refreshButton.Dispatcher.Invoke(new Action(this.DisableRefreshButton), new object[0]);
            this.refreshImage.Dispatcher.Invoke(new Action(delegate
            {
                this.refreshImage.IsEnabled = false;
            }), new object[0]);
            this.connectButton.Dispatcher.Invoke(new Action(delegate
            {
                this.connectButton.IsEnabled = false;
            }), new object[0]);
            this.LoadVirtualMachines(true);
            this.refreshButton.Dispatcher.Invoke(new Action(this.EnableRefreshButton), new object[0]);
            this.refreshImage.Dispatcher.Invoke(new Action(delegate
            {
                this.refreshImage.IsEnabled = true;
            }), new object[0]);
            this.connectButton.Dispatcher.Invoke(new Action(this.EnableConnectButton), new object[0]);
        }

        /// <summary>
        /// Thread body for the start button.
        /// </summary>
        private void BackupWorker()
        {
            this.RunBackup(true);
        }

        /// <summary>
        /// Small helpers that the worker threads run on the UI thread through Dispatcher.Invoke.
        /// </summary>
        private void DisableRefreshButton()
        {
            this.refreshButton.IsEnabled = false;
        }

        private void EnableRefreshButton()
        {
            this.refreshButton.IsEnabled = true;
        }

        private void EnableConnectButton()
        {
            this.connectButton.IsEnabled = true;
        }

        private void StartLoadingAnimation()
        {
            this.loadingProgressBar.IsIndeterminate = true;
        }

        private void HideLoadingPanels()
        {
            this.noVmsLabel.Visibility = Visibility.Hidden;
            this.loadingBorder.Visibility = Visibility.Hidden;
        }

        private void ShowNoLocalVmsLabel()
        {
            this.noVmsLabel.Visibility = Visibility.Visible;
        }

        private void ShowNoRemoteVmsLabel()
        {
            this.noVmsLabel.Visibility = Visibility.Visible;
        }

        private void RefreshSaveButtonState()
        {
            this.UpdateSaveButton();
        }

        private void RefreshTreeItems()
        {
            this.vmTreeView.Items.Refresh();
        }

        private void EnableStartButton()
        {
            this.startBackupButton.IsEnabled = true;
        }

        /// <summary>
        /// Sends a beat every minute while heartbeatActive is set and the client is neither Closed
        /// nor Faulted. A failed beat closes the client and builds a new one with a fresh
        /// subscription. The flag is read under heartbeatLock after each sleep, so stopping takes
        /// effect within about a minute.
        /// </summary>
        private void HeartbeatLoop()
        {
            object lockObject = null;
            bool active;
            bool lockTaken = false;

            try
            {
                Monitor.Enter(lockObject = this.heartbeatLock, ref lockTaken);
                active = this.heartbeatActive;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }

            while (active && (HyperVBackupWindow.serviceClient.State != CommunicationState.Closed && HyperVBackupWindow.serviceClient.State != CommunicationState.Faulted))
            {
                try
                {
                    HyperVBackupWindow.serviceClient.SendBeat(HyperVBackupWindow.uniqueId);
                }
                catch
                {
                    try
                    {
                        HyperVBackupWindow.serviceClient.Close();
                    }
                    catch
                    {
                    }
                    HyperVBackupWindow.serviceClient = this.serviceConnector.OpenServiceClient(this.backupHostName, this.GetServicePort().ToString(), new InstanceContext(this), 20);
                    HyperVBackupWindow.serviceClient.Subscribe(HyperVBackupWindow.uniqueId);
                }
                Thread.Sleep(60000);
                bool lockTaken2 = false;
                try
                {
                    Monitor.Enter(lockObject = this.heartbeatLock, ref lockTaken2);
                    active = this.heartbeatActive;
                }
                finally
                {
                    if (lockTaken2)
                    {
                        Monitor.Exit(lockObject);
                    }
                }
            }
        }

        private void ReenableStartButton()
        {
            this.startBackupButton.IsEnabled = true;
        }

        /// <summary>
        /// Clears heartbeatActive under heartbeatLock, so HeartbeatLoop ends after its current
        /// sleep.
        /// </summary>
        private void StopHeartbeat()
        {
            lock (this.heartbeatLock)
            {
                this.heartbeatActive = false;
            }
        }

        /// <summary>
        /// Posted by NotifyEvent; ignores its argument.
        /// </summary>
        private static void IgnoreCallback(object state)
        {
        }
    }
}
