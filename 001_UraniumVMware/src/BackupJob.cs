/*
 * Replicates one virtual machine to a destination datastore and registers the copy there as a VM,
 * either as a full copy or by sending only the disk areas reported as changed since the last run.
 * RunBackup drives the whole job: it reads the previous run's settings file and the replica's disk
 * list, prepares change tracking and an optional job snapshot on the source, uploads the VM's
 * files and re-registers the replica. It then handles each disk in turn: it queries the changed
 * areas, fixes the replica's disk layout through ReconfigureDisk and copies the data between two
 * ESXiClass connections. A small state machine in changeState picks a different query path after a
 * failure and restarts the disk loop. OnClassEvent is attached to the source connection and reads
 * the shared isReplicating, currentDiskName and totalSectors fields to report progress, while a
 * settings file is uploaded once with the start time and again at the end with one section per
 * disk, which the next run reads back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Services.Protocols;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.InteropServices;
using VimApi_60;
using Virtualization.ESXi;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Components.FileSystem;
using UraniumVMware;

/// <summary>
/// Each instance handles the one VM named at construction, and the public fields act as options
/// that RunBackup reads as it goes. The disk loop and the progress handler share instance fields,
/// so two concurrent RunBackup calls on one instance would overwrite each other's progress state.
/// </summary>
public sealed class BackupJob
{

    /// <summary>
    /// Recovery level for the changed-area query in RunBackup's disk loop. The value persists
    /// across retry passes, and each failure moves it to a path that needs less from the previous
    /// run's change data.
    /// </summary>
    private enum ChangeState
    {

        /// <summary>
        /// Normal path: ask for the areas changed since the change id recorded for the same disk in
        /// the previous run.
        /// </summary>
        NoError = 0,

        /// <summary>
        /// Set only when the run's first query fails with one snapshot or fewer and no reset
        /// requested. Seeing this state makes the loop throw ApplicationFailure, so the run ends
        /// after snapshot clean-up.
        /// </summary>
        CTKResetRequired = 1,

        /// <summary>
        /// Query the areas using the constant change id that the full-backup path also sends,
        /// instead of the previous run's id.
        /// </summary>
        FullThinRequired = 2,

        /// <summary>
        /// Skip querying and treat the whole disk as one changed area, from offset 0 to the disk
        /// size.
        /// </summary>
        FullThickRequired = 3,
    }

    /// <summary>
    /// Passed as the last argument to every CreateSnapshot call that RunBackup makes on the source
    /// VM.
    /// </summary>
    public bool KeepSnapshots;

    /// <summary>
    /// When true, RunBackup removes leftover snapshots carrying the job prefix and takes its own
    /// snapshot before copying. It also removes that snapshot on success and on each failure path.
    /// Defaults to true.
    /// </summary>
    public bool CleanUpOnFinish;

    public bool SkipVerification;

    /// <summary>
    /// When true, the source VM is shut down or powered off through ShutdownGuestOrPowerOff before
    /// any snapshot or copy work.
    /// </summary>
    public bool FlushBeforeBackup;

    /// <summary>
    /// Selects the change-tracking path: VDDK initialization, switching change tracking on for the
    /// source, and per-disk changed-area queries. Without it the settings type is marked Full and
    /// the datastore space check runs instead.
    /// </summary>
    public bool UseChangeTracking;

    /// <summary>
    /// Forces a full backup and switches change tracking off and on before the job snapshot is
    /// taken. It also lets a failed first query fall back to FullThinRequired instead of ending the
    /// run.
    /// </summary>
    public bool ResetChangeTracking;

    public int RetryCount;

    /// <summary>
    /// Source host address. It is checked for VDDK reachability, used for the certificate request
    /// when VDDK is Esxi40, and passed to the source InitializeConnection.
    /// </summary>
    public string HostAddress;

    /// <summary>
    /// Credentials passed with HostAddress to the source ESXiClass connection; the target
    /// connection takes values from the selection in those positions.
    /// </summary>
    public string Password;

    public string UserName;

    /// <summary>
    /// Wrapper around the source VM, set by RunBackup from the VM found by name; null until then.
    /// </summary>
    public VirtualMachine VmHandle;

    /// <summary>
    /// Reset to true at the start of each RunBackup and set to false when a VDDK reachability check
    /// fails; the run itself does not stop on false.
    /// </summary>
    public bool IsHostReachable;

    /// <summary>
    /// Collects the VM's file list for this run; its marked entry supplies the file name in the
    /// path used to register the replica.
    /// </summary>
    private BackupJournal journal;
    /// <summary>
    /// VDDK connection to the replica. A new one is created for each disk, after both service
    /// connections have been disconnected.
    /// </summary>
    private ESXiClass targetConnection;
    private string lastMessage;
    /// <summary>
    /// Disk selection handed to GetDiskDetails for the source VM; the replica's disk details are
    /// read with an empty filter.
    /// </summary>
    private List<string> diskFilter;
    private DateTime finishTime;
    /// <summary>
    /// Carried across retry passes of the disk loop. It is reset to NoError only when a retry pass
    /// starts after at least one disk has finished.
    /// </summary>
    private ChangeState changeState;
    /// <summary>
    /// Once non-empty, BuildDirectoryPath returns it unchanged, so it is computed once per job at
    /// the start of RunBackup.
    /// </summary>
    private string replicaDirectory;
    /// <summary>
    /// Name reported with progress; it is set to the target disk name before each copy and read by
    /// OnClassEvent.
    /// </summary>
    private string currentDiskName;
    /// <summary>
    /// Progress total for the current disk, taken from the last AddDiskSectorInfo call in that
    /// disk's query loop.
    /// </summary>
    private long totalSectors;
    /// <summary>
    /// True only while ReplicaDisk copies a disk. OnClassEvent reports progress only when it is
    /// set, so events raised during other steps are not shown as progress.
    /// </summary>
    private bool isReplicating;
    private string basePath;
    private DateTime startTime;
    /// <summary>
    /// Text returned by GetLastStatus. It is set at the start of RunBackup and set again once the
    /// final settings file is uploaded.
    /// </summary>
    private string status;
    /// <summary>
    /// VDDK connection to the source VM's snapshot, shared with OnClassEvent, which sets its abort
    /// flag.
    /// </summary>
    private ESXiClass sourceConnection;
    private string vmName;
    /// <summary>
    /// Time at which the current disk's copy started, set through SetReplicaStartTime right before
    /// ReplicaDisk.
    /// </summary>
    private DateTime replicaStartTime;

    private DateTime GetReplicaStartTime()
    {
        return replicaStartTime;
    }

    private void SetReplicaStartTime(DateTime value)
    {
        replicaStartTime = value;
    }

    [DllImport("kernel32", EntryPoint = "GetDiskFreeSpaceExA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern long GetDiskFreeSpaceEx([MarshalAs(UnmanagedType.VBByRefStr)] ref string p0, ref long p1, ref long p2, ref long p3);

    /// <summary>
    /// Sets the option defaults (clean-up on, change tracking off, host reachable) and creates the
    /// journal for the given VM name. diskFilter is stored as the same list reference the caller
    /// passed.
    /// </summary>
    public BackupJob(string vmName, List<string> diskFilter)
    {
        KeepSnapshots = false;
        CleanUpOnFinish = true;
        SkipVerification = false;
        FlushBeforeBackup = false;
        UseChangeTracking = false;
        ResetChangeTracking = false;
        HostAddress = string.Empty;
        Password = string.Empty;
        UserName = string.Empty;
        VmHandle = null;
        IsHostReachable = true;
        journal = null;
        lastMessage = string.Empty;
        finishTime = default(DateTime);
        changeState = ChangeState.NoError;
        currentDiskName = string.Empty;
        totalSectors = 0L;
        isReplicating = false;
        basePath = string.Empty;
        startTime = default(DateTime);
        status = string.Empty;
        this.vmName = string.Empty;
        this.vmName = vmName;
        this.diskFilter = diskFilter;
        journal = new BackupJournal(vmName);
    }

    /// <summary>
    /// Counts exact occurrences of one character, and an empty text gives 0. RunBackup uses it to
    /// classify the snapshot id by its number of dashes; for example, a-b-c gives 2.
    /// </summary>
    public int CountChar(string text, char character)
    {
        int count = 0;
        foreach (char current in text)
        {
            if (current == character)
            {
                count = checked(count + 1);
            }
        }
        return count;
    }

    /// <summary>
    /// Returns the replica folder path for a parent name and a folder name. A previously set
    /// replicaDirectory takes precedence, so once RunBackup has cached it the arguments are
    /// ignored. A null basePath or vmName only raises an alert, and the path is still built from
    /// parentName and folderName using the same fragments RunBackup uses for its other replica
    /// paths.
    /// </summary>
    public string BuildDirectoryPath(string parentName, string folderName)
    {
        if (replicaDirectory != null && replicaDirectory.Length > 0)
        {
            return replicaDirectory;
        }
        if (basePath == null)
        {
            CommonLogic.Components.Logger.alert(StringTable.ni(-651288833), ServiceEvent.Unknown, string.Empty);
        }
        if (vmName == null)
        {
            CommonLogic.Components.Logger.alert(StringTable.ni(-651281312), ServiceEvent.Unknown, string.Empty);
        }
        return StringTable.ni(-651286939) + parentName + StringTable.ni(-651288861) + folderName;
    }

    /// <summary>
    /// Returns status, which stays empty until RunBackup starts.
    /// </summary>
    public string GetLastStatus()
    {
        return status;
    }

    /// <summary>
    /// Returns true when the pattern produces exactly as many matches as the text has characters;
    /// for example, a five-character text with five single-character matches. RunBackup uses it
    /// after a failed copy to choose between a name-specific error and rethrowing the original
    /// error.
    /// </summary>
    public bool MatchesWholeString(string text)
    {
        Regex pattern = new Regex(StringTable.ni(-651288075));
        MatchCollection matches = pattern.Matches(text);
        return matches.Count.Equals(text.Length);
    }

    /// <summary>
    /// Asks the source service connection for the changed disk areas starting at startOffset. If
    /// the call fails with a message containing one specific text, it logs, disconnects (ignoring
    /// errors), reconnects and tries once more. Any other failure, and any failure of the second
    /// attempt, propagates to the caller.
    /// </summary>
    public DiskChangeInfo QueryChangedDiskArea(ManagedObjectReference vm, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId)
    {
        try
        {
            return AppConfig.ServiceContext.Connection.GetService().QueryChangedDiskAreas(vm, snapshot, deviceKey, startOffset, changeId);
        }
        catch (Exception error)
        {
            // Only this error text triggers the reconnect. Every other error is rethrown by the
            // bare throw, which keeps its original stack trace.
            if (!error.Message.Contains(StringTable.ni(-651288112)))
            {
                throw;
            }
            CommonLogic.Components.Logger.message(StringTable.ni(-651288149), ServiceEvent.Unknown, string.Empty);
            try
            {
                AppConfig.ServiceContext.Connection.Disconnect();
            }
            catch (Exception)
            {
            }
            AppConfig.ServiceContext.Connection.Connect();
            return AppConfig.ServiceContext.Connection.GetService().QueryChangedDiskAreas(vm, snapshot, deviceKey, startOffset, changeId);
        }
    }

    /// <summary>
    /// Runs one replication of the VM to the replica named selection.traversalName under
    /// selection.parentName. The order of steps matters: previous-run data is read before the old
    /// replica is unregistered, files are uploaded before the replica is registered, and the
    /// replica must be registered before ReconfigureDisk and the target VDDK connection use it.
    /// Failures before the disk loop throw ErrorCodeException with a code for each step. Inside the
    /// disk loop, a generic failure after at least one disk was copied is logged, and the run still
    /// finishes and uploads the settings file.
    /// </summary>
    public void RunBackup(ObjectSelection selection)
    {
        BackupIniConfiguration iniConfig = new BackupIniConfiguration();
        // Captured before any other work. Its ticks go into the first settings upload, so the
        // recorded start comes before the snapshot.
        startTime = DateTime.Now;
        status = StringTable.ni(-651280570);
        // A foreground thread (IsBackground false) keeps the process alive until ThreadWorker.Work
        // returns, even if RunBackup throws.
        Thread worker = new Thread(new ThreadStart(ThreadWorker.Work));
        worker.IsBackground = false;
        worker.Start();
        // Inventory path of the destination root object, used later in the probe URL and in the
        // file upload.
        string rootPath = VimObjectLocator.GetInventoryPathWith(selection.rootObject, ref AppConfig.DestinationContext);
        // Fixes replicaDirectory for the whole job; the source InitDisk calls combine it with each
        // disk's file name.
        replicaDirectory = BuildDirectoryPath(selection.parentName, selection.traversalName);
        string vmInventoryPath = string.Empty;
        ThinDiskInfo[] sourceDisks = null;
        ThinDiskInfo[] previousDisks = null;
        bool fullBackup = false;
        // Numbers the extra folders for disks whose file names collide. It starts at 1 and grows
        // by one per collision.
        int duplicateCounter = 1;
        List<string> usedFileNames = new List<string>();
        string iniContent = string.Empty;
        int diskIndex = 0;
        // Per-run snapshot suffix: a constant followed by the first 8 characters of a new GUID,
        // which is its first hex group, so each run's snapshot name differs.
        string snapshotName = StringTable.ni(-651280584) + Guid.NewGuid().ToString().Substring(0, 8);
        bool replicaDestroyed = false;
        IsHostReachable = true;
        bool anyDiskReplicated = false;
        // Disk sections parsed from the previous run's settings file. The list stays empty when no
        // replica exists, so every disk then counts as new.
        List<BackupConfiguration> previousConfigurations = new List<BackupConfiguration>();
        ConsoleFileLogger.WriteLogLine(StringTable.ni(-651280594) + vmName + StringTable.ni(-651281275) + replicaDirectory);
        ServiceContext context = null;
        VmHandle = new VirtualMachine(vmName, VimObjectLocator.FindObjectByPath(vmName, ref context, true, false));
        context = null;
        ConsoleFileLogger.WriteLogLine(StringTable.ni(-651280603) + VmHandle.FetchName(ref context).Replace(StringTable.ni(-651280616), string.Empty));
        context = null;
        // A power-state code of 1 aborts with SUSPENDED before any snapshot or change-tracking
        // work.
        if (VmHandle.GetPowerStateCode(ref context) == 1)
        {
            throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.SUSPENDED, vmName);
        }
        // A ConfigException from the about-info check becomes VMNOTCOMPATIBLE, carrying the
        // original message.
        try
        {
            context = null;
            AboutInfoChecker.ValidateAboutInfo(VmHandle.FetchName(ref context), AppConfig.DestinationContext.Connection.GetServiceContent().about);
        }
        catch (ConfigException configError)
        {
            throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.VMNOTCOMPATIBLE, configError.Message);
        }
        // The inventory path is taken once here and stored with every journal entry and upload.
        vmInventoryPath = VimObjectLocator.GetInventoryPath(VmHandle.GetReference());
        if (FlushBeforeBackup)
        {
            VmHandle.ShutdownGuestOrPowerOff();
        }
        ManagedObjectReference existingReplica = null;
        // Looks up an existing replica by name on the destination. A VimException means none can
        // be found, which forces a full backup and leaves existingReplica null.
        try
        {
            existingReplica = VimObjectLocator.FindObjectByPath(selection.traversalName, ref AppConfig.DestinationContext, false, true);
        }
        catch (VimException)
        {
            fullBackup = true;
        }
        ResumableDownloader downloader = new ResumableDownloader();
        VirtualMachine replica = null;
        if (existingReplica != null)
        {
            replica = new VirtualMachine(selection.traversalName, existingReplica);
            ConsoleFileLogger.WriteLogLine(StringTable.ni(-651280603) + replica.FetchName(ref AppConfig.DestinationContext).Replace(StringTable.ni(-651280616), string.Empty));
            // Temporary local folder for the downloaded settings and lock files; the finally block
            // deletes it whatever happens in between.
            string tempDirectory = FolderManager.GetTempDirectory();
            try
            {
                bool infoDownloaded = false;
                // Up to three download attempts, one second apart; success sets infoAttempts to 0
                // to leave the loop. For example, two failures followed by a success give
                // infoDownloaded true after about two seconds of sleeps.
                int infoAttempts = 3;
                while (infoAttempts > 0)
                {
                    try
                    {
                        string infoUrl = StringTable.ni(-651286939) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651288872);
                        downloader.DownloadWithBuffers(UrlHelper.BuildKeyedUrl(infoUrl, selection.rootName, AppConfig.DestinationContext), Path.Combine(tempDirectory, StringTable.ni(-651288894)), ref AppConfig.DestinationContext);
                        infoAttempts = 0;
                        infoDownloaded = true;
                    }
                    catch (Exception)
                    {
                        infoAttempts = checked(infoAttempts - 1);
                        Thread.Sleep(1000);
                    }
                }
                // Same three-try loop for a second file. Here success is the blocking case: a lock
                // file that downloads stops the run further down.
                bool lockDownloaded = false;
                int lockAttempts = 3;
                while (lockAttempts > 0)
                {
                    try
                    {
                        string lockUrl = StringTable.ni(-651286939) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651288913);
                        downloader.DownloadWithBuffers(UrlHelper.BuildKeyedUrl(lockUrl, selection.rootName, AppConfig.DestinationContext), Path.Combine(tempDirectory, StringTable.ni(-651288931)), ref AppConfig.DestinationContext);
                        lockAttempts = 0;
                        lockDownloaded = true;
                    }
                    catch (Exception)
                    {
                        lockAttempts = checked(lockAttempts - 1);
                        Thread.Sleep(1000);
                    }
                }
                // Without the previous settings file the replica's state is unknown, so the run
                // stops and asks for user intervention instead of overwriting the replica.
                if (!infoDownloaded)
                {
                    throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.USER_INTERVENTION_REQUIRED, StringTable.ni(-651292504));
                }
                CommonLogic.Components.IniFile iniFile = new CommonLogic.Components.IniFile(Path.Combine(tempDirectory, StringTable.ni(-651288894)));
                string startTicks = iniFile.IniReadValue(StringTable.ni(-651288950), StringTable.ni(-651288961));
                // The start value is stored as DateTime ticks. A non-numeric value makes
                // Convert.ToInt64 throw, and that exception leaves RunBackup, since only the
                // finally block follows.
                DateTime previousStart = new DateTime(Convert.ToInt64(startTicks));
                string endValue = iniFile.IniReadValue(StringTable.ni(-651288950), StringTable.ni(-651288977));
                // An end value equal to this marker means the previous run did not reach its final
                // upload, where the marker is replaced by the finish ticks. In that case a full
                // backup is forced and the old replica is destroyed so it can be rebuilt.
                if (endValue == StringTable.ni(-651288991))
                {
                    fullBackup = true;
                    // A destroy failure aborts with CANNOT_DELETE_VM. Success sets
                    // replicaDestroyed, so the replica is not unregistered later.
                    ManagedObjectReference destroyTask = AppConfig.DestinationContext.Connection.GetService().Destroy_Task(existingReplica);
                    try
                    {
                        AppConfig.DestinationContext.Service.WaitForTask(destroyTask);
                        replicaDestroyed = true;
                    }
                    catch (Exception destroyError)
                    {
                        throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.CANNOT_DELETE_VM, destroyError.Message);
                    }
                }
                else
                {
                    DateTime previousEnd = new DateTime(Convert.ToInt64(endValue));
                    // Otherwise the end ticks are parsed, and the run stops if the replica is
                    // judged stale or inactive since then, or if the lock file was found. The
                    // single | evaluates IsStaleOrInactive even when lockDownloaded is already
                    // true.
                    if (replica.IsStaleOrInactive(previousEnd, ref AppConfig.DestinationContext) | lockDownloaded)
                    {
                        throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.USER_INTERVENTION_REQUIRED, StringTable.ni(-651289024));
                    }
                }
                // Each section whose name starts with the disk prefix becomes one
                // BackupConfiguration. These are the sections this method writes through
                // GenerateSaveFile at the end of each disk, with a running index appended.
                foreach (string section in iniFile.ListSections())
                {
                    if (section.StartsWith(StringTable.ni(-651289082)))
                    {
                        BackupConfiguration previous = new BackupConfiguration();
                        previous.name = iniFile.IniReadValue(section, StringTable.ni(-651292163));
                        previous.diskFileName = iniFile.IniReadValue(section, StringTable.ni(-651292176));
                        previous.thinProvisioned = Convert.ToBoolean(iniFile.IniReadValue(section, StringTable.ni(-651292193)));
                        previous.controllerKey = Convert.ToInt32(iniFile.IniReadValue(section, StringTable.ni(-651292215)));
                        previous.capacity = Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(iniFile.IniReadLongValue(section, StringTable.ni(-651292235)));
                        previous.unitNumber = Convert.ToInt32(iniFile.IniReadValue(section, StringTable.ni(-651292252)));
                        previous.deviceKey = Convert.ToInt32(iniFile.IniReadValue(section, StringTable.ni(-651292267)));
                        string controllerValue = iniFile.IniReadValue(section, StringTable.ni(-651292283));
                        // The controller value holds an enum name, a separator and a bus number.
                        // The name is cut at the first separator, and the bus number is the second
                        // '|'-separated field; for example, fields A|B give B. A value without the
                        // separator makes IndexOf return -1, and Substring then throws.
                        previous.controller = (ControllerType)Enum.Parse(typeof(ControllerType), controllerValue.Substring(0, controllerValue.IndexOf(StringTable.ni(-651281275))));
                        string[] controllerParts = controllerValue.Split(new char[] { '|' });
                        previous.busNumber = Convert.ToInt32(controllerParts[1]);
                        previous.changeId = iniFile.IniReadValue(section, StringTable.ni(-651292306));
                        previous.oldChangeId = iniFile.IniReadValue(section, StringTable.ni(-651292319));
                        previous.type = (BackupType)Enum.Parse(typeof(BackupType), iniFile.IniReadValue(section, StringTable.ni(-651292337)));
                        previousConfigurations.Add(previous);
                    }
                }
                // The replica's disk details are needed only for incremental runs, where they
                // decide for each disk whether to edit, add or remove it on the replica.
                if (!fullBackup)
                {
                    List<string> noFilter = new List<string>();
                    try
                    {
                        // Reads through the destination connection first. On failure it retries
                        // through the source connection only when both point to the same server
                        // URL; otherwise the run stops for user intervention.
                        previousDisks = (ThinDiskInfo[])Convert.ChangeType(replica.GetDiskDetails(noFilter, true, ref AppConfig.DestinationContext), typeof(ThinDiskInfo[]));
                    }
                    catch (Exception detailsError)
                    {
                        CommonLogic.Components.Logger.error(StringTable.ni(-651292350) + detailsError.Message, ServiceEvent.Unknown, string.Empty);
                        try
                        {
                            if (AppConfig.DestinationContext.Connection.ServerUrl == AppConfig.ServiceContext.Connection.ServerUrl)
                            {
                                previousDisks = (ThinDiskInfo[])Convert.ChangeType(replica.GetDiskDetails(noFilter, true, ref AppConfig.ServiceContext), typeof(ThinDiskInfo[]));
                            }
                            else
                            {
                                throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.USER_INTERVENTION_REQUIRED, StringTable.ni(-651292396));
                            }
                        }
                        catch (Exception retryError)
                        {
                            CommonLogic.Components.Logger.error(StringTable.ni(-651292442) + retryError.Message, ServiceEvent.Unknown, string.Empty);
                            throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.USER_INTERVENTION_REQUIRED, StringTable.ni(-651292396));
                        }
                    }
                }
            }
            finally
            {
                FSHelper.SafeDeleteDirectory(tempDirectory, true);
            }
        }
        // Leftover snapshots carrying this job's prefix are removed before a new one is made. The
        // snapshot list is loaded first, so the removal sees the current state.
        if (CleanUpOnFinish)
        {
            VmHandle.LoadSnapshots();
            VmHandle.RemoveOldSnapshotsByPrefix(StringTable.ni(-651280625));
            CommonLogic.Components.Logger.message(StringTable.ni(-651292574), ServiceEvent.Unknown, string.Empty);
        }
        // VDDK is initialized before the host checks. An unreachable host only clears
        // IsHostReachable, and a failing check is only logged, so neither stops the run. The
        // second host is checked only when it differs from HostAddress.
        if (UseChangeTracking)
        {
            VDDKStatic.Initialize(selection.description, 1u, 0u);
            try
            {
                if (!VDDKStatic.CanConnectToHost(HostAddress))
                {
                    IsHostReachable = false;
                }
                if (HostAddress != selection.propertyPath && !VDDKStatic.CanConnectToHost(selection.propertyPath))
                {
                    IsHostReachable = false;
                }
            }
            catch (Exception connectError)
            {
                CommonLogic.Components.Logger.alert(StringTable.ni(-651292615) + connectError.Message, ServiceEvent.Unknown, string.Empty);
            }
        }
        VirtualMachineConfigSpec configSpec = null;
        ManagedObjectReference reconfigureTask = null;
        if (UseChangeTracking)
        {
            if (!VmHandle.IsChangeTrackingSupported())
            {
                // A VM that cannot use change tracking aborts with REQUIREDCBT. One that can, but
                // has it switched off, gets it switched on, which is refused with SNAPSHOT_PRESENT
                // while snapshots exist.
                throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.REQUIREDCBT, string.Empty);
            }
            configSpec = new VirtualMachineConfigSpec();
            configSpec.changeTrackingEnabled = true;
            configSpec.changeTrackingEnabledSpecified = true;
            if (!VmHandle.IsChangeTrackingEnabled())
            {
                if (VmHandle.HasSnapshots())
                {
                    throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.SNAPSHOT_PRESENT, string.Empty);
                }
                reconfigureTask = AppConfig.ServiceContext.Connection.GetService().ReconfigVM_Task(VmHandle.GetReference(), configSpec);
                AppConfig.ServiceContext.Service.WaitForTask(reconfigureTask);
            }
            // Reset: change tracking is switched off and then on again. With power-state code 2, a
            // temporary snapshot is created and removed after each switch; with any other code
            // only the two reconfigurations run. In both cases fullBackup is set further down.
            if (ResetChangeTracking)
            {
                context = null;
                if (VmHandle.GetPowerStateCode(ref context) == 2)
                {
                    configSpec = new VirtualMachineConfigSpec();
                    configSpec.changeTrackingEnabled = false;
                    configSpec.changeTrackingEnabledSpecified = true;
                    ManagedObjectReference disableTask = AppConfig.ServiceContext.Connection.GetService().ReconfigVM_Task(VmHandle.GetReference(), configSpec);
                    AppConfig.ServiceContext.Service.WaitForTask(disableTask);
                    VmHandle.CreateSnapshot(StringTable.ni(-651280690), StringTable.ni(-651292658), false, KeepSnapshots);
                    VmHandle.RemoveSnapshotsNamed(StringTable.ni(-651280690));
                    configSpec = new VirtualMachineConfigSpec();
                    configSpec.changeTrackingEnabled = true;
                    configSpec.changeTrackingEnabledSpecified = true;
                    ManagedObjectReference enableTask = AppConfig.ServiceContext.Connection.GetService().ReconfigVM_Task(VmHandle.GetReference(), configSpec);
                    AppConfig.ServiceContext.Service.WaitForTask(enableTask);
                    VmHandle.CreateSnapshot(StringTable.ni(-651280803), StringTable.ni(-651292658), false, KeepSnapshots);
                    VmHandle.RemoveSnapshotsNamed(StringTable.ni(-651280803));
                }
                else
                {
                    configSpec = new VirtualMachineConfigSpec();
                    configSpec.changeTrackingEnabled = false;
                    configSpec.changeTrackingEnabledSpecified = true;
                    ManagedObjectReference disableTask = AppConfig.ServiceContext.Connection.GetService().ReconfigVM_Task(VmHandle.GetReference(), configSpec);
                    AppConfig.ServiceContext.Service.WaitForTask(disableTask);
                    configSpec = new VirtualMachineConfigSpec();
                    configSpec.changeTrackingEnabled = true;
                    configSpec.changeTrackingEnabledSpecified = true;
                    ManagedObjectReference enableTask = AppConfig.ServiceContext.Connection.GetService().ReconfigVM_Task(VmHandle.GetReference(), configSpec);
                    AppConfig.ServiceContext.Service.WaitForTask(enableTask);
                }
            }
        }
        // Reads the major API version from the first character of apiVersion; for example, 6.0
        // gives 6. At 4 or above, storage info is refreshed, and after a one-second pause
        // ListFileNames is used instead of GetSnapshotFilePaths.
        if (Microsoft.VisualBasic.Conversion.Val(AppConfig.ServiceContext.Connection.GetServiceContent().about.apiVersion[0]) >= 4)
        {
            AppConfig.ServiceContext.Connection.GetService().RefreshStorageInfo(VmHandle.GetReference());
            Thread.Sleep(1000);
        }
        string[] snapshotFiles;
        if (Microsoft.VisualBasic.Conversion.Val(AppConfig.ServiceContext.Connection.GetServiceContent().about.apiVersion[0]) >= 4)
        {
            snapshotFiles = VmHandle.ListFileNames(UseChangeTracking);
        }
        else
        {
            snapshotFiles = VmHandle.GetSnapshotFilePaths();
        }
        // With change tracking, the disk list is kept as ThinDiskInfo entries that drive the copy
        // loop. Without it, the result is cast to a string array and discarded.
        if (UseChangeTracking)
        {
            context = null;
            sourceDisks = (ThinDiskInfo[])Convert.ChangeType(VmHandle.GetDiskDetails(diskFilter, true, ref context), typeof(ThinDiskInfo[]));
        }
        else
        {
            context = null;
            _ = (string[])VmHandle.GetDiskDetails(diskFilter, false, ref context);
        }
        if (ResetChangeTracking)
        {
            fullBackup = true;
        }
        // The space check runs only without change tracking, comparing the VM's total capacity
        // against the target datastore.
        if (!UseChangeTracking)
        {
            CheckDatastoreSpace(VmHandle.GetTotalCapacity(), selection.parentObject);
        }
        ConsoleFileLogger.WriteLogLine(StringTable.ni(-651291712));
        try
        {
            // Creates the replica folder. A SOAP fault whose first detail element has one
            // particular name is tolerated and the run continues; every other failure aborts with
            // MAKINGDIR.
            AppConfig.DestinationContext.Connection.GetService().MakeDirectory(AppConfig.DestinationContext.Connection.GetServiceContent().fileManager, StringTable.ni(-651286939) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName, selection.rootObject, false, false);
        }
        catch (SoapException soapError)
        {
            if (soapError.Detail.FirstChild.Name != StringTable.ni(-651291722))
            {
                throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.MAKINGDIR, soapError.Message);
            }
        }
        catch (Exception directoryError)
        {
            throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.MAKINGDIR, directoryError.Message);
        }
        ConsoleFileLogger.WriteLogLine(StringTable.ni(-651291749));
        CommonLogic.Components.Logger.message(StringTable.ni(-651291759) + replicaDirectory, ServiceEvent.Unknown, string.Empty);
        // Every listed file name goes into the journal together with the inventory path.
        foreach (string snapshotFile in snapshotFiles)
        {
            journal.AddEntry(snapshotFile, vmInventoryPath);
        }
        if (CleanUpOnFinish)
        {
            CommonLogic.Components.Logger.message(StringTable.ni(-651283984), ServiceEvent.Unknown, string.Empty);
            // The job snapshot name is the prefix removed at the start plus the per-run suffix, so
            // a later run's prefix clean-up also catches one left behind.
            VmHandle.CreateSnapshot(StringTable.ni(-651280625) + snapshotName, StringTable.ni(-651284018), false, KeepSnapshots);
        }
        string lastSnapshotValue = string.Empty;
        // The id of the newest snapshot is kept so that, if a disk fails to open, the code can
        // check whether that snapshot still exists.
        if (VmHandle.Snapshots.Count > 0)
        {
            lastSnapshotValue = ((SnapshotInfo)VmHandle.Snapshots[checked(VmHandle.Snapshots.Count - 1)]).snapshotReference.Value;
        }
        if (UseChangeTracking)
        {
            iniConfig.bckType = BackupIniConfiguration.BackupType.ChangeTracking;
        }
        else
        {
            iniConfig.bckType = BackupIniConfiguration.BackupType.Full;
        }
        // lastSnapshot is null when the VM has no snapshots; the device loop then runs over an
        // empty array.
        SnapshotInfo lastSnapshot = VmHandle.Snapshots.Count > 0 ? (SnapshotInfo)VmHandle.Snapshots[checked(VmHandle.Snapshots.Count - 1)] : null;
        // Walks the disks in the hardware list of the newest snapshot and copies each disk's
        // change id from the snapshot onto the matching source disk entry.
        foreach (VirtualDevice device in lastSnapshot == null ? new VirtualDevice[0] : (IEnumerable)AppConfig.ServiceContext.Service.GetProperty(lastSnapshot.GetSnapshotReference(), StringTable.ni(-651284054)))
        {
            if (!(device is VirtualDisk))
            {
                continue;
            }
            // Only the listed backing types are handled. Any other type leaves backing null, and
            // that device is skipped after the log lines.
            object backing = null;
            if (device.backing is VirtualDiskFlatVer2BackingInfo)
            {
                CommonLogic.Components.Logger.message(StringTable.ni(-651284081), ServiceEvent.Unknown, string.Empty);
                backing = device.backing;
            }
            if (device.backing is VirtualDiskFlatVer1BackingInfo)
            {
                CommonLogic.Components.Logger.message(StringTable.ni(-651284134), ServiceEvent.Unknown, string.Empty);
                backing = device.backing;
            }
            if (device.backing is VirtualDiskPartitionedRawDiskVer2BackingInfo)
            {
                CommonLogic.Components.Logger.message(StringTable.ni(-651284183), ServiceEvent.Unknown, string.Empty);
                backing = device.backing;
            }
            if (device.backing is VirtualDiskRawDiskMappingVer1BackingInfo)
            {
                CommonLogic.Components.Logger.message(StringTable.ni(-651284250), ServiceEvent.Unknown, string.Empty);
                backing = device.backing;
            }
            if (device.backing is VirtualDiskRawDiskVer2BackingInfo)
            {
                CommonLogic.Components.Logger.message(StringTable.ni(-651284309), ServiceEvent.Unknown, string.Empty);
                backing = device.backing;
            }
            if (device.backing is VirtualDiskSparseVer1BackingInfo)
            {
                CommonLogic.Components.Logger.message(StringTable.ni(-651284363), ServiceEvent.Unknown, string.Empty);
                backing = device.backing;
            }
            if (device.backing is VirtualDiskSparseVer2BackingInfo)
            {
                CommonLogic.Components.Logger.message(StringTable.ni(-651284418), ServiceEvent.Unknown, string.Empty);
                backing = device.backing;
            }
            try
            {
                CommonLogic.Components.Logger.message(StringTable.ni(-651284469), ServiceEvent.Unknown, string.Empty);
                if (backing != null)
                {
                    CommonLogic.Components.Logger.message(StringTable.ni(-651283479), ServiceEvent.Unknown, string.Empty);
                    // The change id is read from the snapshot's own backing before the chain is
                    // walked. So the value assigned below comes from the start of the chain, even
                    // though the hash comes from its end.
                    string snapshotChangeId = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(backing, null, StringTable.ni(-651283513), new object[0], null, null, null));
                    // Follows the same late-bound property until it returns null; the last backing
                    // reached is the one whose property is hashed below.
                    while (Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(backing, null, StringTable.ni(-651283564), new object[0], null, null, null) != null)
                    {
                        CommonLogic.Components.Logger.message(StringTable.ni(-651283530), ServiceEvent.Unknown, string.Empty);
                        backing = Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(backing, null, StringTable.ni(-651283564), new object[0], null, null, null);
                    }
                    // The hash is compared with ThinDiskInfo.hash to find which source disk this
                    // backing belongs to, and every matching entry gets the change id.
                    string backingHash = HashHelper.EncryptMD5standardAlberto(Microsoft.VisualBasic.CompilerServices.Conversions.ToString(Microsoft.VisualBasic.CompilerServices.NewLateBinding.LateGet(backing, null, StringTable.ni(-651283575), new object[0], null, null, null)), false);
                    CommonLogic.Components.Logger.message(StringTable.ni(-651283592) + backingHash, ServiceEvent.Unknown, string.Empty);
                    foreach (ThinDiskInfo sourceDisk in sourceDisks)
                    {
                        CommonLogic.Components.Logger.message(StringTable.ni(-651283628) + sourceDisk.hash, ServiceEvent.Unknown, string.Empty);
                        if (sourceDisk.hash == backingHash)
                        {
                            CommonLogic.Components.Logger.message(StringTable.ni(-651283664) + sourceDisk.changeId, ServiceEvent.Unknown, string.Empty);
                            CommonLogic.Components.Logger.message(StringTable.ni(-651283694) + snapshotChangeId, ServiceEvent.Unknown, string.Empty);
                            sourceDisk.changeId = snapshotChangeId;
                        }
                    }
                }
            }
            catch (Exception backingError)
            {
                // Errors in this per-device step are logged with the backing type name, and the
                // loop moves on to the next device.
                CommonLogic.Components.Logger.error(StringTable.ni(-651283716) + device.backing.GetType().Name + StringTable.ni(-651283762) + backingError.Message, ServiceEvent.Unknown, string.Empty);
            }
        }
        List<ThinDiskInfo> replicaDisks = new List<ThinDiskInfo>();
        if (replica != null)
        {
            try
            {
                // If the replica's disk list cannot be read, the replica is dropped and a full
                // backup is forced. replicaDisks becomes null, which matters only in the Edit
                // fallback: enumerating it fails there and the retry-error handler runs.
                replicaDisks = replica.GetDiskInfos(ref AppConfig.DestinationContext);
            }
            catch (Exception)
            {
                CommonLogic.Components.Logger.message(StringTable.ni(-651291792), ServiceEvent.Unknown, string.Empty);
                replica = null;
                replicaDisks = null;
                fullBackup = true;
            }
        }
        // The old registration is removed so the uploaded files can be registered again; a
        // destroyed replica has nothing left to unregister.
        if (existingReplica != null && !replicaDestroyed)
        {
            AppConfig.DestinationContext.Connection.GetService().UnregisterVM(existingReplica);
        }
        string probeUrl = string.Empty;
        try
        {
            // The probe URL is built from the destination server URL with one part replaced, plus
            // the escaped replica name, root path and parent name. Any failure, including one
            // while building the URL, aborts with AUTHENTICATION.
            probeUrl = AppConfig.DestinationContext.Connection.ServerUrl.Replace(StringTable.ni(-651288037), StringTable.ni(-651288047)) + StringTable.ni(-651283197) + UrlHelper.EscapeValue(selection.traversalName) + StringTable.ni(-651288062) + UrlHelper.EscapeValue(rootPath) + StringTable.ni(-651287051) + UrlHelper.EscapeValue(selection.parentName);
            ResumableDownloader.SendProbeRequest(probeUrl, ref AppConfig.DestinationContext);
        }
        catch (Exception probeError)
        {
            CommonLogic.Components.Logger.error(StringTable.ni(-651291844) + probeError.Message + StringTable.ni(-651291876) + probeUrl, ServiceEvent.Unknown, string.Empty);
            throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.AUTHENTICATION, probeError.Message);
        }
        ConsoleFileLogger.WriteLogLine(StringTable.ni(-651291890) + journal.GetTableName() + StringTable.ni(-651281275) + selection.traversalName);
        CommonLogic.Components.Logger.message(StringTable.ni(-651291899), ServiceEvent.Unknown, string.Empty);
        // Uploads every listed file into the replica folder before registration.
        UploadBatch.UploadFileList(snapshotFiles, vmInventoryPath, false, selection.parentName, rootPath, selection.traversalName);
        ConsoleFileLogger.WriteLogLine(StringTable.ni(-651291930));
        // Reconnects to the destination after the upload, before reading properties of the
        // selection objects.
        AppConfig.DestinationContext.Connection.Connect();
        // The resource pool comes from the parent of selection.childObject, and the VM folder from
        // selection.rootObject; RegisterVM_Task needs both.
        ManagedObjectReference hostParent = (ManagedObjectReference)AppConfig.DestinationContext.Service.GetProperty(selection.childObject, StringTable.ni(-651283564));
        ManagedObjectReference resourcePool = (ManagedObjectReference)AppConfig.DestinationContext.Service.GetProperty(hostParent, StringTable.ni(-651291940));
        ManagedObjectReference vmFolder = (ManagedObjectReference)AppConfig.DestinationContext.Service.GetProperty(selection.rootObject, StringTable.ni(-651291957));
        ConsoleFileLogger.WriteLogLine(StringTable.ni(-651291974) + selection.traversalName);
        // Path of the file to register: the replica folder followed by the journal's marked entry.
        string vmxPath = StringTable.ni(-651286939) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651283197) + journal.FindMarkedEntry();
        ManagedObjectReference registerTask = AppConfig.DestinationContext.Connection.GetService().RegisterVM_Task(vmFolder, vmxPath, selection.traversalName, false, resourcePool, selection.childObject);
        try
        {
            AppConfig.DestinationContext.Service.WaitForTask(registerTask);
        }
        catch (Exception registerError)
        {
            throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.REGISTERVM, registerError.Message);
        }
        // The newly registered replica replaces any earlier handle, so from here on replica refers
        // to the new registration.
        replica = new VirtualMachine(selection.traversalName, VimObjectLocator.FindObjectByPath(selection.traversalName, ref AppConfig.DestinationContext, true, true));
        if (Microsoft.VisualBasic.Conversion.Val(AppConfig.DestinationContext.Connection.GetServiceContent().about.apiVersion[0]) >= 4)
        {
            AppConfig.DestinationContext.Connection.GetService().RefreshStorageInfo(replica.GetReference());
            Thread.Sleep(1000);
        }
        // Change tracking is switched off on the replica before any disk on it is changed or
        // written.
        configSpec = new VirtualMachineConfigSpec();
        configSpec.changeTrackingEnabled = false;
        configSpec.changeTrackingEnabledSpecified = true;
        reconfigureTask = AppConfig.DestinationContext.Connection.GetService().ReconfigVM_Task(replica.GetReference(), configSpec);
        AppConfig.DestinationContext.Service.WaitForTask(reconfigureTask);
        // First settings upload, holding the header with the start ticks. The text is written into
        // memory, flushed and rewound to position 0 before UploadStream reads it.
        using (MemoryStream infoStream = new MemoryStream())
        using (StreamWriter infoWriter = new StreamWriter(infoStream))
        {
            // iniContent starts with this header and grows by one section per copied disk; the
            // whole text is uploaded again at the end.
            iniContent = StringTable.ni(-651291983) + Environment.NewLine + StringTable.ni(-651292000) + startTime.Ticks.ToString() + Environment.NewLine + StringTable.ni(-651292015);
            infoWriter.Write(iniContent);
            infoWriter.Flush();
            infoStream.Position = 0L;
            downloader.UploadStream(infoWriter.BaseStream, UrlHelper.BuildLegacyUrl(StringTable.ni(-651288894), selection.traversalName, selection.parentName, selection.rootName, AppConfig.DestinationContext), AppConfig.DestinationContext.Connection.Username, AppConfig.DestinationContext.Connection.Password, StringTable.ni(-651287519));
        }
        CommonLogic.Components.Logger.message(StringTable.ni(-651283772), ServiceEvent.Unknown, string.Empty);
        // Source VDDK connection. For Esxi40 it first needs the host certificate's thumbprint.
        sourceConnection = new ESXiClass();
        string sourceThumbprint = string.Empty;
        if (VDDKStatic.version == VDDKStatic.VDDKVersion.Esxi40)
        {
            try
            {
                // A web request to the host fills request.ServicePoint.Certificate, and the
                // response is closed at once, since only the certificate is used. Any failure
                // removes the job snapshot when clean-up is on and aborts with VDDK_ERROR.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StringTable.ni(-651283803) + HostAddress);
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                response.Close();
                X509Certificate certificate = request.ServicePoint.Certificate;
                X509Certificate2 certificate2 = new X509Certificate2(certificate);
                sourceThumbprint = certificate2.Thumbprint;
            }
            catch (Exception certificateError)
            {
                CommonLogic.Components.Logger.error(StringTable.ni(-651283820) + certificateError.Message, ServiceEvent.Unknown, string.Empty);
                if (CleanUpOnFinish)
                {
                    VmHandle.RemoveLastSnapshot();
                }
                throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.VDDK_ERROR, StringTable.ni(-651283871) + certificateError.Message);
            }
            // The thumbprint text is rewritten by a pattern, and any trailing colons are trimmed,
            // before it is passed to InitializeConnection.
            sourceThumbprint = Regex.Replace(sourceThumbprint, StringTable.ni(-651283908), StringTable.ni(-651283919)).TrimEnd(':');
        }
        try
        {
            string snapshotId = lastSnapshot.GetSnapshotReference().Value;
            // The snapshot reference value is normalized by its dash count into the id form passed
            // to InitializeConnection; any form that is not recognized becomes null.
            int dashCount = CountChar(snapshotId, '-');
            switch (dashCount)
            {
                // No dash: a value that parses as an int, such as 42, gets the fixed prefix;
                // anything else, such as abc, becomes null.
                case 0:
                    int numericId;
                    if (int.TryParse(snapshotId, out numericId))
                    {
                        snapshotId = StringTable.ni(-651283966) + snapshotId;
                    }
                    else
                    {
                        snapshotId = null;
                    }
                    break;
                // One dash: the value is kept only if it already starts with that prefix.
                case 1:
                    if (!snapshotId.StartsWith(StringTable.ni(-651283966)))
                    {
                        snapshotId = null;
                    }
                    break;
                // Two dashes: if the value contains a given fragment, everything after the first
                // occurrence of another fragment is kept; otherwise it becomes null.
                case 2:
                    if (snapshotId.Contains(StringTable.ni(-651282958)))
                    {
                        snapshotId = snapshotId.Substring(checked(snapshotId.IndexOf(StringTable.ni(-651282973)) + 1));
                    }
                    else
                    {
                        snapshotId = null;
                    }
                    break;
                // Three or more dashes: null.
                default:
                    snapshotId = null;
                    break;
            }
            CommonLogic.Components.Logger.message(StringTable.ni(-651283929), ServiceEvent.Unknown, string.Empty);
            // Opens the source connection on the VM's moref with the normalized snapshot id. On
            // failure the connection is closed, the job snapshot is removed when clean-up is on,
            // and the run aborts with VDDK_ERROR.
            sourceConnection.InitializeConnection(VmHandle.MoRef.Value, snapshotId, UserName, Password, HostAddress, true, 1u, 0u, sourceThumbprint, string.Empty, string.Empty, string.Empty);
        }
        catch (Exception connectionError)
        {
            CommonLogic.Components.Logger.error(StringTable.ni(-651282981) + connectionError.Message, ServiceEvent.Unknown, string.Empty);
            sourceConnection.CloseConnection(true);
            if (CleanUpOnFinish)
            {
                VmHandle.RemoveLastSnapshot();
            }
            throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.VDDK_ERROR, connectionError.Message);
        }
        // Progress and abort events from the source connection go to OnClassEvent for the rest of
        // the run.
        sourceConnection.ClassEvent += new EventHandler<ClassEventArgs>(OnClassEvent);
        try
        {
            // firstPass stays true until the first disk's query succeeds. While it is true, a
            // failed normal query with one snapshot or fewer and no reset ends the run instead of
            // falling back.
            bool firstPass = true;
            bool retry = false;
            // Disks already copied in an earlier pass of the do-while, so that a retry does not
            // copy them again.
            List<ThinDiskInfo> completedDisks = new List<ThinDiskInfo>();
            do
            {
                // Before a retry pass, the finished disks are filtered out of sourceDisks by hash
                // code and the state returns to NoError. If no disk has finished, the state left
                // by the failure is kept, so the same disk is retried with the fallback query. For
                // example, with disks A, B and C, where A is done and B failed, the next pass runs
                // B and C starting from NoError.
                if (completedDisks.Count > 0)
                {
                    List<ThinDiskInfo> remainingDisks = new List<ThinDiskInfo>();
                    foreach (ThinDiskInfo candidate in sourceDisks)
                    {
                        if (!completedDisks.Exists(completed => completed.GetHashCode() == candidate.GetHashCode()))
                        {
                            remainingDisks.Add(candidate);
                        }
                    }
                    sourceDisks = remainingDisks.ToArray();
                    changeState = ChangeState.NoError;
                    completedDisks.Clear();
                }
                // restartPass marks that a query failure closed the source disk and the pass must
                // end; retry makes the outer do-while run again.
                bool restartPass = false;
                retry = false;
                foreach (ThinDiskInfo disk in sourceDisks)
                {
                    // Both service connections are reopened at the start of each disk, because
                    // they are closed again before the target VDDK connection opens.
                    AppConfig.ServiceContext.Connection.Connect();
                    AppConfig.DestinationContext.Connection.Connect();
                    BackupConfiguration diskConfig = new BackupConfiguration();
                    CommonLogic.Components.Logger.message(StringTable.ni(-651283113) + disk.diskName, ServiceEvent.Unknown, string.Empty);
                    IntPtr sourceDiskHandle;
                    try
                    {
                        // Opens the source disk for incremental reading. The local name is the
                        // replica directory joined with the text after the last separator of the
                        // disk path.
                        sourceDiskHandle = sourceConnection.InitDisk(disk.path, Path.Combine(replicaDirectory, disk.path.Substring(checked(disk.path.LastIndexOf(StringTable.ni(-651283197)) + 1))), Operation.Incremental, disk.hash, true);
                    }
                    catch (Exception initError)
                    {
                        // On an open failure the snapshot list is reloaded. If the newest snapshot
                        // recorded earlier is gone, the error lists the remaining snapshot ids and
                        // the run fails with that text. If it still exists, the original error is
                        // logged and rethrown.
                        VmHandle.LoadSnapshots();
                        bool snapshotFound = false;
                        foreach (SnapshotInfo snapshot in VmHandle.Snapshots)
                        {
                            if (snapshot.snapshotReference.Value == lastSnapshotValue)
                            {
                                snapshotFound = true;
                            }
                        }
                        if (snapshotFound)
                        {
                            CommonLogic.Components.Logger.error(StringTable.ni(-651283387) + initError.Message, ServiceEvent.Unknown, string.Empty);
                        }
                        else
                        {
                            string snapshotMissing = StringTable.ni(-651292056);
                            string snapshotList = string.Empty;
                            foreach (SnapshotInfo snapshot in VmHandle.Snapshots)
                            {
                                snapshotList = snapshotList + snapshot.snapshotReference.Value + StringTable.ni(-651282572);
                            }
                            CommonLogic.Components.Logger.error(snapshotMissing + StringTable.ni(-651282579) + lastSnapshotValue + StringTable.ni(-651282614) + snapshotList, ServiceEvent.Unknown, string.Empty);
                            throw new Exception(snapshotMissing);
                        }
                        throw;
                    }
                    // changeInfo is read only after a successful query, and offset is the next
                    // position to ask about.
                    DiskChangeInfo changeInfo = null;
                    long offset = 0L;
                    CommonLogic.Components.Logger.message(StringTable.ni(-651283205), ServiceEvent.Unknown, string.Empty);
                    long diskSize = sourceConnection.GetDiskSize(sourceDiskHandle);
                    totalSectors = 0L;
                    IntPtr targetDiskHandle = IntPtr.Zero;
                    sourceConnection.InitializeSectorsCount();
                    // Pages through the disk's changed areas. Each query returns areas for a range
                    // starting at offset, and the loop asks again from the end of that range until
                    // it reaches the disk size. For example, a 10 GiB disk whose first reply
                    // covers 0 to 4 GiB is asked next at 4 GiB, and the loop stops once offset
                    // reaches 10 GiB.
                    do
                    {
                        CommonLogic.Components.Logger.message(StringTable.ni(-651282640), ServiceEvent.Unknown, string.Empty);
                        switch (changeState)
                        {
                            // The whole disk becomes one area. The loop leaves after this
                            // iteration, since no query result exists to advance the offset.
                            case ChangeState.FullThickRequired:
                                CommonLogic.Components.Logger.message(StringTable.ni(-651282655), ServiceEvent.Unknown, string.Empty);
                                diskConfig.changedAreas.Add(new Virtualization.ESXi.ChangedArea(0L, diskSize));
                                // Once the first disk has been queried, any fallback sets
                                // fullBackup for this disk and for all later disks in the run, so
                                // they are rebuilt on the replica.
                                if (!firstPass)
                                {
                                    fullBackup = true;
                                }
                                disk.oldChangeId = StringTable.ni(-651281934);
                                retry = false;
                                break;
                            case ChangeState.FullThinRequired:
                                try
                                {
                                    CommonLogic.Components.Logger.message(StringTable.ni(-651282714), ServiceEvent.Unknown, string.Empty);
                                    CommonLogic.Components.Logger.message(StringTable.ni(-651282756) + disk.diskName + StringTable.ni(-651282786) + disk.path + StringTable.ni(-651291204) + fullBackup.ToString() + StringTable.ni(-651291296) + disk.changeId + StringTable.ni(-651291330) + disk.oldChangeId, ServiceEvent.Unknown, string.Empty);
                                    // Queries with the constant change id instead of the previous
                                    // one. On failure the state moves to FullThickRequired, the
                                    // source disk is closed and the pass restarts.
                                    changeInfo = QueryChangedDiskArea(VmHandle.GetReference(), lastSnapshot.snapshotReference, disk.key, offset, StringTable.ni(-651281934));
                                    disk.oldChangeId = StringTable.ni(-651281934);
                                    retry = false;
                                    ConsoleFileLogger.WriteLogLine(StringTable.ni(-651280842) + "204" + StringTable.ni(-651281275) + diskConfig.diskFileName);
                                }
                                catch (Exception thinError)
                                {
                                    CommonLogic.Components.Logger.alert(StringTable.ni(-651286031) + thinError.Message, ServiceEvent.Unknown, string.Empty);
                                    retry = true;
                                    changeState = ChangeState.FullThickRequired;
                                    sourceConnection.CloseDisk(sourceDiskHandle);
                                    restartPass = true;
                                }
                                if (restartPass)
                                {
                                    break;
                                }
                                // A null changedArea adds nothing, but the offset still advances
                                // below.
                                if (changeInfo.changedArea != null)
                                {
                                    foreach (DiskChangeExtent extent in changeInfo.changedArea)
                                    {
                                        diskConfig.changedAreas.Add(new Virtualization.ESXi.ChangedArea(extent.start, extent.length));
                                    }
                                }
                                if (!firstPass)
                                {
                                    fullBackup = true;
                                }
                                break;
                            case ChangeState.NoError:
                                try
                                {
                                    // Looks up the change id recorded for the same unit in the
                                    // previous run. When several entries match, the last one wins;
                                    // any exception falls back to the constant id.
                                    foreach (BackupConfiguration previous in previousConfigurations)
                                    {
                                        if (ThinDiskInfo.IsSameUnit(disk, previous))
                                        {
                                            disk.oldChangeId = previous.changeId;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    disk.oldChangeId = StringTable.ni(-651281934);
                                    CommonLogic.Components.Logger.message(StringTable.ni(-651291365), ServiceEvent.Unknown, string.Empty);
                                }
                                try
                                {
                                    CommonLogic.Components.Logger.message(StringTable.ni(-651286069), ServiceEvent.Unknown, string.Empty);
                                    CommonLogic.Components.Logger.message(StringTable.ni(-651282756) + disk.diskName + StringTable.ni(-651282786) + disk.path + StringTable.ni(-651291437) + fullBackup.ToString() + StringTable.ni(-651291296) + disk.changeId + StringTable.ni(-651291330) + disk.oldChangeId, ServiceEvent.Unknown, string.Empty);
                                    // With fullBackup set, the constant id is sent; otherwise the
                                    // previous run's id is sent. A disk with no previous match
                                    // keeps its existing oldChangeId.
                                    changeInfo = QueryChangedDiskArea(VmHandle.GetReference(), lastSnapshot.snapshotReference, disk.key, offset, fullBackup ? StringTable.ni(-651281934) : disk.oldChangeId);
                                }
                                catch (Exception queryError)
                                {
                                    CommonLogic.Components.Logger.alert(StringTable.ni(-651286031) + queryError.Message, ServiceEvent.Unknown, string.Empty);
                                    retry = true;
                                    // On failure with more than one snapshot, or with a reset
                                    // requested, the query falls back to FullThinRequired. With
                                    // one snapshot or fewer, the first query of the run sets
                                    // CTKResetRequired and throws ApplicationFailure, while later
                                    // queries fall back instead. The single | evaluates both
                                    // sides.
                                    if (VmHandle.Snapshots.Count > 1 | ResetChangeTracking)
                                    {
                                        changeState = ChangeState.FullThinRequired;
                                    }
                                    else
                                    {
                                        if (firstPass)
                                        {
                                            changeState = ChangeState.CTKResetRequired;
                                            throw new ApplicationFailure();
                                        }
                                        changeState = ChangeState.FullThinRequired;
                                    }
                                    sourceConnection.CloseDisk(sourceDiskHandle);
                                    restartPass = true;
                                }
                                if (restartPass)
                                {
                                    break;
                                }
                                if (changeInfo.changedArea != null)
                                {
                                    foreach (DiskChangeExtent extent in changeInfo.changedArea)
                                    {
                                        diskConfig.changedAreas.Add(new Virtualization.ESXi.ChangedArea(extent.start, extent.length));
                                    }
                                }
                                break;
                            // Reached only if the state was left at CTKResetRequired; it ends the
                            // run the same way.
                            case ChangeState.CTKResetRequired:
                                throw new ApplicationFailure();
                        }
                        if (restartPass)
                        {
                            break;
                        }
                        // From here the query has succeeded. The disk's metadata is copied into
                        // diskConfig on every iteration, and null fields are only logged.
                        firstPass = false;
                        if (disk.path == null)
                        {
                            CommonLogic.Components.Logger.alert(StringTable.ni(-651286192), ServiceEvent.Unknown, string.Empty);
                        }
                        diskConfig.path = disk.path;
                        if (disk.hash == null)
                        {
                            CommonLogic.Components.Logger.alert(StringTable.ni(-651286230), ServiceEvent.Unknown, string.Empty);
                        }
                        diskConfig.diskHash = disk.hash;
                        if (disk.diskName == null)
                        {
                            CommonLogic.Components.Logger.alert(StringTable.ni(-651286268), ServiceEvent.Unknown, string.Empty);
                        }
                        diskConfig.diskFileName = disk.fileName;
                        if (disk.oldChangeId == null)
                        {
                            CommonLogic.Components.Logger.alert(StringTable.ni(-651286309), ServiceEvent.Unknown, string.Empty);
                        }
                        diskConfig.oldChangeId = disk.oldChangeId;
                        if (disk.changeId == null)
                        {
                            CommonLogic.Components.Logger.alert(StringTable.ni(-651286358), ServiceEvent.Unknown, string.Empty);
                        }
                        diskConfig.changeId = disk.changeId;
                        diskConfig.capacity = diskSize;
                        // Each disk is recorded as Full or ChangeTracking according to fullBackup
                        // at this point.
                        diskConfig.type = fullBackup ? BackupType.Full : BackupType.ChangeTracking;
                        diskConfig.uuid = disk.uuid;
                        if (VmHandle == null)
                        {
                            CommonLogic.Components.Logger.alert(StringTable.ni(-651286399), ServiceEvent.Unknown, string.Empty);
                        }
                        // A null or failing device query triggers one disconnect and reconnect.
                        // The next call then reads the device list, and its own failure
                        // propagates.
                        try
                        {
                            object devices = AppConfig.ServiceContext.Service.GetProperty(VmHandle.GetReference(), StringTable.ni(-651284054));
                            if (devices == null)
                            {
                                throw new Exception(StringTable.ni(-651286458));
                            }
                        }
                        catch (Exception)
                        {
                            try
                            {
                                AppConfig.ServiceContext.Connection.Disconnect();
                            }
                            catch (Exception)
                            {
                            }
                            AppConfig.ServiceContext.Connection.Connect();
                        }
                        // Finds the live disk with the same key, to record its controller key,
                        // device key, unit number and provisioning.
                        foreach (VirtualDevice device in (IEnumerable)AppConfig.ServiceContext.Service.GetProperty(VmHandle.GetReference(), StringTable.ni(-651284054)))
                        {
                            if (!(device is VirtualDisk))
                            {
                                continue;
                            }
                            VirtualDisk virtualDisk = (VirtualDisk)device;
                            if (virtualDisk.key != disk.key)
                            {
                                continue;
                            }
                            if (disk.unitNumber == null)
                            {
                                CommonLogic.Components.Logger.alert(StringTable.ni(-651286508), ServiceEvent.Unknown, string.Empty);
                            }
                            CommonLogic.Components.Logger.message(StringTable.ni(-651285509) + disk.key.ToString() + StringTable.ni(-651283197) + disk.unitNumber + StringTable.ni(-651285538) + virtualDisk.key.ToString() + StringTable.ni(-651283197) + virtualDisk.unitNumber.ToString(), ServiceEvent.Unknown, string.Empty);
                            diskConfig.controllerKey = virtualDisk.controllerKey;
                            diskConfig.deviceKey = virtualDisk.key;
                            diskConfig.unitNumber = virtualDisk.unitNumber;
                            if (virtualDisk.backing == null)
                            {
                                string label = (device.deviceInfo == null || device.deviceInfo.label == null) ? StringTable.ni(-651285592) : device.deviceInfo.label;
                                CommonLogic.Components.Logger.message(StringTable.ni(-651285561) + label + StringTable.ni(-651285621), ServiceEvent.Unknown, string.Empty);
                            }
                            // Thin provisioning is read only from flat version 2 backings; any
                            // other backing, or a missing one, is recorded as thin.
                            if (virtualDisk.backing != null && virtualDisk.backing is VirtualDiskFlatVer2BackingInfo)
                            {
                                VirtualDiskFlatVer2BackingInfo flatBacking = (VirtualDiskFlatVer2BackingInfo)virtualDisk.backing;
                                diskConfig.thinProvisioned = flatBacking.thinProvisioned;
                            }
                            else
                            {
                                if (virtualDisk.backing == null)
                                {
                                    CommonLogic.Components.Logger.message(StringTable.ni(-651285637), ServiceEvent.Unknown, string.Empty);
                                }
                                diskConfig.thinProvisioned = true;
                            }
                            // Matches the disk's controller key against every controller in the
                            // device list. The last matching controller sets the type and bus
                            // number, and Unknown remains when none matches.
                            diskConfig.controller = ControllerType.Unknown;
                            foreach (VirtualDevice controllerDevice in (IEnumerable)AppConfig.ServiceContext.Service.GetProperty(VmHandle.GetReference(), StringTable.ni(-651284054)))
                            {
                                if (controllerDevice is VirtualIDEController)
                                {
                                    CommonLogic.Components.Logger.message(StringTable.ni(-651285666), ServiceEvent.Unknown, string.Empty);
                                    VirtualIDEController ideController = (VirtualIDEController)controllerDevice;
                                    if (ideController.key == virtualDisk.controllerKey)
                                    {
                                        diskConfig.controller = ControllerType.IDE;
                                        diskConfig.busNumber = ideController.busNumber;
                                    }
                                }
                                if (controllerDevice is VirtualBusLogicController)
                                {
                                    CommonLogic.Components.Logger.message(StringTable.ni(-651285691), ServiceEvent.Unknown, string.Empty);
                                    VirtualBusLogicController busLogicController = (VirtualBusLogicController)controllerDevice;
                                    if (busLogicController.key == virtualDisk.controllerKey)
                                    {
                                        diskConfig.controller = ControllerType.BusLogic;
                                        diskConfig.busNumber = busLogicController.busNumber;
                                    }
                                }
                                if (controllerDevice is VirtualLsiLogicController)
                                {
                                    CommonLogic.Components.Logger.message(StringTable.ni(-651285726), ServiceEvent.Unknown, string.Empty);
                                    VirtualLsiLogicController lsiLogicController = (VirtualLsiLogicController)controllerDevice;
                                    if (lsiLogicController.key == virtualDisk.controllerKey)
                                    {
                                        diskConfig.controller = ControllerType.LsiLogic;
                                        diskConfig.busNumber = lsiLogicController.busNumber;
                                    }
                                }
                                if (controllerDevice is VirtualLsiLogicSASController)
                                {
                                    CommonLogic.Components.Logger.message(StringTable.ni(-651285757), ServiceEvent.Unknown, string.Empty);
                                    VirtualLsiLogicSASController sasController = (VirtualLsiLogicSASController)controllerDevice;
                                    if (sasController.key == virtualDisk.controllerKey)
                                    {
                                        diskConfig.controller = ControllerType.LsiLogicSAS;
                                        diskConfig.busNumber = sasController.busNumber;
                                    }
                                }
                                if (controllerDevice is ParaVirtualSCSIController)
                                {
                                    CommonLogic.Components.Logger.message(StringTable.ni(-651285796), ServiceEvent.Unknown, string.Empty);
                                    ParaVirtualSCSIController paraVirtualController = (ParaVirtualSCSIController)controllerDevice;
                                    if (paraVirtualController.key == virtualDisk.controllerKey)
                                    {
                                        diskConfig.controller = ControllerType.VMwareParavirtual;
                                        diskConfig.busNumber = paraVirtualController.busNumber;
                                    }
                                }
                            }
                            if (diskConfig.controller == ControllerType.Unknown)
                            {
                                CommonLogic.Components.Logger.alert(StringTable.ni(-651285827), ServiceEvent.Unknown, string.Empty);
                            }
                        }
                        // Registers the changed areas with the source connection; its return value
                        // becomes the progress total.
                        totalSectors = sourceConnection.AddDiskSectorInfo(diskConfig, sourceDiskHandle);
                        // In FullThickRequired no changeInfo exists, so the loop leaves here,
                        // before the offset update.
                        if (changeState == ChangeState.FullThickRequired)
                        {
                            ConsoleFileLogger.WriteLogLine(StringTable.ni(-651280842) + "203" + StringTable.ni(-651281275) + diskConfig.diskFileName);
                            break;
                        }
                        // The checked addition throws on overflow instead of wrapping to a
                        // negative offset.
                        offset = checked(changeInfo.startOffset + changeInfo.length);
                        CommonLogic.Components.Logger.message(StringTable.ni(-651285853), ServiceEvent.Unknown, string.Empty);
                    }
                    while (offset < diskSize);
                    // A failed query ends both the disk loop and the pass; the outer do-while
                    // starts again because retry is set.
                    if (restartPass)
                    {
                        break;
                    }
                    diskConfig.name = disk.diskName;
                    diskIndex = checked(diskIndex + 1);
                    // Appends this disk's section under the disk prefix and a running index; for
                    // example, the third copied disk gets index 3. The index keeps counting across
                    // retry passes.
                    iniContent = iniContent + Environment.NewLine + Environment.NewLine + diskConfig.GenerateSaveFile(BackupConfiguration.SettingsSections.HardDiskN, StringTable.ni(-651289082) + diskIndex.ToString());
                    // With advanced logging on, every area is listed along with the total length,
                    // for comparison with the disk size.
                    if (CommonLogic.Components.Logger.advancedLog.GetValueOrDefault())
                    {
                        long changedBytes = 0L;
                        CommonLogic.Components.Logger.message(StringTable.ni(-651291522) + changeState.ToString() + StringTable.ni(-651287999), ServiceEvent.Unknown, string.Empty);
                        foreach (Virtualization.ESXi.ChangedArea area in diskConfig.changedAreas)
                        {
                            CommonLogic.Components.Logger.message(area.start.ToString() + StringTable.ni(-651282973) + area.length.ToString(), ServiceEvent.Unknown, string.Empty);
                            changedBytes = checked(changedBytes + area.length);
                        }
                        CommonLogic.Components.Logger.message(StringTable.ni(-651291549) + changedBytes.ToString() + StringTable.ni(-651291572) + diskSize.ToString() + StringTable.ni(-651291593) + totalSectors.ToString(), ServiceEvent.Unknown, string.Empty);
                    }
                    CommonLogic.Components.Logger.message(StringTable.ni(-651291622), ServiceEvent.Unknown, string.Empty);
                    string diskFolder = StringTable.ni(-651286939) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651283197);
                    // A file name already used by an earlier disk is moved into a numbered
                    // subfolder, which is created first; for example, the second clash goes into
                    // the folder numbered 2. Both the name and the file name get the folder
                    // prefix.
                    if (usedFileNames.Contains(diskConfig.diskFileName))
                    {
                        string duplicateFolder = StringTable.ni(-651291647) + duplicateCounter.ToString();
                        duplicateCounter = checked(duplicateCounter + 1);
                        diskConfig.diskFileName = duplicateFolder + StringTable.ni(-651283197) + diskConfig.diskFileName;
                        diskConfig.name = duplicateFolder + StringTable.ni(-651283197) + diskConfig.name;
                        try
                        {
                            CommonLogic.Components.Logger.message(StringTable.ni(-651290636), ServiceEvent.Unknown, string.Empty);
                            AppConfig.DestinationContext.Connection.GetService().MakeDirectory(AppConfig.DestinationContext.Connection.GetServiceContent().fileManager, diskFolder + duplicateFolder, selection.rootObject, false, false);
                        }
                        catch (Exception directoryError)
                        {
                            throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.MAKINGDIR, directoryError.Message);
                        }
                    }
                    CommonLogic.Components.Logger.message(StringTable.ni(-651290672) + diskConfig.diskFileName, ServiceEvent.Unknown, string.Empty);
                    usedFileNames.Add(diskConfig.diskFileName);
                    // Full path: any existing replica disk at this unit is removed, then a fresh
                    // one is added.
                    if (fullBackup)
                    {
                        CommonLogic.Components.Logger.message(StringTable.ni(-651290693), ServiceEvent.Unknown, string.Empty);
                        // This Remove call is the only ReconfigureDisk call that passes
                        // selection.rootObject as the datacenter; the others pass null.
                        ReconfigureDisk(diskConfig, replica, BackupOperation.Remove, selection.parentObject, diskFolder, selection.rootObject);
                        CommonLogic.Components.Logger.message(StringTable.ni(-651290727), ServiceEvent.Unknown, string.Empty);
                        try
                        {
                            ReconfigureDisk(diskConfig, replica, BackupOperation.Add, selection.parentObject, diskFolder, null);
                        }
                        catch (MethodFaultException fault)
                        {
                            // Add failed. The fault is logged, with the file when it is a
                            // FileFault, then the replica folder is searched for files matching
                            // this disk by exact or normalized name. Each match is deleted, with
                            // failures only logged, and Add is tried once more, with any failure
                            // propagating.
                            if (typeof(FileFault).IsAssignableFrom(fault.Fault.GetType()))
                            {
                                CommonLogic.Components.Logger.alert(StringTable.ni(-651290761) + ((FileFault)fault.Fault).file + StringTable.ni(-651290797) + fault.Message, ServiceEvent.Unknown, string.Empty);
                            }
                            else
                            {
                                CommonLogic.Components.Logger.alert(StringTable.ni(-651290813) + fault.Message, ServiceEvent.Unknown, string.Empty);
                            }
                            ManagedObjectReference datastoreBrowser = (ManagedObjectReference)AppConfig.DestinationContext.Service.GetProperty(selection.parentObject, StringTable.ni(-651290841));
                            ManagedObjectReference searchTask = AppConfig.DestinationContext.Connection.GetService().SearchDatastore_Task(datastoreBrowser, StringTable.ni(-651286939) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName, null);
                            AppConfig.DestinationContext.Service.WaitForTask(searchTask);
                            TaskInfo searchInfo = (TaskInfo)AppConfig.DestinationContext.Service.GetProperty(searchTask, StringTable.ni(-651287836));
                            HostDatastoreBrowserSearchResults searchResults = (HostDatastoreBrowserSearchResults)searchInfo.result;
                            foreach (VimApi_60.FileInfo foundFile in searchResults.file)
                            {
                                // Only names ending with one fixed suffix, compared in upper case,
                                // are candidates.
                                if (!foundFile.path.ToUpperInvariant().EndsWith(StringTable.ni(-651286616)))
                                {
                                    continue;
                                }
                                if (foundFile.path != diskConfig.diskFileName && NormalizeDiskName(foundFile.path) != NormalizeDiskName(diskConfig.diskFileName))
                                {
                                    continue;
                                }
                                CommonLogic.Components.Logger.alert(StringTable.ni(-651290855) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651283197) + foundFile.path + StringTable.ni(-651290887) + diskConfig.diskFileName, ServiceEvent.Unknown, string.Empty);
                                string foundPath = StringTable.ni(-651286939) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651283197) + foundFile.path;
                                ManagedObjectReference deleteTask = AppConfig.DestinationContext.Connection.GetService().DeleteDatastoreFile_Task(AppConfig.DestinationContext.Connection.GetServiceContent().fileManager, foundPath, selection.rootObject);
                                try
                                {
                                    AppConfig.DestinationContext.Service.WaitForTask(deleteTask);
                                }
                                catch (Exception)
                                {
                                    CommonLogic.Components.Logger.alert(StringTable.ni(-651290909) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651283197) + foundFile.path, ServiceEvent.Unknown, string.Empty);
                                }
                                CommonLogic.Components.Logger.message(StringTable.ni(-651290931), ServiceEvent.Unknown, string.Empty);
                            }
                            ReconfigureDisk(diskConfig, replica, BackupOperation.Add, selection.parentObject, diskFolder, null);
                        }
                    }
                    else
                    {
                        // Incremental path: the action depends on whether the unit existed in the
                        // previous settings file and whether it is on the replica.
                        bool existedBefore = false;
                        bool presentOnReplica = false;
                        try
                        {
                            foreach (BackupConfiguration previous in previousConfigurations)
                            {
                                if (ThinDiskInfo.IsSameUnit(disk, previous))
                                {
                                    existedBefore = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            existedBefore = false;
                        }
                        try
                        {
                            // A null previousDisks throws here and is caught, so the disk then
                            // counts as not present on the replica.
                            foreach (ThinDiskInfo previousDisk in previousDisks)
                            {
                                if (ThinDiskInfo.IsSameUnit(previousDisk, diskConfig))
                                {
                                    presentOnReplica = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            presentOnReplica = false;
                        }
                        CommonLogic.Components.Logger.message(StringTable.ni(-651290944) + existedBefore.ToString() + StringTable.ni(-651290984) + presentOnReplica.ToString(), ServiceEvent.Unknown, string.Empty);
                        // If the disk is in both, it is edited in place. If it is only in the
                        // previous file, it is removed; if it is only on the replica, it is added.
                        // If it is in neither, the replica is left unchanged.
                        if (existedBefore && presentOnReplica)
                        {
                            CommonLogic.Components.Logger.message(StringTable.ni(-651290991) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651283197), ServiceEvent.Unknown, string.Empty);
                            try
                            {
                                ReconfigureDisk(diskConfig, replica, BackupOperation.Edit, selection.parentObject, diskFolder, null);
                            }
                            catch (Exception editError)
                            {
                                // Edit failed: the name is taken from the replica disk with the
                                // same uuid, and Edit is tried once more. With no uuid match, the
                                // first error is rethrown into the handler below, which logs both
                                // messages.
                                try
                                {
                                    bool nameFound = false;
                                    foreach (ThinDiskInfo replicaDisk in replicaDisks)
                                    {
                                        if (diskConfig.uuid == replicaDisk.uuid)
                                        {
                                            diskConfig.name = replicaDisk.diskName;
                                            nameFound = true;
                                            break;
                                        }
                                    }
                                    if (!nameFound)
                                    {
                                        throw editError;
                                    }
                                    ReconfigureDisk(diskConfig, replica, BackupOperation.Edit, selection.parentObject, diskFolder, null);
                                }
                                catch (Exception retryError)
                                {
                                    string failureMessage = string.Empty;
                                    CommonLogic.Components.Logger.error(failureMessage + StringTable.ni(-651291007) + editError.Message + StringTable.ni(-651291026) + retryError.Message, ServiceEvent.Unknown, string.Empty);
                                    throw new Exception(failureMessage);
                                }
                            }
                        }
                        else if (existedBefore && !presentOnReplica)
                        {
                            CommonLogic.Components.Logger.message(StringTable.ni(-651291041) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651283197), ServiceEvent.Unknown, string.Empty);
                            ReconfigureDisk(diskConfig, replica, BackupOperation.Remove, selection.parentObject, diskFolder, null);
                        }
                        else if (!existedBefore && presentOnReplica)
                        {
                            CommonLogic.Components.Logger.message(StringTable.ni(-651291060) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651283197), ServiceEvent.Unknown, string.Empty);
                            ReconfigureDisk(diskConfig, replica, BackupOperation.Add, selection.parentObject, diskFolder, null);
                        }
                    }
                    // Both service connections are closed before the target VDDK connection opens;
                    // the next disk reopens them at its start.
                    AppConfig.ServiceContext.Connection.Disconnect();
                    AppConfig.DestinationContext.Connection.Disconnect();
                    targetConnection = new ESXiClass();
                    string targetThumbprint = string.Empty;
                    if (VDDKStatic.version == VDDKStatic.VDDKVersion.Esxi40)
                    {
                        try
                        {
                            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(StringTable.ni(-651283803) + selection.propertyPath);
                            // The proxy is disabled for the target certificate request, but not
                            // for the source one.
                            request.Proxy = null;
                            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                            response.Close();
                            X509Certificate certificate = request.ServicePoint.Certificate;
                            X509Certificate2 certificate2 = new X509Certificate2(certificate);
                            targetThumbprint = certificate2.Thumbprint;
                        }
                        catch (Exception certificateError)
                        {
                            CommonLogic.Components.Logger.error(StringTable.ni(-651283820) + certificateError.Message, ServiceEvent.Unknown, string.Empty);
                            throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.VDDK_ERROR, StringTable.ni(-651283871) + certificateError.Message);
                        }
                        targetThumbprint = Regex.Replace(targetThumbprint, StringTable.ni(-651283908), StringTable.ni(-651283919)).TrimEnd(':');
                    }
                    try
                    {
                        CommonLogic.Components.Logger.message(StringTable.ni(-651291075), ServiceEvent.Unknown, string.Empty);
                        // Target connection on the replica's moref, with no snapshot id.
                        // selection.selectSetName, selection.specName and selection.propertyPath
                        // fill the positions where the source call passes UserName, Password and
                        // HostAddress.
                        targetConnection.InitializeConnection(replica.MoRef.Value, null, selection.selectSetName, selection.specName, selection.propertyPath, false, 1u, 0u, targetThumbprint, string.Empty, string.Empty, string.Empty);
                    }
                    catch (Exception connectionError)
                    {
                        targetConnection.CloseConnection(true);
                        Console.WriteLine(connectionError.Message);
                        throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.VDDK_ERROR, connectionError.Message);
                    }
                    // The target disk is addressed by the replica folder and diskConfig.name,
                    // which may carry a duplicate-folder prefix or a name taken from the Edit
                    // fallback.
                    string targetDiskPath = StringTable.ni(-651286939) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651283197) + diskConfig.name + StringTable.ni(-651286604);
                    currentDiskName = targetDiskPath;
                    try
                    {
                        targetDiskHandle = targetConnection.InitDisk(targetDiskPath, string.Empty, Operation.Recover, string.Empty, true);
                    }
                    catch (Exception targetError)
                    {
                        targetConnection.CloseConnection(true);
                        Console.WriteLine(targetError.Message);
                        throw;
                    }
                    targetConnection.InitializeSectorsCount();
                    ConsoleFileLogger.WriteLogLine(StringTable.ni(-651294210) + sourceConnection.GetDiskCount().ToString() + StringTable.ni(-651294219) + selection.parentName + StringTable.ni(-651288861) + selection.traversalName + StringTable.ni(-651283197) + diskConfig.name + StringTable.ni(-651286604));
                    currentDiskName = diskConfig.name + StringTable.ni(-651286604);
                    // Progress starts at 0 of totalSectors and is set to totalSectors after
                    // consolidation.
                    ConsoleFileLogger.WriteProgress(currentDiskName, 0L, totalSectors);
                    // Enables progress reporting in OnClassEvent for the duration of the copy.
                    isReplicating = true;
                    try
                    {
                        SetReplicaStartTime(DateTime.Now);
                        CommonLogic.Components.Logger.message(StringTable.ni(-651285936), ServiceEvent.Unknown, string.Empty);
                        // Copies the registered areas from the source handle to the target handle.
                        sourceConnection.ReplicaDisk(sourceDiskHandle, targetDiskHandle);
                    }
                    catch (Exception replicaError)
                    {
                        sourceConnection.CloseConnection(true);
                        Console.WriteLine(replicaError.Message);
                        // If an abort was requested, the failure becomes
                        // ConfigurationFailureException. Otherwise, a disk path or replica name
                        // that fails MatchesWholeString gives a name-specific error, and any other
                        // error is rethrown.
                        if (AbortSettings.Enabled)
                        {
                            throw new ConfigurationFailureException();
                        }
                        if (!MatchesWholeString(disk.path) | !MatchesWholeString(selection.traversalName))
                        {
                            string invalidNameMessage = StringTable.ni(-651285958);
                            CommonLogic.Components.Logger.error(StringTable.ni(-651285029) + replicaError.Message, ServiceEvent.Unknown, string.Empty);
                            throw new Exception(invalidNameMessage);
                        }
                        CommonLogic.Components.Logger.error(StringTable.ni(-651285100) + replicaError.Message, ServiceEvent.Unknown, string.Empty);
                        throw;
                    }
                    // isReplicating is reset only on success; after a failure the run leaves
                    // through the catch blocks below.
                    isReplicating = false;
                    completedDisks.Add(disk);
                    CommonLogic.Components.Logger.message(StringTable.ni(-651294230), ServiceEvent.Unknown, string.Empty);
                    anyDiskReplicated = true;
                    // Consolidates the target disk after the copy, then reports the disk as
                    // complete.
                    targetConnection.ConsolidateDisk(targetDiskHandle);
                    ConsoleFileLogger.WriteProgress(currentDiskName, totalSectors, totalSectors);
                }
            }
            while (retry);
        }
        catch (ConfigurationFailureException abortError)
        {
            // Abort: closes the source connection ignoring errors, removes the job snapshot when
            // clean-up is on, and rethrows.
            CommonLogic.Components.Logger.message(StringTable.ni(-651285271), ServiceEvent.Unknown, string.Empty);
            try
            {
                sourceConnection.CloseConnection(true);
            }
            catch (Exception)
            {
            }
            if (CleanUpOnFinish)
            {
                AppConfig.ServiceContext.Connection.Connect();
                VmHandle.RemoveLastSnapshot();
                try
                {
                    VmHandle.LoadSnapshots();
                    VmHandle.RemoveSnapshotsNamed(StringTable.ni(-651280625) + snapshotName);
                    CommonLogic.Components.Logger.message(StringTable.ni(-651294271), ServiceEvent.Unknown, string.Empty);
                }
                catch (Exception)
                {
                }
                AppConfig.ServiceContext.Connection.Disconnect();
            }
            throw abortError;
        }
        catch (ApplicationFailure resetError)
        {
            // Change-tracking reset needed: the same clean-up runs, then ApplicationFailure is
            // rethrown to the caller.
            CommonLogic.Components.Logger.message(StringTable.ni(-651285338), ServiceEvent.Unknown, string.Empty);
            try
            {
                sourceConnection.CloseConnection(true);
            }
            catch (Exception)
            {
                CommonLogic.Components.Logger.message(StringTable.ni(-651285361), ServiceEvent.Unknown, string.Empty);
            }
            if (CleanUpOnFinish)
            {
                AppConfig.ServiceContext.Connection.Connect();
                VmHandle.RemoveLastSnapshot();
                try
                {
                    VmHandle.LoadSnapshots();
                    VmHandle.RemoveSnapshotsNamed(StringTable.ni(-651280625) + snapshotName);
                    CommonLogic.Components.Logger.message(StringTable.ni(-651294316), ServiceEvent.Unknown, string.Empty);
                }
                catch (Exception)
                {
                }
                AppConfig.ServiceContext.Connection.Disconnect();
            }
            throw resetError;
        }
        catch (Exception replicationError)
        {
            // Any other failure gets the same clean-up. It is rethrown as VDDK_ERROR only when no
            // disk was copied; otherwise the run continues and finalizes with the disks copied so
            // far.
            CommonLogic.Components.Logger.error(StringTable.ni(-651285437) + replicationError.Message, ServiceEvent.Unknown, string.Empty);
            try
            {
                sourceConnection.CloseConnection(true);
            }
            catch (Exception)
            {
                CommonLogic.Components.Logger.message(StringTable.ni(-651285466), ServiceEvent.Unknown, string.Empty);
            }
            if (CleanUpOnFinish)
            {
                AppConfig.ServiceContext.Connection.Connect();
                VmHandle.RemoveLastSnapshot();
                try
                {
                    VmHandle.LoadSnapshots();
                    VmHandle.RemoveSnapshotsNamed(StringTable.ni(-651280625) + snapshotName);
                    CommonLogic.Components.Logger.message(StringTable.ni(-651294357), ServiceEvent.Unknown, string.Empty);
                }
                catch (Exception)
                {
                }
                AppConfig.ServiceContext.Connection.Disconnect();
            }
            if (!anyDiskReplicated)
            {
                throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.VDDK_ERROR, replicationError.Message);
            }
        }
        // Normal finish: closes the source connection, logging any failure, then removes the job
        // snapshot when clean-up is on.
        try
        {
            sourceConnection.CloseConnection(true);
        }
        catch (Exception closeError)
        {
            CommonLogic.Components.Logger.alert(StringTable.ni(-651284518) + closeError.Message, ServiceEvent.Unknown, string.Empty);
        }
        AppConfig.ServiceContext.Connection.Connect();
        if (CleanUpOnFinish)
        {
            VmHandle.RemoveLastSnapshot();
            VmHandle.LoadSnapshots();
            VmHandle.RemoveSnapshotsNamed(StringTable.ni(-651280625) + snapshotName);
            CommonLogic.Components.Logger.message(StringTable.ni(-651294402), ServiceEvent.Unknown, string.Empty);
        }
        AppConfig.DestinationContext.Connection.Connect();
        string sourceFullName = AppConfig.ServiceContext.Connection.GetServiceContent().about.fullName;
        context = null;
        // The journal header records the source service's full name and the VM name.
        journal.SetHeader(sourceFullName, VmHandle.FetchName(ref context), false);
        finishTime = DateTime.Now;
        // Replaces the end marker with the finish ticks, so the next run reads a finish time
        // instead of taking the unfinished path.
        iniContent = iniContent.Replace(StringTable.ni(-651288991), finishTime.Ticks.ToString());
        using (MemoryStream finalStream = new MemoryStream())
        using (StreamWriter finalWriter = new StreamWriter(finalStream))
        {
            finalWriter.Write(iniContent);
            finalWriter.Flush();
            finalStream.Position = 0L;
            // The second upload to the same path replaces the first settings file with the header
            // and all disk sections.
            downloader.UploadStream(finalWriter.BaseStream, UrlHelper.BuildLegacyUrl(StringTable.ni(-651288894), selection.traversalName, selection.parentName, selection.rootName, AppConfig.DestinationContext), AppConfig.DestinationContext.Connection.Username, AppConfig.DestinationContext.Connection.Password, StringTable.ni(-651287519));
        }
        // The status changes only after the final upload has succeeded.
        status = StringTable.ni(-651284990);
    }

    /// <summary>
    /// Refreshes the storage info of the target datastore and fails the run with code 10 when
    /// requiredSpace exceeds the free space divided by 1024. A failed refresh, or a free space of
    /// 0, ends the check without error. For example, a free space of 2,048,000 gives 2,000, so a
    /// requiredSpace of 2,001 fails.
    /// </summary>
    private void CheckDatastoreSpace(long requiredSpace, ManagedObjectReference datastore)
    {
        long freeSpace = 0L;
        try
        {
            AppConfig.DestinationContext.Connection.GetService().RefreshDatastoreStorageInfo(datastore);
        }
        catch (Exception)
        {
            return;
        }
        if (freeSpace == 0L)
        {
            return;
        }
        if (requiredSpace > freeSpace / 1024d)
        {
            double freeKilobytes = freeSpace / 1024d;
            CommonLogic.Components.Logger.alert(StringTable.ni(-651281373) + requiredSpace.ToString() + StringTable.ni(-651280415) + freeKilobytes.ToString() + StringTable.ni(-651280446), ServiceEvent.Unknown, string.Empty);
            throw new ErrorCodeException(10, StringTable.ni(-651280455));
        }
    }

    /// <summary>
    /// The operation that ReconfigureDisk performs on one replica disk.
    /// </summary>
    private enum BackupOperation
    {
        Add = 0,
        Remove = 1,
        Edit = 2,
    }

    /// <summary>
    /// Builds a one-device reconfiguration for the replica: a flat version 2 backing on the given
    /// datastore with a fixed disk mode, plus the recorded controller, unit, uuid and provisioning,
    /// and a capacity rounded to kilobytes. Add creates a new file, Edit repoints the existing
    /// device, and Remove detaches the device and deletes its file. It waits for each task, so
    /// failures surface as exceptions.
    /// </summary>
    private void ReconfigureDisk(BackupConfiguration diskConfig, VirtualMachine replica, BackupOperation operation, ManagedObjectReference datastore, string folderPath, ManagedObjectReference datacenter)
    {
        VirtualDiskFlatVer2BackingInfo backing = new VirtualDiskFlatVer2BackingInfo();
        backing.datastore = datastore;
        backing.diskMode = StringTable.ni(-651294443);
        if (operation == BackupOperation.Add)
        {
            backing.fileName = folderPath + diskConfig.name + StringTable.ni(-651286604);
        }
        if (operation == BackupOperation.Edit)
        {
            backing.fileName = folderPath + diskConfig.name + StringTable.ni(-651286604);
        }
        // Remove first deletes the replica's disk files, logging failures. It then needs the
        // replica's disk at this unit and uuid; when none exists, nothing is reconfigured.
        if (operation == BackupOperation.Remove)
        {
            try
            {
                replica.DeleteDiskFiles(ref AppConfig.DestinationContext, datacenter);
            }
            catch (Exception deleteError)
            {
                CommonLogic.Components.Logger.alert(StringTable.ni(-651294462) + deleteError.Message, ServiceEvent.Unknown, string.Empty);
            }
            ThinDiskInfo existingDisk = replica.FindDiskInfo(diskConfig.unitNumber, diskConfig.uuid, ref AppConfig.DestinationContext);
            if (existingDisk == null)
            {
                return;
            }
            backing.fileName = existingDisk.fileName;
        }
        backing.thinProvisioned = diskConfig.thinProvisioned;
        backing.thinProvisionedSpecified = true;
        backing.uuid = diskConfig.uuid;
        VirtualDisk virtualDisk = new VirtualDisk();
        if (operation == BackupOperation.Add)
        {
            // In a vSphere device change, a negative key marks a new device; Remove and Edit use
            // the recorded device key instead.
            virtualDisk.key = -100;
        }
        if (operation == BackupOperation.Remove | operation == BackupOperation.Edit)
        {
            virtualDisk.key = diskConfig.deviceKey;
        }
        virtualDisk.controllerKey = diskConfig.controllerKey;
        virtualDisk.controllerKeySpecified = true;
        virtualDisk.backing = backing;
        virtualDisk.unitNumber = diskConfig.unitNumber;
        virtualDisk.unitNumberSpecified = true;
        // The capacity is divided by 1024 and rounded to the nearest whole number; for example,
        // 10,737,418,240 becomes 10,485,760.
        virtualDisk.capacityInKB = System.Convert.ToInt64(Math.Round(diskConfig.capacity / 1024d));
        VirtualDeviceConfigSpec deviceSpec = new VirtualDeviceConfigSpec();
        if (operation == BackupOperation.Add)
        {
            deviceSpec.operation = VirtualDeviceConfigSpecOperation.add;
        }
        if (operation == BackupOperation.Remove)
        {
            deviceSpec.operation = VirtualDeviceConfigSpecOperation.remove;
        }
        if (operation == BackupOperation.Edit)
        {
            deviceSpec.operation = VirtualDeviceConfigSpecOperation.edit;
        }
        deviceSpec.operationSpecified = true;
        deviceSpec.device = virtualDisk;
        // Only Add asks for the backing file to be created.
        if (operation == BackupOperation.Add)
        {
            deviceSpec.fileOperation = VirtualDeviceConfigSpecFileOperation.create;
            deviceSpec.fileOperationSpecified = true;
        }
        VirtualMachineConfigSpec machineSpec = new VirtualMachineConfigSpec();
        machineSpec.deviceChange = new VirtualDeviceConfigSpec[] { deviceSpec };
        ManagedObjectReference reconfigureTask = AppConfig.DestinationContext.Connection.GetService().ReconfigVM_Task(replica.GetReference(), machineSpec);
        AppConfig.DestinationContext.Service.WaitForTask(reconfigureTask);
        // After Remove, the disk file at the folder and name is deleted. A FileNotFound fault
        // means the file is already gone and is ignored; other faults propagate.
        if (operation == BackupOperation.Remove)
        {
            ManagedObjectReference deleteTask = AppConfig.DestinationContext.Connection.GetService().DeleteDatastoreFile_Task(AppConfig.DestinationContext.Connection.GetServiceContent().fileManager, folderPath + diskConfig.name + StringTable.ni(-651286604), datacenter);
            try
            {
                AppConfig.DestinationContext.Service.WaitForTask(deleteTask);
            }
            catch (MethodFaultException fault)
            {
                if (fault.Fault.GetType() != typeof(FileNotFound))
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Event handler on the source connection. It reports progress only while a disk copy runs, and
    /// on every event it turns an abort request into the connection's abort flag.
    /// </summary>
    private void OnClassEvent(object sender, ClassEventArgs e)
    {
        if (isReplicating)
        {
            ConsoleFileLogger.WriteProgress(currentDiskName, e.bytesDone, totalSectors);
        }
        if (AbortSettings.Enabled)
        {
            sourceConnection.abort = true;
        }
    }

    /// <summary>
    /// Strips three fixed substrings and then a pattern from a datastore file name, so that two
    /// names differing only in those parts compare equal in the Add retry search.
    /// </summary>
    private string NormalizeDiskName(string fileName)
    {
        fileName = fileName.Replace(StringTable.ni(-651286604), string.Empty).Replace(StringTable.ni(-651286616), string.Empty).Replace(StringTable.ni(-651294508), string.Empty);
        fileName = Regex.Replace(fileName, StringTable.ni(-651294520), string.Empty);
        return fileName;
    }
}
