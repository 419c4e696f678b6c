namespace App.RemoteDisks {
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
	using CommonLogic.Enums;
	using CommonLogic.Objects;
	using Virtualization.HyperV;
	using ServiceEvent = CommonLogic.Const.ServiceEvent;

	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Single, UseSynchronizationContext = false)]
	public sealed partial class BackupSetWindow : Window, UraniumServiceClientCallback, INotifyPropertyChanged {

		/// <summary>
		/// Service proxy held statically so the static PauseBackup, ResumeBackup and AbortBackup
		/// can reach it; LoadVMs, SendHeartbeats and RunRemoteBackup replace it whenever they
		/// reconnect, so the static handlers act on whichever proxy was opened last.
		/// </summary>
		private static UraniumServiceClientClient client = null;

		public static string localDirectory = FolderManager.LocalDirectory;

		/// <summary>
		/// Taken both by the 5-second polling loop in WatchCommandFiles and by the
		/// FileSystemWatcher Created handler, so two calls of ProcessCommandFiles never run at the
		/// same time over the same command files.
		/// </summary>
		public static object commandLock = new object();

		/// <summary>
		/// Run identifier: HandleLogEvent and NotifyEvent drop events whose IdString differs, and
		/// service calls such as Subscribe, SetBackup, SendBeat and the pause and abort requests
		/// pass it. The constructor, RunLocalBackup and a successful remote listing in LoadVMs each
		/// assign a fresh value, and from then on events tagged with an earlier id are ignored.
		/// </summary>
		private static string uid = string.Empty;

		/// <summary>
		/// Shared VSS engine: besides running local backups, its aborted flag, paused flag and
		/// pauseSemaphore are read by the streamed remote transfer and by OnTransferProgress, so
		/// the command handlers steer local and streamed backups through it.
		/// </summary>
		public static HyperVBackupVSS backup = new HyperVBackupVSS(string.Empty, false);

		/// <summary>
		/// Keeps the polling loop of a service-side backup in RunRemoteBackup alive. It is cleared
		/// by AbortBackup, by a CancelTransfer event, by LogFileResult once remoteMachineCount
		/// reaches zero, and when Ping fails.
		/// </summary>
		private static bool backupIsRunning = false;

		/// <summary>
		/// Number of machines handed to the service-side backup; each LogFileResult event subtracts
		/// one, so with three machines the third result ends the polling loop.
		/// </summary>
		private static int remoteMachineCount = 0;

		/// <summary>
		/// Checked after every chunk read in the streamed transfer. While it is set, the reading
		/// thread blocks on remoteStandardBackupPauseSemaphore until ResumeBackup or AbortBackup
		/// releases it.
		/// </summary>
		public static bool remoteStandardBackupPauseRequired = false;

		/// <summary>
		/// Set by the running backup path to Local, Remote or RemoteStandard and read by the static
		/// pause, resume and abort handlers to pick the mechanism they use.
		/// </summary>
		private static BackupType currentBackupTypeValue;

		/// <summary>
		/// Created anew with an initial count of 0 and a maximum of 1 at the start of each streamed
		/// transfer, so a WaitOne blocks until one Release arrives.
		/// </summary>
		private static Semaphore pauseSemaphore;

		/// <summary>
		/// Machines shown in the tree and read by the backup paths; the loadedVMs property wraps it
		/// so that replacing the whole collection raises PropertyChanged.
		/// </summary>
		private ObservableCollection<VirtualMachine> _loadedVMs = new ObservableCollection<VirtualMachine>();

		private HyperVClass hyperV;

		/// <summary>
		/// Both threads are rebuilt by InitializeThreads before each use, because a Thread object
		/// cannot be started a second time.
		/// </summary>
		private Thread networkScanThread;

		private Thread backupThread;

		private SynchronizationContext syncContext;

		/// <summary>
		/// In unattended mode targetPath, targetUserName and targetPassword hold the share path and
		/// the plain share credentials that RunRemoteBackup hands to CheckNetworkPathWithCreds. In
		/// Settings mode targetPassword holds the encrypted ini value until it is decrypted into
		/// the password field.
		/// </summary>
		private string targetPath;

		private string targetDomain;

		private string targetUserName;

		private string targetPassword;

		/// <summary>
		/// Local-logon value read from the ini in Settings mode; it is copied into the logon field
		/// once all keys have been read.
		/// </summary>
		private bool localLogonSetting = true;

		/// <summary>
		/// Number of backups to keep, read from the ini. The unattended path starts it at -1, and
		/// RunLocalBackup passes it to the engine only when it is not -1, which leaves the engine's
		/// own count in place otherwise.
		/// </summary>
		private int masterRotation;

		/// <summary>
		/// Settings-mode copy of the folder report option, used only to set saveOptionCheckBox; the
		/// backup runs read reportFolders instead.
		/// </summary>
		private bool reportFoldersSetting;

		/// <summary>
		/// True only in unattended mode, where InternalHandleLogEvent writes progress and status
		/// lines to the console instead of updating controls.
		/// </summary>
		private bool isAuto;

		private string remoteStandardBackupSetGUID = string.Empty;

		public string backupRootPath = string.Empty;

		/// <summary>
		/// Byte size of the file being streamed and the divisor in OnTransferProgress. It starts at
		/// 1 so a progress event before the first file cannot divide by zero; a zero-size file
		/// makes the division throw, which OnTransferProgress catches and reports as 0.
		/// </summary>
		private long totalSize = 1;

		/// <summary>
		/// Host that LoadVMs connects to in remote mode; LoadVMList sets it only while isRemote is
		/// true.
		/// </summary>
		private string requestedHost = string.Empty;

		/// <summary>
		/// fileNumber, totalFileSize, lastFileDone, lastFileSize and lastMachine feed the console
		/// progress lines. InternalHandleLogEvent updates them from transfer events, and
		/// RunLocalBackup resets the first three before a run.
		/// </summary>
		private int fileNumber;

		private long totalFileSize;

		private string lastFileDone = string.Empty;

		private string lastFileSize = string.Empty;

		private string lastMachine = string.Empty;

		/// <summary>
		/// Polls for command files while isRunning is true; it is started only in unattended mode.
		/// </summary>
		private Thread commandWatcherThread;

		/// <summary>
		/// Keeps WatchCommandFiles looping. It is set in unattended mode and cleared after
		/// RunBackup returns and on several setup failures, after which the watcher leaves its loop
		/// within one 5-second poll.
		/// </summary>
		public bool isRunning;

		/// <summary>
		/// Selects remote or local behaviour in LoadVMs, RunBackup and SaveButton_Click; in window
		/// modes the radio button handlers switch it.
		/// </summary>
		private bool isRemote;

		public string selectedBackupPath = string.Empty;

		public string backupGuid = string.Empty;

		private string uniqueClientId = string.Empty;

		/// <summary>
		/// LoadVMs replaces this manager on every remote load in window mode, so the status handler
		/// and the window position are set on a fresh instance.
		/// </summary>
		private RemoteBackupManager remoteManager = new RemoteBackupManager();

		/// <summary>
		/// Maps each moved file's destination path to the name of the machine folder it went into.
		/// MoveBackupFiles fills it, and the success path of RunRemoteBackup passes each pair to
		/// DeleteOldBackups.
		/// </summary>
		private Dictionary<string, string> movedFiles = new Dictionary<string, string>();

		/// <summary>
		/// When true, the backup runs print the successful top-level folders through
		/// ReportCompletedFolders.
		/// </summary>
		private bool reportFolders;

		/// <summary>
		/// Window position captured by InitializeThreads and passed to RemoteBackupManager, which
		/// is told to use manual window positioning.
		/// </summary>
		public int windowTop;

		public int windowLeft;

		/// <summary>
		/// Host of the last successful remote load; when the same host is requested again, LoadVMs
		/// passes hostIsLocal as true to EnsureServiceConnection.
		/// </summary>
		public string lastRemoteHost = string.Empty;

		public Thread heartbeatThread;

		/// <summary>
		/// Read and written only under syncLock. SendHeartbeats checks it only after each 60-second
		/// sleep, so the heartbeat thread can run up to one more interval after it is cleared.
		/// </summary>
		public bool heartbeatRunning = true;

		public object syncLock = new object();

		/// <summary>
		/// Callback context created once during unattended remote setup and reused by the
		/// reconnections inside RunRemoteBackup; other reconnections build their own
		/// InstanceContext around this window.
		/// </summary>
		public InstanceContext instanceContext;

		/// <summary>
		/// Messages of failures during a streamed transfer; RunRemoteBackup resets it at the start
		/// and prints it at the end when the run failed without being aborted.
		/// </summary>
		private StringBuilder errors = new StringBuilder();

		private OperationMode operationValue;

		private string backupSetPathValue;

		private string backupHostNameValue;

		/// <summary>
		/// Handle of a window that Window_Closing notifies with PostMessage, unless it is
		/// IntPtr.Zero.
		/// </summary>
		private IntPtr callingWindowValue;

		/// <summary>
		/// Credentials edited through CredentialWindow and written by SaveButton_Click; the
		/// password is kept here in plain form and encrypted only when it is written.
		/// </summary>
		private string domain;

		private string userName;

		private string password;

		private bool localLogon;

		/// <summary>
		/// Host and port of the current service connection, read through GetHostName and GetPort by
		/// the reconnections and by the streamed transfer.
		/// </summary>
		private string connectedHost;

		private int connectedPort;

		public event PropertyChangedEventHandler PropertyChanged;

		/**
		* Builds the window for the requested mode. The unattended mode runs the backup set at once.
		*/
		public BackupSetWindow(OperationMode mode = OperationMode.None, string setPath = "", string hostName = "") {
			// DataContext is set first so that bindings to loadedVMs and choosenBackupPath resolve
			// once InitializeComponent runs in the window modes.
			DataContext = this;

			// Starts with empty credentials and local logon; Settings mode overwrites these from
			// the ini.
			SetDomain(string.Empty);
			SetUserName(string.Empty);
			SetPassword(string.Empty);
			SetLocalLogon(true);

			// Do not miss events
			Logger.StatusEvent += HandleLogEvent;

			// Gives the window an id before any backup starts, so event filtering works from the
			// beginning; later steps replace it.
			uid = Logger.getUniqueID(StringLookup.vrc(1400701888));
			// Assigning through the property raises PropertyChanged for the new empty collection.
			loadedVMs = new ObservableCollection<VirtualMachine>();

			if (hostName.Length > 0)
				backupHostName = hostName;

			if (setPath.Length > 0)
				backupSetPath = setPath;

			// Captured on the creating thread; NotifyStatus, NotifyAlert and NotifyError post
			// their log calls to it.
			syncContext = SynchronizationContext.Current;

			try {
				bool skipLoad = false;
				operation = mode;
				// Stores the requested host as the connected host before any connection is made;
				// Settings mode and the saved-list lookup in LoadVMs read it back through
				// GetHostName.
				SetHostName(hostName);

				// Unattended run: read the set, connect, select, back up and return, with all
				// output going to the console.
				if (mode == OperationMode.BackupStartWithoutGui) {
					isAuto = true;
					isRunning = true;

					IniFile ini = new IniFile(backupSetPath);
					try {
						// Turns on advanced logging when the host section asks for it; a failed
						// read leaves logging unchanged.
						if (ini.IniReadValue(StringLookup.vrc(1400701918) + hostName, StringLookup.vrc(1400701932)) == StringLookup.vrc(1400694763)) {
							Logger.advancedLog = true;
						}
					}
					catch {
					}

					// Any host name other than the empty string and the name that Settings mode
					// and SaveButton_Click use for the local set is treated as a remote set served
					// by the backup service.
					if (hostName != StringLookup.vrc(1400703612) && hostName != string.Empty) {
						// Check that the checksum of the machine list is ok
						string existingChecksum = ini.IniReadVeryLongValue(StringLookup.vrc(1400701944) + hostName, StringLookup.vrc(1400701942));
						string computedChecksum = StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(ini.IniReadLongValue(StringLookup.vrc(1400701918) + hostName, StringLookup.vrc(1400701703)), KeyCollector.RequestKey(KeyCollector.KeyType.Base))));
						// The stored checksum is compared with one rebuilt from the saved machine
						// list in the same way SaveButton_Click builds it: encrypt with the Base
						// key, hash with SHA-512, then hex-encode. On a mismatch the run prints an
						// error and returns before any connection is opened.
						if (existingChecksum != computedChecksum) {
							Console.WriteLine(StringLookup.vrc(1400702348) + Translator.GetTrad(StringLookup.vrc(1400701714)));
							return;
						}

						// For remote sets the folder report option is read from the host section.
						if (ini.IniReadValue(StringLookup.vrc(1400701918) + hostName, StringLookup.vrc(1400701751)) == StringLookup.vrc(1400694763))
							reportFolders = true;

						try {
							// A missing or non-numeric port ends the run here, because the service
							// client is opened with this port.
							SetPort(Convert.ToInt32(ini.IniReadValue(StringLookup.vrc(1400701918) + hostName, StringLookup.vrc(1400701784))));
						}
						catch (Exception ex) {
							Console.WriteLine(StringLookup.vrc(1400702348) + ex.Message);
							return;
						}

						isRemote = true;
						Console.WriteLine(StringLookup.vrc(1400701779) + Translator.GetTrad(StringLookup.vrc(1400701816)) + StringLookup.vrc(1400733864) + hostName + StringLookup.vrc(1400698441) + GetPort().ToString());

						// The window itself receives the service callbacks, such as NotifyStatus
						// and NotifyEvent.
						instanceContext = new InstanceContext(this);
						try {
							// If connecting on the saved port fails, GetServicePortNumber supplies another port. A
							// result of 0 rethrows the first error. A nonzero port is written back
							// to the ini so the next run uses it.
							client = remoteManager.OpenServiceClient(hostName, GetPort().ToString(), instanceContext, 1);
						}
						catch (Exception ex) {
							try {
								if (GetPort() != 0)
									Console.WriteLine(StringLookup.vrc(1400701779) + Translator.GetTrad(StringLookup.vrc(1400701573)));

								new ServiceLogic.ServiceHelper();
								SetPort(remoteManager.GetServicePortNumber(hostName, new InstanceContext(this)));

								if (GetPort() == 0) {
									throw ex;
								}
								client = remoteManager.OpenServiceClient(hostName, GetPort().ToString(), instanceContext, 1);
							}
							catch (Exception fallbackEx) {
								Console.WriteLine(StringLookup.vrc(1400702348) + Translator.GetTrad(StringLookup.vrc(1400701678)) + StringLookup.vrc(1400733864) + hostName);
								Logger.error(Translator.GetTrad(StringLookup.vrc(1400701678)) + StringLookup.vrc(1400733864) + hostName + StringLookup.vrc(1400703824) + fallbackEx.Message, ServiceEvent.Error, string.Empty);
								return;
							}

							ini.IniWriteValue(StringLookup.vrc(1400701944) + hostName, StringLookup.vrc(1400701784), GetPort().ToString());
						}

						// A non-empty result from CheckServiceVersion is treated as a failed login
						// and ends the run.
						string loginResult = remoteManager.CheckServiceVersion(client, hostName);
						if (loginResult.Length != 0) {
							Console.WriteLine(StringLookup.vrc(1400702348) + loginResult);
							Logger.error(StringLookup.vrc(1400701454) + loginResult, ServiceEvent.Error, string.Empty);
							return;
						}
					}
					else {
						// For the local set the folder report option comes from a global section
						// instead of the host section.
						if (ini.IniReadValue(StringLookup.vrc(1400701487), StringLookup.vrc(1400701751)) == StringLookup.vrc(1400694763))
							reportFolders = true;

						// Without Hyper-V there is nothing to back up locally, so the process
						// exits with code 0 after printing the message.
						if (!HyperVClass.IsHyperVInstalled()) {
							Console.WriteLine(StringLookup.vrc(1400702348) + Translator.GetTrad(StringLookup.vrc(1400701494)).Replace(StringLookup.vrc(1400701535), StringLookup.vrc(1400701545)) + StringLookup.vrc(1400701543) + Translator.GetTrad(StringLookup.vrc(1400701552)));
							Environment.Exit(0);
							return;
						}
					}

					// Started before loading, so pause, resume and abort files are honoured for
					// the whole run; it stops once isRunning turns false.
					commandWatcherThread = new Thread(new ParameterizedThreadStart(WatchCommandFiles));
					commandWatcherThread.Start();

					Console.WriteLine(StringLookup.vrc(1400708487) + Translator.GetTrad(StringLookup.vrc(1400708526)));

					// Loads synchronously (inBackground false), so loadedVMs is complete before
					// the saved selection is applied below.
					LoadVMList(false, hostName, GetPort().ToString());

					// Every flag is cleared first, so only machines and disks named in the saved
					// list end up selected.
					foreach (VirtualMachine vm in loadedVMs) {
						vm.backupEnabled = false;
						foreach (VirtualHD vhd in vm.hdList) {
							vhd.enabledForBackup = false;
						}
					}

					// logicalDrivesOnly is false here, so a named disk of any drive type is
					// selected; Settings mode passes true.
					SelectFromEnabledList(ini.IniReadLongValue(StringLookup.vrc(1400701918) + hostName, StringLookup.vrc(1400701703)), false);

					string backupPath = ini.IniReadLongValue(StringLookup.vrc(1400701918) + hostName, StringLookup.vrc(1400708564));
					// A trailing separator is added so that the later concatenations with
					// backupPath form paths inside the folder.
					if (!backupPath.EndsWith(StringLookup.vrc(1400669585)))
						backupPath += StringLookup.vrc(1400669585);

					SetLocalLogon(ini.IniReadValue(StringLookup.vrc(1400701918) + hostName, StringLookup.vrc(1400708581)) == StringLookup.vrc(1400694763));

					string shareHost = string.Empty;
					bool alreadyConnected = false;

					targetUserName = string.Empty;
					targetPassword = string.Empty;
					targetPath = backupPath;

					// Without local logon the share is connected with the saved credentials before
					// anything is written. The domain is upper-cased and the password is decrypted
					// with the ACL key.
					if (!IsLocalLogon()) {
						string shareDomain = ini.IniReadValue(StringLookup.vrc(1400701918) + hostName, StringLookup.vrc(1400708362)).ToUpperInvariant();
						string shareUser = ini.IniReadValue(StringLookup.vrc(1400701918) + hostName, StringLookup.vrc(1400708382));
						string sharePassword = PelvavioCryptoUtils.AES128_Decrypt(ini.IniReadValue(StringLookup.vrc(1400701918) + hostName, StringLookup.vrc(1400708388)), KeyCollector.RequestKey(KeyCollector.KeyType.ACL));

						// After the prefix test the first two characters are skipped and the host
						// is the text up to the next backslash, so srv\share\dir after those two
						// characters gives srv. A path without the prefix uses a fixed host string
						// instead.
						if (backupPath.StartsWith(StringLookup.vrc(1400669451))) {
							shareHost = backupPath.Substring(2);
							shareHost = shareHost.Substring(0, shareHost.IndexOf('\\'));
						}
						else shareHost = StringLookup.vrc(1400708426);

						// The user name becomes the domain, a separator and the name, or a fixed
						// prefix plus the name when no domain is saved.
						if (shareDomain.Length > 0)
							shareUser = shareDomain + StringLookup.vrc(1400669585) + shareUser;
						else
							shareUser = StringLookup.vrc(1400708442) + shareUser;

						PinvokeWindowsNetworking.ErrorClass connectError = PinvokeWindowsNetworking.connectToRemote(StringLookup.vrc(1400669451) + shareHost, shareUser, sharePassword);

						// Kept for RunRemoteBackup, which sends them with
						// CheckNetworkPathWithCreds.
						targetUserName = shareUser;
						targetPassword = sharePassword;

						// Any error code other than 1219 ends the run. Code 1219 is accepted and
						// marks the share as already connected, which also keeps it from being
						// disconnected at the end.
						if (connectError != null && connectError.num != 1219) {
							Logger.error(StringLookup.vrc(1400708435) + connectError.num.ToString() + StringLookup.vrc(1400708249) + connectError.message, ServiceEvent.Error, string.Empty);
							Console.WriteLine(StringLookup.vrc(1400702348) + Translator.GetTrad(StringLookup.vrc(1400708267)) + StringLookup.vrc(1400703824) + connectError.message + StringLookup.vrc(1400695418) + connectError.num + StringLookup.vrc(1400694155));
							isRunning = false;
							return;
						}

						if (connectError != null && connectError.num == 1219) {
							alreadyConnected = true;
							Logger.alert(StringLookup.vrc(1400708293), ServiceEvent.Error, string.Empty);
						}
					}

					// The value stays -1 when the key is missing or not numeric; an alert is
					// logged and the run continues.
					masterRotation = -1;
					try {
						if (isRemote)
							masterRotation = Convert.ToInt32(ini.IniReadValue(StringLookup.vrc(1400701918) + hostName, StringLookup.vrc(1400708149)));
						else
							masterRotation = Convert.ToInt32(ini.IniReadValue(StringLookup.vrc(1400701487), StringLookup.vrc(1400708149)));
					}
					catch (Exception ex) {
						Logger.alert(StringLookup.vrc(1400708189) + ex.Message, ServiceEvent.Error, string.Empty);
					}

					try {
						// The target folder is created when it is absent; a failure ends the run
						// with isRunning cleared.
						if (!Directory.Exists(backupPath)) {
							Directory.CreateDirectory(backupPath);
						}
					}
					catch (Exception ex) {
						isRunning = false;
						Console.WriteLine(StringLookup.vrc(1400702348) + Translator.GetTrad(StringLookup.vrc(1400709005)) + StringLookup.vrc(1400733864) + backupPath + StringLookup.vrc(1400703824) + ex.Message);
						return;
					}

					// Remote runs write straight into backupPath and local runs into a subfolder
					// appended to it; RunLocalBackup strips that same suffix again when it reports
					// folders.
					if (isRemote)
						choosenBackupPath = backupPath;
					else
						choosenBackupPath = backupPath + StringLookup.vrc(1400709060);

					// Start the backup
					RunBackup(false);
					// Clearing isRunning lets WatchCommandFiles leave its loop after its next
					// sleep.
					isRunning = false;

					// Only a connection made by this run is dropped; a share that was already
					// connected (error 1219 above) stays open.
					if (!IsLocalLogon() && !alreadyConnected) {
						PinvokeWindowsNetworking.disconnectRemote(StringLookup.vrc(1400669451) + shareHost);
					}
				}

				// Window mode for a new set: the machine list loads in the background, unless
				// Hyper-V is missing, in which case only the remote option stays available.
				if (mode == OperationMode.Start) {
					InitializeComponent();
					MachineInfo.checkFrameworkAndRedist();

					// Top margin for the local layout; RemoteRadioButton_Checked uses 62 to make
					// room for the remote panel.
					mainGrid.Margin = new Thickness(0, 31, 0, 0);
					TranslateControls();
					titleLabel.Content = Translator.GetTrad(StringLookup.vrc(1400708882));
					noVmLabel.Content = Translator.GetTrad(StringLookup.vrc(1400707481));

					if (!HyperVClass.IsHyperVInstalled()) {
						localRadioButton.IsEnabled = false;
						remoteRadioButton.IsChecked = true;
						skipLoad = true;
					}

					if (!skipLoad) {
						LoadVMList(true, hostTextBox.Text, string.Empty);
					}
				}

				// Window mode for editing a saved set: the host and port boxes are locked and
				// every saved value is copied into the controls.
				if (mode == OperationMode.Settings) {
					InitializeComponent();

					TranslateControls();
					titleLabel.Content = Translator.GetTrad(StringLookup.vrc(1400708882)) + StringLookup.vrc(1400698441);

					hostTextBox.IsEnabled = false;
					portTextBox.IsEnabled = false;
					isRemote = false;

					// A remote set preselects the remote option and puts its host in the host box.
					if (hostName != StringLookup.vrc(1400703612) && hostName != string.Empty) {
						isRemote = true;
						remoteRadioButton.IsChecked = true;
						hostTextBox.Text = hostName;
					}
					else {
						if (!HyperVClass.IsHyperVInstalled()) {
							localRadioButton.IsEnabled = false;
							remoteRadioButton.IsChecked = true;
							skipLoad = true;
						}
						// The local set is named with the same string that SaveButton_Click uses
						// as setName for local sets.
						hostName = StringLookup.vrc(1400703612);
					}

					if (!skipLoad) {
						// LoadVMs applies the saved selection itself when loading ends, because
						// operation is Settings.
						LoadVMList(true, hostTextBox.Text, string.Empty);
					}

					IniFile settingsIni = new IniFile(backupSetPath);
					string section = StringLookup.vrc(1400701918) + hostName;

					// Each key is read in its own try block, so one failing read only logs an
					// alert and the remaining values still load.
					try {
						targetPath = settingsIni.IniReadLongValue(section, StringLookup.vrc(1400708564));
					}
					catch (Exception ex) {
						Logger.alert(StringLookup.vrc(1400707535) + ex.Message, ServiceEvent.Error, string.Empty);
					}

					UpdateCredentialsButton();

					try {
						SetPort(Convert.ToInt32(settingsIni.IniReadLongValue(section, StringLookup.vrc(1400701784))));
					}
					catch (Exception ex) {
						Logger.alert(StringLookup.vrc(1400707573) + ex.Message, ServiceEvent.Error, string.Empty);
					}

					try {
						string defaultPort = settingsIni.IniReadValue(section, StringLookup.vrc(1400707387));
						// When the default-port flag is set, the box shows the default text
						// instead of the stored number.
						if (defaultPort == StringLookup.vrc(1400694763))
							portTextBox.Text = StringLookup.vrc(1400707507);
						else
							portTextBox.Text = GetPort().ToString();
					}
					catch (Exception ex) {
						Logger.alert(StringLookup.vrc(1400707402) + ex.Message, ServiceEvent.Error, string.Empty);
					}

					try {
						targetDomain = settingsIni.IniReadValue(section, StringLookup.vrc(1400708362));
					}
					catch (Exception ex) {
						Logger.alert(StringLookup.vrc(1400707402) + ex.Message, ServiceEvent.Error, string.Empty);
					}

					try {
						targetUserName = settingsIni.IniReadValue(section, StringLookup.vrc(1400708382));
					}
					catch (Exception ex) {
						Logger.alert(StringLookup.vrc(1400707443) + ex.Message, ServiceEvent.Error, string.Empty);
					}

					try {
						targetPassword = settingsIni.IniReadValue(section, StringLookup.vrc(1400708388));
					}
					catch (Exception ex) {
						Logger.alert(StringLookup.vrc(1400707262) + ex.Message, ServiceEvent.Error, string.Empty);
					}

					try {
						localLogonSetting = settingsIni.IniReadValue(section, StringLookup.vrc(1400708581)) == StringLookup.vrc(1400694763);
					}
					catch (Exception ex) {
						Logger.alert(StringLookup.vrc(1400707321) + ex.Message, ServiceEvent.Error, string.Empty);
					}

					try {
						if (isRemote)
							masterRotation = Convert.ToInt32(settingsIni.IniReadValue(section, StringLookup.vrc(1400708149)));
						else
							masterRotation = Convert.ToInt32(settingsIni.IniReadValue(StringLookup.vrc(1400701487), StringLookup.vrc(1400708149)));
					}
					catch (Exception ex) {
						Logger.alert(StringLookup.vrc(1400708189) + ex.Message, ServiceEvent.Error, string.Empty);
					}

					try {
						reportFoldersSetting = settingsIni.IniReadValue(section, StringLookup.vrc(1400701751)) == StringLookup.vrc(1400694763);
					}
					catch (Exception ex) {
						Logger.alert(StringLookup.vrc(1400707129) + ex.Message, ServiceEvent.Error, string.Empty);
					}

					// Empty values keep the defaults set at the top of the constructor.
					if (targetPath.Length > 0)
						pathTextBox.Text = targetPath;
					if (targetDomain.Length > 0)
						SetDomain(targetDomain);
					if (targetUserName.Length > 0)
						SetUserName(targetUserName);
					if (targetPassword.Length > 0)
						SetPassword(PelvavioCryptoUtils.AES128_Decrypt(targetPassword, KeyCollector.RequestKey(KeyCollector.KeyType.ACL)));

					SetLocalLogon(localLogonSetting);
					saveOptionCheckBox.IsChecked = reportFoldersSetting;
					backupCountText.Text = masterRotation.ToString();
				}
			}
			catch (Exception ex) {
				// Any exception during setup is logged and printed, and isRunning is cleared so
				// the command watcher, if it was started, stops.
				Logger.error(StringLookup.vrc(1400707196) + ex.Message, ServiceEvent.Error, string.Empty);
				Console.WriteLine(StringLookup.vrc(1400702348) + ex.Message);
				isRunning = false;
			}
		}

		public OperationMode operation {
			get { return operationValue; }
			set { operationValue = value; }
		}

		public static BackupType currentBackupType {
			get { return currentBackupTypeValue; }
			set { currentBackupTypeValue = value; }
		}

		/// <summary>
		/// Replacing the collection raises PropertyChanged so the tree rebinds; the
		/// ObservableCollection itself reports additions and removals.
		/// </summary>
		public ObservableCollection<VirtualMachine> loadedVMs {
			get { return _loadedVMs; }
			set { _loadedVMs = value; OnPropertyChanged(StringLookup.vrc(1400707992)); }
		}

		public string backupSetPath {
			get { return backupSetPathValue; }
			set { backupSetPathValue = value; }
		}

		public string backupHostName {
			get { return backupHostNameValue; }
			set { backupHostNameValue = value; }
		}

		public IntPtr callingWindow {
			get { return callingWindowValue; }
			set { callingWindowValue = value; }
		}

		public static Semaphore remoteStandardBackupPauseSemaphore {
			get { return pauseSemaphore; }
			set { pauseSemaphore = value; }
		}

		/// <summary>
		/// The setter raises PropertyChanged, so bindings on the path follow changes made in code,
		/// such as in BrowseButton_Click.
		/// </summary>
		public string choosenBackupPath {
			get { return selectedBackupPath; }
			set { selectedBackupPath = value; OnPropertyChanged(StringLookup.vrc(1400708008)); }
		}

		private string GetDomain() {
			return domain;
		}
		private void SetDomain(string value) {
			domain = value;
		}
		private string GetUserName() {
			return userName;
		}
		private void SetUserName(string value) {
			userName = value;
		}
		private string GetPassword() {
			return password;
		}
		private void SetPassword(string value) {
			password = value;
		}
		private bool IsLocalLogon() {
			return localLogon;
		}
		private void SetLocalLogon(bool value) {
			localLogon = value;
		}
		private string GetHostName() {
			return connectedHost;
		}
		private void SetHostName(string value) {
			connectedHost = value;
		}
		private int GetPort() {
			return connectedPort;
		}
		private void SetPort(int value) {
			connectedPort = value;
		}

		public void OnPropertyChanged(string propertyName) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		private void TranslateControls() {
			// Besides setting texts, puts the controls into their starting state: Start stays
			// disabled until a machine list has loaded, the port box shows its default text, and
			// the loading and no-machine indicators are hidden.
			closeButton.Focus();
			startButton.IsEnabled = false;

			closeButton.Content = Translator.GetTrad(StringLookup.vrc(1400709099));
			saveButton.Content = StringLookup.vrc(1400670719);
			vmListLabel.Content = Translator.GetTrad(StringLookup.vrc(1400709113));
			loadingLabel.Content = Translator.GetTrad(StringLookup.vrc(1400708916)) + StringLookup.vrc(1400708955);
			browseButton.Content = Translator.GetTrad(StringLookup.vrc(1400708948));
			credentialsButton.ToolTip = Translator.GetTrad(StringLookup.vrc(1400708962));
			connectButton.Content = StringLookup.vrc(1400670834) + Translator.GetTrad(StringLookup.vrc(1400708743)) + StringLookup.vrc(1400670834);
			optionLabel.Content = Translator.GetTrad(StringLookup.vrc(1400708758));
			saveOptionCheckBox.Content = Translator.GetTrad(StringLookup.vrc(1400708802));
			refreshButton.ToolTip = Translator.GetTrad(StringLookup.vrc(1400708633));
			selectAllButton.ToolTip = Translator.GetTrad(StringLookup.vrc(1400708648));
			clearButton.ToolTip = Translator.GetTrad(StringLookup.vrc(1400708670));
			remoteRadioButton.Content = Translator.GetTrad(StringLookup.vrc(1400708678));
			localRadioButton.Content = Translator.GetTrad(StringLookup.vrc(1400708689));
			sourceLabel.Content = Translator.GetTrad(StringLookup.vrc(1400708718)) + StringLookup.vrc(1400698441);
			hostLabel.Content = Translator.GetTrad(StringLookup.vrc(1400708733));
			portLabel.Content = Translator.GetTrad(StringLookup.vrc(1400707469));
			portTextBox.Text = StringLookup.vrc(1400707507);

			noVmLabel.Visibility = Visibility.Hidden;
			loadingPanel.Visibility = Visibility.Hidden;
			loadingProgressBar.IsIndeterminate = false;
		}

		public void InitializeThreads() {
			// Creates new Thread objects on every call, because a started thread cannot be
			// restarted; StartButton_Click and LoadVMList each call this just before starting one
			// of them.
			networkScanThread = new Thread(new ThreadStart(SearchHost));
			backupThread = new Thread(new ThreadStart(() => {
				RunBackup(true);
			}));

			try {
				// Reads the window position for RemoteBackupManager; if the conversion fails, the
				// previous values stay.
				windowLeft = Convert.ToInt32(Left);
				windowTop = Convert.ToInt32(Top);
			}
			catch {
			}
		}

		/*
		 * Fills the machine list, either from the local Hyper-V host or from the remote backup service
		 */
		private void LoadVMs(bool useDispatcher) {
			// Shows the loading indicator when running on the scan thread; with useDispatcher
			// false, as in unattended mode, this part touches no control.
			if (useDispatcher) {
				loadingPanel.Dispatcher.Invoke(new Action(() => {
					noVmLabel.Visibility = Visibility.Hidden;
					loadingPanel.Visibility = Visibility.Visible;
				}));

				loadingProgressBar.Dispatcher.Invoke(new Action(() => {
					loadingProgressBar.IsIndeterminate = true;
				}));
			}

			// Only window mode connects here; in unattended mode the constructor has already
			// opened client.
			if (useDispatcher && isRemote) {
				remoteManager = new RemoteBackupManager();
				remoteManager.AddStatusHandler(new EventHandler<RemoteBackupManager.BackupStatusEventArgs>(OnRemoteStatus));
				remoteManager.useManualWindowPosition = true;
				remoteManager.windowTop = windowTop;
				remoteManager.windowLeft = windowLeft;

				// Starting value used when the port box does not hold a number.
				int port = 47500;
				portTextBox.Dispatcher.Invoke(new Action(() => {
					try {
						port = Convert.ToInt32(portTextBox.Text);
					}
					catch {
					}
				}));

				// hostIsLocal is set when the same host as last time is requested or when the host
				// box is locked, as in Settings mode, and is passed to EnsureServiceConnection.
				bool hostIsLocal = false;
				if (lastRemoteHost != string.Empty && lastRemoteHost == requestedHost)
					hostIsLocal = true;

				hostTextBox.Dispatcher.Invoke(new Action(() => {
					if (!hostTextBox.IsEnabled) hostIsLocal = true;
				}));

				client = remoteManager.EnsureServiceConnection(requestedHost, new InstanceContext(this), port, hostIsLocal);

				// The box is read again after connecting, and if the manager ended on another port
				// the box is updated; for example, text 47500 with servicePort 47510 makes the box
				// show 47510.
				port = 0;

				try {
					portTextBox.Dispatcher.Invoke(new Action(() => {
						try {
							port = Convert.ToInt32(portTextBox.Text);
						}
						catch {
							port = 0;
						}
					}));

					if (client != null && port != Convert.ToInt32(remoteManager.servicePort)) {
						portTextBox.Dispatcher.Invoke(new Action(() => {
							portTextBox.Text = remoteManager.servicePort;
						}));
					}
				}
				catch {
				}

				// Without a connection the indicators are hidden and the method returns with an
				// empty list.
				if (!remoteManager.serviceConnected || client == null) {
					loadingPanel.Dispatcher.Invoke(new Action(() => {
						noVmLabel.Visibility = Visibility.Hidden;
						loadingPanel.Visibility = Visibility.Hidden;
					}));

					loadingProgressBar.Dispatcher.Invoke(new Action(() => {
						loadingProgressBar.IsIndeterminate = false;
					}));
					return;
				}

				// Stores the host and port actually used, for later reconnections and for
				// SaveButton_Click.
				SetHostName(requestedHost);
				SetPort(Convert.ToInt32(remoteManager.servicePort));
				lastRemoteHost = GetHostName();
			}

			if (useDispatcher) {
				loadingLabel.Dispatcher.Invoke(new Action(() => {
					loadingLabel.Content = Translator.GetTrad(StringLookup.vrc(1400708916)) + StringLookup.vrc(1400708955);
				}));
			}

			hyperV = new HyperVClass();

			// Local listing: corrupted machines are counted and skipped, and the others get their
			// disk lists filled before they are added.
			if (!isRemote) {
				try {
					Logger.message(StringLookup.vrc(1400708016), ServiceEvent.Error, string.Empty);
					List<VirtualMachine> virtualMachines = hyperV.ListVMs();
					int corruptedVMsNumber = 0;

					if (!isRemote) {
						foreach (VirtualMachine item in virtualMachines) {
							if (item.corrupted) {
								corruptedVMsNumber++;
							}
							else {
								// When MachineInfo.currentOS is Windows2016 the disk list comes
								// from PowerShell by machine GUID; on other versions
								// hyperV.LoadHDsFromFile fills it.
								if (MachineInfo.currentOS == MachineInfo.OsVersion.Windows2016)
									item.hdList = HyperV2016.ListVMFromPowershell(item.GUID);
								else
									hyperV.LoadHDsFromFile(item);

								item.LoadObservableHdList();

								if (useDispatcher) {
									// The collection is bound to the tree, so on the scan thread
									// each addition goes through the tree's dispatcher.
									vmTreeView.Dispatcher.Invoke(new Action(() => {
										loadedVMs.Add(item);
									}));
								}
								else {
									loadedVMs.Add(item);
								}
							}
						}
					}

					Logger.message(StringLookup.vrc(1400708076), ServiceEvent.Error, string.Empty);

					if (useDispatcher) {
						// Shows the no-machine label when nothing usable was listed; for example,
						// 2 listed with 2 corrupted gives 0.
						if (virtualMachines.Count - corruptedVMsNumber == 0) {
							noVmLabel.Dispatcher.Invoke(new Action(() => {
								noVmLabel.Visibility = Visibility.Visible;
							}));
						}

						startButton.Dispatcher.Invoke(new Action(() => {
							startButton.IsEnabled = true;
						}));
					}
				}
				catch (Exception ex) {
					Logger.error(StringLookup.vrc(1400707850) + ex.Message, ServiceEvent.Error, string.Empty);
				}
			}
			else {
				try {
					// Makes up to three attempts, each asking for a new uid, subscribing and
					// listing; uid is replaced only after a listing succeeds. A failure closes the
					// proxy, waits one second and reopens it, and the third failure is rethrown to
					// the outer catch. With two failures and then a success, two alerts report 2
					// and then 1 attempts left.
					int attemptsLeft = 3;
					bool listed = false;
					SerializableVirtualMachine[] remoteMachines = null;

					while (!listed && attemptsLeft > 0) {
						try {
							string newUid = client.GetUID(StringLookup.vrc(1400701888));
							client.Subscribe(newUid);
							remoteMachines = client.ListVMs(newUid);
							lock (uid) {
								uid = newUid;
							}
							listed = true;
						}
						catch {
							attemptsLeft--;
							if (attemptsLeft == 0) {
								throw;
							}

							Logger.alert(StringLookup.vrc(1400707872) + attemptsLeft.ToString(), ServiceEvent.Error, string.Empty);

							try {
								client.Close();
							}
							catch {
							}

							Thread.Sleep(1000);
							client = remoteManager.OpenServiceClient(GetHostName(), GetPort().ToString(), new InstanceContext(this), 1);
						}
					}

					int corruptedVMsNumber = 0;

					if (isRemote) {
						// Each non-corrupted serializable machine is turned into a local
						// VirtualMachine with cloned disks that keep the remote selection flags.
						foreach (SerializableVirtualMachine remoteVm in remoteMachines) {
							if (remoteVm.corrupted) {
								corruptedVMsNumber++;
								continue;
							}

							List<VirtualHD> hdList = new List<VirtualHD>();
							ObservableCollection<VirtualHD> observableHdList = new ObservableCollection<VirtualHD>();

							foreach (VirtualHD vhd in remoteVm.hdList) {
								hdList.Add(CloneDisk(vhd, vhd.enabledForBackup));
							}

							foreach (VirtualHD vhd in remoteVm.observableHdList) {
								observableHdList.Add(CloneDisk(vhd, vhd.enabledForBackup));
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

							if (useDispatcher) {
								vmTreeView.Dispatcher.Invoke(new Action(() => {
									loadedVMs.Add(vm);
								}));
							}
							else {
								loadedVMs.Add(vm);
							}

							// Start becomes available as soon as one usable machine has been
							// added.
							if (useDispatcher) {
								startButton.Dispatcher.Invoke(new Action(() => {
									startButton.IsEnabled = true;
								}));
							}
						}
					}

					// The same empty check as in the local branch, counted against the remote
					// array.
					if (remoteMachines.Length - corruptedVMsNumber == 0) {
						noVmLabel.Dispatcher.Invoke(new Action(() => {
							noVmLabel.Visibility = Visibility.Visible;
						}));
					}
				}
				catch (Exception ex) {
					Logger.error(Translator.GetTrad(StringLookup.vrc(1400707933)) + StringLookup.vrc(1400703824) + ex.Message, ServiceEvent.Error, string.Empty);
					MessageBox.Show(StringLookup.vrc(1400707728) + ex.Message);
				}
			}

			if (useDispatcher) {
				loadingPanel.Dispatcher.Invoke(new Action(() => {
					loadingPanel.Visibility = Visibility.Hidden;
				}));
			}

			if (useDispatcher) {
				loadingProgressBar.Dispatcher.Invoke(new Action(() => {
					loadingProgressBar.IsIndeterminate = false;
				}));
			}

			// In Settings mode every flag is cleared and the saved list, read from the section of
			// GetHostName(), is applied with logicalDrivesOnly true, so only logical drives named
			// in the set are ticked.
			if (operation == OperationMode.Settings) {
				foreach (VirtualMachine vm in loadedVMs) {
					vm.backupEnabled = false;
					foreach (VirtualHD vhd in vm.hdList) {
						vhd.enabledForBackup = false;
					}
					foreach (VirtualHD vhd in vm.observableHdList) {
						vhd.enabledForBackup = false;
					}
				}

				IniFile activeIni = new IniFile(backupSetPath);
				SelectFromEnabledList(activeIni.IniReadLongValue(StringLookup.vrc(1400701918) + GetHostName(), StringLookup.vrc(1400701703)), true);

				// The save button state and the tree are refreshed through dispatchers, because
				// this code can run on the scan thread.
				saveButton.Dispatcher.Invoke(new Action(() => {
					UpdateSaveButton();
				}));

				vmTreeView.Dispatcher.Invoke(new Action(() => {
					vmTreeView.Items.Refresh();
				}));
			}
		}

		/*
		 * Marks the machines and disks listed in a saved backup set as selected
		 */
		private void SelectFromEnabledList(string enabledList, bool logicalDrivesOnly) {
			// Each '|'-separated entry is split at '.': part 0 is a machine GUID and the other
			// parts are disk keys compared with DiskKey. For "G1|G2.k1", G1 is ticked with its
			// disks left as they are, and G2 is ticked together with its disks whose key is k1.
			// Only the first machine with a matching GUID is changed.
			foreach (string entry in enabledList.Split(new char[] { '|' })) {
				string[] parts = entry.Split(new char[] { '.' });

				foreach (VirtualMachine vm in loadedVMs) {
					if (vm.GUID == parts[0]) {
						vm.backupEnabled = true;

						// With no disk parts only the machine flag changes, and the disk flags
						// keep what the caller set.
						if (parts.Length <= 1) {
							break;
						}

						foreach (VirtualHD hd in vm.hdList) {
							// When logicalDrivesOnly is true, disks of any other drive type stay
							// unselected even if they are named.
							if ((!logicalDrivesOnly || hd.driveType == VirtualHD.DriveType.LogicalDrive) && parts.Contains(DiskKey(hd))) {
								hd.enabledForBackup = true;
							}
						}

						foreach (VirtualHD hd in vm.observableHdList) {
							if ((!logicalDrivesOnly || hd.driveType == VirtualHD.DriveType.LogicalDrive) && parts.Contains(DiskKey(hd))) {
								hd.enabledForBackup = true;
							}
						}
						break;
					}
				}
			}
		}

		private string DiskKey(VirtualHD hd) {
			// The key is the type, controller number and drive number joined by one separator and
			// then passed through EncodeDiskKey; type T on controller 0, drive 1 joins T, 0 and 1.
			// SaveButton_Click writes the same key, so a stored entry and a loaded disk compare
			// equal.
			return EncodeDiskKey(string.Concat(hd.type.ToString(), StringLookup.vrc(1400694912), hd.controllerNumber.ToString(), StringLookup.vrc(1400694912), hd.driveNumber.ToString()));
		}

		private static VirtualHD CloneDisk(VirtualHD source, bool enabledForBackup) {
			// Builds a fresh VirtualHD from the listed fields only, with the selection flag
			// supplied by the caller; any field not copied keeps its default.
			VirtualHD cleanVhd = new VirtualHD();
			cleanVhd.controllerNumber = source.controllerNumber;
			cleanVhd.driveNumber = source.driveNumber;
			cleanVhd.driveType = source.driveType;
			cleanVhd.enabledForBackup = enabledForBackup;
			cleanVhd.istanceID = source.istanceID;
			cleanVhd.parent = source.parent;
			cleanVhd.path = source.path;
			cleanVhd.type = source.type;
			return cleanVhd;
		}

		private static bool HasLogicalDrive(VirtualMachine vm) {
			// Both backup paths skip a selected machine without a logical drive and print a
			// console message for it.
			foreach (VirtualHD vhd in vm.hdList) {
				if (vhd.driveType == VirtualHD.DriveType.LogicalDrive) {
					return true;
				}
			}
			return false;
		}

		private void OnRemoteStatus(object sender, RemoteBackupManager.BackupStatusEventArgs e) {
			// Shows status text from RemoteBackupManager in the loading label through the label's
			// dispatcher.
			loadingLabel.Dispatcher.Invoke(new Action(() => {
				loadingLabel.Content = e.GetMessage();
			}));
		}

		private void RunBackup(bool withGui) {
			// isRemote chooses between the local VSS path and the service paths.
			if (!isRemote) {
				RunLocalBackup(withGui);
				return;
			}

			RunRemoteBackup(withGui);
		}

		private void RunLocalBackup(bool withGui) {
			// Copy is the default; only a checked incremental radio button in window mode switches
			// to Incremental, so unattended runs use Copy.
			VssBackupType vssBackupType = VssBackupType.Copy;

			currentBackupType = BackupType.Local;
			Logger.message(StringLookup.vrc(1400707761), ServiceEvent.Error, string.Empty);

			try {
				if (withGui) {
					incrementalRadioButton.Dispatcher.Invoke(new Action(() => {
						if (incrementalRadioButton.IsChecked.HasValue && incrementalRadioButton.IsChecked.Value) {
							Logger.alert(StringLookup.vrc(1400700946), ServiceEvent.Error, string.Empty);
							vssBackupType = VssBackupType.Incremental;
						}
					}));
				}

				// Selected machines without a logical drive are reported and left out.
				List<VirtualMachine> vmsEnabledForBackup = new List<VirtualMachine>();
				foreach (VirtualMachine vm in loadedVMs) {
					if (vm.backupEnabled) {
						if (HasLogicalDrive(vm)) {
							vmsEnabledForBackup.Add(vm);
						}
						else {
							Console.WriteLine(StringLookup.vrc(1400702348) + vm.Name + StringLookup.vrc(1400703824) + Translator.GetTrad(StringLookup.vrc(1400707796)));
						}
					}
				}

				// Each run gets a fresh uid, which is given to the engine so its events pass
				// HandleLogEvent.
				uid = Logger.getUniqueID(StringLookup.vrc(1400707827));
				backup.UID = uid;

				// Removing the handler before adding it keeps a single subscription, even though
				// the constructor already subscribed.
				Logger.StatusEvent -= HandleLogEvent;
				Logger.StatusEvent += HandleLogEvent;

				fileNumber = 0;
				totalFileSize = 0;
				lastFileDone = string.Empty;

				// -1 means no saved count, so the engine keeps its own backupToSave.
				if (masterRotation != -1) {
					backup.backupToSave = masterRotation;
				}

				// When no machine qualifies the engine is not called, but the uid is still
				// released and the totals are still printed.
				if (vmsEnabledForBackup.Count > 0) {
					backup.backupHyperV(vmsEnabledForBackup, choosenBackupPath, vssBackupType, new BackupGlobalSettings(GUI.ClientWindow, BackupLocation.Local, BackupLocation.Local));
				}

				Logger.killUniqueID(uid);

				if (reportFolders) {
					// Folders are gathered from the engine's file list, in which each path maps to
					// its success flag, and are kept without duplicates.
					List<string> successFolders = new List<string>();
					List<string> failureFolders = new List<string>();
					foreach (KeyValuePair<string, bool> backedUpFile in backup.localBackupFileList) {
						string folder = Path.GetDirectoryName(backedUpFile.Key);
						if (backedUpFile.Value) {
							if (!successFolders.Contains(folder)) successFolders.Add(folder);
						}
						else if (!failureFolders.Contains(folder)) {
							failureFolders.Add(folder);
						}
					}

					// The base path drops the subfolder suffix added by the constructor, so the
					// printed folders sit under the path that was saved.
					ReportCompletedFolders(successFolders, failureFolders, choosenBackupPath.Replace(StringLookup.vrc(1400709060), string.Empty));
				}

				Console.WriteLine(StringLookup.vrc(1400707603) + fileNumber.ToString() + StringLookup.vrc(1400707642) + totalFileSize.ToString());
			}
			catch (Exception e) {
				if (withGui) {
					startButton.Dispatcher.Invoke(new Action(() => {
						startButton.IsEnabled = true;
					}));
				}

				if (!withGui) {
					Console.WriteLine(StringLookup.vrc(1400702348) + e.Message);
				}

				if (!backup.aborted) {
					Logger.error(StringLookup.vrc(1400707634) + e.Message, ServiceEvent.Error, string.Empty);
				}

				Logger.killUniqueID(uid);
				return;
			}

			if (withGui) {
				startButton.Dispatcher.Invoke(new Action(() => {
					startButton.IsEnabled = true;
				}));
			}
		}

		private static void ReportCompletedFolders(List<string> successFolders, List<string> failureFolders, string basePath) {
			// Failed folders are first taken out of the success list, and for a failed folder with
			// two backslashes its parent is removed as well. Then only success folders with
			// exactly one backslash are printed under basePath. Example: success {A\B, A\C} with
			// failure {A\B\X} removes A\B and prints only A\C.
			foreach (string failureFolder in failureFolders) {
				if (successFolders.Contains(failureFolder)) {
					successFolders.Remove(failureFolder);
				}

				if (StringHelper.CountOccurence(failureFolder, '\\') == 2) {
					try {
						successFolders.Remove(failureFolder.Substring(0, failureFolder.LastIndexOf('\\')));
					}
					catch {
					}
				}
			}

			foreach (string successFolder in successFolders) {
				if (StringHelper.CountOccurence(successFolder, '\\') == 1) {
					Console.WriteLine(StringLookup.vrc(1400707598) + Path.Combine(basePath, successFolder));
				}
			}
		}

		private void SendHeartbeats() {
			// The flag is read under syncLock into a local copy, which the loop condition checks.
			bool running;
			lock (syncLock) {
				running = heartbeatRunning;
			}

			// Sends a beat every 60 seconds while the flag is set and the proxy is neither closed
			// nor faulted. A failed beat closes the proxy, opens a new one with argument 20 and
			// subscribes the current uid again; the new proxy replaces client for every other user
			// of the field.
			while (running && client.State != CommunicationState.Closed && client.State != CommunicationState.Faulted) {
				try {
					client.SendBeat(uid);
				}
				catch {
					try {
						client.Close();
					}
					catch {
					}
					client = remoteManager.OpenServiceClient(backupHostName, GetPort().ToString(), new InstanceContext(this), 20);
					client.Subscribe(uid);
				}

				Thread.Sleep(60000);

				lock (syncLock) {
					running = heartbeatRunning;
				}
			}
		}

		private void RunRemoteBackup(bool withGui) {
			// The heartbeat, the token and the machine list come first; after that either the
			// service backs up on its own or the files are streamed to this computer.
			errors = new StringBuilder();
			backupHostName = GetHostName();

			string token = string.Empty;
			// The token request combines a string generated by the service with text decoded from
			// the bytes that KeyBytesProvider.dtb() returns; the reply is decoded with
			// Token.DecodeToken.
			uniqueClientId = client.GenerateString();
			string macAddress = Encoding.Default.GetString(KeyBytesProvider.dtb());
			token = Token.DecodeToken(client.GetToken(Token.CallServiceForToken(macAddress, uniqueClientId)));

			// The heartbeat starts before the token is checked and runs as a background thread, so
			// it does not keep the process alive.
			heartbeatThread = new Thread(new ThreadStart(SendHeartbeats));
			lock (syncLock) {
				heartbeatRunning = true;
			}
			heartbeatThread.SetApartmentState(ApartmentState.STA);
			heartbeatThread.IsBackground = true;
			heartbeatThread.Start();

			// Two token values are rejected: the result is logged and an exception is thrown to
			// the caller.
			if (token == StringLookup.vrc(1400707664) || token == StringLookup.vrc(1400707692)) {
				Logger.message(StringLookup.vrc(1400707704) + token, ServiceEvent.Error, string.Empty);
				throw new Exception(Translator.GetTrad(StringLookup.vrc(1400706436)));
			}

			// Build clean copies of the selected machines and disks for the service
			int indexVM = 0;
			// Selected machines are counted first to size the array, which is then filled and
			// shrunk. With 3 selected and one lacking a logical drive, 3 slots are made, 2 are
			// filled and the array is resized to 2.
			foreach (VirtualMachine vm in loadedVMs) {
				if (vm.backupEnabled) {
					indexVM++;
				}
			}

			VirtualMachine[] isoVms = new VirtualMachine[indexVM];
			indexVM = 0;

			foreach (VirtualMachine item in loadedVMs) {
				if (!item.backupEnabled) {
					continue;
				}

				if (!HasLogicalDrive(item)) {
					Console.WriteLine(StringLookup.vrc(1400702348) + item.Name + StringLookup.vrc(1400703824) + Translator.GetTrad(StringLookup.vrc(1400707796)));
					continue;
				}

				// Only selected disks are cloned, so the service receives exactly the chosen
				// disks.
				List<VirtualHD> hdListClone = new List<VirtualHD>();
				foreach (VirtualHD vhd in item.hdList) {
					if (vhd.enabledForBackup) {
						hdListClone.Add(CloneDisk(vhd, true));
					}
				}

				List<VirtualHD> observableHdListClone = new List<VirtualHD>();
				foreach (VirtualHD vhd in item.observableHdList) {
					if (vhd.enabledForBackup) {
						observableHdListClone.Add(CloneDisk(vhd, true));
					}
				}

				VirtualMachine cleanVm = new VirtualMachine();
				cleanVm.backupEnabled = true;
				cleanVm.Description = item.Description;
				cleanVm.generation = item.generation;
				cleanVm.GUID = item.GUID;
				cleanVm.Name = item.Name;
				cleanVm.PowerState = item.PowerState;
				cleanVm.settingsPath = item.settingsPath;
				cleanVm.snapshotPath = item.snapshotPath;
				cleanVm.usedWMI = item.usedWMI;
				cleanVm.XmlPath = item.XmlPath;
				cleanVm.hdList = hdListClone;
				cleanVm.observableHdList = new ObservableCollection<VirtualHD>(observableHdListClone);

				isoVms[indexVM] = cleanVm;
				indexVM++;
			}
			Array.Resize(ref isoVms, indexVM);

			// With no usable machine the run prints a message, closes the proxy and returns.
			if (indexVM == 0) {
				Console.WriteLine(StringLookup.vrc(1400706467));
				try {
					client.Close();
				}
				catch {
				}
				return;
			}

			try {
				// The service returns the backup GUID, which later identifies this set in
				// GetFileList, GetNextFile and ResumeFile.
				backupGuid = client.SetBackup(isoVms, uid);
			}
			catch (Exception e) {
				Logger.error(StringLookup.vrc(1400706509) + e.Message, ServiceEvent.Error, string.Empty);
				Console.WriteLine(StringLookup.vrc(1400702348) + Translator.GetTrad(StringLookup.vrc(1400706436)) + StringLookup.vrc(1400703824) + e.Message);
				try {
					client.Close();
				}
				catch {
				}
				return;
			}

			// Only a path starting with the prefix is checked: the service tests it with the share
			// credentials, and the password is sent encrypted with the Base key. Any other path
			// keeps NotReachable and leads to streaming.
			ServiceRemotePathReachability reachability = ServiceRemotePathReachability.NotReachable;

			if (targetPath != null && targetPath.StartsWith(StringLookup.vrc(1400669451))) {
				reachability = client.CheckNetworkPathWithCreds(
					uid,
					targetPath,
					targetUserName,
					!string.IsNullOrEmpty(targetPassword) ? PelvavioCryptoUtils.AES128_Encrypt(targetPassword, KeyCollector.RequestKey(KeyCollector.KeyType.Base)) : string.Empty
				);
			}

			// The service can reach the target share itself: let it do the whole backup
			if (reachability == ServiceRemotePathReachability.Ok) {
				currentBackupType = BackupType.Remote;
				remoteMachineCount = isoVms.Length;
				// Polls with Ping every two seconds until an event, AbortBackup or a failed Ping
				// clears backupIsRunning; then it closes the proxy and stops the heartbeat.
				client.StartLocalBackup(token, uid, masterRotation);
				backupIsRunning = true;

				try {
					while (backupIsRunning) {
						client.Ping();
						Thread.Sleep(2000);
					}
				}
				catch (Exception e) {
					backupIsRunning = false;
					Console.WriteLine(StringLookup.vrc(1400702348) + e.Message);
				}
				try {
					client.Close();
				}
				catch {
				}
				lock (syncLock) {
					heartbeatRunning = false;
				}
				return;
			}

			// Otherwise the files are streamed from the service to this computer
			currentBackupType = BackupType.RemoteStandard;
			// Stores the backup GUID of the streamed run.
			lock (remoteStandardBackupSetGUID) {
				remoteStandardBackupSetGUID = backupGuid;
			}

			string fileName = string.Empty;
			long fileSize = 0;
			string transferState = string.Empty;
			string fileVmGuid = string.Empty;
			string fileVmName = string.Empty;
			string targetSubPath = string.Empty;
			Stream currentStream = null;
			string lastFolder = string.Empty;
			string transferId = string.Empty;
			// Cleared when marking the transferred files fails, which turns off the final per-file
			// success check.
			bool flagsUpdated = true;

			PathParser parser = new PathParser();

			// The proxy is reopened with argument 20 and subscribed again before the file list is
			// requested.
			try {
				client.Close();
			}
			catch {
			}

			client = remoteManager.OpenServiceClient(backupHostName, GetPort().ToString(), new InstanceContext(this), 20);
			client.Subscribe(uid);

			SingleVMFileInfo[] currentFilePathArray = client.GetFileList(token, backupGuid);

			// An empty file list ends the run.
			if (currentFilePathArray == null || currentFilePathArray.Length == 0) {
				try {
					client.Close();
				}
				catch {
				}
				Console.WriteLine(StringLookup.vrc(1400706467));
				return;
			}

			// Each machine's folder under the backup path is cleaned before new files arrive.
			foreach (SingleVMFileInfo theFile in currentFilePathArray) {
				Virtualization.HyperV.BackupCleaner.CleanBackupFolder(Path.Combine(choosenBackupPath, FSHelper.ValidateStringForPath(theFile.VMName)));
			}

			try {
				client.Close();
			}
			catch {
			}

			// The transfer itself uses a proxy reopened with argument 1 on the stored callback
			// context, next to a separate streaming client that carries the file data.
			client = remoteManager.OpenServiceClient(backupHostName, GetPort().ToString(), instanceContext, 1);
			client.Subscribe(uid);

			ServiceFileStreamClient streamClient = remoteManager.CreateFileStreamClient(GetHostName(), GetPort());

			List<SingleVMFileInfo> filesToMove = currentFilePathArray.OfType<SingleVMFileInfo>().ToList();

			// List entries that start with the machine folder name are rewritten (the separator
			// after the name is replaced, then ParsePath is applied) so they compare equal to the
			// local relative paths built after each transfer.
			foreach (SingleVMFileInfo item in filesToMove) {
				string safeVmName = FSHelper.ValidateStringForPath(item.VMName);
				if (item.filePathAndName.StartsWith(safeVmName)) {
					item.filePathAndName = parser.ParsePath(item.filePathAndName.Replace(safeVmName + StringLookup.vrc(1400669585), safeVmName + StringLookup.vrc(1400706556)));
				}
			}

			try {
				// Fetches the first file; on failure both clients are closed, the heartbeat stops
				// and the run returns.
				streamClient.GetNextFile(backupGuid, token, out fileName, out fileSize, out targetSubPath, out transferState, out fileVmGuid, out transferId, out fileVmName, out currentStream);
			}
			catch (Exception e) {
				Logger.error(StringLookup.vrc(1400706319) + e.Message, ServiceEvent.Error, string.Empty);
				Console.WriteLine(StringLookup.vrc(1400702348) + Translator.GetTrad(StringLookup.vrc(1400706363)));
				try {
					client.Close();
				}
				catch {
				}
				try {
					streamClient.Close();
				}
				catch {
				}
				lock (syncLock) {
					heartbeatRunning = false;
				}
				return;
			}

			SingleVMFileInfo currentSingleInfo = null;
			string localRelativePath = string.Empty;

			// The first list entry of the file's machine becomes the current machine and counts as
			// successful until a failure clears it.
			foreach (SingleVMFileInfo item in filesToMove) {
				if (item.VMGUID == fileVmGuid) {
					currentSingleInfo = item;
					currentSingleInfo.success = true;
					break;
				}
			}

			bool mayProcessError = false;
			Dictionary<string, string> aclFolders = new Dictionary<string, string>();

			// Fresh pause state for this transfer: no pause pending, and a semaphore that blocks
			// until it is released.
			remoteStandardBackupPauseRequired = false;
			remoteStandardBackupPauseSemaphore = new Semaphore(0, 1);

			if (currentStream != null) {
				// Runs until the service state equals the completion value checked after the loop
				// or the failure value; an abort also breaks out at the top.
				while (transferState != StringLookup.vrc(1400707014) && transferState != StringLookup.vrc(1400707692)) {
					if (backup.aborted) {
						break;
					}

					// Placeholder, replaced by the target file once that file opens.
					Stream fileStream = new MemoryStream();
					ProgressStream progressStream = new ProgressStream(currentStream);

					// Each file gets its own progress wrapper with the same wait setting and
					// handler, and so does each resumed stream.
					totalSize = fileSize;
					progressStream.setMsToWait(5000);
					progressStream.ProgressChanged += OnTransferProgress;

					// A file with this ending goes into a fixed folder under the backup path, with
					// no sub path.
					if (fileName.ToUpperInvariant().EndsWith(StringLookup.vrc(1400706419))) {
						lastFolder = parser.ParsePath(choosenBackupPath + StringLookup.vrc(1400706190));
						targetSubPath = string.Empty;
					}
					else {
						// Files with this ending are recorded in aclFolders under their name
						// without the ending, mapped to the first segment of their sub path.
						if (fileName.ToUpperInvariant().EndsWith(StringLookup.vrc(1400706212))) {
							aclFolders.Add(fileName.ToUpperInvariant().Replace(StringLookup.vrc(1400706212), string.Empty), targetSubPath.Substring(0, targetSubPath.IndexOf('\\')));
						}

						// When the machine changes, its first sub path segment and then its new
						// folder are logged; InternalHandleLogEvent prints the two together.
						bool vmChanged = parser.VM == null || parser.VM != fileVmName;
						if (vmChanged) {
							Logger.message(targetSubPath.Substring(0, targetSubPath.IndexOf('\\')), ServiceEvent.LogOutputFileIdentifierChange, uid);
						}

						parser.VM = fileVmName;
						// parser.VM is set before ParsePath builds the machine's folder.
						lastFolder = parser.ParsePath(choosenBackupPath + StringLookup.vrc(1400709060));

						if (vmChanged) {
							Logger.message(lastFolder, ServiceEvent.LogInformationFileDirectory, uid);
						}

						// Drops the first segment of the sub path: "vm1\Disks\" becomes "Disks\".
						targetSubPath = targetSubPath.Substring(targetSubPath.IndexOf('\\') + 1);
					}

					try {
						// Both the directory and the file must resolve inside lastFolder; a sub
						// path or name containing ".." that leads outside it raises IOException,
						// and the transfer ends as failed.
						string targetDirectory = lastFolder + targetSubPath;
						string targetFile = targetDirectory + fileName;
						if (!IsWithinFolder(lastFolder, targetDirectory) || !IsWithinFolder(lastFolder, targetFile)) {
							throw new IOException(targetFile);
						}

						if (!Directory.Exists(targetDirectory)) {
							Directory.CreateDirectory(targetDirectory);
						}

						fileStream = new FileStream(targetFile, FileMode.Create, FileAccess.Write);
					}
					catch (Exception e) {
						Logger.error(StringLookup.vrc(1400706239) + e.Message, ServiceEvent.Error, string.Empty);
						mayProcessError = true;
						currentSingleInfo.success = false;
						errors.AppendLine(e.Message);
						try {
							progressStream.Close();
						}
						catch {
						}
						try {
							currentStream.Close();
						}
						catch {
						}
						break;
					}

					// These events drive the console lines printed for the file.
					Logger.message(fileName, ServiceEvent.LogOutputFileNameChange, uid);
					Logger.message(string.Empty, ServiceEvent.LogTransferStarted, uid);

					try {
						try {
							long counter = 0;
							// The first read happens before the retry loop; counter holds the
							// bytes received so far and is the offset that ResumeFile uses.
							byte[] writeBuffer = new byte[65535];
							int nRead = progressStream.Read(writeBuffer, 0, writeBuffer.Length);
							counter = nRead;

							int remoteProcessResetCount = 3;

							// Allows up to three consecutive failures, and every successful read
							// resets the budget to 3. After a failure the client pings, reconnects
							// if the ping fails, then resumes from counter on a new stream. Two
							// failures followed by a success continue the file; a third
							// consecutive failure rethrows.
							while (remoteProcessResetCount > 0) {
								try {
									while (nRead != 0) {
										if (nRead > 0) {
											fileStream.Write(writeBuffer, 0, nRead);
										}
										// Set to -1 before the read, so that if the read throws,
										// the loop after a resume skips the write and reads again,
										// instead of writing old bytes or stopping as if the file
										// had ended.
										nRead = -1;
										nRead = progressStream.Read(writeBuffer, 0, writeBuffer.Length);
										counter += nRead;
										remoteProcessResetCount = 3;

										// A pause blocks here between chunks until ResumeBackup or
										// AbortBackup releases the semaphore.
										if (remoteStandardBackupPauseRequired) {
											remoteStandardBackupPauseSemaphore.WaitOne();
										}

										// An abort throws; the inner catch rethrows it, the outer
										// catch closes the streams and continues, and the loop
										// then breaks at its abort check.
										if (backup.aborted) {
											throw new Exception(StringLookup.vrc(1400706280));
										}
									}

									// Reached at the end of the stream; setting 0 ends the retry
									// loop.
									remoteProcessResetCount = 0;
								}
								catch (Exception) {
									if (backup.aborted) {
										throw;
									}

									remoteProcessResetCount--;

									if (remoteProcessResetCount < 1) {
										throw;
									}

									Logger.message(StringLookup.vrc(1400706278) + remoteProcessResetCount.ToString() + StringLookup.vrc(1400694155), ServiceEvent.Error, string.Empty);

									try {
										client.Ping();
									}
									catch {
										try {
											client = remoteManager.OpenServiceClient(backupHostName, GetPort().ToString(), instanceContext, 1);
											client.Subscribe(uid);
											Logger.message(StringLookup.vrc(1400706099), ServiceEvent.Error, string.Empty);
										}
										catch {
											Thread.Sleep(2000);
										}
									}

									try {
										// Resumes the same transfer from counter bytes. If this
										// fails, the client waits two seconds and reads again from
										// the old stream.
										streamClient.ResumeFile(backupGuid, token, transferId, counter, out currentStream);

										progressStream = new ProgressStream(currentStream);
										progressStream.setMsToWait(5000);
										progressStream.ProgressChanged += OnTransferProgress;

										Logger.message(StringLookup.vrc(1400706131), ServiceEvent.Error, string.Empty);
									}
									catch {
										Thread.Sleep(2000);
									}
								}
							}

							try {
								// Marks the list entry of the finished file: names with the
								// special ending are compared by name alone, and others by their
								// path relative to the backup path plus sub path plus name.
								foreach (SingleVMFileInfo item in filesToMove) {
									if (fileName.EndsWith(StringLookup.vrc(1400706166))) {
										localRelativePath = fileName;
									}
									else {
										localRelativePath = lastFolder.Replace(choosenBackupPath, string.Empty) + targetSubPath + fileName;
									}

									if (item.filePathAndName == localRelativePath) {
										item.success = true;
										break;
									}
								}
							}
							catch (Exception eee) {
								// With flagsUpdated false, the final check for unmarked entries is
								// skipped.
								flagsUpdated = false;
								Logger.alert(StringLookup.vrc(1400706945) + eee.Message, ServiceEvent.Error, string.Empty);
							}

							// The size event is sent before the name event, so the name handler
							// prints the size of this file.
							Logger.message(totalSize.ToString(), ServiceEvent.LogFileSizeTransferred, uid);
							Logger.message(fileName, ServiceEvent.LogFileNameTransferred, uid);
						}
						catch (Exception exx) {
							if (backup.aborted) {
								try {
									currentStream.Close();
								}
								catch {
								}
								try {
									progressStream.Close();
								}
								catch {
								}
								continue;
							}

							string toDisplayEx = exx.Message;
							if (exx.InnerException != null) {
								toDisplayEx += StringLookup.vrc(1400701543) + exx.InnerException;
							}
							Logger.error(fileName + StringLookup.vrc(1400707642) + toDisplayEx, ServiceEvent.Error, string.Empty);
							mayProcessError = true;
							currentSingleInfo.success = false;
							errors.AppendLine(exx.Message);
							break;
						}
					}
					finally {
						// The local file and the network stream are closed after every file,
						// including on break and continue.
						try {
							fileStream.Close();
						}
						catch {
						}

						try {
							currentStream.Close();
						}
						catch {
						}
					}

					try {
						// Fetches the next file; a failure marks the machine failed and ends the
						// loop.
						streamClient.GetNextFile(backupGuid, token, out fileName, out fileSize, out targetSubPath, out transferState, out fileVmGuid, out transferId, out fileVmName, out currentStream);
					}
					catch (Exception e) {
						Logger.error(StringLookup.vrc(1400706319) + e.Message, ServiceEvent.Error, string.Empty);
						Console.WriteLine(StringLookup.vrc(1400702348) + Translator.GetTrad(StringLookup.vrc(1400706363)));
						mayProcessError = true;
						currentSingleInfo.success = false;
						errors.AppendLine(e.Message);
						break;
					}

					// When the next file belongs to another machine, the finished machine's result
					// is logged as LogFileResult and the other machine becomes current; entries
					// with the special ending are ignored here.
					foreach (SingleVMFileInfo item in filesToMove) {
						if (!item.filePathAndName.EndsWith(StringLookup.vrc(1400706166)) && item.VMGUID == fileVmGuid) {
							if (currentSingleInfo.VMGUID == item.VMGUID) {
								break;
							}

							Logger.message(currentSingleInfo.VMName + (currentSingleInfo.success ? StringLookup.vrc(1400707019) : StringLookup.vrc(1400706993)), ServiceEvent.LogFileResult, uid);
							currentSingleInfo = item;
							currentSingleInfo.success = true;
							break;
						}
					}
				}
			}

			// Both clients are closed and the heartbeat is stopped whatever the outcome.
			try {
				client.Close();
			}
			catch {
			}

			try {
				streamClient.Close();
			}
			catch {
			}

			lock (syncLock) {
				heartbeatRunning = false;
			}

			// Reports the result of the last machine, because the loop reports a machine only when
			// the next one begins.
			if (!backup.aborted) {
				Logger.message(currentSingleInfo.VMName + (currentSingleInfo.success ? StringLookup.vrc(1400707019) : StringLookup.vrc(1400706993)), ServiceEvent.LogFileResult, uid);
			}

			bool shiftBackupFilesResult = false;

			try {
				// Moves the files into machine folders under the time folder; a false result or an
				// exception counts as an error.
				shiftBackupFilesResult = MoveBackupFiles(choosenBackupPath, parser.GetCurrentTime(StringLookup.vrc(1400707030)));
			}
			catch (Exception e) {
				mayProcessError = true;
				Logger.error(StringLookup.vrc(1400707045) + e.Message, ServiceEvent.Error, string.Empty);
				errors.AppendLine(e.Message);
			}

			if (!shiftBackupFilesResult) {
				mayProcessError = true;
			}

			// Any entry left unmarked counts as an error, unless marking the flags failed earlier.
			if (flagsUpdated) {
				foreach (SingleVMFileInfo item in filesToMove) {
					if (!item.success) {
						mayProcessError = true;
						break;
					}
				}
			}

			// Only a completed state without errors deletes old backups for each moved file using
			// masterRotation, reports folders and prints totals; an exception here switches the
			// run to the failure state.
			if (transferState == StringLookup.vrc(1400707014) && !mayProcessError) {
				try {
					foreach (KeyValuePair<string, string> movedFile in movedFiles) {
						backup.backupToSave = masterRotation;
						backup.DeleteOldBackups(choosenBackupPath, movedFile.Value, movedFile.Key);
					}

					if (reportFolders) {
						List<string> successFolders = new List<string>();
						List<string> failureFolders = new List<string>();
						foreach (SingleVMFileInfo item in filesToMove) {
							string folder = Path.GetDirectoryName(item.filePathAndName);
							if (item.success) {
								if (!successFolders.Contains(folder)) successFolders.Add(folder);
							}
							else if (!failureFolders.Contains(folder)) {
								failureFolders.Add(folder);
							}
						}

						ReportCompletedFolders(successFolders, failureFolders, choosenBackupPath);
					}

					Console.WriteLine(StringLookup.vrc(1400707603) + fileNumber.ToString() + StringLookup.vrc(1400707642) + totalFileSize.ToString());
				}
				catch (Exception e) {
					Logger.error(StringLookup.vrc(1400706822) + e.Message, ServiceEvent.Error, string.Empty);
					transferState = StringLookup.vrc(1400707692);
					mayProcessError = true;
					errors.AppendLine(e.Message);
				}
			}

			if (transferState == StringLookup.vrc(1400707692) || mayProcessError || backup.aborted) {
				// On failure the client looks in each machine folder's time folder for marker
				// files of the transferred machines, rewrites the list file next to the first
				// match by replacing one string, and stops after that list.
				if (filesToMove.Count > 0) {
					List<string> vmGuids = new List<string>();
					foreach (SingleVMFileInfo item in filesToMove) {
						if (!vmGuids.Contains(item.VMGUID)) {
							vmGuids.Add(item.VMGUID);
						}
					}

					string timeFolder = parser.GetCurrentTime(StringLookup.vrc(1400707030));
					bool listUpdated = false;

					foreach (string vmFolder in Directory.GetDirectories(choosenBackupPath)) {
						if (listUpdated) {
							break;
						}

						string[] markerFiles = null;
						try {
							markerFiles = Directory.GetFiles(Path.Combine(vmFolder, timeFolder), StringLookup.vrc(1400706864));
						}
						catch {
						}

						if (markerFiles == null) {
							continue;
						}

						foreach (string markerFile in markerFiles) {
							string markerName = markerFile.Substring(markerFile.LastIndexOf('\\') + 1);
							// The marker name minus its last four characters is compared with the
							// machine GUIDs; for example, "ab12.ext" gives "ab12".
							if (!vmGuids.Contains(markerName.Substring(0, markerName.Length - 4))) {
								continue;
							}

							string fileListPath = markerFile.Substring(0, markerFile.LastIndexOf('\\')) + StringLookup.vrc(1400706892);
							// Without a list file the remaining markers of this machine folder are
							// skipped and the next folder is tried.
							if (!File.Exists(fileListPath)) {
								break;
							}

							StringBuilder content = new StringBuilder();
							bool readFailed = false;
							try {
								using (StreamReader reader = new StreamReader(fileListPath)) {
									string text = reader.ReadToEnd();
									content.Append(text.Replace(StringLookup.vrc(1400706899), StringLookup.vrc(1400706693)));
								}
							}
							catch (Exception e) {
								Logger.alert(StringLookup.vrc(1400706760) + e.Message, ServiceEvent.Error, string.Empty);
								readFailed = true;
							}

							// The file is written only after a successful read, because
							// StreamWriter truncates the file and would otherwise leave it empty.
							if (!readFailed) {
								try {
									using (StreamWriter writer = new StreamWriter(fileListPath)) {
										writer.Write(content.ToString());
									}
								}
								catch (Exception e) {
									Logger.alert(StringLookup.vrc(1400706815) + e.Message, ServiceEvent.Error, string.Empty);
								}
							}

							listUpdated = true;
							break;
						}
					}
				}

				// An abort, the collected error messages, or a generic failure text is printed,
				// followed by the totals.
				if (backup.aborted) {
					Console.WriteLine(StringLookup.vrc(1400701779) + Translator.GetTrad(StringLookup.vrc(1400706599)));
				}
				else if (errors.Length > 0) {
					Console.WriteLine(StringLookup.vrc(1400702348) + errors.ToString());
				}
				else {
					Console.WriteLine(StringLookup.vrc(1400702348) + Translator.GetTrad(StringLookup.vrc(1400706615)));
				}

				Console.WriteLine(StringLookup.vrc(1400707603) + fileNumber.ToString() + StringLookup.vrc(1400707642) + totalFileSize.ToString());
			}

			// Re-enables Start in window mode once the streamed run has finished.
			if (withGui) {
				startButton.Dispatcher.Invoke(new Action(() => {
					startButton.IsEnabled = true;
				}));
			}
		}

		/*
		 * Moves the transferred files into the folders of their machines; true when every file found its place
		 */
		private bool MoveBackupFiles(string backupPath, string timeFolder) {
			// Staged files are matched by id against transferred-file names in each machine's time
			// folder, ignoring a 4- or 5-character ending. A match moves the staged file into that
			// time folder and records its destination with the machine folder. Only when every
			// staged file has moved is the staging folder deleted and true returned; with 3 staged
			// and 2 moved it returns false and the staging folder stays.
			movedFiles = new Dictionary<string, string>();

			string[] transferredFiles = Directory.GetFiles(backupPath + StringLookup.vrc(1400706628) + timeFolder, StringLookup.vrc(1400706671));
			int movedCount = 0;

			foreach (string transferredFile in transferredFiles) {
				string fileId = transferredFile.Substring(transferredFile.LastIndexOf('\\') + 1);
				// The id is the name after a fixed string is removed, cut to the original name
				// length minus 17 characters.
				fileId = fileId.Replace(StringLookup.vrc(1400706683), string.Empty).Substring(0, fileId.Length - 17);

				bool moved = false;
				foreach (string vmFolder in Directory.GetDirectories(backupPath)) {
					if (moved) {
						break;
					}

					IEnumerable<string> candidates = null;
					try {
						string[] allFiles = Directory.GetFiles(Path.Combine(vmFolder, timeFolder), StringLookup.vrc(1400705423), SearchOption.AllDirectories);
						candidates = allFiles.Where(IsTransferredFile);
					}
					catch {
						// A machine folder without this time folder is skipped.
						continue;
					}

					foreach (string candidate in candidates) {
						string candidateName = candidate.Substring(candidate.LastIndexOf('\\') + 1);
						int extensionLength = 0;

						// The ending length is 4 or 5, depending on which of the two
						// transferred-file endings matches.
						if (candidateName.ToUpperInvariant().EndsWith(StringLookup.vrc(1400706212))) {
							extensionLength = 4;
						}

						if (candidateName.ToUpperInvariant().EndsWith(StringLookup.vrc(1400705433))) {
							extensionLength = 5;
						}

						if (string.Compare(fileId, candidateName.Substring(0, candidateName.Length - extensionLength)) == 0) {
							string destination = vmFolder + StringLookup.vrc(1400669585) + timeFolder + StringLookup.vrc(1400705429);
							File.Move(transferredFile, destination);
							moved = true;
							movedCount++;
							movedFiles.Add(destination, vmFolder.Substring(vmFolder.LastIndexOf('\\') + 1));
							break;
						}
					}
				}
			}

			if (movedCount == transferredFiles.Length) {
				FSHelper.SafeDeleteDirectory(backupPath + StringLookup.vrc(1400705469), true);
				return true;
			}

			return false;
		}

		private static bool IsWithinFolder(string baseFolder, string path) {
			// Both paths are made absolute and trailing separators are trimmed; the path must
			// equal the base or start with the base plus a separator. With base D:\bk, D:\bk\vm\f
			// is inside, while D:\bk2\f and D:\bk\..\x are not.
			string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			return string.Equals(fullPath, fullBase, StringComparison.OrdinalIgnoreCase)
				|| fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsTransferredFile(string path) {
			// Case-insensitive test for either of the two endings that MoveBackupFiles strips.
			return path.ToUpperInvariant().EndsWith(StringLookup.vrc(1400706212)) || path.ToUpperInvariant().EndsWith(StringLookup.vrc(1400705433));
		}

		private void OnTransferProgress(object sender, ProgressChangedEventArgs e) {
			// A throttle request blocks here on the engine semaphore until ResumeBackup releases
			// it, then clears paused.
			if (backup.paused) {
				Logger.message(string.Empty, ServiceEvent.LogThrottleRequested, uid);
				backup.pauseSemaphore.WaitOne();
				backup.paused = false;
				Logger.message(string.Empty, ServiceEvent.LogThrottleEnded, uid);
			}

			// On abort the stream is closed, so the next read fails and the transfer loop sees the
			// abort.
			if (backup.aborted) {
				((ProgressStream)sender).Close();
				return;
			}

			ProgressStream stream = (ProgressStream)sender;
			double progress = 0;
			try {
				// Integer percentage: 50,000 of 200,000 bytes gives 25; an exception leaves 0.
				progress = stream.Position * 100L / totalSize;
			}
			catch {
			}

			Logger.triggerEvent(ServiceEvent.SetProgress, uid, string.Empty, progress);
		}

		/*
		 * Watches the local folder for pause, resume and abort requests while an unattended backup runs
		 */
		private void WatchCommandFiles(object state) {
			// Watches the local directory for new command files and handles each Created event
			// under commandLock.
			FileSystemWatcher watcher = new FileSystemWatcher();
			watcher.Path = localDirectory;
			watcher.Filter = StringLookup.vrc(1400702397);
			watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
			watcher.IncludeSubdirectories = false;
			watcher.EnableRaisingEvents = true;
			watcher.Created += new FileSystemEventHandler(OnCommandFileCreated);

			// Also polls every five seconds, so commands are handled even when no Created event
			// arrives; the loop ends when isRunning is cleared.
			while (isRunning) {
				Thread.Sleep(5000);
				lock (commandLock) {
					ProcessCommandFiles();
				}
			}
			watcher.Dispose();
		}

		private static void OnCommandFileCreated(object sender, FileSystemEventArgs e) {
			lock (commandLock) {
				ProcessCommandFiles();
			}
		}

		private static void ProcessCommandFiles() {
			// Reads all three command flags first and then acts: an abort deletes every command
			// file and aborts; pause and resume together cancel out; otherwise pause or resume
			// runs alone and its file is deleted.
			bool abortRequested = false;
			bool resumeRequested = false;
			bool pauseRequested = false;

			foreach (string file in Directory.GetFiles(localDirectory, StringLookup.vrc(1400702397))) {
				if (file.EndsWith(StringLookup.vrc(1400702409))) {
					abortRequested = true;
				}
				if (file.EndsWith(StringLookup.vrc(1400702425))) {
					resumeRequested = true;
				}
				if (file.EndsWith(StringLookup.vrc(1400702442))) {
					pauseRequested = true;
				}
			}

			// Because the flags were read before the files were deleted, a pause or resume seen in
			// the same pass is still handled after the abort.
			if (abortRequested) {
				DeleteCommandFile(StringLookup.vrc(1400702409));
				DeleteCommandFile(StringLookup.vrc(1400702425));
				DeleteCommandFile(StringLookup.vrc(1400702442));
				AbortBackup();
			}

			if (pauseRequested) {
				// When both pause and resume are present, both files are deleted and nothing else
				// happens.
				if (resumeRequested) {
					DeleteCommandFile(StringLookup.vrc(1400702425));
					DeleteCommandFile(StringLookup.vrc(1400702442));
					return;
				}
				DeleteCommandFile(StringLookup.vrc(1400702442));
				PauseBackup();
			}

			if (resumeRequested) {
				DeleteCommandFile(StringLookup.vrc(1400702425));
				ResumeBackup();
			}
		}

		private static void PauseBackup() {
			// Local sets the engine's paused flag, which OnTransferProgress picks up; Remote asks
			// the service to pause; RemoteStandard sets the flag that is checked between chunks.
			switch (currentBackupType) {
				case BackupType.Local:
					try {
						backup.paused = true;
					}
					catch {
					}
					break;
				case BackupType.Remote:
					try {
						client.PauseLocalBackup(uid);
					}
					catch {
					}
					break;
				case BackupType.RemoteStandard:
					Logger.message(string.Empty, ServiceEvent.LogThrottleRequested, uid);
					remoteStandardBackupPauseRequired = true;
					break;
			}
		}

		private static void ResumeBackup() {
			// Local releases the engine semaphore, and RemoteStandard clears its flag and releases
			// its semaphore; a Release on a semaphore that is already full throws
			// SemaphoreFullException, which is caught.
			switch (currentBackupType) {
				case BackupType.Local:
					try {
						backup.pauseSemaphore.Release();
					}
					catch {
					}
					break;
				case BackupType.Remote:
					try {
						client.ResumeLocalBackup(uid);
					}
					catch {
					}
					break;
				case BackupType.RemoteStandard:
					remoteStandardBackupPauseRequired = false;
					try {
						remoteStandardBackupPauseSemaphore.Release();
					}
					catch {
					}
					Logger.message(string.Empty, ServiceEvent.LogThrottleEnded, uid);
					break;
			}
		}

		private static void AbortBackup() {
			// Local marks the engine aborted and releases its semaphore so a paused wait ends;
			// Remote stops polling and asks the service to abort; RemoteStandard marks the engine
			// aborted, clears the pause and releases the semaphore.
			switch (currentBackupType) {
				case BackupType.Local:
					try {
						backup.aborted = true;
						try {
							backup.pauseSemaphore.Release();
						}
						catch {
						}
					}
					catch {
					}
					break;
				case BackupType.Remote:
					try {
						backupIsRunning = false;
						client.AbortLocalBackup(uid);
					}
					catch {
					}
					break;
				case BackupType.RemoteStandard:
					backup.aborted = true;
					remoteStandardBackupPauseRequired = false;
					try {
						remoteStandardBackupPauseSemaphore.Release();
					}
					catch {
					}
					break;
			}
		}

		private static void DeleteCommandFile(string name) {
			try {
				// A missing file or a failed delete is ignored.
				File.Delete(localDirectory + StringLookup.vrc(1400669585) + name);
			}
			catch (Exception) {
			}
		}

		private void Window_Closing(object sender, CancelEventArgs e) {
			// Unsubscribes, releases the uid and notifies the calling window with message 1093.
			Logger.StatusEvent -= HandleLogEvent;
			Logger.killUniqueID(uid);

			if (callingWindow != IntPtr.Zero) {
				NativeMethods.PostMessage(new HandleRef(null, callingWindow), 1093u, IntPtr.Zero, IntPtr.Zero);
			}
		}

		private void HandleLogEvent(object sender, Logger.StatusEventArgs e) {
			// Passes on only the events tagged with the current uid.
			if (e.IdString == uid) {
				InternalHandleLogEvent(e);
			}
		}

		private void InternalHandleLogEvent(Logger.StatusEventArgs e) {
			// Each status goes to the console in unattended mode or to controls otherwise; control
			// updates use BeginInvoke, so the caller does not wait. Unknown statuses are logged as
			// alerts.
			try {
				switch (e.Status) {
					case ServiceEvent.Error:
						Logger.message(StringLookup.vrc(1400705479) + e.ErrorText, ServiceEvent.Error, string.Empty);
						break;
					case ServiceEvent.StatusUpdate:
						if (isAuto) {
							Console.WriteLine(StringLookup.vrc(1400701779) + Translator.GetTrad(e.ErrorText));
						}
						else {
							statusLabel.Dispatcher.BeginInvoke(new Action(() => {
								statusLabel.Content = Translator.GetTrad(e.ErrorText);
							}));
						}
						break;
					case ServiceEvent.SetProgress:
						if (isAuto) {
							Console.WriteLine(StringLookup.vrc(1400705491) + fileNumber.ToString() + StringLookup.vrc(1400707642) + totalFileSize.ToString() + StringLookup.vrc(1400707642) + lastFileDone + StringLookup.vrc(1400707642) + e.Progress.ToString());
						}
						else {
							backupProgressBar.Dispatcher.BeginInvoke(new Action(() => {
								backupProgressBar.Value = (double)e.Progress;
							}));
						}
						break;
					case ServiceEvent.CancelTransfer:
						// A cancel ends the polling of a service-side backup.
						backupIsRunning = false;
						if (isAuto) {
							Console.WriteLine(StringLookup.vrc(1400702348) + Translator.GetTrad(e.ErrorText));
						}
						else {
							MessageBox.Show(StringLookup.vrc(1400705530) + Translator.GetTrad(e.ErrorText));
						}
						Logger.error(isAuto ? StringLookup.vrc(1400705285) : StringLookup.vrc(1400705288) + Translator.GetTrad(e.ErrorText), ServiceEvent.Error, string.Empty);
						break;
					case ServiceEvent.LogFileNameTransferred:
						if (isAuto) {
							// Prints the finished line with the current count, then increments the
							// count and prints the name with lastFileSize, which the size event
							// sent just before has set.
							Console.WriteLine(StringLookup.vrc(1400705491) + fileNumber.ToString() + StringLookup.vrc(1400707642) + totalFileSize.ToString() + StringLookup.vrc(1400707642) + lastFileDone + StringLookup.vrc(1400705299));
							fileNumber++;
							Console.WriteLine(StringLookup.vrc(1400705326) + e.ErrorText + StringLookup.vrc(1400707642) + lastFileSize);
						}
						break;
					case ServiceEvent.LogMessage:
						if (isAuto) {
							Console.WriteLine(StringLookup.vrc(1400705331) + Translator.GetTrad(e.ErrorText));
						}
						break;
					case ServiceEvent.LogFileSizeTransferred:
						if (isAuto) {
							try {
								lastFileSize = e.ErrorText;
								// Adds the size text to the total; non-numeric text is ignored.
								totalFileSize += Convert.ToInt64(e.ErrorText);
							}
							catch {
							}
						}
						break;
					case ServiceEvent.LogOutputFileNameChange:
						if (isAuto) {
							lastFileDone = e.ErrorText;
						}
						break;
					case ServiceEvent.LogTransferStarted:
						if (isAuto) {
							Console.WriteLine(StringLookup.vrc(1400705491) + fileNumber.ToString() + StringLookup.vrc(1400707642) + totalFileSize.ToString() + StringLookup.vrc(1400707642) + lastFileDone + StringLookup.vrc(1400705371));
						}
						break;
					case ServiceEvent.LogThrottleRequested:
						if (isAuto) {
							Console.WriteLine(StringLookup.vrc(1400705364));
						}
						break;
					case ServiceEvent.LogThrottleEnded:
						if (isAuto) {
							Console.WriteLine(StringLookup.vrc(1400705400));
						}
						break;
					case ServiceEvent.LogWaiting:
						if (isAuto) {
							Console.WriteLine(StringLookup.vrc(1400705165));
						}
						break;
					case ServiceEvent.LogOutputFileIdentifierChange:
						if (isAuto) {
							lastMachine = e.ErrorText;
						}
						break;
					case ServiceEvent.LogInformationFileDirectory:
						if (isAuto) {
							Console.WriteLine(StringLookup.vrc(1400705170) + lastMachine + StringLookup.vrc(1400707642) + e.ErrorText);
						}
						break;
					case ServiceEvent.LogFileResult:
						// Counted in window mode as well; once the count reaches zero or below,
						// the polling loop of a service-side backup ends.
						remoteMachineCount--;
						if (remoteMachineCount <= 0) {
							backupIsRunning = false;
						}
						if (isAuto) {
							Console.WriteLine(StringLookup.vrc(1400705190) + e.ErrorText);
						}
						break;
					case ServiceEvent.LogExceptionReturn:
						if (isAuto) {
							Console.WriteLine(StringLookup.vrc(1400705190) + Translator.GetTrad(e.ErrorText));
						}
						else {
							MessageBox.Show(Translator.GetTrad(StringLookup.vrc(1400706436)), Translator.GetTrad(StringLookup.vrc(1400706615)), MessageBoxButton.OK, MessageBoxImage.Hand);
						}
						break;
					default:
						Logger.alert(StringLookup.vrc(1400705231) + e.Status.ToString() + StringLookup.vrc(1400705259) + e.IdString, ServiceEvent.Error, string.Empty);
						break;
				}
			}
			catch (Exception ex) {
				Logger.error(StringLookup.vrc(1400705273) + ex.Message, ServiceEvent.Error, string.Empty);
			}
		}

		private void UpdateCredentialsButton() {
			// Credentials are offered only for a path that starts with the prefix and is longer
			// than two characters.
			if (pathTextBox.Text.StartsWith(StringLookup.vrc(1400669451)) && pathTextBox.Text.Length > 2) {
				credentialsButton.IsEnabled = true;
				return;
			}

			credentialsButton.IsEnabled = false;
		}

		private void StartButton_Click(object sender, RoutedEventArgs e) {
			// Start stays disabled until the run re-enables it; the backup runs on a background
			// STA thread.
			startButton.IsEnabled = false;
			InitializeThreads();

			backupThread.SetApartmentState(ApartmentState.STA);
			backupThread.IsBackground = true;
			backupThread.Start();
		}

		private void LoadVMList(bool inBackground, string host, string port) {
			// Clears the list and rebuilds the threads, sets the requested host only in remote
			// mode, then loads on the scan thread or synchronously.
			loadedVMs.Clear();
			InitializeThreads();

			if (isRemote) {
				requestedHost = host;
			}

			if (inBackground) {
				networkScanThread.SetApartmentState(ApartmentState.STA);
				networkScanThread.IsBackground = true;
				networkScanThread.Start();
				return;
			}

			LoadVMs(false);
		}

		private void ConnectToHost(string port) {
			// If the typed host is a local address, the local option is checked (its handler
			// clears isRemote), so the load becomes a local one.
			if (isRemote && NetworkHelper.IsLocalIpAddress(hostTextBox.Text)) {
				localRadioButton.IsChecked = true;
			}

			LoadVMList(true, hostTextBox.Text, port);
		}

		private void RefreshButton_Click(object sender, RoutedEventArgs e) {
			ConnectToHost(string.Empty);
		}

		private void ConnectButton_Click(object sender, RoutedEventArgs e) {
			ConnectToHost(string.Empty);
		}

		private void HostTextBox_KeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Return) {
				ConnectToHost(string.Empty);
			}
		}

		public void NotifyStatus(string data) {
			string d2 = data;
			// Service callback: the text is captured and the log call is posted to the context
			// captured in the constructor, not run on the callback thread.
			SendOrPostCallback callback = delegate (object state) {
				Logger.message(StringLookup.vrc(1400701053) + d2, ServiceEvent.Error, string.Empty);
			};
			syncContext.Post(callback, uid);
		}

		public void NotifyAlert(string data) {
			string d2 = data;
			SendOrPostCallback callback = delegate (object state) {
				Logger.alert(StringLookup.vrc(1400701850) + d2, ServiceEvent.Error, string.Empty);
			};
			syncContext.Post(callback, uid);
		}

		public void NotifyError(string data) {
			string d2 = data;
			SendOrPostCallback callback = delegate (object state) {
				Logger.error(StringLookup.vrc(1400701861) + d2, ServiceEvent.Error, string.Empty);
			};
			syncContext.Post(callback, uid);
		}

		public void NotifyEvent(ServiceEvent status, string idString = "", string msg = "", float value = 0.0f) {
			// Service events are handled only for the current uid, synchronously on the calling
			// thread.
			if (idString == uid) {
				InternalHandleLogEvent(new Logger.StatusEventArgs(status, value, idString, msg));
			}
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e) {
			Close();
		}

		/*
		 * Writes the backup set to its ini file and leaves the application
		 */
		private void SaveButton_Click(object sender, RoutedEventArgs e) {
			// Saving is refused while no machine is selected.
			bool anySelected = false;
			foreach (VirtualMachine vm in loadedVMs) {
				if (vm.backupEnabled) {
					anySelected = true;
					break;
				}
			}

			if (!anySelected) {
				MessageBox.Show(Translator.GetTrad(StringLookup.vrc(1400705109)));
				return;
			}

			// guidList and nameList hold the machine entries separated by one separator string,
			// and each entry is followed by a second separator and the DiskKey of every selected
			// logical drive. EncodeDiskKey replaces exactly these two separators inside a key, so
			// a key never contains them.
			string guidList = string.Empty;
			string nameList = string.Empty;
			bool first = true;

			foreach (VirtualMachine vm in loadedVMs) {
				if (!vm.backupEnabled) {
					continue;
				}

				if (first) {
					first = false;
				}
				else {
					guidList += StringLookup.vrc(1400707642);
					nameList += StringLookup.vrc(1400707642);
				}

				guidList += vm.GUID;
				nameList += vm.Name;

				foreach (VirtualHD hd in vm.observableHdList) {
					if (hd.enabledForBackup && hd.driveType == VirtualHD.DriveType.LogicalDrive) {
						string diskEntry = StringLookup.vrc(1400696690) + DiskKey(hd);
						guidList += diskEntry;
						nameList += diskEntry;
					}
				}
			}

			// A path without the prefix is saved with local logon, whatever the dialog held.
			if (!pathTextBox.Text.StartsWith(StringLookup.vrc(1400669451))) {
				SetLocalLogon(true);
			}

			IniFile ini = new IniFile(backupSetPath);
			string setName = StringLookup.vrc(1400703612);

			// Remote sets also store the port, the default-port flag and the checksum that the
			// unattended constructor checks before it connects.
			if (isRemote) {
				setName = GetHostName();
				ini.IniWriteValue(StringLookup.vrc(1400701944) + setName, StringLookup.vrc(1400701784), GetPort().ToString());

				// An empty port box or the default text stores one flag value; any other text
				// stores the other.
				if (portTextBox.Text.ToUpperInvariant() == StringLookup.vrc(1400705941) || portTextBox.Text.Length == 0)
					ini.IniWriteValue(StringLookup.vrc(1400701944) + setName, StringLookup.vrc(1400707387), StringLookup.vrc(1400694763));
				else
					ini.IniWriteValue(StringLookup.vrc(1400701944) + setName, StringLookup.vrc(1400707387), StringLookup.vrc(1400671278));

				ini.IniWriteValue(StringLookup.vrc(1400701944) + setName, StringLookup.vrc(1400701942), StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(guidList, KeyCollector.RequestKey(KeyCollector.KeyType.Base)))));
			}

			string section = StringLookup.vrc(1400701944) + setName;

			ini.IniWriteValue(section, StringLookup.vrc(1400701703), guidList);
			ini.IniWriteValue(section, StringLookup.vrc(1400705952), nameList);
			ini.IniWriteValue(section, StringLookup.vrc(1400708564), choosenBackupPath);
			ini.IniWriteValue(section, StringLookup.vrc(1400701751), saveOptionCheckBox.IsChecked == true ? StringLookup.vrc(1400694763) : StringLookup.vrc(1400671278));
			ini.IniWriteValue(section, StringLookup.vrc(1400708362), GetDomain());
			ini.IniWriteValue(section, StringLookup.vrc(1400708382), GetUserName());

			// The password is encrypted with the ACL key; an empty password stays empty.
			string encryptedPassword = string.Empty;
			if (GetPassword().Length > 0) {
				encryptedPassword = PelvavioCryptoUtils.AES128_Encrypt(GetPassword(), KeyCollector.RequestKey(KeyCollector.KeyType.ACL));
			}

			ini.IniWriteValue(section, StringLookup.vrc(1400708388), encryptedPassword);
			ini.IniWriteValue(section, StringLookup.vrc(1400708581), IsLocalLogon() ? StringLookup.vrc(1400694763) : StringLookup.vrc(1400671278));
			ini.IniWriteValue(section, StringLookup.vrc(1400708149), backupCountText.Text);

			// The application shuts down right after saving.
			Application.Current.Shutdown();
		}

		private string EncodeDiskKey(string key) {
			return key.Replace(StringLookup.vrc(1400707642), StringLookup.vrc(1400705971)).Replace(StringLookup.vrc(1400696690), StringLookup.vrc(1400705986));
		}

		private void UpdateSaveButton() {
			// Save needs a non-empty path and at least one selected machine.
			if (choosenBackupPath == null) {
				saveButton.IsEnabled = false;
				return;
			}

			bool anySelected = false;
			foreach (VirtualMachine vm in loadedVMs) {
				if (vm.backupEnabled) {
					anySelected = true;
					break;
				}
			}

			if (anySelected && choosenBackupPath.Length > 0) {
				saveButton.IsEnabled = true;
				return;
			}

			saveButton.IsEnabled = false;
		}

		private void VmCheckBox_Checked(object sender, RoutedEventArgs e) {
			// Ticking a machine ticks all of its disks in both lists, then the tree is redrawn.
			VirtualMachine ctx = (VirtualMachine)((CheckBox)sender).DataContext;
			foreach (VirtualHD hd_ in ctx.hdList) {
				hd_.enabledForBackup = true;
			}
			foreach (VirtualHD hd_ in ctx.observableHdList) {
				hd_.enabledForBackup = true;
			}

			RefreshTree();
			UpdateSaveButton();
		}

		private void VmCheckBox_Unchecked(object sender, RoutedEventArgs e) {
			VirtualMachine ctx = (VirtualMachine)((CheckBox)sender).DataContext;
			foreach (VirtualHD hd_ in ctx.hdList) {
				hd_.enabledForBackup = false;
			}
			foreach (VirtualHD hd_ in ctx.observableHdList) {
				hd_.enabledForBackup = false;
			}

			RefreshTree();
			UpdateSaveButton();
		}

		private void DiskCheckBox_Checked(object sender, RoutedEventArgs e) {
			VirtualHD hd = (VirtualHD)((CheckBox)sender).DataContext;
			// Ticking a disk ticks the first machine that has a disk with the same path.
			bool vmSwitched = false;

			foreach (VirtualMachine vm in loadedVMs) {
				foreach (VirtualHD hd_ in vm.observableHdList) {
					if (hd_.path == hd.path) {
						vm.backupEnabled = true;
						vmSwitched = true;
						break;
					}
				}
				if (vmSwitched) break;
			}

			RefreshTree();
			UpdateSaveButton();
		}

		private void DiskCheckBox_Unchecked(object sender, RoutedEventArgs e) {
			VirtualHD hd = (VirtualHD)((CheckBox)sender).DataContext;
			// Unticking a disk clears the owning machine only when none of its observable disks is
			// still enabled.
			bool noneSelected = true;
			bool diskFound = false;

			foreach (VirtualMachine vm in loadedVMs) {
				noneSelected = true;
				foreach (VirtualHD hd_ in vm.observableHdList) {
					if (hd_.enabledForBackup) noneSelected = false;
					if (hd_.path == hd.path) diskFound = true;
				}

				if (diskFound) {
					if (noneSelected) {
						vm.backupEnabled = false;
					}
					break;
				}
			}

			RefreshTree();
			UpdateSaveButton();
		}

		/*
		 * Refreshes the tree while keeping the selected and expanded machines
		 */
		private void RefreshTree() {
			// Expansion and selection are recorded per machine GUID before Items.Refresh
			// regenerates the containers, and are then restored on the new containers.
			string activeTreeID = string.Empty;
			List<TreeExpansionState> expansionStates = new List<TreeExpansionState>();

			for (int a = 0; a < vmTreeView.Items.Count; a++) {
				TreeViewItem treeViewItem = (TreeViewItem)vmTreeView.ItemContainerGenerator.ContainerFromIndex(a);
				string guid = ((VirtualMachine)treeViewItem.DataContext).GUID;

				expansionStates.Add(new TreeExpansionState(guid, treeViewItem.IsExpanded));

				if (treeViewItem.IsSelected) {
					activeTreeID = guid;
				}
			}

			vmTreeView.Items.Refresh();

			for (int b = 0; b < vmTreeView.Items.Count; b++) {
				TreeViewItem treeViewItem = (TreeViewItem)vmTreeView.ItemContainerGenerator.ContainerFromIndex(b);
				VirtualMachine value = (VirtualMachine)treeViewItem.DataContext;

				if (value.GUID == activeTreeID) {
					treeViewItem.IsSelected = true;
				}

				foreach (TreeExpansionState item in expansionStates) {
					if (item.vme() == value.GUID) {
						if (item.vmg()) {
							treeViewItem.IsExpanded = true;
						}
						break;
					}
				}
			}
		}

		private void RemoteRadioButton_Checked(object sender, RoutedEventArgs e) {
			// Remote layout: the margin becomes 62 to make room for the remote panel, and the list
			// is cleared because its machines came from the previous source.
			isRemote = true;
			mainGrid.Margin = new Thickness(0, 62, 0, 0);
			remotePanel.Visibility = Visibility.Visible;
			loadedVMs.Clear();
			UpdateSaveButton();
		}

		private void LocalRadioButton_Checked(object sender, RoutedEventArgs e) {
			// Local layout; errors while changing the layout are ignored, and the list is cleared.
			isRemote = false;
			try {
				mainGrid.Margin = new Thickness(0, 31, 0, 0);
				remotePanel.Visibility = Visibility.Hidden;
				UpdateSaveButton();
			}
			catch {
			}

			loadedVMs.Clear();
		}

		private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e) {
			UpdateCredentialsButton();
			UpdateSaveButton();
		}

		private void ClearButton_Click(object sender, RoutedEventArgs e) {
			foreach (VirtualMachine vm in loadedVMs) {
				vm.backupEnabled = false;
				foreach (VirtualHD vhd in vm.hdList) {
					vhd.enabledForBackup = false;
				}
				foreach (VirtualHD vhd in vm.observableHdList) {
					vhd.enabledForBackup = false;
				}
			}

			RefreshTree();
			UpdateSaveButton();
		}

		private void SelectAllButton_Click(object sender, RoutedEventArgs e) {
			foreach (VirtualMachine vm in loadedVMs) {
				vm.backupEnabled = true;
				foreach (VirtualHD hd_ in vm.hdList) {
					hd_.enabledForBackup = true;
				}
				foreach (VirtualHD hd_ in vm.observableHdList) {
					hd_.enabledForBackup = true;
				}
			}

			RefreshTree();
			UpdateSaveButton();
		}

		private static bool MatchesPortPattern(string text) {
			// True when the text matches the pattern from StringLookup or equals the default text,
			// ignoring case.
			Regex regexItem = new Regex(StringLookup.vrc(1400706000));
			bool isMatch = regexItem.IsMatch(text);

			if (isMatch || text.ToUpperInvariant() == StringLookup.vrc(1400705941)) {
				return true;
			}

			return false;
		}

		private void PortTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) {
			// While the box holds the default text, typed text that does not match replaces the
			// whole content and puts the caret at the end, and the input is always marked handled.
			// Otherwise a match marks it handled, so that text is not inserted.
			if (portTextBox.Text.ToUpperInvariant() == StringLookup.vrc(1400705941)) {
				if (!MatchesPortPattern(e.Text)) {
					portTextBox.Text = e.Text;
					if (portTextBox.Text.Length > 0)
						portTextBox.SelectionStart = portTextBox.Text.Length;
				}
				e.Handled = true;
				return;
			}

			e.Handled = MatchesPortPattern(e.Text);
		}

		private void PortTextBox_Pasting(object sender, DataObjectPastingEventArgs e) {
			// A paste goes through only for string data that matches the pattern; any other data
			// cancels it.
			if (e.DataObject.GetDataPresent(typeof(string))) {
				string text = (string)e.DataObject.GetData(typeof(string));

				if (!MatchesPortPattern(text)) {
					e.CancelCommand();
				}
			}
			else {
				e.CancelCommand();
			}
		}

		private void PortTextBox_PreviewKeyDown(object sender, KeyEventArgs e) {
			// Back or Delete on the default text clears the box, and Return connects using the box
			// text.
			if (portTextBox.Text.ToUpperInvariant() == StringLookup.vrc(1400705941)) {
				if (e.Key == Key.Back || e.Key == Key.Delete) {
					portTextBox.Text = string.Empty;
				}
			}

			if (e.Key == Key.Return) {
				ConnectToHost(portTextBox.Text);
			}
		}

		private void PortTextBox_LostFocus(object sender, RoutedEventArgs e) {
			// An empty box or this value restores the default text.
			if (portTextBox.Text.Length == 0 || portTextBox.Text == StringLookup.vrc(1400671278)) {
				portTextBox.Text = StringLookup.vrc(1400707507);
			}
		}

		private void HelpImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			// Opens one of three targets, chosen by the lower-case language code.
			string language = Translator.lang.ToLowerInvariant();

			if (language == StringLookup.vrc(1400706016)) {
				Process.Start(StringLookup.vrc(1400706046));
				return;
			}

			if (language == StringLookup.vrc(1400705865)) {
				Process.Start(StringLookup.vrc(1400705863));
				return;
			}

			Process.Start(StringLookup.vrc(1400705696));
		}

		private void BrowseButton_Click(object sender, RoutedEventArgs e) {
			// Tries FolderPicker first (eam(true), then zjm() and ziw()). On an exception it logs
			// an alert and falls back to the WinForms FolderBrowserDialog, whose empty selection
			// ends the method.
			string selectedPath = string.Empty;

			try {
				FolderPicker picker = new FolderPicker();
				picker.eam(true);
				PickerResult result = picker.zjm();
				if (result != PickerResult.Ok) {
					return;
				}
				selectedPath = picker.ziw();
			}
			catch (Exception) {
				Logger.alert(StringLookup.vrc(1400705048), ServiceEvent.Error, string.Empty);
				System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
				dialog.Description = StringLookup.vrc(1400702263);
				dialog.ShowDialog();
				if (dialog.SelectedPath == string.Empty) {
					return;
				}
				selectedPath = dialog.SelectedPath;
			}

			// Stores the chosen path and enables Save when at least one machine is selected.
			if (selectedPath.Length > 0) {
				choosenBackupPath = selectedPath;

				bool anySelected = false;
				foreach (VirtualMachine vm in loadedVMs) {
					if (vm.backupEnabled) {
						anySelected = true;
						break;
					}
				}

				saveButton.IsEnabled = anySelected;
			}

			UpdateCredentialsButton();
		}

		private void CredentialsButton_Click(object sender, RoutedEventArgs e) {
			// The dialog works on the section for the host box text in remote mode or for the
			// local set name otherwise, and is shown modally.
			string setName = StringLookup.vrc(1400703612);
			if (isRemote) {
				setName = hostTextBox.Text;
			}

			CredentialWindow dialog = new CredentialWindow(StringLookup.vrc(1400701944) + setName, pathTextBox.Text);

			if (GetDomain() != null) {
				dialog.SetDomain(GetDomain());
			}
			if (GetUserName() != null) {
				dialog.SetUserName(GetUserName());
			}
			if (GetPassword() != null) {
				dialog.SetPassword(GetPassword());
			}
			dialog.SetLocalLogon(IsLocalLogon());
			dialog.Owner = this;
			dialog.ShowDialog();

			if (dialog.IsConfirmed) {
				if (!dialog.IsLocalLogon()) {
					SetDomain(dialog.GetDomain());
					SetUserName(dialog.GetUserName());
					SetPassword(dialog.GetPassword());
					SetLocalLogon(false);
					return;
				}

				SetDomain(string.Empty);
				SetUserName(string.Empty);
				SetPassword(string.Empty);
				SetLocalLogon(true);
			}
		}

		private void IncreaseCountButton_Click(object sender, RoutedEventArgs e) {
			// Each click raises the kept-backup count by one, with no upper limit.
			int count = Convert.ToInt32(backupCountText.Text);
			backupCountText.Text = (count + 1).ToString();
		}

		private void DecreaseCountButton_Click(object sender, RoutedEventArgs e) {
			// The count never drops below 1.
			int count = Convert.ToInt32(backupCountText.Text);
			if (count > 1) {
				backupCountText.Text = (count - 1).ToString();
			}
		}

		// Runs on the network scan thread
		private void SearchHost() {
			// Buttons that would start another load are disabled while LoadVMs(true) runs and
			// re-enabled afterwards, also when LoadVMs returns early after a failed connection.
			refreshButton.Dispatcher.Invoke(new Action(() => {
				refreshButton.IsEnabled = false;
			}));
			helpImage.Dispatcher.Invoke(new Action(() => {
				helpImage.IsEnabled = false;
			}));
			connectButton.Dispatcher.Invoke(new Action(() => {
				connectButton.IsEnabled = false;
			}));

			LoadVMs(true);

			refreshButton.Dispatcher.Invoke(new Action(() => {
				refreshButton.IsEnabled = true;
			}));
			helpImage.Dispatcher.Invoke(new Action(() => {
				helpImage.IsEnabled = true;
			}));
			connectButton.Dispatcher.Invoke(new Action(() => {
				connectButton.IsEnabled = true;
			}));
		}
	}
}
