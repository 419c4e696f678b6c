using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alphaleonis.Win32.Vss;
using App.Ui;
using CommonLogic;
using CommonLogic.Components;
using CommonLogic.Objects;
using ServiceLogic;
using Virtualization.HyperV;

namespace Uranium.Net.Forms.HyperV
{
    /// <summary>
    /// Logique d'interaction pour RemoteBackupWindow.xaml
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Single, UseSynchronizationContext = false)]
    public sealed partial class RemoteBackupWindow : Window, INotifyPropertyChanged, UraniumServiceClientCallback
    {
        #region Constructeur/destructeur
        /// <summary>
        /// wi chooses the path: hidden runs the saved set with console output and no window,
        /// visible opens an empty selection window, edit opens the window preloaded from the set,
        /// and none only sets the fields. backupSetPathIn is the INI file, and hostNameIn picks the
        /// section "backupsetconfig_" plus the host name, where an empty host name means the local
        /// set.
        /// </summary>
        public RemoteBackupWindow(BackupMode wi = BackupMode.none, string backupSetPathIn = "", string hostNameIn = "")
        {
            // The XAML binds loadedVMs and choosenBackupPath with no source, so pointing
            // DataContext at this window makes those bindings read this window's properties.
            DataContext = this;

            hostUser = string.Empty;
            hostPassword = string.Empty;
            plainTextPassword = string.Empty;
            // Credentials start as "use the current Windows account"; edit mode or the credentials
            // dialog may later switch them to a stored login.
            useCurrentCredentials = true;
            // Every Logger status event reaches Logger_StatusEvent, which drops those whose
            // IdString differs from uniqueLogID; rootWindow_Closing removes this handler again.
            Logger.StatusEvent += Logger_StatusEvent;

            // This id is the filter for log events. It is replaced by the service uid once a
            // remote list succeeds, and by a fresh "uidsnapback" id when a local backup starts.
            uniqueLogID = Logger.getUniqueID("uid");
            loadedVMs = new ObservableCollection<VirtualMachine>();

            // backupHostName is the host that the remote backup steps reconnect to, so it must be
            // set before createSnapShotBackup runs.
            if (hostNameIn.Length > 0)
            {
                backupHostName = hostNameIn;
            }

            //On charge le chemin de la configuration !
            if (backupSetPathIn.Length > 0)
            {
                // The INI path must be known before hidden or edit mode reads the set below.
                backupSetPath = backupSetPathIn;
            }

            //Mode graphique
            syncContext = SynchronizationContext.Current;
            // Any exception that escapes the mode branches is logged, printed and clears
            // anyBackupEnabled, which lets the watcher thread end.
            try
            {
                bool hyperVMissing = false;
                operation = wi;
                currentHostName = hostNameIn;
                // Hidden mode does the whole run inside this constructor and ends it with a return
                // at the first fatal error, so no later step runs after a failed check.
                if (wi == BackupMode.hidden)
                {
                    consoleMode = true;
                    // anyBackupEnabled keeps BackupThreadWatch polling control files; it is set
                    // back to false once the backup returns.
                    anyBackupEnabled = true;

                    IniFile initFile = new IniFile(backupSetPath);
                    try
                    {
                        // Verbose logging is opt-in per set; a failed read is swallowed, so a
                        // missing or broken entry leaves normal logging on.
                        if (initFile.IniReadValue("backupsetconfig_" + hostNameIn, "VerboseMode") == "True")
                        {
                            Logger.advancedLog = true;
                        }
                    }
                    catch
                    {

                    }

                    // A non-empty host name means a remote set, which is connected through the
                    // service; an empty one means a local Hyper-V backup.
                    if ((hostNameIn != "") && (hostNameIn != string.Empty))
                    {
                        // The check value is derived the same way SaveBtn_Click wrote it:
                        // VM_Choice encrypted with the common crypto key, hashed with SHA-512 and
                        // written as hex text.
                        string setSha512 = initFile.IniReadVeryLongValue("backupsetconfig_" + hostNameIn, "sha512");
                        string fileSha512 = StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(initFile.IniReadLongValue("backupsetconfig_" + hostNameIn, "VM_Choice"), KeyCollector.RequestKey(KeyCollector.KeyType.CommonCryptoKey))));
                        // Any difference, for example after a hand edit of VM_Choice, stops the
                        // run before any connection is made. Local sets are not checked because
                        // SaveBtn_Click writes "sha512" only for remote sets.
                        if (setSha512 != fileSha512)
                        {
                            Console.WriteLine("ERROR - " + Translator.GetTrad("RBW_Settings_Corrupted"));
                            return;
                        }
                        if (initFile.IniReadValue("backupsetconfig_" + hostNameIn, "disableBackupSameHDWarning") == "True")
                        {
                            DisableSameHDWarning = true;
                        }
                        try
                        {
                            // The saved port must parse as an integer; a value such as "abc"
                            // throws FormatException, which is printed and ends the run.
                            currentHostPort = Convert.ToInt32(initFile.IniReadValue("backupsetconfig_" + hostNameIn, "port"));
                        }
                        catch (Exception ce)
                        {
                            Console.WriteLine("ERROR - " + ce.Message);
                            return;
                        }
                        // From here usingCustomPort marks remote mode, which changes how
                        // tickBusySign loads machines, which section holds vmset and how the
                        // destination path is formed.
                        usingCustomPort = true;
                        Console.WriteLine("INFO - " + Translator.GetTrad("RBW_Discovering service") + " - " + hostNameIn + " :" + currentHostPort.ToString());

                        callbackContext = new InstanceContext(this);
                        try
                        {
                            // The first attempt uses the saved port; the final argument 1 is
                            // passed as shown, and the same call with 20 appears in the streaming
                            // steps.
                            shareProxy = serviceFactory.OpenServiceClient(hostNameIn, currentHostPort.ToString(), callbackContext, 1);
                        }
                        catch (Exception e)
                        {
                            // Fallback: GetServicePortNumber is given the host and a fresh InstanceContext and
                            // returns a port number, where 0 counts as failure and rethrows the
                            // original exception.
                            try
                            {
                                if (currentHostPort != 0)
                                {
                                    Console.WriteLine("INFO - " + Translator.GetTrad("RBW_Retrying_Without_Port"));
                                }
                                ServiceHelper sh = new ServiceHelper();
                                // A non-zero port found here is written back to the set below, so
                                // the next unattended run starts with that port.
                                currentHostPort = serviceFactory.GetServicePortNumber(hostNameIn, new InstanceContext(this));
                                if (currentHostPort == 0)
                                {
                                    throw e;
                                }
                            }
                            catch (Exception f)
                            {
                                Console.WriteLine("ERROR - " + Translator.GetTrad("RBW_Cant_Connect_To_Discovered_Service") + " - " + hostNameIn.ToString());
                                Logger.error(Translator.GetTrad("RBW_Cant_Connect_To_Discovered_Service") + " - " + hostNameIn.ToString() + " - " + f.Message);
                                return;
                            }
                            // Only reached when the fallback found a port; a failure returns
                            // earlier without touching the file.
                            initFile.IniWriteValue("backupsetconfig_" + hostNameIn, "port", currentHostPort.ToString());
                        }
                        // CheckServiceVersion returns an empty string when the host is usable; any text is treated
                        // as an error message that ends the run.
                        string errorStr = serviceFactory.CheckServiceVersion(shareProxy, hostNameIn);
                        if (errorStr.Length != 0)
                        {
                            Console.WriteLine("ERROR - " + errorStr);
                            Logger.error("Backup - " + errorStr);
                            return;
                        }
                    }
                    else
                    {
                        // Local sets keep this flag in the LocalBackupConfiguration section
                        // instead of the host section.
                        if (initFile.IniReadValue("LocalBackupConfiguration", "disableBackupSameHDWarning") == "True")
                        {
                            DisableSameHDWarning = true;
                        }

                        // A local run needs Hyper-V on this computer; without it the process
                        // prints the requirement and exits with code 0.
                        if (!HyperVClass.IsHyperVInstalled())
                        {
                            Console.WriteLine("ERROR - " + Translator.GetTrad("RBW_Needs_HyperV_Module").Replace("#MSG1#", "[Need a last update of Windows]") + Environment.NewLine + Translator.GetTrad("RBW_Needs_HyperV_Module_2"));
                            System.Environment.Exit(0);
                            return;
                        }
                    }

                    // The watcher thread starts before loading and backing up so pause, resume and
                    // abort files work for the whole run. Thread.Start() with no argument passes
                    // null as BackupThreadWatch's state.
                    vmBackupThread = new Thread(BackupThreadWatch);
                    vmBackupThread.Start();
                    Console.WriteLine("-- " + Translator.GetTrad("RBW_Started_Watching_Backup_Folder"));

                    // useThread is false, so the list is filled on this thread before the ticks
                    // are restored below. tickBusySign(false) skips its own connection step and
                    // uses the proxy opened above.
                    RefreshBackupSet(false, hostNameIn, currentHostPort.ToString());

                    //On set les vms en enabled pour le backup pour les paramètres présents dans le vmset choisi.
                    foreach (VirtualMachine vm in loadedVMs)
                    {
                        // Every machine and its hdList disks are cleared first, so only what
                        // VM_Choice lists will be backed up.
                        vm.backupEnabled = false;
                        foreach (VirtualHD hd in vm.hdList)
                        {
                            hd.enabledForBackup = false;
                        }
                    }
                    // VM_Choice holds one entry per machine, separated by '|'; each entry is a
                    // GUID followed by '.'-separated disk keys. Example: "G1.K1.K2|G2" ticks
                    // machine G1 with disks K1 and K2, and ticks G2 with none of its disks.
                    string[] strSetArray = initFile.IniReadLongValue("backupsetconfig_" + hostNameIn, "VM_Choice").Split('|');
                    foreach (string strSet in strSetArray)
                    {
                        // strVMArray[0] is the GUID and any later items are encoded disk keys.
                        string[] strVMArray = strSet.Split('.');
                        foreach (VirtualMachine vm in loadedVMs)
                        {
                            if (vm.GUID == strVMArray[0])
                            {
                                vm.backupEnabled = true;
                                // A machine entry without disk keys still marks the machine but
                                // leaves all of its disks cleared.
                                if (strVMArray.Length <= 1)
                                {
                                    break;
                                }
                                foreach (VirtualHD hd in vm.hdList)
                                {
                                    // The key is hd.type text, controller number and drive number
                                    // joined by '_', passed through encodeString just as
                                    // SaveBtn_Click did, so the two sides must keep the same
                                    // format.
                                    if (strVMArray.Contains(encodeString(hd.type.ToString() + "_" + hd.controllerNumber + "_" + hd.driveNumber)))
                                    {
                                        hd.enabledForBackup = true;
                                    }
                                }
                                // observableHdList is set separately because the tree binds to it,
                                // while the backup code reads hdList.
                                foreach (VirtualHD hd in vm.observableHdList)
                                {
                                    if (strVMArray.Contains(encodeString(hd.type.ToString() + "_" + hd.controllerNumber + "_" + hd.driveNumber)))
                                    {
                                        hd.enabledForBackup = true;
                                    }
                                }
                                break;
                            }
                        }
                    }

                    // The destination gets a trailing backslash so that the UNC parsing below and
                    // later string concatenation find a separator.
                    string timestr = initFile.IniReadLongValue("backupsetconfig_" + hostNameIn, "path");
                    if (!timestr.EndsWith("\\"))
                    {
                        timestr += "\\";
                    }

                    // "True" means back up with the current Windows account and skip the network
                    // connection below.
                    useCurrentCredentials = (initFile.IniReadValue("backupsetconfig_" + hostNameIn, "VssPreferred") == "True" ? true : false);

                    string username = string.Empty;
                    string host = string.Empty;

                    // With stored credentials the destination share is connected with them for
                    // this run and disconnected after the backup.
                    if (!useCurrentCredentials)
                    {
                        // The account name is built from two entries: the upper-cased hostLogin
                        // before a backslash and the hostPassword entry after it. Example:
                        // hostLogin "dom" and hostPassword "ann" give "DOM\ann". The
                        // plainTextPassword entry is decrypted with the host password key and used
                        // as the password.
                        username = initFile.IniReadValue("backupsetconfig_" + hostNameIn, "hostLogin").ToUpperInvariant();
                        string userDomain = initFile.IniReadValue("backupsetconfig_" + hostNameIn, "hostPassword");
                        string backupDest = PelvavioCryptoUtils.AES128_Decrypt(initFile.IniReadValue("backupsetconfig_" + hostNameIn, "plainTextPassword"), KeyCollector.RequestKey(KeyCollector.KeyType.HostPasswordKey));
                        // The server name is taken from a UNC destination: "\\srv\share\x\"
                        // becomes "srv\share\x\" after Substring(2), then "srv" after cutting at
                        // the first backslash. Any other path connects to \\localhost.
                        if (timestr.StartsWith("\\\\"))
                        {
                            host = timestr.Substring(2);
                            host = host.Substring(0, host.IndexOf('\\'));
                        }
                        else
                        {
                            host = "localhost";
                        }
                        // With an empty hostLogin the second entry is prefixed with "LocalUser"
                        // and no backslash.
                        if (username.Length > 0)
                        {
                            userDomain = username + "\\" + userDomain;
                        }
                        else
                        {
                            userDomain = "LocalUser" + userDomain;
                        }

                        // connectToRemote returns null on success and error text otherwise; an
                        // error ends the run before anything is backed up.
                        string err = PinvokeWindowsNetworking.connectToRemote(@"\\" + host, userDomain, backupDest);
                        if (err != null)
                        {
                            Console.WriteLine("ERROR - " + err);
                            anyBackupEnabled = false;
                            return;
                        }
                    }
                    // -1 means "no keep count known"; createSnapShotBackup hands the count to
                    // backupEngine only when it differs from -1.
                    backupSet = -1;
                    try
                    {
                        // Remote sets keep vmset in their host section, local sets in
                        // LocalBackupConfiguration, so the same key has two homes.
                        if (usingCustomPort)
                        {
                            backupSet = Convert.ToInt32(initFile.IniReadValue("backupsetconfig_" + hostNameIn, "vmset"));
                        }
                        else
                        {
                            backupSet = Convert.ToInt32(initFile.IniReadValue("LocalBackupConfiguration", "vmset"));
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.alert("Couldn't get backupset number - " + e.Message);
                    }

                    try
                    {
                        // A missing destination is created. If creation fails the run stops and
                        // anyBackupEnabled is cleared so the watcher loop ends.
                        if (!Directory.Exists(timestr))
                        {
                            Directory.CreateDirectory(timestr);
                        }
                    }
                    catch (Exception e)
                    {
                        anyBackupEnabled = false;
                        Console.WriteLine("ERROR - " + Translator.GetTrad("MBW_Failed_To_Access_Backup_Dir").Replace("#DIR#", timestr).Replace("#ERR#", e.Message));
                        return;
                    }
                    // Remote files are written straight under the set's path. Local runs append
                    // the yss(-884012358) resource text, which the local summary strips again when
                    // it prints result paths.
                    if (usingCustomPort)
                    {
                        choosenBackupPath = timestr;
                    }
                    else
                    {
                        choosenBackupPath = timestr + StringResources.yss(-884012358);
                    }

                    // The backup runs on this thread and blocks until it finishes; false makes
                    // errors go to the console and avoids any Dispatcher call.
                    try
                    {
                        createSnapShotBackup(false);
                    }
                    finally
                    {
                        // Clearing the flag ends BackupThreadWatch after its current 5 second sleep.
                        anyBackupEnabled = false;

                        // Only a connection opened above is closed, using the same server name.
                        if (!useCurrentCredentials)
                        {
                            PinvokeWindowsNetworking.disconnectRemote(@"\\" + host);
                        }
                    }
                }

                // Visible mode shows an empty selection and loads machines in the background;
                // nothing is read from the set file.
                if (wi == BackupMode.visible)
                {
                    // InitializeComponent must run before any named control is touched; hidden
                    // mode never calls it, so the backup code there avoids controls.
                    InitializeComponent();

                    //On check framework et redists et on les installent pour pouvoir travailler sur des VMs Linux
                    MachineInfo.checkFrameworkAndRedist();

                    // 31 is the local layout; HostChoice_Checked moves the grid to 62 to make room
                    // for the host row.
                    mainGrid.Margin = new Thickness(0, 31, 0, 0);
                    CancelBtn.Focus();
                    // Go stays disabled until a scan has loaded at least one machine and
                    // tickBusySign enables it.
                    GoBtn.IsEnabled = false;

                    //On traduit l'interface
                    translateInterface();

                    // Without Hyper-V, local mode is blocked and host mode is forced. Checking
                    // HostChoice runs HostChoice_Checked, which sets usingCustomPort and clears
                    // the list.
                    if (!HyperVClass.IsHyperVInstalled())
                    {
                        localModeRadio.IsEnabled = false;
                        HostChoice.IsChecked = true;
                        hyperVMissing = true;
                    }
                    // With no Hyper-V nothing is loaded; the user must enter a host and connect.
                    if (!hyperVMissing)
                    {
                        RefreshBackupSet(true, hostNameTextBox.Text, string.Empty);
                    }
                }

                // Edit mode loads the machines, then fills the controls with the saved values so
                // that saving writes the same section back.
                if (wi == BackupMode.edit)
                {
                    InitializeComponent();

                    CancelBtn.Focus();
                    GoBtn.IsEnabled = false;

                    //On traduit l'interface
                    translateInterface();

                    // Host and port are locked in edit mode so the saved section name stays valid.
                    // tickBusySign also reads the disabled host box as a request to reuse the same
                    // host.
                    hostNameTextBox.IsEnabled = false;
                    hostPortTb.IsEnabled = false;
                    // This is reset first so that a local set stays local even if a remote mode
                    // was left over.
                    usingCustomPort = false;
                    // A host name makes this a remote edit; checking HostChoice fires
                    // HostChoice_Checked, which sets remote mode and the wider layout.
                    if ((hostNameIn != "") && (hostNameIn != string.Empty))
                    {
                        usingCustomPort = true;
                        HostChoice.IsChecked = true;
                        hostNameTextBox.Text = hostNameIn;
                    }
                    else
                    {
                        // A local edit still needs Hyper-V; without it host mode is forced and
                        // nothing is loaded.
                        if (!HyperVClass.IsHyperVInstalled())
                        {
                            localModeRadio.IsEnabled = false;
                            HostChoice.IsChecked = true;
                            hyperVMissing = true;
                        }
                        hostNameIn = "";
                    }
                    if (!hyperVMissing)
                    {
                        // The loader thread's first Dispatcher.Invoke waits for the UI thread,
                        // which is still inside this constructor. In effect the load goes ahead
                        // after the constructor returns, so it sees the port text and fields set
                        // below.
                        RefreshBackupSet(true, hostNameTextBox.Text, string.Empty);
                    }

                    // Each saved value is read in its own try, so one unreadable entry only logs
                    // an alert and the rest of the set still loads.
                    IniFile configFile = new IniFile(backupSetPath);
                    try
                    {
                        // savedBackupPath is shown in the folder box later, and
                        // refreshCredentialsBtnState below still reads the box's old text.
                        savedBackupPath = configFile.IniReadLongValue("backupsetconfig_" + hostNameIn, "path");
                    }
                    catch (Exception e)
                    {
                        Logger.alert(StringResources.yss(-884011699) + e.Message);
                    }
                    refreshCredentialsBtnState();
                    try
                    {
                        // A missing or invalid port leaves currentHostPort at its previous value,
                        // 0 if it was never set.
                        currentHostPort = Convert.ToInt32(configFile.IniReadLongValue("backupsetconfig_" + hostNameIn, "port"));
                    }
                    catch (Exception e)
                    {
                        Logger.alert(StringResources.yss(-884011877) + e.Message);
                    }
                    try
                    {
                        // When the yss(-884011823) flag is "True" the port box shows "local",
                        // otherwise the saved number. SaveBtn_Click writes "True" when the box
                        // said LOCAL or was empty.
                        if (configFile.IniReadValue("backupsetconfig_" + hostNameIn, StringResources.yss(-884011823)) == "True")
                        {
                            hostPortTb.Text = "local";
                        }
                        else
                        {
                            hostPortTb.Text = currentHostPort.ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.alert(StringResources.yss(-884011840) + e.Message);
                    }
                    try
                    {
                        savedHostUser = configFile.IniReadValue("backupsetconfig_" + hostNameIn, "hostLogin");
                    }
                    catch (Exception e)
                    {
                        Logger.alert(StringResources.yss(-884011840) + e.Message);
                    }
                    try
                    {
                        savedHostPassword = configFile.IniReadValue("backupsetconfig_" + hostNameIn, "hostPassword");
                    }
                    catch (Exception e)
                    {
                        Logger.alert(StringResources.yss(-884012007) + e.Message);
                    }
                    try
                    {
                        savedPlainTextPassword = configFile.IniReadValue("backupsetconfig_" + hostNameIn, "plainTextPassword");
                    }
                    catch (Exception e)
                    {
                        Logger.alert(StringResources.yss(-884011940) + e.Message);
                    }
                    try
                    {
                        if (configFile.IniReadValue("backupsetconfig_" + hostNameIn, "VssPreferred") == "True")
                        {
                            savedUseCurrentCredentials = true;
                        }
                        else
                        {
                            savedUseCurrentCredentials = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.alert(StringResources.yss(-884011113) + e.Message);
                    }
                    try
                    {
                        if (usingCustomPort)
                        {
                            backupSet = Convert.ToInt32(configFile.IniReadValue("backupsetconfig_" + hostNameIn, "vmset"));
                        }
                        else
                        {
                            backupSet = Convert.ToInt32(configFile.IniReadValue("LocalBackupConfiguration", "vmset"));
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.alert("Couldn't get backupset number - " + e.Message);
                    }
                    try
                    {
                        if (configFile.IniReadValue("backupsetconfig_" + hostNameIn, "disableBackupSameHDWarning") == "True")
                        {
                            savedDisableSameHDWarning = true;
                        }
                        else
                        {
                            savedDisableSameHDWarning = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.alert(StringResources.yss(-884011049) + e.Message);
                    }

                    // Only non-empty saved values replace the defaults set at the start of the
                    // constructor.
                    if (savedBackupPath.Length > 0)
                    {
                        ChoosenBackupFolderTxt.Text = savedBackupPath;
                    }
                    if (savedHostUser.Length > 0)
                    {
                        hostUser = savedHostUser;
                    }
                    if (savedHostPassword.Length > 0)
                    {
                        hostPassword = savedHostPassword;
                    }
                    if (savedPlainTextPassword.Length > 0)
                    {
                        // The password is kept encrypted in the file and decrypted here so the
                        // credentials dialog can show it and saving can encrypt it again.
                        plainTextPassword = PelvavioCryptoUtils.AES128_Decrypt(savedPlainTextPassword, KeyCollector.RequestKey(KeyCollector.KeyType.HostPasswordKey));
                    }
                    // savedUseCurrentCredentials starts as true, so a failed VssPreferred read
                    // keeps the current account.
                    useCurrentCredentials = savedUseCurrentCredentials;
                    DisableSameHDWarningChoice.IsChecked = savedDisableSameHDWarning;
                    // The keep count is shown as text and edited by the +/- buttons; SaveBtn_Click
                    // writes this text back as vmset. A missing vmset leaves backupSet at its
                    // field default 0, which is shown as "0".
                    ClosingCountLabel.Text = backupSet.ToString();
                }
            }
            catch (Exception e)
            {
                // This catch also covers hidden-mode failures not handled above, such as an
                // unreadable set file.
                Logger.error("GenOptionsH ERROR - " + e.Message);
                Console.WriteLine("ERROR - " + e.Message);
                anyBackupEnabled = false;
            }
        }
        #endregion

        /// <summary>
        /// translateInterface also resets the port box to "local" and hides the busy overlay, so in
        /// edit mode it must run before the saved port is written to the box.
        /// </summary>
        private void translateInterface()
        {
            CancelBtn.Content = Translator.GetTrad("Bt_Cancel");
            SaveBtn.Content = "Save";

            titleLabel.Content = Translator.GetTrad("RBW_Available_VMs_For_Backups") + " :";
            hostLabel.Content = Translator.GetTrad("RBW_Host_Name") + " :";
            statusLabel.Content = Translator.GetTrad(StringResources.yss(-884001638)) + StringResources.yss(-884001397);
            BrowseBtn.Content = Translator.GetTrad(StringResources.yss(-884012493));
            CredentialsBtn.ToolTip = Translator.GetTrad(StringResources.yss(-884012511));
            // The button caption is the translated text placed between two copies of the same
            // resource string.
            connectButton.Content = StringResources.yss(-884094432) + Translator.GetTrad("RBW_Next") + StringResources.yss(-884094432);
            BackupCountLabel.Content = Translator.GetTrad(StringResources.yss(-884012419));
            DisableSameHDWarningChoice.Content = Translator.GetTrad("RBW_Disable_S_HD_W");
            RefreshBtn.ToolTip = Translator.GetTrad(StringResources.yss(-884002142));
            EnableAll.ToolTip = Translator.GetTrad(StringResources.yss(-884011576));
            DisableAll.ToolTip = Translator.GetTrad(StringResources.yss(-884011546));
            HostChoice.Content = Translator.GetTrad("RBW_Host");
            localModeRadio.Content = Translator.GetTrad("RBW_Local");
            serverLabel.Content = Translator.GetTrad("RBW_Host_Options") + " :";
            hostNameLabel.Content = Translator.GetTrad(StringResources.yss(-884011739));
            PortoptionLabel.Content = Translator.GetTrad("RBW_Port_Option");
            // "local" in the port box is the marker for "no explicit port"; the port handlers
            // treat it as empty for input and parsing.
            hostPortTb.Text = "local";
            BusyIndicator.Visibility = Visibility.Hidden;
            BackupSetTreeViewPBar.IsIndeterminate = false;
        }

        /// <summary>
        /// tickBusySign reads operation after loading to decide whether to restore ticks from the
        /// set file.
        /// </summary>
        public BackupMode operation
        {
            get
            {
                return _operation;
            }
            set
            {
                _operation = value;
            }
        }

        /// <summary>
        /// The setter notifies only when the whole collection is replaced; adds and clears notify
        /// through ObservableCollection, and for a bound WPF list those changes must happen on the
        /// UI thread, hence the Dispatcher.Invoke calls in tickBusySign.
        /// </summary>
        public ObservableCollection<VirtualMachine> loadedVMs
        {
            get
            {
                return _loadedVMs;
            }
            set
            {
                _loadedVMs = value;
                RaisePropertyChanged("loadedVMs");
            }
        }

        /// <summary>
        /// Path of the INI file read and written by hidden mode, edit mode, tickBusySign and
        /// SaveBtn_Click.
        /// </summary>
        public string backupSetPath
        {
            get
            {
                return _backupSetPath;
            }
            set
            {
                _backupSetPath = value;
            }
        }

        /// <summary>
        /// Host name used when the remote backup steps and KeepAliveLoop reconnect; set by the
        /// constructor and by each successful connection in tickBusySign.
        /// </summary>
        public string backupHostName
        {
            get
            {
                return _backupHostName;
            }
            set
            {
                _backupHostName = value;
            }
        }

        /// <summary>
        /// When non-zero, rootWindow_Closing posts a message to this window handle as the window
        /// closes.
        /// </summary>
        public IntPtr callingWindow
        {
            get
            {
                return _callingWindow;
            }
            set
            {
                _callingWindow = value;
            }
        }

        /// <summary>
        /// Saved as hostLogin; hidden mode upper-cases it and puts it before the backslash of the
        /// account name.
        /// </summary>
        private string hostUser
        {
            get
            {
                return _hostUser;
            }
            set
            {
                _hostUser = value;
            }
        }
        /// <summary>
        /// Saved as the hostPassword entry; hidden mode puts it after the backslash of the account
        /// name.
        /// </summary>
        private string hostPassword
        {
            get
            {
                return _hostPassword;
            }
            set
            {
                _hostPassword = value;
            }
        }
        /// <summary>
        /// Held in memory unencrypted and encrypted with the host password key only when
        /// SaveBtn_Click writes it.
        /// </summary>
        private string plainTextPassword
        {
            get
            {
                return _plainTextPassword;
            }
            set
            {
                _plainTextPassword = value;
            }
        }

        /// <summary>
        /// True means the current Windows account is used; SaveBtn_Click forces it for any
        /// destination that is not a UNC path.
        /// </summary>
        private bool useCurrentCredentials
        {
            get
            {
                return _useCurrentCredentials;
            }
            set
            {
                _useCurrentCredentials = value;
            }
        }

        private string currentHostName
        {
            get
            {
                return _currentHostName;
            }
            set
            {
                _currentHostName = value;
            }
        }

        /// <summary>
        /// Set from the set file or from serviceFactory.servicePort after a successful connection; saved by
        /// SaveBtn_Click and used for every reconnect.
        /// </summary>
        private int currentHostPort
        {
            get
            {
                return _currentHostPort;
            }
            set
            {
                _currentHostPort = value;
            }
        }

        /// <summary>
        /// The folder box binds two-way with an immediate update, so typing changes this value at
        /// once; raising PropertyChanged here makes changes from code show in the box.
        /// </summary>
        public string choosenBackupPath
        {
            get
            {
                return _choosenBackupPath;
            }
            set
            {
                _choosenBackupPath = value;
                RaisePropertyChanged("choosenBackupPath");
            }
        }
        #region Event and notifications

        /// <summary>
        /// Permet de dire que le document a été modifié si elle est abonnée (redraw d'éléments)
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Méthode d'exécution de l'évenement PropertyChanged
        /// </summary>
        public void RaisePropertyChanged(string info)
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion

        #region Methodes

        /// <summary>
        /// Builds both worker threads without starting them: backupListThread locks the connect
        /// controls, runs tickBusySign(true) and unlocks them, while bwThread runs the threaded
        /// backup. A Thread can be started only once, so every refresh and every Go builds a new
        /// pair.
        /// </summary>
        public void StartLoadingThreads()
        {
            // The lock and unlock steps sit around tickBusySign, so a second connect or refresh
            // cannot start while a load is running, unless it throws, in which case they stay
            // disabled.
            backupListThread = new Thread(delegate ()
            {
                RefreshBtn.Dispatcher.Invoke((System.Action)delegate ()
                {
                    this.RefreshBtn.IsEnabled = false;
                });
                LogoAnimation.Dispatcher.Invoke((System.Action)delegate ()
                {
                    this.LogoAnimation.IsEnabled = false;
                });
                connectButton.Dispatcher.Invoke((System.Action)delegate ()
                {
                    this.connectButton.IsEnabled = false;
                });

                tickBusySign(true);

                RefreshBtn.Dispatcher.Invoke((System.Action)delegate ()
                {
                    this.RefreshBtn.IsEnabled = true;
                });
                LogoAnimation.Dispatcher.Invoke((System.Action)delegate ()
                {
                    this.LogoAnimation.IsEnabled = true;
                });
                connectButton.Dispatcher.Invoke((System.Action)delegate ()
                {
                    this.connectButton.IsEnabled = true;
                });
            });

            // bwThread is started only by GoBtn_Click.
            bwThread = new Thread(delegate ()
            {
                createSnapShotBackup(true);
            });
            // The window position is stored for serviceFactory.windowTop and windowLeft. Left and Top are
            // doubles, and a value Convert can't turn into an int, such as NaN, throws; that is
            // ignored and the earlier value is kept.
            try
            {
                windowLeft = Convert.ToInt32(Left);
                windowTop = Convert.ToInt32(Top);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads the machine list. With useDispatcher true it runs on a worker thread, marshals
        /// every control access and can connect to a host; with false it runs on the caller's
        /// thread, touches no control and uses the proxy that is already open. It shows the busy
        /// overlay, loads locally or through the proxy, hides the overlay and, in edit mode,
        /// restores the saved ticks.
        /// </summary>
        private void tickBusySign(bool useDispatcher)
        {
            if (useDispatcher)
            {
                BusyIndicator.Dispatcher.Invoke((System.Action)delegate ()
                {
                    BusyIndicator.Visibility = System.Windows.Visibility.Visible;
                });
            }

            if (useDispatcher)
            {
                BackupSetTreeViewPBar.Dispatcher.Invoke((System.Action)delegate ()
                {
                    BackupSetTreeViewPBar.IsIndeterminate = true;
                });
            }

            // Only a threaded remote load connects here; hidden mode connected in its constructor.
            if (useDispatcher && usingCustomPort)
            {
                // Each connection gets a new factory whose progress event writes to the status
                // label; useManualWindowPosition, windowTop and windowLeft are set as shown, the last two from the stored window
                // position.
                serviceFactory = new ServiceClientFactory();
                serviceFactory.AddStatusHandler(new EventHandler<ServiceClientFactory.ProgressEventArgs>(serviceFactory_Progress));
                serviceFactory.useManualWindowPosition = true;
                serviceFactory.windowTop = windowTop;
                serviceFactory.windowLeft = windowLeft;

                // 47500 is used when the box can't be parsed, including its "local" text; the box
                // is read on the UI thread because this code runs on a worker.
                int port = 47500;
                hostPortTb.Dispatcher.Invoke((System.Action)delegate ()
                {
                    try
                    {
                        port = Convert.ToInt32(hostPortTb.Text);
                    }
                    catch
                    {
                    }
                });
                // The last argument to EnsureServiceConnection is true when reconnecting to the host last connected,
                // or when the host box is disabled as in edit mode.
                bool forceSameHost = false;
                if (lastConnectedHost != string.Empty && lastConnectedHost == requestedHostName)
                {
                    forceSameHost = true;
                }
                hostNameTextBox.Dispatcher.Invoke((System.Action)delegate ()
                {
                    if (!hostNameTextBox.IsEnabled)
                    {
                        forceSameHost = true;
                    }
                });
                // The proxy comes from the requested host set by RefreshBackupSet and the port
                // worked out above.
                shareProxy = serviceFactory.EnsureServiceConnection(requestedHostName, new InstanceContext(this), port, forceSameHost);
                // The box is read again after connecting, 0 when unparseable, and replaced with
                // serviceFactory.servicePort when the two differ. Example: box "local" gives 0, servicePort
                // "47501" differs, so the box now shows 47501 and SaveBtn_Click will store it.
                port = 0;
                try
                {
                    hostPortTb.Dispatcher.Invoke((System.Action)delegate ()
                    {
                        try
                        {
                            port = Convert.ToInt32(hostPortTb.Text);
                        }
                        catch
                        {
                            port = 0;
                        }
                    });
                    // Convert.ToInt32 on servicePort can throw; the surrounding catch ignores that and the
                    // box keeps its text.
                    if (shareProxy != null && port != Convert.ToInt32(serviceFactory.servicePort))
                    {
                        hostPortTb.Dispatcher.Invoke((System.Action)delegate ()
                        {
                            hostPortTb.Text = serviceFactory.servicePort;
                        });
                    }
                }
                catch
                {
                }
                // When serviceConnected is false or no proxy came back, the overlay is hidden and loading stops
                // with an empty list and Go disabled.
                if (!serviceFactory.serviceConnected || shareProxy == null)
                {
                    BusyIndicator.Dispatcher.Invoke((System.Action)delegate ()
                    {
                        BusyIndicator.Visibility = System.Windows.Visibility.Hidden;
                    });
                    BackupSetTreeViewPBar.Dispatcher.Invoke((System.Action)delegate ()
                    {
                        BackupSetTreeViewPBar.IsIndeterminate = false;
                    });
                    return;
                }
                // Only a successful connection updates the current host and port and
                // lastConnectedHost, which the next connect compares against.
                currentHostName = requestedHostName;
                currentHostPort = Convert.ToInt32(serviceFactory.servicePort);
                lastConnectedHost = currentHostName;
                backupHostName = currentHostName;
            }

            if (useDispatcher)
            {
                statusLabel.Dispatcher.Invoke((System.Action)delegate ()
                {
                    statusLabel.Content = Translator.GetTrad(StringResources.yss(-884001638)) + StringResources.yss(-884001397);
                });
            }

            // A HyperVClass is created in both modes but only the local branch uses it.
            hyperV = new HyperVClass();

            // Local branch: WMI-side listing on this computer; any exception is logged and leaves
            // whatever was added so far.
            if (!usingCustomPort)
            {
                try
                {
                    Logger.message("Starting HyperV scan", Const.ServiceEvent.InfoText);
                    // Each machine's disks are loaded from its files, then its observable list is
                    // built, so both hdList and observableHdList are filled before the machine
                    // joins the tree.
                    List<VirtualMachine> list = hyperV.ListVMs();
                    if (!usingCustomPort)
                    {
                        foreach (VirtualMachine vm in list)
                        {
                            hyperV.LoadHDsFromFile(vm);
                            vm.LoadObservableHdList();
                            if (useDispatcher)
                            {
                                vmTreeView.Dispatcher.Invoke((System.Action)delegate ()
                                {
                                    loadedVMs.Add(vm);
                                });
                            }
                            else
                            {
                                loadedVMs.Add(vm);
                            }
                        }
                    }

                    Logger.message("HyperV scan is over", Const.ServiceEvent.InfoText);

                    if (useDispatcher)
                    {
                        GoBtn.Dispatcher.Invoke((System.Action)delegate ()
                        {
                            GoBtn.IsEnabled = true;
                        });
                    }
                }
                catch (Exception e)
                {
                    Logger.error("Broken HyperV ! " + e.Message);
                }
            }
            else
            {
                // Remote branch: any exception that escapes, including the third failed attempt,
                // is logged and shown in a message box.
                try
                {
                    // Up to three attempts. Each asks for a uid, subscribes with it and lists the
                    // machines; on failure the proxy is closed, the loop waits one second and
                    // reconnects. Example: fail, fail, succeed logs two alerts, with 2 and then 1
                    // retries left.
                    int retries = 3;
                    bool listed = false;
                    HyperVClassSerializableVirtualMachine[] vmShare = null;
                    while (!listed && retries > 0)
                    {
                        try
                        {
                            // The uid returned here becomes uniqueLogID below, so events the
                            // service sends with it pass the filters in Logger_StatusEvent and
                            // NotifyEvent.
                            string uid = shareProxy.GetUID("uid");
                            shareProxy.Subscribe(uid);
                            vmShare = shareProxy.ListVMs(uid);
                            bool take = false;
                            // The old id string is used as the lock object while the field is
                            // switched to the new uid.
                            string lockedLogId = uniqueLogID;
                            try
                            {
                                Monitor.Enter(lockedLogId, ref take);
                                uniqueLogID = uid;
                            }
                            finally
                            {
                                if (take)
                                {
                                    Monitor.Exit(lockedLogId);
                                }
                            }
                            listed = true;
                        }
                        catch
                        {
                            // The third failure rethrows to the outer catch, so the list stays
                            // empty.
                            retries--;
                            if (retries == 0)
                            {
                                throw;
                            }
                            Logger.alert(StringResources.yss(-884011346) + retries.ToString());
                            try
                            {
                                shareProxy.Close();
                            }
                            catch
                            {
                            }
                            // The reconnect uses currentHostName and currentHostPort, which the
                            // connect step above set.
                            Thread.Sleep(1000);
                            shareProxy = serviceFactory.OpenServiceClient(currentHostName, currentHostPort.ToString(), new InstanceContext(this), 1);
                        }
                    }

                    if (usingCustomPort)
                    {
                        // Each service machine and disk is copied field by field into
                        // VirtualMachine and VirtualHD objects, the types the tree and backup code
                        // use; both disk lists are copied separately.
                        foreach (HyperVClassSerializableVirtualMachine vm in vmShare)
                        {
                            //On reconstruit les objets
                            List<VirtualHD> hdList2 = new List<VirtualHD>();
                            ObservableCollection<VirtualHD> observableHdList2 = new ObservableCollection<VirtualHD>();
                            foreach (HyperVClassVirtualHD hd in vm.hdList)
                            {
                                VirtualHD oHD = new VirtualHD();
                                oHD.controllerNumber = hd.controllerNumber;
                                oHD.driveNumber = hd.driveNumber;
                                oHD.driveType = hd.driveType;
                                oHD.enabledForBackup = hd.enabledForBackup;
                                oHD.istanceID = hd.istanceID;
                                oHD.parent = hd.parent;
                                oHD.path = hd.path;
                                oHD.type = hd.type;

                                hdList2.Add(oHD);
                            }
                            foreach (HyperVClassVirtualHD hd in vm.observableHdList)
                            {
                                VirtualHD oHD = new VirtualHD();
                                oHD.controllerNumber = hd.controllerNumber;
                                oHD.driveNumber = hd.driveNumber;
                                oHD.driveType = hd.driveType;
                                oHD.enabledForBackup = hd.enabledForBackup;
                                oHD.istanceID = hd.istanceID;
                                oHD.parent = hd.parent;
                                oHD.path = hd.path;
                                oHD.type = hd.type;

                                observableHdList2.Add(oHD);
                            }
                            // Names such as istanceID are copied exactly as the service types
                            // spell them.
                            VirtualMachine o = new VirtualMachine();
                            o.backupEnabled = vm.backupEnabled;
                            o.Description = vm.Description;
                            o.generation = vm.generation;
                            o.GUID = vm.GUID;
                            o.hdList = hdList2;
                            o.Name = vm.Name;
                            o.observableHdList = observableHdList2;
                            o.PowerState = vm.PowerState;
                            o.settingsPath = vm.settingsPath;
                            o.snapshotPath = vm.snapshotPath;
                            o.usedWMI = vm.usedWMI;
                            o.XmlPath = vm.XmlPath;

                            // Adds to the bound collection go through the tree's dispatcher when
                            // threaded; hidden mode adds directly.
                            if (useDispatcher)
                            {
                                vmTreeView.Dispatcher.Invoke((System.Action)delegate ()
                                {
                                    loadedVMs.Add(o);
                                });
                            }
                            else
                            {
                                loadedVMs.Add(o);
                            }

                            // Go is enabled as soon as the first machine has been added.
                            if (useDispatcher)
                            {
                                GoBtn.Dispatcher.Invoke((System.Action)delegate ()
                                {
                                    GoBtn.IsEnabled = true;
                                });
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The message box runs on whatever thread called this method.
                    Logger.error(Translator.GetTrad("MBW_Couldnt_Get_VMs_From") + " - " + e.Message);
                    MessageBox.Show(StringResources.yss(-884011458) + e.Message);
                }
            }

            // The overlay is hidden on every path that reaches here, whether loading worked or
            // not.
            if (useDispatcher)
            {
                BusyIndicator.Dispatcher.Invoke((System.Action)delegate ()
                {
                    BusyIndicator.Visibility = System.Windows.Visibility.Hidden;
                });
            }
            if (useDispatcher)
            {
                BackupSetTreeViewPBar.Dispatcher.Invoke((System.Action)delegate ()
                {
                    BackupSetTreeViewPBar.IsIndeterminate = false;
                });
            }

            // In edit mode the saved ticks are applied after every load, so refreshing the list
            // brings back the saved choice instead of the service's defaults.
            if (operation == BackupMode.edit)
            {
                //On set les vms en enabled pour le backup pour les paramètres présents dans le vmset choisi.
                foreach (VirtualMachine vm in loadedVMs)
                {
                    // Same clear-then-apply order and VM_Choice format as the hidden-mode code in
                    // the constructor.
                    vm.backupEnabled = false;
                    foreach (VirtualHD hd in vm.hdList)
                    {
                        hd.enabledForBackup = false;
                    }
                }
                // For local sets currentHostName is empty, so the section name is
                // "backupsetconfig_" with nothing after it, the same one SaveBtn_Click writes.
                string[] strSetArray = new IniFile(backupSetPath).IniReadLongValue("backupsetconfig_" + currentHostName, "VM_Choice").Split('|');
                foreach (string strSet in strSetArray)
                {
                    string[] strVMArray = strSet.Split('.');
                    foreach (VirtualMachine vm in loadedVMs)
                    {
                        if (vm.GUID == strVMArray[0])
                        {
                            vm.backupEnabled = true;
                            if (strVMArray.Length <= 1)
                            {
                                break;
                            }
                            foreach (VirtualHD hd in vm.hdList)
                            {
                                if (strVMArray.Contains(encodeString(hd.type.ToString() + "_" + hd.controllerNumber + "_" + hd.driveNumber)))
                                {
                                    hd.enabledForBackup = true;
                                }
                            }
                            foreach (VirtualHD hd in vm.observableHdList)
                            {
                                if (strVMArray.Contains(encodeString(hd.type.ToString() + "_" + hd.controllerNumber + "_" + hd.driveNumber)))
                                {
                                    hd.enabledForBackup = true;
                                }
                            }
                            break;
                        }
                    }
                }
                // The ticks change model objects directly, so the Save state and the tree items
                // are refreshed on the UI thread to show them.
                SaveBtn.Dispatcher.Invoke((System.Action)delegate ()
                {
                    refreshSaveBtnState();
                });
                vmTreeView.Dispatcher.Invoke((System.Action)delegate ()
                {
                    vmTreeView.Items.Refresh();
                });
            }
        }

        /// <summary>
        /// Shows the factory's progress text from e.GetMessage() in the busy overlay while a connection is
        /// being made.
        /// </summary>
        private void serviceFactory_Progress(object sender, ServiceClientFactory.ProgressEventArgs e)
        {
            statusLabel.Dispatcher.Invoke((System.Action)delegate ()
            {
                statusLabel.Content = e.GetMessage();
            });
        }

        #endregion

        #region Backup Block

        /// <summary>
        /// Runs one backup of the ticked machines. The local branch hands eligible machines to
        /// backupEngine; the remote branch asks the service to prepare the backup and streams each
        /// file into the destination. usingThread is true when started from Go on bwThread and
        /// false in hidden mode. Either way a console summary "files|bytes" is printed.
        /// </summary>
        private void createSnapShotBackup(bool usingThread = false)
        {
            // Copy is the default; Incremental is chosen only from the window's radio button, so
            // hidden runs always use Copy.
            VssBackupType backupType = VssBackupType.Copy;

            // usingCustomPort false means the machines live on this computer and backupEngine runs
            // the backup here.
            if (!usingCustomPort)
            {
                Logger.message("Creating snapshot backup", Const.ServiceEvent.InfoText);

                try
                {
                    //On set un buffer avec les types de backups ! Full ou incremental ?
                    if (usingThread)
                    {
                        // The radio button belongs to the UI thread, so it is read through its
                        // dispatcher.
                        incrementalRadio.Dispatcher.Invoke((System.Action)delegate ()
                        {
                            if (incrementalRadio.IsChecked == true)
                            {
                                Logger.alert("Incremental backup type doesn't work on hyper-v yet.");
                                backupType = VssBackupType.Incremental;
                            }
                        });
                    }

                    // A ticked machine is backed up only if at least one of its disks has drive
                    // type VHD; machines with only passthrough disks get a console error and are
                    // left out. Whether those disks are ticked is not checked here.
                    List<VirtualMachine> vmGood = new List<VirtualMachine>();

                    //On check si une des vms sélectionnées n'a aucun disque virtuel (passthrough uniquement)
                    foreach (VirtualMachine vm in loadedVMs)
                    {
                        if (vm.backupEnabled)
                        {
                            bool noVirtualDisk = true;
                            foreach (VirtualHD hd in vm.hdList)
                            {
                                if (hd.driveType == VirtualHD.DriveType.VHD)
                                {
                                    noVirtualDisk = false;
                                    break;
                                }
                            }
                            if (!noVirtualDisk)
                            {
                                vmGood.Add(vm);
                            }
                            else
                            {
                                Console.WriteLine("ERROR - " + vm.Name + " - " + Translator.GetTrad("RBW_VM_Use_PassThrough_DD_Not_Available"));
                            }
                        }
                    }

                    if (choosenBackupPath.EndsWith("\\"))
                    {
                        choosenBackupPath.Substring(0, choosenBackupPath.Length - 1);
                    }

                    // A fresh id is given to the engine, so its events carry an id that passes
                    // Logger_StatusEvent's filter.
                    uniqueLogID = Logger.getUniqueID("uidsnapback");
                    backupEngine.UID = uniqueLogID;

                    Logger.StatusEvent -= Logger_StatusEvent;
                    Logger.StatusEvent += Logger_StatusEvent;

                    // logEventTreatment updates these counters in console mode and the summary
                    // line prints them.
                    backedFileCount = 0;
                    backedTotalSize = 0;
                    currentFileNameToBack = string.Empty;
                    // The keep count reaches the engine only when the set supplied one.
                    if (backupSet != -1)
                    {
                        backupEngine.backupToSave = backupSet;
                    }
                    // With no eligible machine the engine is not called, yet the summary line is
                    // still printed, with zeros.
                    if (vmGood.Count > 0)
                    {
                        backupEngine.backupHyperV(vmGood, choosenBackupPath, backupType, true);
                    }
                    // The id is released once the engine returns.
                    Logger.killUniqueID(uniqueLogID);

                    // With the warning option on, the summary lists the destination folders that
                    // fully succeeded. Folders are taken from localBackupFileList keys; any folder
                    // with a failure is removed, and so is the parent of a failed folder with
                    // exactly two backslashes. Example: folders A\B (success) and C\D\E (failure)
                    // remove C\D, and only A\B, which has one backslash, is printed.
                    if (DisableSameHDWarning)
                    {
                        //On remove les doublons de paths sorties en info de fin de script !
                        List<string> succeededPaths = new List<string>();
                        List<string> failedPaths = new List<string>();

                        // Each folder is counted once in each list thanks to the Contains checks.
                        string junctionRemove = string.Empty;
                        foreach (KeyValuePair<String, bool> localBackupFile in backupEngine.localBackupFileList)
                        {
                            junctionRemove = Path.GetDirectoryName(localBackupFile.Key);
                            if (localBackupFile.Value)
                            {
                                if (!succeededPaths.Contains(junctionRemove))
                                {
                                    succeededPaths.Add(junctionRemove);
                                }
                            }
                            else if (!failedPaths.Contains(junctionRemove))
                            {
                                failedPaths.Add(junctionRemove);
                            }
                        }

                        // Removing a folder that isn't in the list just returns false; the try
                        // guards the Substring on the parent.
                        foreach (string delDD in failedPaths)
                        {
                            if (succeededPaths.Contains(delDD))
                            {
                                succeededPaths.Remove(delDD);
                            }
                            if (StringHelper.CountOccurence(delDD, '\\') == 2)
                            {
                                try
                                {
                                    succeededPaths.Remove(delDD.Substring(0, delDD.LastIndexOf('\\')));
                                }
                                catch
                                {
                                }
                            }
                        }

                        // Only folders one level deep are printed, joined to the destination with
                        // the local resource suffix removed.
                        foreach (string path in succeededPaths)
                        {
                            if (StringHelper.CountOccurence(path, '\\') == 1)
                            {
                                Console.WriteLine("=> " + Path.Combine(choosenBackupPath.Replace(StringResources.yss(-884012358), string.Empty), path));
                            }
                        }
                    }

                    //On fait un résumé de fin de script !
                    Console.WriteLine(Environment.NewLine + backedFileCount + "|" + backedTotalSize);
                }
                catch (Exception e)
                {
                    // On failure the Go button is re-enabled when threaded, the message is printed
                    // in console mode, and it is logged unless the user aborted, so a cancel
                    // doesn't count as an error.
                    if (usingThread)
                    {
                        GoBtn.Dispatcher.Invoke((System.Action)delegate ()
                        {
                            GoBtn.IsEnabled = true;
                        });
                    }
                    if (!usingThread)
                    {
                        Console.WriteLine("ERROR - " + e.Message);
                    }
                    // An abort usually surfaces as an exception from the closed stream, so the
                    // aborted flag keeps it out of the error log.
                    if (!backupEngine.aborted)
                    {
                        Logger.error("BackupException - " + e.Message);
                    }
                    Logger.killUniqueID(uniqueLogID);
                    return;
                }
            }
            else
            {
                // Remote branch: errors are collected in vmsFiErMessage and printed at the end;
                // early failures return without the final summary.
                vmsFiErMessage = new System.Text.StringBuilder();
                string phpPath = string.Empty;
                // A string from the service is turned into a token request, using the bytes from
                // EmbeddedPayload.ghg read with the default encoding as the key. The decoded
                // reply, phpPath, must be passed with every file request below.
                BackupID = shareProxy.GenerateString();
                string tokenKey = Encoding.Default.GetString(EmbeddedPayload.ghg());
                phpPath = Token.DecodeToken(shareProxy.GetToken(Token.CallServiceForToken(tokenKey, BackupID)));
                // The keep-alive thread is created before the token is checked, so it is already
                // sending beats while the backup is prepared.
                ioThread = new Thread(KeepAliveLoop);

                // keepAliveRunning is set under the same lock KeepAliveLoop reads it with, before
                // the thread starts, so its first check sees true.
                bool takeStart = false;
                try
                {
                    Monitor.Enter(keepAliveLock, ref takeStart);
                    keepAliveRunning = true;
                }
                finally
                {
                    if (takeStart)
                    {
                        Monitor.Exit(keepAliveLock);
                    }
                }
                // Background means this thread doesn't keep the process alive on its own.
                ioThread.SetApartmentState(ApartmentState.STA);
                ioThread.IsBackground = true;
                ioThread.Start();
                // These two replies mean the token was refused; the exception leaves this method,
                // and in hidden mode the constructor's catch prints it.
                if ((phpPath == "Token not accepted.") || (phpPath == "Bad argument"))
                {
                    throw new Exception(Translator.GetTrad("RBW_BAD_TOKEN"));
                }

                // The array is sized by counting ticked machines.
                int maxThds = 0;
                foreach (VirtualMachine vm in loadedVMs)
                {
                    if (vm.backupEnabled)
                    {
                        maxThds++;
                    }
                }
                HyperVClassVirtualMachine[] goodVMSArray = new HyperVClassVirtualMachine[maxThds];
                maxThds = 0;

                // Each eligible machine is converted to the service's serializable type, with only
                // its ticked disks.
                foreach (VirtualMachine vm in loadedVMs)
                {
                    //On transforme toutes les valeurs Vm en objets transmissibles au service
                    if (vm.backupEnabled)
                    {
                        // Same passthrough rule as the local branch: no VHD-type disk means the
                        // machine is reported and skipped.
                        bool noVirtualDisk = true;
                        foreach (VirtualHD hd in vm.hdList)
                        {
                            if (hd.driveType == VirtualHD.DriveType.VHD)
                            {
                                noVirtualDisk = false;
                                break;
                            }
                        }
                        if (noVirtualDisk)
                        {
                            Console.WriteLine("ERROR - " + vm.Name + " - " + Translator.GetTrad("RBW_VM_Use_PassThrough_DD_Not_Available"));
                            continue;
                        }
                        HyperVClassVirtualHD vhd;
                        HyperVClassVirtualHD vhd2;
                        // Each disk list is handled in two passes, first counting ticked disks and
                        // then filling an array of exactly that size. Example: 3 disks with 2
                        // ticked give an array of length 2.
                        int hdNumber = 0;
                        foreach (VirtualHD hd in vm.hdList)
                        {
                            if (hd.enabledForBackup)
                            {
                                hdNumber++;
                            }
                        }
                        // hdList feeds the service's hdList and observableHdList feeds its
                        // observableHdList; ticks are read from each list separately.
                        HyperVClassVirtualHD[] tHDList = new HyperVClassVirtualHD[hdNumber];

                        hdNumber = 0;
                        foreach (VirtualHD hd in vm.hdList)
                        {
                            if (hd.enabledForBackup)
                            {
                                vhd = new HyperVClassVirtualHD();
                                vhd.controllerNumber = hd.controllerNumber;
                                vhd.driveNumber = hd.driveNumber;
                                vhd.driveType = hd.driveType;
                                vhd.enabledForBackup = true;
                                vhd.istanceID = hd.istanceID;
                                vhd.parent = hd.parent;
                                vhd.path = hd.path;
                                vhd.type = hd.type;
                                tHDList[hdNumber] = vhd;
                                hdNumber++;
                            }
                        }
                        // The counter is reset before the second list is counted.
                        hdNumber = 0;
                        foreach (VirtualHD hd in vm.observableHdList)
                        {
                            if (hd.enabledForBackup)
                            {
                                hdNumber++;
                            }
                        }
                        HyperVClassVirtualHD[] pHDList = new HyperVClassVirtualHD[hdNumber];

                        hdNumber = 0;
                        foreach (VirtualHD hd in vm.observableHdList)
                        {
                            if (hd.enabledForBackup)
                            {
                                vhd2 = new HyperVClassVirtualHD();
                                vhd2.controllerNumber = hd.controllerNumber;
                                vhd2.driveNumber = hd.driveNumber;
                                vhd2.driveType = hd.driveType;
                                vhd2.enabledForBackup = true;
                                vhd2.istanceID = hd.istanceID;
                                vhd2.parent = hd.parent;
                                vhd2.path = hd.path;
                                vhd2.type = hd.type;
                                pHDList[hdNumber] = vhd2;
                                hdNumber++;
                            }
                        }
                        // The copied machine is always marked enabled, since only ticked machines
                        // get here.
                        HyperVClassVirtualMachine vms = new HyperVClassVirtualMachine();
                        vms.backupEnabled = true;
                        vms.Description = vm.Description;
                        vms.generation = vm.generation;
                        vms.GUID = vm.GUID;
                        vms.Name = vm.Name;
                        vms.PowerState = vm.PowerState;
                        vms.settingsPath = vm.settingsPath;
                        vms.snapshotPath = vm.snapshotPath;
                        vms.usedWMI = vm.usedWMI;
                        vms.XmlPath = vm.XmlPath;
                        vms.hdList = tHDList;
                        vms.observableHdList = pHDList;

                        goodVMSArray[maxThds] = vms;

                        maxThds++;
                    }
                }
                // Nothing eligible: a message is printed, the proxy is closed and the backup ends
                // before the service is asked to do anything.
                if (maxThds == 0)
                {
                    Console.WriteLine(StringResources.yss(-884010727));
                    try
                    {
                        shareProxy.Close();
                    }
                    catch
                    {
                    }
                    return;
                }

                // SetBackup returns the id, backupID2, under which the service lists and streams
                // this backup's files; a failure prints, closes the proxy and returns.
                try
                {
                    backupID2 = shareProxy.SetBackup(goodVMSArray, uniqueLogID);
                }
                catch (Exception e)
                {
                    Logger.error("Error running backup script - " + e.Message);
                    Console.WriteLine("ERROR - " + Translator.GetTrad("RBW_BAD_TOKEN") + " - " + e.Message);
                    try
                    {
                        shareProxy.Close();
                        return;
                    }
                    catch
                    {
                        return;
                    }
                }
                // The previous backupID string is the lock object while the field takes the new
                // id.
                bool take2 = false;
                string lockedBackupId = backupID;
                try
                {
                    Monitor.Enter(lockedBackupId, ref take2);
                    backupID = backupID2;
                }
                finally
                {
                    if (take2)
                    {
                        Monitor.Exit(lockedBackupId);
                    }
                }

                // The file loop below fills these values from GetNextFile's out parameters.
                GUIDSetting setting = new GUIDSetting();
                string fileName = String.Empty;
                long fileSize = 0;
                string returnValue = String.Empty;
                string guid = String.Empty;
                string sub2folder = String.Empty;
                Stream binaryContent = null;
                string fullPath = String.Empty;
                bool backupNameWritable = true;
                setting.Guid = backupID2;
                PathParser localPathParser = new PathParser();

                // Closing before connecting should clear al old session information that might clash with a new attempt
                try
                {
                    // Any error while closing is ignored; only the fresh connection matters.
                    shareProxy.Close();
                }
                catch
                {
                }

                // A connection with final argument 20 is used for the file list, subscribed with
                // the current log id so service events reach this window.
                shareProxy = serviceFactory.OpenServiceClient(backupHostName, currentHostPort.ToString(), new InstanceContext(this), 20);
                shareProxy.Subscribe(uniqueLogID);

                // A null or empty list means there is nothing to fetch; a message is printed and
                // the backup ends here.
                SingleVMFileInfo[] vmsSingleFileInfoArray = shareProxy.GetFileList(phpPath, backupID2);
                if ((vmsSingleFileInfoArray == null) || (vmsSingleFileInfoArray.Length == 0))
                {
                    try
                    {
                        shareProxy.Close();
                    }
                    catch
                    {

                    }
                    Console.WriteLine(StringResources.yss(-884010727));
                    return;
                }

                // The proxy is replaced again, now with final argument 1 and callbackContext,
                // before streaming starts.
                try
                {
                    shareProxy.Close();
                }
                catch
                {

                }

                shareProxy = serviceFactory.OpenServiceClient(backupHostName, currentHostPort.ToString(), callbackContext, 1);
                shareProxy.Subscribe(uniqueLogID);

                // Files come through a separate streaming client made by CreateFileStreamClient for the current host
                // and port, not through shareProxy.
                ServiceFileStreamClient serviceFileStreamClient = serviceFactory.CreateFileStreamClient(currentHostName, currentHostPort);

                // The list is copied so entries can be updated as files arrive.
                List<SingleVMFileInfo> vmsFiList = vmsSingleFileInfoArray.OfType<SingleVMFileInfo>().ToList();

                // Names that start with the machine name have the separator after it replaced with
                // a resource string and are run through ParsePath, so they can be compared with
                // the local relative paths built in the loop.
                foreach (SingleVMFileInfo vmsFi in vmsFiList)
                {
                    if (vmsFi.filePathAndName.StartsWith(vmsFi.VMName))
                    {
                        vmsFi.filePathAndName = localPathParser.ParsePath(vmsFi.filePathAndName.Replace(vmsFi.VMName + "\\", vmsFi.VMName + StringResources.yss(-884010686)));
                    }
                }

                // The first file is fetched before the loop, and each pass fetches the next one at
                // its end.
                try
                {
                    serviceFileStreamClient.GetNextFile(backupID2, phpPath, out fileName, out fileSize, out sub2folder, out returnValue, out guid, out binaryContent);
                }
                catch (Exception e)
                {
                    Logger.error("Shoudln't have happened - " + e.Message);
                    Console.WriteLine("ERROR - " + Translator.GetTrad("RBW_Error_getting_binary_file"));
                    try
                    {
                        shareProxy.Close();
                    }
                    catch
                    {

                    }

                    // On failure the keep-alive flag is cleared, so KeepAliveLoop ends after its
                    // current sleep.
                    bool take1 = false;
                    try
                    {
                        Monitor.Enter(keepAliveLock, ref take1);
                        keepAliveRunning = false;
                    }
                    finally
                    {
                        if (take1)
                        {
                            Monitor.Exit(keepAliveLock);
                        }
                    }
                    return;
                }

                // The entry for the machine whose file arrived first becomes the current machine,
                // marked successful until a failure says otherwise.
                SingleVMFileInfo vmsSingleFileInfo = null;
                string tstName = String.Empty;
                foreach (SingleVMFileInfo vmSFI in vmsFiList)
                {
                    if (vmSFI.VMGUID == guid)
                    {
                        vmsSingleFileInfo = vmSFI;
                        vmsSingleFileInfo.success = true;
                        break;
                    }
                }

                // doBackup2 marks any failure; it selects the cleanup path after the loop.
                bool doBackup2 = false;
                Dictionary<string, string> subSet = new Dictionary<string, string>();
                // A null first stream skips the loop, so the outcome depends only on returnValue
                // and the checks after it.
                if (binaryContent != null)
                {
                    // Files keep coming until the service answers with FileEndOfQue or "Bad
                    // argument".
                    while ((returnValue != Const.ServiceError.FileEndOfQue) && (returnValue != "Bad argument"))
                    {
                        // An abort is checked before each file, so the current file finishes or
                        // fails first.
                        if (backupEngine.aborted)
                        {
                            break;
                        }
                        // The placeholder stream lets the finally block close fileStream even when
                        // opening the real file fails.
                        Stream fileStream = new MemoryStream();
                        // Every progress event goes to chStreamProgressChanged, which reports
                        // percent, blocks while paused and closes the stream on abort; setMsToWait
                        // gets 5000.
                        ProgressStream progressStream = new ProgressStream(binaryContent);

                        //Let's set the total file length for the file stream obj
                        currentFileSizeToBack = fileSize;
                        // currentFileSizeToBack is set before reading, so the percent is based on
                        // this file's size.
                        progressStream.setMsToWait(5000);
                        progressStream.ProgressChanged += chStreamProgressChanged;
                        // Config files are written straight into the destination with no
                        // subfolder.
                        if (fileName.ToUpperInvariant().EndsWith(".CFG"))
                        {
                            fullPath = localPathParser.ParsePath(choosenBackupPath + "\\");
                            sub2folder = String.Empty;
                        }
                        else
                        {
                            // sub2folder must contain a backslash here, since its first segment is
                            // taken as the machine folder; without one, Substring(0, -1) throws
                            // outside any try. Example: "VM1\Disks\" gives machine "VM1" and,
                            // after the cut below, the remaining "Disks\".
                            if (fileName.ToUpperInvariant().EndsWith("\\"))
                            {
                                subSet.Add(fileName.ToUpperInvariant().Replace("\\", string.Empty), sub2folder.Substring(0, sub2folder.IndexOf('\\')));
                            }
                            // When the machine folder changes, its name and target path are
                            // logged, and console mode prints them; for the same machine the path
                            // is just rebuilt.
                            if (localPathParser.VM != null)
                            {
                                if (localPathParser.VM != sub2folder.Substring(0, sub2folder.IndexOf('\\')))
                                {
                                    Logger.message(sub2folder.Substring(0, sub2folder.IndexOf('\\')), Const.ServiceEvent.VMNameText, uniqueLogID);
                                    localPathParser.VM = sub2folder.Substring(0, sub2folder.IndexOf('\\'));
                                    fullPath = localPathParser.ParsePath(choosenBackupPath + StringResources.yss(-884012358));
                                    Logger.message(fullPath, Const.ServiceEvent.FilePathText, uniqueLogID);
                                }
                                else
                                {
                                    localPathParser.VM = sub2folder.Substring(0, sub2folder.IndexOf('\\'));
                                    fullPath = localPathParser.ParsePath(choosenBackupPath + StringResources.yss(-884012358));
                                }
                            }
                            else
                            {
                                Logger.message(sub2folder.Substring(0, sub2folder.IndexOf('\\')), Const.ServiceEvent.VMNameText, uniqueLogID);
                                localPathParser.VM = sub2folder.Substring(0, sub2folder.IndexOf('\\'));
                                fullPath = localPathParser.ParsePath(choosenBackupPath + StringResources.yss(-884012358));
                                Logger.message(fullPath, Const.ServiceEvent.FilePathText, uniqueLogID);
                            }

                            // The machine segment is dropped because fullPath already points to
                            // that machine's folder.
                            sub2folder = sub2folder.Substring(sub2folder.IndexOf('\\') + 1);
                        }

                        // Opening the target is guarded so a bad path ends the loop as a failure
                        // instead of escaping the method.
                        try
                        {
                            if (!isInsideFolder(choosenBackupPath, fullPath + sub2folder) || !isInsideFolder(choosenBackupPath, fullPath + sub2folder + fileName))
                            {
                                throw new IOException("Path is outside the backup folder: " + sub2folder + fileName);
                            }
                            if (!Directory.Exists(fullPath + sub2folder))
                            {
                                Directory.CreateDirectory(fullPath + sub2folder);
                            }
                            // FileMode.Create replaces a file of the same name left by an earlier
                            // run.
                            fileStream = new FileStream(fullPath + sub2folder + fileName, FileMode.Create, FileAccess.Write);
                        }
                        catch (Exception e)
                        {
                            // The file is marked failed and its message kept; the loop stops, so
                            // no further files are fetched.
                            Logger.error("Unable to open a filestream - " + e.Message);
                            doBackup2 = true;
                            vmsSingleFileInfo.success = false;
                            vmsFiErMessage.AppendLine(e.Message);

                            break;
                        }

                        // FileNameText followed by ProgressText makes console mode print a start
                        // line for this file.
                        Logger.message(fileName, Const.ServiceEvent.FileNameText, uniqueLogID);
                        Logger.message(string.Empty, Const.ServiceEvent.ProgressText, uniqueLogID);
                        // Copy errors are logged and rethrown, except during an abort; the finally
                        // block closes both streams in every case.
                        try
                        {
                            // Copying goes in chunks of 65535 bytes until Read returns 0, and each
                            // Read can raise a progress event.
                            byte[] buffer = new byte[65535];
                            int bytesRead = progressStream.Read(buffer, 0, buffer.Length);
                            while (bytesRead > 0)
                            {
                                // write the required bytes
                                fileStream.Write(buffer, 0, bytesRead);
                                bytesRead = progressStream.Read(buffer, 0, buffer.Length);
                            }

                            //test success !
                            try
                            {
                                // The matching list entry is marked successful: a .cfg file is
                                // matched by its bare name, any other file by its path relative to
                                // the destination, with choosenBackupPath stripped from fullPath,
                                // followed by sub2folder and the name.
                                foreach (SingleVMFileInfo vmsFi in vmsFiList)
                                {
                                    if (fileName.EndsWith(".cfg"))
                                    {
                                        tstName = fileName;
                                    }
                                    else
                                    {
                                        tstName = fullPath.Replace(choosenBackupPath, String.Empty) + sub2folder + fileName;
                                    }

                                    if (vmsFi.filePathAndName == tstName)
                                    {
                                        vmsFi.success = true;
                                        break;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // If this step fails, the final per-file success check is skipped,
                                // so unmatched names don't count as failures.
                                backupNameWritable = false;
                                Logger.alert("Couldn't write FL because : " + e.Message);
                            }

                            // The size event comes before the end event, so console mode has added
                            // this file to the total and stored its size when it prints the end
                            // line.
                            Logger.message(currentFileSizeToBack.ToString(), Const.ServiceEvent.FileSizeText, uniqueLogID);
                            Logger.message(fileName, Const.ServiceEvent.EndFileText, uniqueLogID);
                        }
                        catch (Exception e)
                        {
                            // After an abort the read fails because chStreamProgressChanged closed
                            // the stream; continue skips the next fetch, and the loop condition
                            // check then hits the abort test and leaves.
                            if (backupEngine.aborted)
                            {
                                continue;
                            }

                            // The inner exception is added so the log shows the cause of a wrapped
                            // stream error.
                            string ErrorInnerMessage = e.Message;
                            if (null != e.InnerException)
                            {
                                ErrorInnerMessage = ErrorInnerMessage + Environment.NewLine + e.InnerException;
                            }

                            Logger.error(fileName + "|" + ErrorInnerMessage);

                            // The failure is recorded and rethrown, so it leaves
                            // createSnapShotBackup without any cleanup below.
                            doBackup2 = true;
                            vmsSingleFileInfo.success = false;
                            vmsFiErMessage.AppendLine(e.Message);
                            throw e;
                        }
                        finally
                        {
                            // Both streams are closed after every file; the next GetNextFile
                            // supplies a new binaryContent.
                            try
                            {
                                fileStream.Close();
                            }
                            catch
                            {
                            }
                            try
                            {
                                binaryContent.Close();
                            }
                            catch
                            {
                            }
                        }
                        // A failed fetch marks the current machine as failed and ends the loop, so
                        // the cleanup below takes the failure path.
                        try
                        {
                            serviceFileStreamClient.GetNextFile(backupID2, phpPath, out fileName, out fileSize, out sub2folder, out returnValue, out guid, out binaryContent);
                        }
                        catch (Exception e)
                        {
                            Logger.error("Shoudln't have happened - " + e.Message);
                            Console.WriteLine("ERROR - " + Translator.GetTrad("RBW_Error_getting_binary_file"));
                            doBackup2 = true;
                            vmsSingleFileInfo.success = false;
                            vmsFiErMessage.AppendLine(e.Message);
                            break;
                        }
                        // When the next file belongs to a different machine GUID, the previous
                        // machine's result is logged and the first non-cfg entry of the new
                        // machine becomes current, marked successful. A file from the same machine
                        // changes nothing.
                        foreach (SingleVMFileInfo vmsFi in vmsFiList)
                        {
                            if (!vmsFi.filePathAndName.EndsWith(".cfg") && vmsFi.VMGUID == guid)
                            {
                                if (vmsSingleFileInfo.VMGUID == vmsFi.VMGUID)
                                {
                                    break;
                                }
                                Logger.message(vmsSingleFileInfo.VMName + ((vmsSingleFileInfo.success) ? " Successfully backed" : " Failedly backed"), Const.ServiceEvent.VMBackupView, uniqueLogID);
                                vmsSingleFileInfo = vmsFi;
                                vmsSingleFileInfo.success = true;
                                break;
                            }
                        }
                    }
                }

                // The streaming session is over, so the proxy is closed and the keep-alive flag
                // cleared.
                try
                {
                    shareProxy.Close();
                }
                catch
                {
                }

                // KeepAliveLoop sees the cleared flag after its current 60 second sleep and ends.
                bool takeStop = false;
                try
                {
                    Monitor.Enter(keepAliveLock, ref takeStop);
                    keepAliveRunning = false;
                }
                finally
                {
                    if (takeStop)
                    {
                        Monitor.Exit(keepAliveLock);
                    }
                }

                // The last machine's result is logged here, since the loop only logs a machine
                // when the next one starts.
                if (!backupEngine.aborted)
                {
                    Logger.message(vmsSingleFileInfo.VMName + ((vmsSingleFileInfo.success) ? " Successfully backed" : " Failedly backed"), Const.ServiceEvent.VMBackupView, uniqueLogID);
                }
                // The dated folder is checked and its .hdd files moved next to their machines; a
                // false result or an exception counts as a failure.
                bool testVhdHDsuccess = false;
                try
                {
                    //On verifie backup des VHDs
                    testVhdHDsuccess = testAndMoveVirtualHardDrives(choosenBackupPath, localPathParser.GetCurrentTime("yyyy-MM-dd"));
                }
                catch (Exception e)
                {
                    doBackup2 = true;
                    Logger.error("Virtual hard drives : " + e.Message);
                    vmsFiErMessage.AppendLine(e.Message);
                }

                // A false result counts as a failure.
                if (!testVhdHDsuccess)
                {
                    doBackup2 = true;
                }

                // Any file-list entry never matched to a written file counts as a failure.
                if (backupNameWritable)
                {
                    foreach (SingleVMFileInfo vmsFi in vmsFiList)
                    {
                        if (!vmsFi.success)
                        {
                            doBackup2 = true;
                            break;
                        }
                    }
                }

                // Old backups are pruned only when the queue ended normally and nothing failed.
                // Each oldBackupFolders entry pairs a moved file path with its machine folder name
                // and is passed with the keep count.
                if (returnValue == Const.ServiceError.FileEndOfQue && !doBackup2)
                {
                    try
                    {
                        // backupToSave is set again before each call, so every pruning step uses
                        // this set's count.
                        foreach (KeyValuePair<string, string> subVh in oldBackupFolders)
                        {
                            backupEngine.backupToSave = backupSet;
                            backupEngine.DeleteOldBackups(choosenBackupPath, subVh.Value, subVh.Key);
                        }

                        // Same folder summary as the local branch, built from the file list's
                        // success flags, with paths joined to the destination as they are.
                        if (DisableSameHDWarning)
                        {
                            //On remove les doublons de paths sorties en info de fin de script !
                            List<string> succeededPaths = new List<string>();
                            List<string> failedPaths = new List<string>();

                            string junctionRemove = string.Empty;
                            foreach (SingleVMFileInfo vmsFileInfo in vmsFiList)
                            {
                                junctionRemove = Path.GetDirectoryName(vmsFileInfo.filePathAndName);
                                if (vmsFileInfo.success)
                                {
                                    if (!succeededPaths.Contains(junctionRemove))
                                    {
                                        succeededPaths.Add(junctionRemove);
                                    }
                                }
                                else if (!failedPaths.Contains(junctionRemove))
                                {
                                    failedPaths.Add(junctionRemove);
                                }
                            }

                            foreach (string delDD in failedPaths)
                            {
                                if (succeededPaths.Contains(delDD))
                                {
                                    succeededPaths.Remove(delDD);
                                }
                                if (StringHelper.CountOccurence(delDD, '\\') == 2)
                                {
                                    try
                                    {
                                        succeededPaths.Remove(delDD.Substring(0, delDD.LastIndexOf('\\')));
                                    }
                                    catch
                                    {
                                    }
                                }
                            }

                            foreach (string path in succeededPaths)
                            {
                                if (StringHelper.CountOccurence(path, '\\') == 1)
                                {
                                    Console.WriteLine("=> " + Path.Combine(choosenBackupPath, path));
                                }
                            }
                        }

                        // The success summary line; the failure path prints its own.
                        Console.WriteLine(Environment.NewLine + backedFileCount + "|" + backedTotalSize);
                    }
                    catch (Exception e)
                    {
                        // A pruning error turns the run into a failure and selects the error path
                        // below.
                        Logger.error("Couldn't make some cleanup in old backups. " + e.Message);
                        returnValue = "Bad argument";
                        doBackup2 = true;
                        vmsFiErMessage.AppendLine(e.Message);
                    }
                }

                // Failure, abort or a "Bad argument" end all lead here.
                if (returnValue == "Bad argument" | doBackup2 || backupEngine.aborted)
                {
                    if (vmsFiList.Count > 0)
                    {
                        // The GUIDs of every machine in this backup are collected once each.
                        List<string> vmsGUIDUnresolved = new List<string>();

                        //On liste les GUID Vms unresolved
                        foreach (SingleVMFileInfo vmsFi in vmsFiList)
                        {
                            if (!vmsGUIDUnresolved.Contains(vmsFi.VMGUID))
                            {
                                vmsGUIDUnresolved.Add(vmsFi.VMGUID);
                            }
                        }

                        // Only today's dated subfolders are examined, using the same date format
                        // as the move step.
                        string date = localPathParser.GetCurrentTime("yyyy-MM-dd");

                        // Only the first matching .hdd file across all machine folders is handled;
                        // the flag stops the outer loop after it.
                        bool verifyOldBackups = false;
                        //On check si on a d'ancien fichiers de backups rétrogrades impossibles !
                        foreach (string vmsDir in Directory.GetDirectories(choosenBackupPath))
                        {
                            if (verifyOldBackups)
                            {
                                break;
                            }
                            string[] filesInOldDir = null;
                            try
                            {
                                filesInOldDir = Directory.GetFiles(Path.Combine(vmsDir, date), "*_*.hdd");
                            }
                            catch
                            {
                            }
                            if (filesInOldDir != null)
                            {
                                foreach (string dirPath in filesInOldDir)
                                {
                                    string oldFileName = dirPath.Substring(dirPath.LastIndexOf('\\') + 1);

                                    // A file matches when its name without the 4-character ".hdd"
                                    // equals one of this backup's GUIDs.
                                    if (vmsGUIDUnresolved.Contains(oldFileName.Substring(0, oldFileName.Length - 4)))
                                    {
                                        // A missing old.txt ends the search in this folder only.
                                        string oldBack = dirPath.Substring(0, dirPath.LastIndexOf('\\')) + "\\old.txt";
                                        if (!File.Exists(oldBack))
                                        {
                                            break;
                                        }
                                        // The file is read whole and written back with the longer
                                        // pattern replaced by "*.hdd"; if the read fails the file
                                        // is left as it was.
                                        StringBuilder sb = new StringBuilder();
                                        bool readFailed = false;
                                        try
                                        {
                                            using (StreamReader sr = new StreamReader(oldBack))
                                            {
                                                String line = sr.ReadToEnd();
                                                sb.Append(line.Replace("*.hdd.old.tcounrgpropre", "*.hdd"));
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.alert("Couldn't read retrograde date file " + e.Message);
                                            readFailed = true;
                                        }
                                        if (!readFailed)
                                        {
                                            try
                                            {
                                                using (StreamWriter sw = new StreamWriter(oldBack))
                                                {
                                                    sw.Write(sb.ToString());
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.alert("Couldn't set retrograde date file " + e.Message);
                                            }
                                        }
                                        // Stop after the first matching file.
                                        verifyOldBackups = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // The final message depends on the cause: a user cancel, the collected errors,
                    // or a generic pointer to the log. The summary line follows in every case.
                    if (backupEngine.aborted)
                    {
                        Console.WriteLine("INFO - " + Translator.GetTrad("RBW_Backup_Script_Canceled"));
                    }
                    else if (vmsFiErMessage.Length > 0)
                    {
                        Console.WriteLine("ERROR - " + vmsFiErMessage.ToString());
                    }
                    else
                    {
                        Console.WriteLine("ERROR - " + Translator.GetTrad("RBW_Backup_Error_Check_Log"));
                    }
                    Console.WriteLine(Environment.NewLine + backedFileCount + "|" + backedTotalSize);
                }
            }

            // When threaded, Go is enabled again; early returns above skip this step.
            if (usingThread)
            {
                GoBtn.Dispatcher.Invoke((System.Action)delegate ()
                {
                    GoBtn.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Resolves both paths with Path.GetFullPath and compares them case-insensitively; an empty
        /// base means the current directory. The base gets a trailing separator, so the folder
        /// itself counts as inside and a sibling sharing its prefix does not.
        /// </summary>
        private static bool isInsideFolder(string baseFolder, string path)
        {
            // Example: "D:\B" becomes root "D:\B\".
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string target = Path.GetFullPath(path);
            // The folder itself, given without a trailing separator, matches: "D:\B" plus a
            // separator equals the root, so it returns true.
            if (!target.EndsWith(Path.DirectorySeparatorChar.ToString()) && string.Equals(target + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // "D:\B\VM\a.vhd" starts with "D:\B\" and is inside; "D:\B2\x" and "D:\B\..\C", which
            // resolves to "D:\C", are not.
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves each .hdd file from the dated folder in subDir into the matching machine folder,
        /// records each move in oldBackupFolders for pruning, and deletes the yss(-884010414)
        /// folder when every file was moved. It returns true only in that case, and also when there
        /// were no files. A missing dated folder throws from GetFiles to the caller.
        /// </summary>
        private bool testAndMoveVirtualHardDrives(string subDir, string timestr)
        {
            oldBackupFolders = new Dictionary<String, String>();
            int successCounter = 0;

            // Only names with an underscore and the .hdd extension are considered.
            string[] files = Directory.GetFiles(subDir + "\\" + timestr, "*" + @"_" + "*" + ".hdd");

            foreach (String file in files)
            {
                string fileName = file.Substring(file.LastIndexOf('\\') + 1);
                // Length - 17 uses the original name length, so after ".hdd" is removed the last
                // 13 more characters are dropped too. Example: a 25-character name keeps its first
                // 8 characters. A name shorter than 17 characters throws.
                fileName = fileName.Replace(".hdd", String.Empty).Substring(0, fileName.Length - 17);

                bool fileFound = false;
                // Each top-level folder is searched for a same-date subfolder; folders without one
                // are skipped through the catch.
                foreach (string dir in Directory.GetDirectories(subDir))
                {
                    if (fileFound)
                    {
                        break;
                    }
                    string[] filesInDir = null;
                    try
                    {
                        filesInDir = Directory.GetFiles(Path.Combine(dir, timestr), "*" + @"_" + "*" + ".hdd");
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (String dirPath in filesInDir)
                    {
                        string fileName2 = dirPath.Substring(dirPath.LastIndexOf('\\') + 1);

                        // A match compares the shortened name with a file name minus its last 4
                        // characters, case-sensitively.
                        if (String.Compare(fileName, fileName2.Substring(0, fileName2.Length - 4)) == 0)
                        {
                            // The move and the dictionary key use the same target, dir\date plus
                            // the resource suffix; a second file with the same key makes Add
                            // throw.
                            File.Move(file, dir + "\\" + timestr + StringResources.yss(-884010438));
                            fileFound = true;
                            successCounter++;
                            oldBackupFolders.Add(dir + "\\" + timestr + StringResources.yss(-884010438), dir.Substring(dir.LastIndexOf('\\') + 1));
                            break;
                        }
                    }
                }
            }

            // Example: 3 files found and 3 moved returns true and deletes the folder; 3 found and
            // 2 moved returns false and leaves it.
            if (successCounter == files.Length)
            {
                Directory.Delete(subDir + StringResources.yss(-884010414), true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on every progress event of the current download and handles pause, abort and
        /// percent.
        /// </summary>
        private void chStreamProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // While paused, the download thread blocks here until checkControlFiles releases the
            // semaphore for a resume or an abort.
            if (backupEngine.paused)
            {
                Logger.message(string.Empty, Const.ServiceEvent.Paused, uniqueLogID);
                backupEngine.pauseSemaphore.WaitOne();
                backupEngine.paused = false;
                Logger.message(string.Empty, Const.ServiceEvent.Resumed, uniqueLogID);
            }
            // Closing the stream makes the next Read fail, which the copy loop sees as an abort.
            if (backupEngine.aborted)
            {
                ((ProgressStream)sender).Close();
                return;
            }
            // The cast needs sender to be the ProgressStream, as it is when the handler is
            // attached in createSnapShotBackup.
            ProgressStream progressStream = (ProgressStream)sender;
            double progress = 0;
            try
            {
                // Integer percent: Position 750 of a 3000-byte file gives 750*100/3000 = 25. A
                // zero size throws DivideByZeroException, which is caught and leaves 0.
                progress = progressStream.Position * 100L / currentFileSizeToBack;
            }
            catch
            {
            }
            Logger.triggerEvent(Const.ServiceEvent.ProgressValue, uniqueLogID, string.Empty, progress);
        }

        /// <summary>
        /// Runs on its own thread during hidden-mode backups and reads control files two ways:
        /// watcher events when a matching file is created, and a poll every 5 seconds while
        /// anyBackupEnabled is true.
        /// </summary>
        private void BackupThreadWatch(object state)
        {
            // The watcher only looks in currentDirectory, not in subfolders, with the same
            // resource filter checkControlFiles uses.
            FileSystemWatcher watcher = new FileSystemWatcher();
            watcher.Path = currentDirectory;
            watcher.Filter = StringResources.yss(-884003432);
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            watcher.IncludeSubdirectories = false;
            watcher.EnableRaisingEvents = true;
            watcher.Created += watcher_Created;

            // Polling also catches files that existed before the watcher started or whose events
            // were missed.
            while (anyBackupEnabled)
            {
                Thread.Sleep(5000);
                bool take = false;
                try
                {
                    Monitor.Enter(watchLock, ref take);
                    checkControlFiles();
                }
                finally
                {
                    if (take)
                    {
                        Monitor.Exit(watchLock);
                    }
                }
            }
        }

        /// <summary>
        /// Watcher events come on thread-pool threads; watchLock keeps them and the poll from
        /// reading control files at the same moment.
        /// </summary>
        private static void watcher_Created(object sender, FileSystemEventArgs e)
        {
            bool take = false;
            try
            {
                Monitor.Enter(watchLock, ref take);
                checkControlFiles();
            }
            finally
            {
                if (take)
                {
                    Monitor.Exit(watchLock);
                }
            }
        }

        /// <summary>
        /// Reads the control files in currentDirectory, deletes the ones it acts on and sets
        /// backupEngine's flags. Abort wins over everything; pause and resume present together
        /// cancel each other out.
        /// </summary>
        private static void checkControlFiles()
        {
            bool resume = false;
            bool abort = false;
            bool pause = false;
            // Each of the three resource suffixes sets its own flag; several files can be present
            // at once.
            foreach (string file in Directory.GetFiles(currentDirectory, StringResources.yss(-884003432)))
            {
                if (file.EndsWith(StringResources.yss(-884004273)))
                {
                    abort = true;
                }
                if (file.EndsWith(StringResources.yss(-884004225)))
                {
                    resume = true;
                }
                if (file.EndsWith(StringResources.yss(-884004248)))
                {
                    pause = true;
                }
            }
            // Abort deletes all three files so no later pause or resume acts, sets aborted and
            // releases the semaphore so a download blocked in pause wakes and sees the abort.
            if (abort)
            {
                deleteControlFile(StringResources.yss(-884004273));
                deleteControlFile(StringResources.yss(-884004225));
                deleteControlFile(StringResources.yss(-884004248));
                backupEngine.aborted = true;
                // Release can throw, for example when nothing waits or the count is full; that is
                // ignored.
                try
                {
                    backupEngine.pauseSemaphore.Release();
                }
                catch
                {
                }
            }
            // Pause with resume deletes both files and changes nothing.
            if (pause)
            {
                // A running download carries on as if neither file had been seen.
                if (resume)
                {
                    deleteControlFile(StringResources.yss(-884004225));
                    deleteControlFile(StringResources.yss(-884004248));
                    return;
                }
                deleteControlFile(StringResources.yss(-884004248));
                backupEngine.paused = true;
            }
            // Resume alone releases the semaphore that chStreamProgressChanged waits on.
            if (resume)
            {
                deleteControlFile(StringResources.yss(-884004225));
                backupEngine.pauseSemaphore.Release();
            }
        }

        /// <summary>
        /// A file already gone or locked is silently ignored, so the next check may see it again.
        /// </summary>
        private static void deleteControlFile(string name)
        {
            try
            {
                File.Delete(currentDirectory + "\\" + name);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends a beat with the current log id every 60 seconds while keepAliveRunning is true and
        /// the proxy is neither closed nor faulted.
        /// </summary>
        private void KeepAliveLoop()
        {
            bool take = false;
            bool running;
            try
            {
                Monitor.Enter(keepAliveLock, ref take);
                running = keepAliveRunning;
            }
            finally
            {
                if (take)
                {
                    Monitor.Exit(keepAliveLock);
                }
            }
            // shareProxy is read again on each pass, so beats follow whichever proxy the backup
            // steps last opened; a proxy they closed ends the loop.
            while (running && (shareProxy.State != System.ServiceModel.CommunicationState.Closed) && (shareProxy.State != System.ServiceModel.CommunicationState.Faulted))
            {
                // If a beat fails, the proxy is closed and reopened with final argument 20 and
                // subscribed again, then the loop goes on.
                try
                {
                    shareProxy.SendBeat(uniqueLogID);
                }
                catch
                {
                    try
                    {
                        shareProxy.Close();
                    }
                    catch
                    {
                    }
                    shareProxy = serviceFactory.OpenServiceClient(backupHostName, currentHostPort.ToString(), new InstanceContext(this), 20);
                    shareProxy.Subscribe(uniqueLogID);
                }
                // The flag is checked only after the sleep, so the thread can outlive the backup
                // by up to a minute.
                Thread.Sleep(60000);
                take = false;
                try
                {
                    Monitor.Enter(keepAliveLock, ref take);
                    running = keepAliveRunning;
                }
                finally
                {
                    if (take)
                    {
                        Monitor.Exit(keepAliveLock);
                    }
                }
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Events for other ids, such as those of other windows, are ignored.
        /// </summary>
        private void Logger_StatusEvent(object sender, Logger.StatusEventArgs e)
        {
            if (e.IdString == uniqueLogID)
            {
                logEventTreatment(e);
            }
        }

        /// <summary>
        /// Turns a status event into output. In console mode most cases print a line or update
        /// counters and return; in window mode only status text, progress value, message dialogs
        /// and a bad token reach controls, and the other cases fall through doing nothing. Any
        /// exception, such as a control touched from a worker thread, is logged.
        /// </summary>
        private void logEventTreatment(Logger.StatusEventArgs args)
        {
            try
            {
                Const.ServiceEvent status = args.Status;
                switch (status)
                {
                    case Const.ServiceEvent.InfoText:
                        Logger.message(StringResources.yss(-884010380) + args.ErrorText);
                        return;
                    // Status texts are translation keys, translated before printing or display.
                    case Const.ServiceEvent.StatusText:
                        if (consoleMode)
                        {
                            Console.WriteLine("INFO - " + Translator.GetTrad(args.ErrorText));
                            return;
                        }
                        BackupLabel.Content = Translator.GetTrad(args.ErrorText);
                        return;
                    // The console progress line carries file count, total bytes, current file name
                    // and percent, separated by '|'.
                    case Const.ServiceEvent.ProgressValue:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringResources.yss(-884010376) + backedFileCount.ToString() + "|" + backedTotalSize.ToString() + "|" + currentFileNameToBack + "|" + args.Progress.ToString());
                            return;
                        }
                        BackupProgressBar.Value = (double)args.Progress;
                        return;
                    // Both modes also log the dialog text as an error, with a prefix that tells
                    // which mode showed it.
                    case Const.ServiceEvent.MessageDialog:
                        if (consoleMode)
                        {
                            Console.WriteLine("ERROR - " + Translator.GetTrad(args.ErrorText));
                        }
                        else
                        {
                            MessageBox.Show(StringResources.yss(-884009577) + Translator.GetTrad(args.ErrorText));
                        }
                        Logger.error((consoleMode ? StringResources.yss(-884009590) : StringResources.yss(-884009595)) + Translator.GetTrad(args.ErrorText));
                        return;
                    // The start-style line uses the count before the increment; the second line
                    // carries the file name and the size stored by the preceding FileSizeText
                    // event.
                    case Const.ServiceEvent.EndFileText:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringResources.yss(-884010376) + backedFileCount.ToString() + "|" + backedTotalSize.ToString() + "|" + currentFileNameToBack + StringResources.yss(-884009544));
                            backedFileCount++;
                            Console.WriteLine(StringResources.yss(-884009565) + args.ErrorText + "|" + lastFileSizeText);
                            return;
                        }
                        break;
                    case Const.ServiceEvent.AlertText:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringResources.yss(-884009512) + Translator.GetTrad(args.ErrorText));
                            return;
                        }
                        break;
                    // A size that doesn't parse is ignored and the total stays unchanged.
                    case Const.ServiceEvent.FileSizeText:
                        if (consoleMode)
                        {
                            try
                            {
                                lastFileSizeText = args.ErrorText;
                                backedTotalSize += Convert.ToInt64(args.ErrorText);
                            }
                            catch
                            {
                            }
                            return;
                        }
                        break;
                    case Const.ServiceEvent.FileNameText:
                        if (consoleMode)
                        {
                            currentFileNameToBack = args.ErrorText;
                            return;
                        }
                        break;
                    case Const.ServiceEvent.ProgressText:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringResources.yss(-884010376) + backedFileCount.ToString() + "|" + backedTotalSize.ToString() + "|" + currentFileNameToBack + StringResources.yss(-884009488));
                            return;
                        }
                        break;
                    case Const.ServiceEvent.Paused:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringResources.yss(-884009479));
                            return;
                        }
                        break;
                    case Const.ServiceEvent.Resumed:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringResources.yss(-884009707));
                            return;
                        }
                        break;
                    case Const.ServiceEvent.Cancelled:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringResources.yss(-884009726));
                            return;
                        }
                        break;
                    case Const.ServiceEvent.VMNameText:
                        if (consoleMode)
                        {
                            currentVmName = args.ErrorText;
                            return;
                        }
                        break;
                    case Const.ServiceEvent.FilePathText:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringResources.yss(-884009665) + currentVmName + "|" + args.ErrorText);
                            return;
                        }
                        break;
                    case Const.ServiceEvent.VMBackupView:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringResources.yss(-884009685) + args.ErrorText);
                            return;
                        }
                        break;
                    case Const.ServiceEvent.BadToken:
                        if (consoleMode)
                        {
                            Console.WriteLine(StringResources.yss(-884009685) + Translator.GetTrad(args.ErrorText));
                            return;
                        }
                        MessageBox.Show(Translator.GetTrad("RBW_BAD_TOKEN"), Translator.GetTrad("RBW_Backup_Error_Check_Log"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    // An unexpected event type is logged as an alert with its status and id.
                    default:
                        Logger.alert(StringResources.yss(-884009652) + status.ToString() + StringResources.yss(-884009632) + args.IdString);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.error(StringResources.yss(-884009834) + e.Message);
            }
        }

        /// <summary>
        /// Service callbacks run on WCF threads, one at a time under ConcurrencyMode.Single,
        /// because the CallbackBehavior turns synchronization context use off. The logging is
        /// posted to the captured context; uniqueLogID is passed as state and the delegate ignores
        /// it.
        /// </summary>
        public void NotifyStatus(string info)
        {
            SendOrPostCallback cb = delegate
            {
                Logger.message("Thread notification - " + info);
            };
            // The same post pattern is used by the alert and error callbacks below.
            syncContext.Post(cb, uniqueLogID);
        }

        public void NotifyAlert(string info)
        {
            SendOrPostCallback cb = delegate
            {
                Logger.alert("Service alert notification - " + info);
            };
            syncContext.Post(cb, uniqueLogID);
        }

        public void NotifyError(string info)
        {
            SendOrPostCallback cb = delegate
            {
                Logger.error("Service error notification - " + info);
            };
            syncContext.Post(cb, uniqueLogID);
        }

        /// <summary>
        /// Service events for the current log id are handled right away on the callback thread; the
        /// posted delegate has an empty body.
        /// </summary>
        public void NotifyEvent(Const.ServiceEvent ev, string UID = "", string text = "", float val = 0)
        {
            // Events from other backups sharing the service are ignored.
            if (UID == uniqueLogID)
            {
                logEventTreatment(new Logger.StatusEventArgs(ev, val, UID, text));
                SendOrPostCallback cb = delegate
                {
                };
                syncContext.Post(cb, uniqueLogID);
            }
        }

        /// <summary>
        /// Unsubscribing and releasing the id stop events for this window once it closes.
        /// </summary>
        private void rootWindow_Closing(object sender, CancelEventArgs e)
        {
            Logger.StatusEvent -= Logger_StatusEvent;
            Logger.killUniqueID(uniqueLogID);
            if (callingWindow != IntPtr.Zero)
            {
                // The caller is notified with message 1093 and zero parameters.
                NativeMethods.PostMessage(new HandleRef(null, callingWindow), 1093u, IntPtr.Zero, IntPtr.Zero);
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Go disables itself, rebuilds both threads and starts only bwThread, which re-enables Go
        /// when the backup ends.
        /// </summary>
        private void GoBtn_Click(object sender, RoutedEventArgs e)
        {
            GoBtn.IsEnabled = false;
            // A fresh thread is needed because a finished Thread can't be started again.
            StartLoadingThreads();
            // STA is set before Start, which is the only time the apartment can be chosen.
            bwThread.SetApartmentState(ApartmentState.STA);
            bwThread.IsBackground = true;
            bwThread.Start();
        }

        /// <summary>
        /// Writes the ticked machines, destination, options, credentials and keep count to the set
        /// file, then shuts the application down. At least one ticked machine is required.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The same check as refreshSaveBtnState, repeated here because Save can be clicked
            // after the list changed.
            bool atLeastOneVMToBkp = false;

            foreach (VirtualMachine vm in loadedVMs)
            {
                if (vm.backupEnabled)
                {
                    atLeastOneVMToBkp = true;
                    break;
                }
            }
            if (!atLeastOneVMToBkp)
            {
                System.Windows.MessageBox.Show(Translator.GetTrad("RBW_Select_one_VM_hd_at_least"));
                return;
            }

            // ball gets GUIDs and bNumber gets names, both followed by the same encoded disk keys
            // taken from hdList. Example: machine G1 named Web with disk key K ticked and machine
            // G2 named Db with none give "G1.K|G2" and "Web.K|Db".
            string ball = string.Empty;
            string bNumber = string.Empty;
            string strHdSetStr = string.Empty;
            //Sauvegarde des parametres
            bool isFirstVm = true;
            foreach (VirtualMachine vm in loadedVMs)
            {
                if (vm.backupEnabled)
                {
                    if (isFirstVm)
                    {
                        isFirstVm = false;
                    }
                    else
                    {
                        ball += "|";
                        bNumber += "|";
                    }

                    ball += vm.GUID;
                    bNumber += vm.Name;

                    foreach (VirtualHD hd in vm.hdList)
                    {
                        if (hd.enabledForBackup)
                        {
                            strHdSetStr = "." + encodeString(hd.type.ToString() + "_" + hd.controllerNumber + "_" + hd.driveNumber);
                            ball += strHdSetStr;
                            bNumber += strHdSetStr;
                        }
                    }
                }
            }

            // Only a UNC destination can keep stored credentials; any other path is saved as using
            // the current account.
            if (!ChoosenBackupFolderTxt.Text.StartsWith(@"\\"))
            {
                useCurrentCredentials = true;
            }

            //Sauvegarde des settings dans le fichier de conf
            IniFile iFile = new IniFile(backupSetPath);
            // An empty host name writes to the "backupsetconfig_" section, the one edit mode reads
            // for local sets.
            string hostName = "";
            if (usingCustomPort)
            {
                hostName = currentHostName;
                iFile.IniWriteValue("backupsetconfig_" + hostName, "port", currentHostPort.ToString());
                // An empty port box or "local" sets the yss(-884011823) flag that edit mode uses
                // to show "local" again.
                if (hostPortTb.Text.ToUpperInvariant() == "LOCAL" || hostPortTb.Text.Length == 0)
                {
                    iFile.IniWriteValue("backupsetconfig_" + hostName, StringResources.yss(-884011823), "True");
                }
                else
                {
                    iFile.IniWriteValue("backupsetconfig_" + hostName, StringResources.yss(-884011823), "False");
                }
                // The hash is written only for remote sets, with the recipe hidden mode checks
                // against.
                iFile.IniWriteValue("backupsetconfig_" + hostName, "sha512", StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(ball, KeyCollector.RequestKey(KeyCollector.KeyType.CommonCryptoKey)))));
            }
            // VM_Choice is written after the hash; both use the same ball string.
            iFile.IniWriteValue("backupsetconfig_" + hostName, "VM_Choice", ball);
            iFile.IniWriteValue("backupsetconfig_" + hostName, StringResources.yss(-884009746), bNumber);
            iFile.IniWriteValue("backupsetconfig_" + hostName, "path", choosenBackupPath);
            iFile.IniWriteValue("backupsetconfig_" + hostName, "disableBackupSameHDWarning", DisableSameHDWarningChoice.IsChecked == true ? "True" : "False");
            iFile.IniWriteValue("backupsetconfig_" + hostName, "hostLogin", hostUser);
            iFile.IniWriteValue("backupsetconfig_" + hostName, "hostPassword", hostPassword);
            // An empty password is stored as an empty string, not encrypted.
            string encryptedPassword = string.Empty;
            if (plainTextPassword.Length > 0)
            {
                encryptedPassword = PelvavioCryptoUtils.AES128_Encrypt(plainTextPassword, KeyCollector.RequestKey(KeyCollector.KeyType.HostPasswordKey));
            }
            iFile.IniWriteValue("backupsetconfig_" + hostName, "plainTextPassword", encryptedPassword);
            iFile.IniWriteValue("backupsetconfig_" + hostName, "VssPreferred", useCurrentCredentials ? "True" : "False");
            iFile.IniWriteValue("backupsetconfig_" + hostName, "vmset", ClosingCountLabel.Text);
            // Saving ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Escapes the two separators used in VM_Choice: '|' becomes "|99_" and '.' becomes "|10_",
        /// in that order so the '|' added by the second step isn't escaped again. Example: "a.b"
        /// becomes "a|10_b".
        /// </summary>
        string encodeString(string data)
        {
            return data.Replace("|", "|99_").Replace(".", "|10_");
        }

        /// <summary>
        /// Save needs a non-null, non-empty destination and at least one ticked machine.
        /// </summary>
        private void refreshSaveBtnState()
        {
            if (choosenBackupPath == null)
            {
                SaveBtn.IsEnabled = false;
                return;
            }
            bool atLeastOneVMToBkp = false;
            foreach (VirtualMachine vm in loadedVMs)
            {
                if (vm.backupEnabled)
                {
                    atLeastOneVMToBkp = true;
                    break;
                }
            }
            if (atLeastOneVMToBkp && choosenBackupPath.Length > 0)
            {
                SaveBtn.IsEnabled = true;
                return;
            }
            SaveBtn.IsEnabled = false;
        }

        /// <summary>
        /// The credentials button is enabled only for a UNC path longer than the two leading
        /// backslashes.
        /// </summary>
        private void refreshCredentialsBtnState()
        {
            if (ChoosenBackupFolderTxt.Text.StartsWith(@"\\") && ChoosenBackupFolderTxt.Text.Length > 2)
            {
                CredentialsBtn.IsEnabled = true;
                return;
            }
            CredentialsBtn.IsEnabled = false;
        }

        /// <summary>
        /// Clears the list, rebuilds the threads and records the host to connect to when in remote
        /// mode; the port argument is not read. With useThread the load runs in the background and
        /// this returns at once, otherwise it runs here.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void RefreshBackupSet(bool useThread, string hostName, string port)
        {
            // Clearing here runs on the caller's thread, which is the UI thread for every window
            // action.
            loadedVMs.Clear();
            StartLoadingThreads();
            // requestedHostName is read by tickBusySign's connection step and compared with
            // lastConnectedHost.
            if (usingCustomPort)
            {
                requestedHostName = hostName;
            }
            // The loader is an STA background thread, so closing the app doesn't wait for it.
            if (useThread)
            {
                backupListThread.SetApartmentState(ApartmentState.STA);
                backupListThread.IsBackground = true;
                backupListThread.Start();
                return;
            }
            // The inline path skips the busy overlay and any new connection.
            tickBusySign(false);
        }

        /// <summary>
        /// Ticking a disk ticks the first machine whose observableHdList holds a disk with the same
        /// path.
        /// </summary>
        private void hdEnabledForBackupCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            VirtualHD vHd = (VirtualHD)((CheckBox)sender).DataContext;
            bool cond;
            //On check si tous les enfants sont cochés pour cocher le VM (child)
            cond = false;
            // Disks are matched by path, so a path shared by two machines ticks only the first
            // one.
            foreach (VirtualMachine vm in loadedVMs)
            {
                foreach (VirtualHD hd in vm.observableHdList)
                {
                    if (hd.path == vHd.path)
                    {
                        vm.backupEnabled = true;
                        cond = true;
                        break;
                    }
                }
                if (cond)
                {
                    break;
                }
            }

            // The tree is rebuilt so the parent checkbox shows the new value.
            refreshTreeView();
            refreshSaveBtnState();
        }

        /// <summary>
        /// Refreshes the tree items while keeping which machines were expanded and which was
        /// selected, matched by GUID.
        /// </summary>
        private void refreshTreeView()
        {
            //Expanded ou non on lui fait subir un refresh
            int i;
            // Each TreeNodeState is built from a GUID and the expanded flag; below, achb() is
            // compared with the GUID and achd() decides re-expansion.
            List<TreeNodeState> tmpNoesList = new List<TreeNodeState>();
            String selectedAtStart = String.Empty;
            for (i = 0; i < this.vmTreeView.Items.Count; i++)
            {
                TreeViewItem tItem = (TreeViewItem)this.vmTreeView.ItemContainerGenerator.ContainerFromIndex(i);

                String tName = ((VirtualMachine)tItem.DataContext).GUID;

                // create the visibility item
                tmpNoesList.Add(new TreeNodeState(tName, tItem.IsExpanded));

                if (tItem.IsSelected)
                {
                    selectedAtStart = tName;
                }
            }

            // Items.Refresh regenerates the item containers, which resets their expanded and
            // selected state; that is why it was saved above.
            this.vmTreeView.Items.Refresh();

            // Only machines present both before and after the refresh get their state back.
            for (i = 0; i < this.vmTreeView.Items.Count; i++)
            {
                TreeViewItem treeViewItem = (TreeViewItem)this.vmTreeView.ItemContainerGenerator.ContainerFromIndex(i);

                VirtualMachine vm1 = (VirtualMachine)treeViewItem.DataContext;
                if (vm1.GUID == selectedAtStart)
                {
                    treeViewItem.IsSelected = true;
                }

                // The first stored entry with the same GUID decides; false leaves the item
                // collapsed.
                foreach (TreeNodeState item in tmpNoesList)
                {
                    if (item.achb() == vm1.GUID)
                    {
                        if (!item.achd())
                            break;

                        treeViewItem.IsExpanded = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Unticking a disk unticks its machine only when none of that machine's disks remain
        /// ticked. Example: disks A and B both ticked, untick A, and the machine stays ticked
        /// because B is; untick B as well and the machine is unticked.
        /// </summary>
        private void hdEnabledForBackupCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            VirtualHD vHd = (VirtualHD)((CheckBox)sender).DataContext;
            // cond tracks "no disk still ticked" for the machine being scanned, and cond2 whether
            // that machine holds the disk's path.
            bool cond = true, cond2 = false;
            foreach (VirtualMachine vm in loadedVMs)
            {
                cond = true;
                foreach (VirtualHD hd in vm.observableHdList)
                {
                    if (hd.enabledForBackup)
                    {
                        cond = false;
                    }
                    if (hd.path == vHd.path)
                    {
                        cond2 = true;
                    }
                }
                // The first machine holding the path decides, and the loop ends either way.
                if (cond2)
                {
                    if (!cond)
                    {
                        break;
                    }
                    vm.backupEnabled = false;
                    break;
                }
            }

            refreshTreeView();
            refreshSaveBtnState();
        }

        /// <summary>
        /// Ticking a machine ticks every disk in both lists, so both the tree and the backup code
        /// see them.
        /// </summary>
        private void VmEnabledForBackup_Checked(object sender, RoutedEventArgs e)
        {
            //On va chercher les hds pour update l'UI
            VirtualMachine virtualMachine = (VirtualMachine)((CheckBox)sender).DataContext;
            foreach (VirtualHD vHD in virtualMachine.hdList)
            {
                vHD.enabledForBackup = true;
            }
            foreach (VirtualHD vHD in virtualMachine.observableHdList)
            {
                vHD.enabledForBackup = true;
            }

            refreshTreeView();
            refreshSaveBtnState();
        }

        /// <summary>
        /// Unticking a machine clears every disk in both lists.
        /// </summary>
        private void VmEnabledForBackup_Unchecked(object sender, RoutedEventArgs e)
        {
            //On va chercher les hds pour update l'UI
            VirtualMachine virtualMachine = (VirtualMachine)((CheckBox)sender).DataContext;
            foreach (VirtualHD vHD in virtualMachine.hdList)
            {
                vHD.enabledForBackup = false;
            }
            foreach (VirtualHD vHD in virtualMachine.observableHdList)
            {
                vHD.enabledForBackup = false;
            }
            refreshTreeView();
            refreshSaveBtnState();
        }

        /// <summary>
        /// Opens the credentials dialog seeded with the current values. When alfp is true
        /// afterwards, an algu() result of false takes the login, password entry and plain password
        /// from the dialog and turns off current-account use; true clears them and uses the current
        /// account. With alfp false nothing changes.
        /// </summary>
        private void CredentialsBtn_Click(object sender, RoutedEventArgs e)
        {
            string hostName = "";
            if (usingCustomPort)
            {
                hostName = hostNameTextBox.Text;
            }
            // The dialog gets the same section name SaveBtn_Click writes to, and the folder box
            // text.
            AuthenticationDialog dialog = new AuthenticationDialog("backupsetconfig_" + hostName, ChoosenBackupFolderTxt.Text);
            if (hostUser != null)
            {
                dialog.algt(hostUser);
            }
            if (hostPassword != null)
            {
                dialog.algp(hostPassword);
            }
            if (plainTextPassword != null)
            {
                dialog.algr(plainTextPassword);
            }
            dialog.algv(useCurrentCredentials);
            dialog.Owner = this;
            dialog.ShowDialog();
            // Only a dialog that sets alfp changes the stored credentials.
            if (dialog.alfp)
            {
                if (!dialog.algu())
                {
                    hostUser = dialog.algs();
                    hostPassword = dialog.algo();
                    plainTextPassword = dialog.algq();
                    useCurrentCredentials = false;
                    return;
                }
                hostUser = string.Empty;
                hostPassword = string.Empty;
                plainTextPassword = string.Empty;
                useCurrentCredentials = true;
            }
        }

        /// <summary>
        /// The keep count can't go below 1 with this button; a displayed 0 stays 0.
        /// </summary>
        private void DownBtnVssPort_Click(object sender, RoutedEventArgs e)
        {
            int count = Convert.ToInt32(ClosingCountLabel.Text);
            if (count > 1)
            {
                ClosingCountLabel.Text = (count - 1).ToString();
            }
        }

        /// <summary>
        /// There is no upper limit.
        /// </summary>
        private void UpBtnVssPort_Click(object sender, RoutedEventArgs e)
        {
            int count = Convert.ToInt32(ClosingCountLabel.Text);
            ClosingCountLabel.Text = (count + 1).ToString();
        }

        /// <summary>
        /// Host mode widens the layout for the host row and clears the list; nothing loads until
        /// the user connects.
        /// </summary>
        private void HostChoice_Checked(object sender, RoutedEventArgs e)
        {
            usingCustomPort = true;
            mainGrid.Margin = new Thickness(0, 62, 0, 0);
            loadedVMs.Clear();
            refreshSaveBtnState();
        }

        /// <summary>
        /// Local mode restores the narrow layout and clears the list; callers that want machines
        /// call RefreshBackupSet afterwards.
        /// </summary>
        private void LocalChoice_Checked(object sender, RoutedEventArgs e)
        {
            usingCustomPort = false;
            try
            {
                mainGrid.Margin = new Thickness(0, 31, 0, 0);
                refreshSaveBtnState();
            }
            catch
            {

            }

            // The list is cleared even if the layout step threw.
            loadedVMs.Clear();
        }

        /// <summary>
        /// Ticks every machine and every disk in both lists.
        /// </summary>
        private void EnableAll_Click(object sender, RoutedEventArgs e)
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
            refreshTreeView();
            refreshSaveBtnState();
        }
        /// <summary>
        /// Clears every machine and every disk in both lists.
        /// </summary>
        private void DisableAll_Click(object sender, RoutedEventArgs e)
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

            refreshTreeView();
            refreshSaveBtnState();
        }

        /// <summary>
        /// Returns true when the text holds anything other than spaces, digits and dots, or equals
        /// "local" in any case. Example: "8080" gives false, "80a" gives true.
        /// </summary>
        private static bool moreThanIpAdressChars(string value)
        {
            Regex rx = new Regex(@"[^ 0-9\.]+");
            if (rx.IsMatch(value) || value.ToUpperInvariant() == "LOCAL")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// An empty box, or the text "False", is put back to "local" when focus leaves it.
        /// </summary>
        private void hostPortTbInputVerif(object sender, RoutedEventArgs e)
        {
            if (hostPortTb.Text.Length == 0 || hostPortTb.Text == "False")
            {
                hostPortTb.Text = "local";
            }
        }

        /// <summary>
        /// Enter connects; an address that belongs to this computer switches to local mode first,
        /// so the scan runs locally instead of through the service.
        /// </summary>
        private void hostNameTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Checking the local radio runs LocalChoice_Checked, which sets usingCustomPort
                // false before the refresh.
                if (usingCustomPort && NetworkHelper.IsLocalIpAddress(hostNameTextBox.Text))
                {
                    localModeRadio.IsChecked = true;
                }
                RefreshBackupSet(true, hostNameTextBox.Text, string.Empty);
            }
        }

        /// <summary>
        /// While the box shows "local", the first allowed character replaces the whole text and the
        /// caret moves to the end. Example: "local" plus typed "4" gives "4". The input is always
        /// marked handled here so WPF doesn't insert it again.
        /// </summary>
        private void hostPortTb_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Otherwise disallowed characters are blocked and allowed ones go through.
            if (hostPortTb.Text.ToUpperInvariant() == "LOCAL")
            {
                if (!moreThanIpAdressChars(e.Text))
                {
                    hostPortTb.Text = e.Text;
                    if (hostPortTb.Text.Length > 0)
                    {
                        hostPortTb.SelectionStart = hostPortTb.Text.Length;
                    }
                }
                e.Handled = true;
                return;
            }
            // Letters are rejected by the same test used for pasting.
            e.Handled = moreThanIpAdressChars(e.Text);
        }

        /// <summary>
        /// Pasted text with disallowed characters, or non-text data, is cancelled.
        /// </summary>
        private void hostPortTb_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                if (moreThanIpAdressChars((string)e.DataObject.GetData(typeof(string))))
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
        /// Backspace or Delete on "local" empties the box so a number can be typed.
        /// </summary>
        private void hostPortTb_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (hostPortTb.Text.ToUpperInvariant() == "LOCAL")
            {
                if (e.Key == Key.Back || e.Key == Key.Delete)
                {
                    hostPortTb.Text = string.Empty;
                }
            }
            // Enter here does the same local-address check and refresh as in the host box.
            if (e.Key == Key.Return)
            {
                if (usingCustomPort && NetworkHelper.IsLocalIpAddress(hostNameTextBox.Text))
                {
                    localModeRadio.IsChecked = true;
                }
                RefreshBackupSet(true, hostNameTextBox.Text, hostPortTb.Text);
            }
        }

        /// <summary>
        /// Same local-address switch as Enter in the host box, then a background load.
        /// </summary>
        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            if (usingCustomPort && NetworkHelper.IsLocalIpAddress(hostNameTextBox.Text))
            {
                localModeRadio.IsChecked = true;
            }
            RefreshBackupSet(true, hostNameTextBox.Text, string.Empty);
        }

        /// <summary>
        /// The refresh button follows the same steps as the connect button.
        /// </summary>
        private void RefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            if (usingCustomPort && NetworkHelper.IsLocalIpAddress(hostNameTextBox.Text))
            {
                localModeRadio.IsChecked = true;
            }
            RefreshBackupSet(true, hostNameTextBox.Text, string.Empty);
        }

        /// <summary>
        /// Typed paths update the credentials button and Save as well.
        /// </summary>
        private void ChoosenBackupFolderTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            refreshCredentialsBtnState();
            refreshSaveBtnState();
        }

        /// <summary>
        /// Asks for a folder with FolderSelectionDialog: SetFolderMode(true) is called first, ShowPicker() must
        /// return OK, and GetSelectedPath() gives the path. If that dialog throws, an alert is logged and the
        /// WinForms folder browser is used instead.
        /// </summary>
        private void BrowseBtn_Click(object sender, RoutedEventArgs e)
        {
            string selectedPath = string.Empty;
            try
            {
                FolderSelectionDialog folderDialog = new FolderSelectionDialog();
                folderDialog.SetFolderMode(true);
                if (folderDialog.ShowPicker() != FolderDialogResult.OK)
                {
                    return;
                }
                selectedPath = folderDialog.GetSelectedPath();
            }
            catch (Exception)
            {
                // With the fallback, a cancelled dialog leaves SelectedPath empty and nothing
                // changes.
                Logger.alert(StringResources.yss(-883999928));
                System.Windows.Forms.FolderBrowserDialog browser = new System.Windows.Forms.FolderBrowserDialog();
                browser.Description = StringResources.yss(-884000113);
                browser.ShowDialog();
                if (browser.SelectedPath == string.Empty)
                {
                    return;
                }
                selectedPath = browser.SelectedPath;
            }
            // Setting choosenBackupPath updates the bound box, whose TextChanged handler refreshes
            // both buttons again.
            if (selectedPath.Length > 0)
            {
                choosenBackupPath = selectedPath;
                bool atLeastOneVMToBkp = false;
                foreach (VirtualMachine vm in loadedVMs)
                {
                    if (vm.backupEnabled)
                    {
                        atLeastOneVMToBkp = true;
                        break;
                    }
                }
                if (atLeastOneVMToBkp)
                {
                    SaveBtn.IsEnabled = true;
                }
                else
                {
                    SaveBtn.IsEnabled = false;
                }
            }
            refreshCredentialsBtnState();
        }

        #region Technic properties
        /// <summary>
        /// Folder where the pause, resume and abort control files are looked for.
        /// </summary>
        public static string currentDirectory = FolderManager.LocalDirectory;

        //On prépare les variables d'un backup
        public static object watchLock = new object();
        /// <summary>
        /// One engine per process: local backups run through it, and its aborted, paused and
        /// pauseSemaphore members connect the control files to downloads in either mode.
        /// </summary>
        public static HyperVBackupVSS backupEngine = new HyperVBackupVSS(String.Empty, false);
        #endregion
        #endregion

        private BackupMode _operation;
        private ObservableCollection<VirtualMachine> _loadedVMs = new ObservableCollection<VirtualMachine>();
        private string _backupSetPath;
        private string _backupHostName;
        private IntPtr _callingWindow;
        private HyperVClass hyperV;
        private Thread backupListThread;
        private Thread bwThread;
        private UraniumServiceClientClient shareProxy;
        private SynchronizationContext syncContext;
        private string savedBackupPath;
        private string savedHostUser;
        private string savedHostPassword;
        private string savedPlainTextPassword;
        private bool savedUseCurrentCredentials = true;
        /// <summary>
        /// Keep count passed to backupEngine.backupToSave; -1 is the unknown value set in hidden
        /// mode.
        /// </summary>
        private int backupSet;
        private bool savedDisableSameHDWarning;
        /// <summary>
        /// True only in hidden mode; makes logEventTreatment write to the console instead of
        /// controls.
        /// </summary>
        private bool consoleMode;
        private string backupID = string.Empty;
        private string uniqueLogID = string.Empty;
        /// <summary>
        /// Starts at 1 so a progress event before the first file's size is known doesn't divide by
        /// zero.
        /// </summary>
        private long currentFileSizeToBack = 1L;
        private string requestedHostName = string.Empty;
        /// <summary>
        /// Incremented only by EndFileText events in console mode.
        /// </summary>
        private int backedFileCount;
        private long backedTotalSize;
        private string currentFileNameToBack = string.Empty;
        private string lastFileSizeText = string.Empty;
        private string currentVmName = string.Empty;
        private Thread vmBackupThread;
        /// <summary>
        /// Keeps BackupThreadWatch looping; set for hidden runs and cleared when they end.
        /// </summary>
        public bool anyBackupEnabled;
        /// <summary>
        /// True selects remote-host mode in loading, backup, saving and INI section choice.
        /// </summary>
        private bool usingCustomPort;
        public string _choosenBackupPath = string.Empty;
        private string _hostUser;
        private string _hostPassword;
        private string _plainTextPassword;
        private bool _useCurrentCredentials;
        private string _currentHostName;
        private int _currentHostPort;
        /// <summary>
        /// Id from SetBackup, used to list and stream this backup's files.
        /// </summary>
        public string backupID2 = string.Empty;
        /// <summary>
        /// Separate from backupID: this one is generated by the service for the token request.
        /// </summary>
        private string BackupID = string.Empty;
        private ServiceClientFactory serviceFactory = new ServiceClientFactory();
        /// <summary>
        /// Rebuilt by testAndMoveVirtualHardDrives: key is a moved file's new path, value its
        /// machine folder name; used for pruning old backups.
        /// </summary>
        private Dictionary<string, string> oldBackupFolders = new Dictionary<string, string>();
        /// <summary>
        /// Set only in hidden mode from the set file; turns on the folder summary.
        /// </summary>
        private bool DisableSameHDWarning;
        public int windowTop;
        public int windowLeft;
        /// <summary>
        /// Compared with requestedHostName to ask EnsureServiceConnection to reuse the same host.
        /// </summary>
        public string lastConnectedHost = string.Empty;
        public Thread ioThread;
        /// <summary>
        /// Read and written only under keepAliveLock; false ends KeepAliveLoop after its current
        /// sleep.
        /// </summary>
        public bool keepAliveRunning = true;
        public object keepAliveLock = new object();
        /// <summary>
        /// Assigned only in hidden mode; the remote backup reuses it when it reopens the proxy for
        /// streaming.
        /// </summary>
        public InstanceContext callbackContext;
        /// <summary>
        /// Collects the failure messages printed at the end of a remote backup.
        /// </summary>
        private StringBuilder vmsFiErMessage = new StringBuilder();
    }
}
