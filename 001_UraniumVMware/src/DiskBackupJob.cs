/*
 * Backs up one virtual machine from a vSphere host into a dated folder under a local destination.
 * Run drives the whole job. It finds the VM and can prepare change tracking and a named backup
 * snapshot. It copies the configuration files, then either reads each disk through an ESXiClass
 * connection using changed-area queries or uploads the disk files directly. Finally it removes the
 * snapshot, saves an XML journal and prunes older backup folders. The phase field carries the
 * per-disk read strategy across retry passes, and progressFile, diskBytes and progressActive are
 * shared with the progress event handler. The public fields are read inside Run, so set them
 * before calling it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using VimApi_60;
using CommonLogic.Components;
using CommonLogic.Components.FileSystem;
using Virtualization.ESXi;
using UraniumVMware;

/// <summary>
/// Each instance holds the state of one backup run for one VM. Fields change while Run executes, so
/// an instance is meant for a single Run call.
/// </summary>
public sealed class DiskBackupJob
{
    /// <summary>
    /// Read strategy for the current disk in the change-tracking path. It moves from Changed to
    /// AllocatedAreas to WholeDisk as queries fail, or from Changed to Failed, which aborts the
    /// job.
    /// </summary>
    private enum DiskPhase
    {
        /// <summary>
        /// Query only the areas changed since the disk's previous change ID, or all areas when the
        /// backup is full.
        /// </summary>
        Changed = 0,
        /// <summary>
        /// Terminal state: reaching it throws ApplicationFailure.
        /// </summary>
        Failed = 1,
        /// <summary>
        /// Query with the "*" change ID, so the backup no longer depends on a previous change ID.
        /// </summary>
        AllocatedAreas = 2,
        /// <summary>
        /// Copy the disk as one area from offset 0 to its full size, with no query.
        /// </summary>
        WholeDisk = 3
    }

    /// <summary>
    /// Start time of the run. BuildBackupPath formats it into the backup folder name, and the chain
    /// resolver may replace it.
    /// </summary>
    DateTime fileStart;
    DateTime fileEnd;
    /// <summary>
    /// Stays empty until Run starts, is "Running" during Run, and becomes "Completed" only at the
    /// very end. A run that throws leaves it at "Running".
    /// </summary>
    private string statusText;
    /// <summary>
    /// When true, Run removes leftover snapshots whose names start with Uranium_Backup, takes its
    /// own uniquely named snapshot, and removes it again on both success and failure paths.
    /// </summary>
    public bool useLock;
    public bool reportProgress;
    public bool allowOverwrite;
    /// <summary>
    /// When true, the guest is shut down or powered off before anything is copied.
    /// </summary>
    public bool cleanBeforeBackup;
    /// <summary>
    /// Selects the full type for journal and upload calls, and skips the free-space check before
    /// the configuration upload.
    /// </summary>
    public bool fullBackup;
    /// <summary>
    /// Selects the change-tracking path, which reads disks through ESXiClass. Without it, and with
    /// keepCount at 0, disks are uploaded as files.
    /// </summary>
    public bool useChangeTracking;
    public string host;
    public string userName;
    public string password;
    /// <summary>
    /// A value above 0 also forces the change-tracking path and, unless tracking is being reset,
    /// hands chain decisions to BackupJob2 as its MinimumChainLength.
    /// </summary>
    public int keepCount;
    /// <summary>
    /// Turns change tracking off and on again before the backup and forces the run to be full.
    /// </summary>
    public bool resetChangeTracking;
    /// <summary>
    /// Replaced inside Run by the VM found through jobTag, so a value set beforehand is not used.
    /// </summary>
    public VirtualMachine targetVm;

    /// <summary>
    /// Survives across passes of the retry loop in Run, so a fallback chosen for one disk also
    /// applies to the disks read after it in later passes.
    /// </summary>
    private DiskPhase phase;
    private string jobTag;
    private string destinationFolder;
    /// <summary>
    /// Device list given to GetDiskDetails to choose which disks are backed up.
    /// </summary>
    private List<string> devices;
    /// <summary>
    /// Number of journaled backup folders RemoveDailyWeekly keeps.
    /// </summary>
    private int backupPool;
    /// <summary>
    /// Folders reported by the chain resolver. RemoveDailyWeekly deletes them at the end of a
    /// successful run.
    /// </summary>
    private List<string> skippedPaths;
    private string backupPath;
    /// <summary>
    /// Collects the copied files. It is written as jobTag.xml in the backup folder, and that file
    /// marks a folder as complete for RemoveDailyWeekly.
    /// </summary>
    private BackupJournal journal;
    /// <summary>
    /// Shared with _myVMware_classEvent: the file whose progress is reported, its expected byte
    /// count, and whether reporting is currently on.
    /// </summary>
    private string progressFile;
    private long diskBytes;
    private bool progressActive;
    /// <summary>
    /// Created only on the change-tracking path. The event handler writes its abort flag.
    /// </summary>
    private ESXiClass myVMware;


    /// <summary>
    /// Keeps the VM name as the job tag and the caller's disk list itself, not a copy. It also sets
    /// every option to its default: snapshot locking on and all other flags off.
    /// </summary>
    public DiskBackupJob(string vmName, string folder, List<string> disks, int pool)
    {
        fileStart = new DateTime();
        fileEnd = new DateTime();
        statusText = String.Empty;
        useLock = true;
        reportProgress = false;
        allowOverwrite = false;
        cleanBeforeBackup = false;
        fullBackup = false;
        useChangeTracking = false;
        host = String.Empty;
        userName = String.Empty;
        password = String.Empty;
        resetChangeTracking = false;
        targetVm = null;
        phase = DiskPhase.Changed;
        skippedPaths = new List<string>();
        progressFile = String.Empty;
        diskBytes = 0;
        progressActive = false;

        jobTag = vmName;
        destinationFolder = folder;
        devices = disks;

        backupPool = pool;
        // The journal is bound to the VM name from the start. Entries are added during Run and the
        // header is set just before saving.
        journal = new BackupJournal(vmName);
    }


    /// <summary>
    /// Win32 call that fills the bytes available to the caller, the total bytes and the total free
    /// bytes for the volume holding the given directory. The ref string is marshalled as a
    /// by-reference ANSI string.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "GetDiskFreeSpaceExA", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi)]
    static extern Int64 GetDiskFreeSpaceExA([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpDirectoryName, ref Int64 lpFreeBytesAvailableToCaller, ref Int64 lpTotalNumberOfBytes, ref Int64 lpTotalNumberOfFreeBytes);


    /// <summary>
    /// Raised by ESXiClass during disk transfer. Each event either reports progress for the disk
    /// being copied or asks the transfer to stop.
    /// </summary>
    private void _myVMware_classEvent(object sender, ClassEventArgs e)
    {
        // Only set between the start of BackupDisk and its successful return, so events from other
        // ESXiClass calls write no progress.
        if (progressActive)
        {
            ConsoleFileLogger.WriteProgress(progressFile, e.bytesDone, diskBytes);
        }
        // Setting the abort flag lets the running transfer stop. Run then sees
        // AbortSettings.Enabled and throws ConfigurationFailureException.
        if (AbortSettings.Enabled)
        {
            myVMware.abort = true;
        }
    }


    /// <summary>
    /// Returns empty before Run, "Running" while it runs or after it failed, and "Completed" after
    /// success.
    /// </summary>
    public string GetStatus()
    {
        return statusText;
    }


    /// <summary>
    /// Builds destinationFolder/jobTag/timestamp, where the timestamp is fileStart as day, month,
    /// four-digit year, underscore, hour, minute and second. Once backupPath is set, that cached
    /// value wins, so a later change to fileStart has no effect until backupPath is cleared.
    /// </summary>
    public string BuildBackupPath()
    {

        // Returning the cached path keeps every caller on the same folder for the whole run.
        if (backupPath != null && backupPath.Length > 0)
        {
            return backupPath;
        }

        if(destinationFolder == null)
        {
            Logger.alert("destinationFolder IS NULL");
        }

        if (jobTag == null)
        {
            Logger.alert("jobTag IS NULL");
        }

        // A null part only triggers an alert. The string concatenation still runs and treats null
        // as empty.
        return destinationFolder + Path.DirectorySeparatorChar + jobTag + Path.DirectorySeparatorChar + fileStart.ToString("ddMMyyyy_HHmmss");
    }



    /// <summary>
    /// Any failure to create the folder becomes a VimException with the CREATINGLOCALDIR code,
    /// which ends Run before anything is copied.
    /// </summary>
    private void _makeDirToBackup(string path)
    {

        ConsoleFileLogger.WriteLogLine("Creating Backup Dir");

        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception ex)
        {
            throw new VimException((int)AbortSettings.BackupErrorCode.CREATINGLOCALDIR, ex.Message, true);
        }
    }


    /// <summary>
    /// upSize is compared in kilobytes against the free space of the destination volume. If the
    /// Win32 call throws, or reports zero free bytes, the check is skipped instead of failing.
    /// </summary>
    private void _checkSpaceForBackup(long upSize)
    {
        Int64 driveTotalSpace = 0;
        Int64 driveFreeSpace = 0;
        Int64 driveAvailableBytes = 0;

        try
        {
            GetDiskFreeSpaceExA(ref destinationFolder, ref driveAvailableBytes, ref driveTotalSpace, ref driveFreeSpace);
        }
        catch (Exception)
        {
            return;
        }

        // Zero is treated as "unknown", so a failed call that leaves the counters at 0 never
        // blocks the backup.
        if (driveFreeSpace == 0)
            return;

        // Example: 10,737,418,240 free bytes is 10,485,760 KB, so an upSize of 12,000,000 throws
        // error 10 and an upSize of 9,000,000 passes.
        if (upSize > driveFreeSpace / 1024.0)
        {
            Logger.alert("NOT ENOUGHT SPACE FREE. NEEDED: " + upSize.ToString() + " ; AVAILABLE: " + (driveFreeSpace / 1024.0).ToString() + " KB");
            throw new VimException(10, "Not enough free space for the backup", true);
        }

    }


    /// <summary>
    /// Splits the VM's backup folders into those holding the journal jobTag.xml and those without
    /// it. It deletes the oldest journaled folders beyond backupPool, every folder without a
    /// journal, and every skipped path. Each deletion error is ignored.
    /// </summary>
    private void RemoveDailyWeekly()
    {
        ConsoleFileLogger.WriteLogLine("Removing old backups, keeping " + backupPool.ToString());

        ArrayList dayBack = new ArrayList();
        ArrayList weeklyBack = new ArrayList();

        // Throws if destinationFolder/jobTag does not exist. Run calls this only at the end, after
        // the backup folder was created.
        string[] dirs = Directory.GetDirectories(destinationFolder + Path.DirectorySeparatorChar + jobTag, "*");

        foreach (string dir in dirs)
        {
            // The journal is saved only at the end of Run, so a folder from a run that failed
            // before saving lands in the delete list.
            if (Directory.GetFiles(dir, jobTag + ".xml").Length != 0)
            {
                dayBack.Add(dir);
            }
            else
            {
                weeklyBack.Add(dir);
            }
        }

        // oldest first: the folder names are ddMMyyyy_HHmmss, compared as yyyyMMdd_HHmmss
        Func<object, string> dated = dir => Regex.Replace((string)dir, "(..)(..)(....)(_......)$", "$3$2$1$4");
        // Oldest first. The regex moves the trailing ddMMyyyy_HHmmss into yyyyMMdd_HHmmss so an
        // ordinal compare is chronological. A name that does not end in that pattern is compared
        // unchanged.
        dayBack.Sort(Comparer<object>.Create((x, y) => string.CompareOrdinal(dated(x), dated(y))));

        if (dayBack.Count > backupPool)
        {
            // Deletes the Count - backupPool oldest entries. Example: 7 folders with backupPool 5
            // deletes indices 0 and 1 and keeps the 5 newest.
            for (int i = 0; i <= dayBack.Count - 1 - backupPool; i++)
            {
                try
                {
                    FSHelper.SafeDeleteDirectory(Convert.ToString(dayBack[i]), true);
                }
                catch (Exception)
                {
                }
            }
        }

        // Every folder without a journal is deleted, whatever its age.
        foreach (object dir in weeklyBack)
        {
            try
            {
                FSHelper.SafeDeleteDirectory(Convert.ToString(dir), true);
            }
            catch (Exception)
            {
            }
        }

        // Paths collected by the chain resolver are removed only after a successful run reaches
        // this point.
        foreach (string dir in skippedPaths)
        {
            try
            {
                FSHelper.SafeDeleteDirectory(dir, true);
            }
            catch (Exception)
            {
            }
        }
    }


    /// <summary>
    /// Sends a reconfigure task that sets change tracking on or off and waits until the task
    /// finishes, so the next step sees the new setting.
    /// </summary>
    private void ReconfigureChangeTracking(bool enabled)
    {
        VirtualMachineConfigSpec spec = new VirtualMachineConfigSpec();
        spec.changeTrackingEnabled = enabled;
        // The Specified flag must be true, or the generated proxy leaves changeTrackingEnabled out
        // of the request and the VM is not changed.
        spec.changeTrackingEnabledSpecified = true;
        ManagedObjectReference task = AppConfig.ServiceContext.ServiceClient.GetService().ReconfigVM_Task(targetVm.GetReference(), spec);
        AppConfig.ServiceContext.TaskWaiter.WaitForTask(task);
    }


    /// <summary>
    /// Reloads the snapshot list first so the removal works on the current tree, then removes only
    /// the snapshot named for this run.
    /// </summary>
    private void RemoveBackupSnapshot(string snapshotTag)
    {
        targetVm.LoadSnapshots();
        // The per-run tag keeps this name unique, so snapshots from other runs or tools are not
        // touched here.
        targetVm.RemoveSnapshotsNamed("Uranium_Backup" + snapshotTag);
    }


    /// <summary>
    /// Runs one backup from start to finish and throws VimException or the abort and failure
    /// exceptions on error. The order matters: the snapshot is taken after the configuration files
    /// are copied and before disks are read. Change IDs are taken from that snapshot, and the
    /// snapshot is removed before the journal is saved and old folders are pruned.
    /// </summary>
    public void Run()
    {
        BackupIniConfiguration dirtyDestinationStruct = new BackupIniConfiguration();
        fileStart = DateTime.Now;
        statusText = "Running";

        // A foreground thread, so the process stays alive until ThreadWorker.Work returns, even if
        // Run throws.
        Thread worker = new Thread(new ThreadStart(ThreadWorker.Work));
        worker.IsBackground = false;
        worker.Start();

        string inventoryPath = string.Empty;
        // Fixes the folder from fileStart just set. Later BuildBackupPath calls return this value
        // until backupPath is cleared.
        backupPath = BuildBackupPath();
        string[] diskFiles = null;
        ThinDiskInfo[] thinInfo = null;
        bool isFull = true;
        // The first 8 characters of a new GUID give a per-run suffix, so the backup snapshot is
        // named Uranium_Backup_ followed by 8 hex digits.
        string snapshotTag = "_" + Guid.NewGuid().ToString().Substring(0, 8);

        ConsoleFileLogger.WriteLogLine("Making backup of " + jobTag + " to " + backupPath);

        ServiceContext context = null;
        // The VM is looked up by the job tag as an inventory path. targetVm set by the caller is
        // overwritten here.
        targetVm = new VirtualMachine(jobTag, VimObjectLocator.FindObjectByPath(jobTag, ref context, true, false));
        context = null;
        ConsoleFileLogger.WriteLogLine("Virtual machine: " + targetVm.FetchName(ref context).Replace("\"", string.Empty));

        context = null;
        // Power state code 1 is rejected with the SUSPENDED error before anything is changed on
        // the VM.
        if (targetVm.GetPowerStateCode(ref context) == 1)
        {
            throw new VimException((int)AbortSettings.BackupErrorCode.SUSPENDED, jobTag, true);
        }

        inventoryPath = VimObjectLocator.GetInventoryPath(targetVm.GetReference());

        // Stops the guest before snapshots are touched, so the copy is taken from a stopped VM.
        if (cleanBeforeBackup)
        {
            targetVm.ShutdownGuestOrPowerOff();
        }

        // Clears snapshots left by earlier runs, which share the Uranium_Backup prefix, so the
        // snapshot taken later in this run is the only one with that prefix.
        if (useLock)
        {
            targetVm.LoadSnapshots();
            targetVm.RemoveOldSnapshotsByPrefix("Uranium_Backup");
            Logger.message("Old backup snapshots removed");
        }

        // The non-short-circuit | evaluates both sides, and either one switches on the tracking
        // checks.
        if (useChangeTracking | keepCount > 0)
        {
            if (!targetVm.IsChangeTrackingSupported())
            {
                throw new VimException((int)AbortSettings.BackupErrorCode.REQUIREDCBT, string.Empty, true);
            }

            // Tracking can be switched on only while the VM has no snapshots, so an existing
            // snapshot ends the run with SNAPSHOT_PRESENT.
            if (!targetVm.IsChangeTrackingEnabled())
            {
                if (targetVm.HasSnapshots())
                {
                    throw new VimException((int)AbortSettings.BackupErrorCode.SNAPSHOT_PRESENT, string.Empty, true);
                }
                ReconfigureChangeTracking(true);
            }

            // With power state code 2, each toggle is followed by creating and at once removing a
            // temporary snapshot. In any other state the off and on reconfigurations are done
            // alone.
            if (resetChangeTracking)
            {
                context = null;
                if (targetVm.GetPowerStateCode(ref context) == 2)
                {
                    ReconfigureChangeTracking(false);
                    targetVm.CreateSnapshot("Uranium_ResetTracking", "Uranium Backup temporary snapshot", false, reportProgress);
                    targetVm.RemoveSnapshotsNamed("Uranium_ResetTracking");
                    ReconfigureChangeTracking(true);
                    targetVm.CreateSnapshot("Uranium_EnableTracking", "Uranium Backup temporary snapshot", false, reportProgress);
                    targetVm.RemoveSnapshotsNamed("Uranium_EnableTracking");
                }
                else
                {
                    ReconfigureChangeTracking(false);
                    ReconfigureChangeTracking(true);
                }
            }
        }

        // Only the first character of the API version string is read. Example: "6.0" gives 6,
        // which passes, and the storage refresh is followed by a one-second pause.
        if (char.GetNumericValue(AppConfig.ServiceContext.ServiceClient.GetServiceContent().about.apiVersion[0]) >= 4)
        {
            AppConfig.ServiceContext.ServiceClient.GetService().RefreshStorageInfo(targetVm.GetReference());
            Thread.Sleep(1000);
        }

        string[] vmFiles;
        // The same version test picks the file list: ListFileNames for version 4 or above,
        // otherwise the snapshot file paths.
        if (char.GetNumericValue(AppConfig.ServiceContext.ServiceClient.GetServiceContent().about.apiVersion[0]) >= 4)
        {
            vmFiles = targetVm.ListFileNames(useChangeTracking);
        }
        else
        {
            vmFiles = targetVm.GetSnapshotFilePaths();
        }

        // GetDiskDetails returns ThinDiskInfo[] when its flag is true and string[] when false, so
        // only one of thinInfo and diskFiles is non-null after this.
        if (useChangeTracking)
        {
            context = null;
            thinInfo = (ThinDiskInfo[])targetVm.GetDiskDetails(devices, true, ref context);
        }
        else
        {
            context = null;
            diskFiles = (string[])targetVm.GetDiskDetails(devices, false, ref context);
        }

        if (keepCount > 0 & !resetChangeTracking)
        {
            BackupJob2 chain = new BackupJob2();
            chain.MinimumChainLength = keepCount;
            chain.BaseFolder = destinationFolder;
            chain.ResultPath = backupPath;
            chain.RunDate = fileStart;
            chain.SkippedPaths = skippedPaths;
            chain.IsPending = isFull;
            chain.Disks = thinInfo;
            chain.VmName = jobTag;

            // ResolveIncremental's result is converted to bool. True marks the run as full.
            // Because backupPath is already set, BuildBackupPath returns the same path here.
            if (Convert.ToBoolean(chain.ResolveIncremental()))
            {
                isFull = true;
                backupPath = BuildBackupPath();
            }

            destinationFolder = chain.BaseFolder;
            backupPath = chain.ResultPath;
            fileStart = chain.RunDate;
            skippedPaths = chain.SkippedPaths;
            isFull = chain.IsPending;
            thinInfo = chain.Disks;
            jobTag = chain.VmName;

            // STATUS 202 is written to the console log whenever the chain reported folders to
            // skip.
            if (skippedPaths.Count > 0)
            {
                ConsoleFileLogger.WriteLogLine("STATUS 202");
            }
        }

        // A tracking reset invalidates previous change IDs, so the run must be full.
        if (resetChangeTracking)
        {
            isFull = true;
        }

        Logger.message("Backup folder: " + backupPath);
        _makeDirToBackup(backupPath);

        // The space check before copying uses the VM's total capacity and runs only for
        // non-tracking, non-full runs. The tracking path checks each disk's byte count later.
        if (!useChangeTracking && !fullBackup)
        {
            _checkSpaceForBackup(targetVm.GetTotalCapacity());
        }

        Logger.message("Copying virtual machine configuration files");
        // Configuration files are copied before the snapshot exists, and each one is then recorded
        // in the journal with the inventory path.
        UploadBatch.UploadFiles(vmFiles, backupPath, inventoryPath, fullBackup, false);

        foreach (string vmFile in vmFiles)
        {
            journal.AddEntry(vmFile, inventoryPath);
        }

        // The snapshot name carries this run's tag, which the cleanup code uses to remove exactly
        // this snapshot.
        if (useLock)
        {
            Logger.message("Creating backup snapshot");
            targetVm.CreateSnapshot("Uranium_Backup" + snapshotTag, "Uranium Backup snapshot", false, reportProgress);
        }

        string snapshotId = string.Empty;
        // The last entry of Snapshots is recorded. If a disk later fails to open, its reference
        // value is looked up again to tell whether the snapshot was removed meanwhile. With no
        // snapshots it stays empty.
        if (targetVm.Snapshots.Count > 0)
        {
            snapshotId = ((SnapshotInfo)targetVm.Snapshots[targetVm.Snapshots.Count - 1]).snapshotReference.Value;
        }

        // Change-tracking path: change IDs are read from the latest snapshot, disks are streamed
        // through ESXiClass, and the connection and snapshot are cleaned up on every failure.
        if (useChangeTracking | keepCount > 0)
        {
            dirtyDestinationStruct.bckType = BackupIniConfiguration.BackupType.snap;
            // Requires at least one entry in Snapshots. The disk queries below are made against
            // this snapshot.
            SnapshotInfo latestSnapShot = (SnapshotInfo)targetVm.Snapshots[targetVm.Snapshots.Count - 1];

            // Walks the hardware of the snapshot, not of the running VM, so the change IDs found
            // are those frozen in the snapshot.
            foreach (VirtualDevice device in (IEnumerable)AppConfig.ServiceContext.TaskWaiter.GetProperty(latestSnapShot.GetSnapshotReference(), "config.hardware.device"))
            {
                if (!(device is VirtualDisk))
                {
                    continue;
                }

                object backingInfo = null;

                // The backing is kept only when it is one of the seven disk backing types below.
                // Any other backing leaves backingInfo null and the disk is skipped.
                if (device.backing is VirtualDiskFlatVer2BackingInfo)
                {
                    Logger.message("ver2  activated");
                    backingInfo = new VirtualDiskFlatVer2BackingInfo();
                    backingInfo = device.backing;
                }

                if (device.backing is VirtualDiskFlatVer1BackingInfo)
                {
                    Logger.message("ver1 activated ");

                    backingInfo = new VirtualDiskFlatVer1BackingInfo();
                    backingInfo = device.backing;
                }

                if (device.backing is VirtualDiskPartitionedRawDiskVer2BackingInfo)
                {
                    Logger.message("raw activated");

                    backingInfo = new VirtualDiskPartitionedRawDiskVer2BackingInfo();
                    backingInfo = device.backing;

                }

                if (device.backing is VirtualDiskRawDiskMappingVer1BackingInfo)
                {
                    Logger.message("RDM activated");

                    backingInfo = new VirtualDiskRawDiskMappingVer1BackingInfo();
                    backingInfo = device.backing;

                }

                if (device.backing is VirtualDiskRawDiskVer2BackingInfo)
                {
                    Logger.message("rawdev activated");

                    backingInfo = new VirtualDiskRawDiskVer2BackingInfo();
                    backingInfo = device.backing;

                }

                if (device.backing is VirtualDiskSparseVer1BackingInfo)
                {
                    Logger.message("sparsever1 activated");

                    backingInfo = new VirtualDiskSparseVer1BackingInfo();
                    backingInfo = device.backing;

                }

                if (device.backing is VirtualDiskSparseVer2BackingInfo)
                {
                    Logger.message("sparsever2 activated");

                    backingInfo = new VirtualDiskSparseVer2BackingInfo();
                    backingInfo = device.backing;

                }

                // Reflection is used because the backing types share no common type exposing
                // changeId, parent and fileName. If a property is missing, GetProperty returns
                // null and the call throws, which the catch logs as "Not a VM Disk".
                try
                {
                    Logger.message("get into VM disk set conditional");

                    if (backingInfo != null)
                    {
                        Logger.message("If not null or nothing");

                        // The change ID is read from the top backing, the one belonging to the
                        // snapshot, before walking to the parent.
                        string snapshotChangeId = Convert.ToString(backingInfo.GetType().GetProperty("changeId").GetValue(backingInfo, null));

                        // Follows parent links to the base disk, whose fileName is the same in
                        // every snapshot layer.
                        while (backingInfo.GetType().GetProperty("parent").GetValue(backingInfo, null) != null)
                        {
                            Logger.message("Disk has parent.");
                            backingInfo = backingInfo.GetType().GetProperty("parent").GetValue(backingInfo, null);
                        }

                        // The base file name is hashed the same way as ThinDiskInfo.hash, so a
                        // snapshot disk can be matched to its source disk.
                        string vmdkFileHash = HashHelper.EncryptMD5standardPelnorix(Convert.ToString(backingInfo.GetType().GetProperty("fileName").GetValue(backingInfo, null)), false);

                        Logger.message("Trying to find parent " + vmdkFileHash);

                        // Every matching source disk gets the snapshot's change ID. A disk with no
                        // match keeps the change ID it already had.
                        foreach (ThinDiskInfo sourceDiskInfo in thinInfo)
                        {
                            Logger.message("GOT Harmony info " + sourceDiskInfo.hash);

                            if (sourceDiskInfo.hash == vmdkFileHash)
                            {
                                Logger.message("HARMONY RETURNED" + sourceDiskInfo.changeId);
                                Logger.message("Setting up changeID to original" + snapshotChangeId);
                                sourceDiskInfo.changeId = snapshotChangeId;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.error("Not a VM Disk" + device.backing.GetType().Name + " Because" + ex.Message);
                }
            }

            Logger.message("Connecting to the disks");
            // The connection object is created before the thumbprint step, so the failure paths
            // below can close it.
            myVMware = new ESXiClass();

            string sslThumbprint = string.Empty;
            // Only in NBD mode, the host's TLS certificate thumbprint is fetched with a plain
            // HTTPS request and passed to InitializeConnection. It is formatted into
            // colon-separated pairs, so "AB12CD" becomes "AB:12:CD". In other modes the thumbprint
            // stays empty.
            if (VDDKStatic.version == VDDKStatic.VDDKVersion.NBD)
            {
                try
                {
                    HttpWebRequest webRequest;
                    // Proxy is turned off so the certificate read belongs to the host itself.
                    webRequest = (HttpWebRequest)WebRequest.Create("https://" + host);
                    webRequest.Proxy = null;
                    HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                    webResponse.Close();

                    X509Certificate aCert;
                    X509Certificate2 trCert;
                    // ServicePoint keeps the certificate of the last connection, so it is readable
                    // after the response is closed.
                    aCert = webRequest.ServicePoint.Certificate;
                    //Convert the system certificate to a X509Certificate2
                    trCert = new X509Certificate2(aCert);
                    //Get the thumbprint for the certificate from that destination.
                    sslThumbprint = trCert.Thumbprint;
                }
                catch (Exception ex)
                {
                    Logger.error("!!!!!!!! BROKEN SSL CONNECTION !!!!!!!" + ex.Message);
                    myVMware.CloseConnection(true);
                    if (useLock)
                    {
                        RemoveBackupSnapshot(snapshotTag);
                    }
                    throw new VimException((int)AbortSettings.BackupErrorCode.VDDK_ERROR, "Can not initiate SSL connectios with vCenter" + ex.Message, true);
                }

                // Format the sslThumbprint
                sslThumbprint = Regex.Replace(sslThumbprint, "(.{2})", "$1:").TrimEnd(':');
            }

            // Any failure while connecting closes the connection, removes this run's snapshot when
            // locking is on, and is rethrown as a VDDK_ERROR VimException.
            try
            {
                Logger.message("Connecting to VClient");
                // The snapshot reference value is normalised into "snapshot-N" form by counting
                // its hyphens. An unrecognised shape becomes null and is passed on as null.
                string snapshotMoRef = latestSnapShot.GetSnapshotReference().Value;

                switch (CountChar(snapshotMoRef, '-'))
                {
                    // A bare number such as "42" becomes "snapshot-42". Any other hyphen-free
                    // value becomes null.
                    case 0:
                        int snapshotNumber;
                        if (int.TryParse(snapshotMoRef, out snapshotNumber))
                        {
                            snapshotMoRef = "snapshot-" + snapshotMoRef;
                        }
                        else
                        {
                            snapshotMoRef = null;
                        }
                        break;

                    // With one hyphen the value is kept only if it already starts with
                    // "snapshot-".
                    case 1:
                        if (!snapshotMoRef.StartsWith("snapshot-"))
                        {
                            snapshotMoRef = null;
                        }
                        break;

                    // With two hyphens everything up to the first hyphen is dropped. Example:
                    // "host-snapshot-42" has its first hyphen at index 4 and becomes
                    // "snapshot-42".
                    case 2:
                        if (snapshotMoRef.Contains("snapshot-"))
                        {
                            snapshotMoRef = snapshotMoRef.Substring(snapshotMoRef.IndexOf("-") + 1);
                        }
                        else
                        {
                            snapshotMoRef = null;
                        }
                        break;

                    // Three or more hyphens are not recognised.
                    default:
                        snapshotMoRef = null;
                        break;
                }

                // Opens the disk connection for this VM and normalised snapshot with the job's
                // credentials and host. The thumbprint is empty unless NBD mode set it.
                myVMware.InitializeConnection(targetVm.MoRef.Value, snapshotMoRef, userName, password,
                    host, true, 1, 0, sslThumbprint, string.Empty, string.Empty, string.Empty);
            }
            catch (Exception ex)
            {
                Logger.error("Can not connect with vSphere " + ex.Message);
                myVMware.CloseConnection(true);
                if (useLock)
                {
                    RemoveBackupSnapshot(snapshotTag);
                }
                throw new VimException((int)AbortSettings.BackupErrorCode.VDDK_ERROR, ex.Message, true);
            }

            // Subscribed only after the connection works, so progress and abort handling are
            // active for all disk operations below.
            myVMware.ClassEvent += new EventHandler<ClassEventArgs>(_myVMware_classEvent);

            try
            {
                // firstPass stays true until a change query succeeds. It decides whether a failed
                // Changed query aborts the job or falls back.
                bool firstPass = true;
                bool retry = false;
                // completedDisk holds the last disk finished in the current pass. A restart uses
                // it to leave that disk out.
                ThinDiskInfo completedDisk = null;

                // Each pass reads the disks in thinInfo in order. A failed query sets retry and
                // restartPass, leaves the inner loops, and starts a new pass with the new phase.
                do
                {
                    bool restartPass = false;

                    // Only the disk recorded last in completedDisk is dropped, by comparing hash
                    // codes. The phase goes back to Changed for the disks that remain.
                    if (completedDisk != null)
                    {
                        List<ThinDiskInfo> remaining = new List<ThinDiskInfo>();
                        foreach (ThinDiskInfo info in thinInfo)
                        {
                            if (info.GetHashCode() != completedDisk.GetHashCode())
                            {
                                remaining.Add(info);
                            }
                        }
                        thinInfo = remaining.ToArray();
                        phase = DiskPhase.Changed;
                        completedDisk = null;
                    }

                    // A fallback to allocated areas after the first pass starts a new full chain,
                    // so the folder is rebuilt from fileStart. Clearing backupPath first stops
                    // BuildBackupPath from returning the cached value.
                    if (phase == DiskPhase.AllocatedAreas & !firstPass)
                    {
                        Logger.message("Switching to a new full backup chain");
                        string oldBackupPath = backupPath;
                        backupPath = string.Empty;
                        Logger.message("Building the new backup folder");
                        backupPath = BuildBackupPath();
                        // The folder is moved only when the rebuilt path differs, so files written
                        // so far follow the new path.
                        if (oldBackupPath != backupPath)
                        {
                            Logger.message("Moving " + oldBackupPath + " to " + backupPath);
                            Directory.Move(oldBackupPath, backupPath);
                        }
                    }

                    // Per disk: open it, collect areas for the phase, fill the disk description,
                    // check space, copy, consolidate and verify the output size.
                    foreach (ThinDiskInfo disk in thinInfo)
                    {
                        IntPtr diskHandle = IntPtr.Zero;
                        DiskChangeInfo changeInfo = null;
                        long offset = 0;
                        long diskSize = 0;

                        try
                        {
                            Logger.message("Disk name: " + disk.diskName);
                            Logger.message("Disk path: " + disk.path);
                            Logger.message("Disk file: " + disk.fileName);
                            // The local target is the backup folder plus the part of the datastore
                            // path after the last "/". The hash names the output file checked
                            // later.
                            diskHandle = myVMware.InitDisk(disk.path, Path.Combine(backupPath, disk.path.Substring(disk.path.LastIndexOf("/") + 1)), Operation.Backup, disk.hash, true);
                            Logger.message("Disk opened");
                            diskSize = myVMware.GetDiskSize(diskHandle);
                            diskBytes = 0;
                        }
                        catch (Exception ex)
                        {
                            // On failure an abort wins first. Next comes a check for unsupported
                            // characters in the disk, VM and folder names, then a check whether
                            // the backup snapshot still exists. Only with the snapshot present is
                            // the original exception rethrown.
                            if (AbortSettings.Enabled)
                            {
                                throw new ConfigurationFailureException();
                            }

                            // The non-short-circuit | runs all three checks. Any name with a
                            // character outside IsValidName's set gives the generic
                            // unsupported-characters error.
                            if (!IsValidName(disk.path) | !IsValidName(jobTag) | !IsValidName(backupPath))
                            {
                                string invalidNameMessage = "The disk, virtual machine or folder name contains characters that are not supported";
                                Logger.error("Cannot open the disk: " + ex.Message);
                                throw new Exception(invalidNameMessage);
                            }

                            // The snapshot list is reloaded so a snapshot removed during the
                            // backup is detected.
                            targetVm.LoadSnapshots();
                            bool snapshotFound = false;
                            foreach (SnapshotInfo snapshot in targetVm.Snapshots)
                            {
                                if (snapshot.snapshotReference.Value == snapshotId)
                                {
                                    snapshotFound = true;
                                }
                            }

                            // If the snapshot is present, the cause is logged and the original
                            // exception rethrown. If it is missing, the list of snapshots found is
                            // logged and a specific error is thrown.
                            if (snapshotFound)
                            {
                                Logger.error("Cannot open the disk: " + ex.Message);
                            }
                            else
                            {
                                string missingSnapshotMessage = "The backup snapshot was removed during the backup";
                                string snapshotList = string.Empty;
                                foreach (SnapshotInfo snapshot in targetVm.Snapshots)
                                {
                                    snapshotList = snapshotList + snapshot.snapshotReference.Value + ", ";
                                }
                                Logger.error(missingSnapshotMessage + " Expected: " + snapshotId + " Found: " + snapshotList);
                                throw new Exception(missingSnapshotMessage);
                            }
                            throw;
                        }

                        // Resets the sector count kept by ESXiClass before this disk's areas are
                        // added.
                        myVMware.InitializeSectorsCount();

                        // Pages through the disk. Each query answers from offset and reports the
                        // range it covered, and offset moves to its end until it reaches diskSize.
                        // Example: diskSize 1000, a first answer of start 0 and length 400, then
                        // start 400 and length 600, ends at offset 1000 after two rounds.
                        do
                        {
                            Logger.message("Reading changed disk areas");
                            BackupConfiguration config = new BackupConfiguration();

                            // The switch fills config.changedAreas for the current phase. A query
                            // failure sets the next phase, closes the disk handle and sets
                            // restartPass.
                            switch (phase)
                            {
                                // One area covers the whole disk. The "*" old change ID means the
                                // next backup cannot build on this one, and the page loop is left
                                // right after the areas are registered.
                                case DiskPhase.WholeDisk:
                                    Logger.message("Reading the whole disk");
                                    config.changedAreas.Add(new ChangedArea(0, diskSize));
                                    if (!firstPass)
                                    {
                                        isFull = true;
                                    }
                                    disk.oldChangeId = "*";
                                    retry = false;
                                    break;

                                // After this point any successful query clears retry, so this pass
                                // is the last unless another query fails.
                                case DiskPhase.AllocatedAreas:
                                    try
                                    {
                                        Logger.message("Reading allocated disk areas");
                                        Logger.message("Disk " + disk.diskName + " path " + disk.path + " full " + Convert.ToString(isFull) + " changeId " + disk.changeId + " old changeId " + disk.oldChangeId);
                                        // Uses the "*" change ID, so the answer does not depend on
                                        // any earlier backup.
                                        changeInfo = QueryChangedAreas(targetVm.GetReference(), latestSnapShot.snapshotReference, disk.key, offset, "*");
                                        disk.oldChangeId = "*";
                                        retry = false;
                                        ConsoleFileLogger.WriteLogLine("STATUS 204 - " + config.diskFileName);
                                    }
                                    catch (Exception ex)
                                    {
                                        // If the allocated-area query also fails, the next pass
                                        // copies whole disks.
                                        Logger.alert("Cannot query the changed areas: " + ex.Message);
                                        retry = true;
                                        phase = DiskPhase.WholeDisk;
                                        myVMware.CloseDisk(diskHandle);
                                        restartPass = true;
                                    }

                                    if (restartPass)
                                    {
                                        break;
                                    }

                                    // A null changedArea adds no areas, yet the range it reports
                                    // still moves the offset forward.
                                    if (changeInfo.changedArea != null)
                                    {
                                        foreach (DiskChangeExtent extent in changeInfo.changedArea)
                                        {
                                            config.changedAreas.Add(new ChangedArea(extent.start, extent.length));
                                        }
                                    }
                                    // Areas from a fallback after the first pass are recorded as a
                                    // full backup.
                                    if (!firstPass)
                                    {
                                        isFull = true;
                                    }
                                    break;

                                // Incremental read: uses the disk's old change ID, or "*" when the
                                // run is full.
                                case DiskPhase.Changed:
                                    try
                                    {
                                        Logger.message("Reading changed disk areas since the last backup");
                                        Logger.message("Disk " + disk.diskName + " path " + disk.path + " full " + Convert.ToString(isFull) + " changeId " + disk.changeId + " old changeId " + disk.oldChangeId);
                                        // Example: with isFull false and oldChangeId "52
                                        // ab.../12", only areas written since that ID are
                                        // returned.
                                        changeInfo = QueryChangedAreas(targetVm.GetReference(), latestSnapShot.snapshotReference, disk.key, offset, isFull ? "*" : disk.oldChangeId);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.alert("Cannot query the changed areas: " + ex.Message);
                                        retry = true;
                                        // A failure falls back to allocated areas when the VM has
                                        // more than one snapshot or tracking is being reset.
                                        // Otherwise it falls back only after the first pass; on
                                        // the first pass it ends the job through
                                        // ApplicationFailure.
                                        if (targetVm.Snapshots.Count > 1 | resetChangeTracking)
                                        {
                                            phase = DiskPhase.AllocatedAreas;
                                        }
                                        else
                                        {
                                            if (firstPass)
                                            {
                                                phase = DiskPhase.Failed;
                                                throw new ApplicationFailure();
                                            }
                                            phase = DiskPhase.AllocatedAreas;
                                        }
                                        myVMware.CloseDisk(diskHandle);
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
                                            config.changedAreas.Add(new ChangedArea(extent.start, extent.length));
                                        }
                                    }
                                    break;

                                case DiskPhase.Failed:
                                    throw new ApplicationFailure();
                            }

                            if (restartPass)
                            {
                                break;
                            }

                            // A successful query marks the end of the first pass, so later
                            // failures fall back instead of aborting.
                            firstPass = false;

                            if (disk.path == null)
                            {
                                Logger.alert("disk path IS NULL");
                            }
                            config.path = disk.path;
                            if (disk.hash == null)
                            {
                                Logger.alert("disk hash IS NULL");
                            }
                            config.diskHash = disk.hash;
                            if (disk.diskName == null)
                            {
                                Logger.alert("disk name IS NULL");
                            }
                            config.diskFileName = disk.diskName;
                            if (disk.oldChangeId == null)
                            {
                                Logger.alert("old changeId IS NULL");
                            }
                            config.oldChangeId = disk.oldChangeId;
                            if (disk.changeId == null)
                            {
                                Logger.alert("changeId IS NULL");
                            }
                            config.changeId = disk.changeId;
                            config.capacity = diskSize;
                            // Full or incremental comes from isFull, which the chain resolver, a
                            // tracking reset or a fallback may have set.
                            config.type = isFull ? BackupType.Full : BackupType.Incremental;
                            config.uuid = disk.uuid;

                            if (targetVm == null)
                            {
                                Logger.alert("targetVm IS NULL");
                            }

                            // Probes the live VM's device list. If the probe fails or returns
                            // null, the service session is dropped, with errors ignored, and
                            // reconnected before the list is read again.
                            try
                            {
                                object hardware = AppConfig.ServiceContext.TaskWaiter.GetProperty(targetVm.GetReference(), "config.hardware.device");
                                if (hardware == null)
                                {
                                    throw new Exception("No virtual machine devices");
                                }
                            }
                            catch (Exception)
                            {
                                try
                                {
                                    AppConfig.ServiceContext.ServiceClient.Disconnect();
                                }
                                catch (Exception)
                                {
                                }
                                AppConfig.ServiceContext.ServiceClient.Connect();
                            }

                            // Looks up the live device with the same key as this disk to record
                            // its controller key, device key, unit number and provisioning.
                            foreach (VirtualDevice vmDevice in (IEnumerable)AppConfig.ServiceContext.TaskWaiter.GetProperty(targetVm.GetReference(), "config.hardware.device"))
                            {
                                if (!(vmDevice is VirtualDisk))
                                {
                                    continue;
                                }

                                VirtualDisk virtualDisk = (VirtualDisk)vmDevice;

                                // Devices are matched by key, not by name or path.
                                if (virtualDisk.key != disk.key)
                                {
                                    continue;
                                }

                                if (disk.unitNumber == null)
                                {
                                    Logger.alert("disk unitNumber IS NULL");
                                }

                                Logger.message("Disk " + disk.key.ToString() + "/" + disk.unitNumber + " device " + virtualDisk.key.ToString() + "/" + virtualDisk.unitNumber.ToString());

                                config.controllerKey = virtualDisk.controllerKey;
                                config.deviceKey = virtualDisk.key;
                                config.unitNumber = virtualDisk.unitNumber;

                                if (virtualDisk.backing == null)
                                {
                                    Logger.message("Device " + (vmDevice.deviceInfo != null && vmDevice.deviceInfo.label != null ? vmDevice.deviceInfo.label : "unknown") + " has no backing");
                                }

                                // Only a FlatVer2 backing reports its own thin flag. Every other
                                // backing, or a missing one, is recorded as thin provisioned.
                                if (virtualDisk.backing != null && virtualDisk.backing is VirtualDiskFlatVer2BackingInfo)
                                {
                                    VirtualDiskFlatVer2BackingInfo flatBacking = (VirtualDiskFlatVer2BackingInfo)virtualDisk.backing;
                                    config.thinProvisioned = flatBacking.thinProvisioned;
                                }
                                else
                                {
                                    if (virtualDisk.backing == null)
                                    {
                                        Logger.message("No backing, the disk is handled as thin provisioned");
                                    }
                                    config.thinProvisioned = true;
                                }

                                // Starts as Unknown and is set only when one of the five
                                // controller types below has the disk's controller key.
                                config.controller = ControllerType.Unknown;

                                // Scans the device list again for the controller that owns this
                                // disk and takes its type and bus number.
                                foreach (VirtualDevice controller in (IEnumerable)AppConfig.ServiceContext.TaskWaiter.GetProperty(targetVm.GetReference(), "config.hardware.device"))
                                {
                                    if (controller is VirtualIDEController)
                                    {
                                        Logger.message("IDE controller");
                                        VirtualIDEController ideController = (VirtualIDEController)controller;
                                        if (ideController.key == virtualDisk.controllerKey)
                                        {
                                            config.controller = ControllerType.Ide;
                                            config.busNumber = ideController.busNumber;
                                        }
                                    }

                                    if (controller is VirtualBusLogicController)
                                    {
                                        Logger.message("BusLogic controller");
                                        VirtualBusLogicController busLogicController = (VirtualBusLogicController)controller;
                                        if (busLogicController.key == virtualDisk.controllerKey)
                                        {
                                            config.controller = ControllerType.BusLogic;
                                            config.busNumber = busLogicController.busNumber;
                                        }
                                    }

                                    if (controller is VirtualLsiLogicController)
                                    {
                                        Logger.message("LsiLogic controller");
                                        VirtualLsiLogicController lsiLogicController = (VirtualLsiLogicController)controller;
                                        if (lsiLogicController.key == virtualDisk.controllerKey)
                                        {
                                            config.controller = ControllerType.LsiLogic;
                                            config.busNumber = lsiLogicController.busNumber;
                                        }
                                    }

                                    if (controller is VirtualLsiLogicSASController)
                                    {
                                        Logger.message("LsiLogic SAS controller");
                                        VirtualLsiLogicSASController sasController = (VirtualLsiLogicSASController)controller;
                                        if (sasController.key == virtualDisk.controllerKey)
                                        {
                                            config.controller = ControllerType.LsiLogicSas;
                                            config.busNumber = sasController.busNumber;
                                        }
                                    }

                                    if (controller is ParaVirtualSCSIController)
                                    {
                                        Logger.message("ParaVirtual controller");
                                        ParaVirtualSCSIController paraVirtualController = (ParaVirtualSCSIController)controller;
                                        if (paraVirtualController.key == virtualDisk.controllerKey)
                                        {
                                            config.controller = ControllerType.ParaVirtual;
                                            config.busNumber = paraVirtualController.busNumber;
                                        }
                                    }
                                }

                                // An unmatched controller is only an alert. The backup goes on
                                // with Unknown.
                                if (config.controller == ControllerType.Unknown)
                                {
                                    Logger.alert("The disk controller was not found");
                                }
                            }

                            // Registers this page of areas with ESXiClass for the open disk. The
                            // byte count returned is what the space check, progress and size check
                            // use.
                            diskBytes = myVMware.AddDiskSectorInfo(config, diskHandle);

                            // A whole-disk read has no paging offsets, so it leaves after one
                            // round with STATUS 203.
                            if (phase == DiskPhase.WholeDisk)
                            {
                                ConsoleFileLogger.WriteLogLine("STATUS 203 - " + config.diskFileName);
                                break;
                            }

                            // changeInfo here is the answer from this round's query. The loop ends
                            // once the reported range reaches the disk size.
                            offset = changeInfo.startOffset + changeInfo.length;
                            Logger.message("Reading the next disk areas");
                        } while (offset < diskSize);

                        // Leaves the disk loop so the outer loop can start the next pass with the
                        // phase set by the failure.
                        if (restartPass)
                        {
                            break;
                        }

                        Logger.message("Checking free space");
                        // Byte count rounded to kilobytes for _checkSpaceForBackup. Example:
                        // 5,000,000 bytes becomes 4,883 KB.
                        _checkSpaceForBackup((long)Math.Round(diskBytes / 1024d));

                        ConsoleFileLogger.WriteLogLine("Disks: " + myVMware.GetDiskCount().ToString() + " - " + disk.path);

                        // The output is named after the disk hash. The same path is used for
                        // progress reporting and the size check.
                        string targetFile = Path.Combine(backupPath, disk.hash + ".vmdk");
                        progressFile = targetFile;
                        ConsoleFileLogger.WriteProgress(targetFile, 0, diskBytes);
                        // From here the event handler writes progress for this file until the copy
                        // returns.
                        progressActive = true;

                        try
                        {
                            Logger.message("Backing up the disk");
                            myVMware.BackupDisk(diskHandle);
                        }
                        catch (Exception ex)
                        {
                            if (AbortSettings.Enabled)
                            {
                                throw new ConfigurationFailureException();
                            }

                            if (!IsValidName(disk.path) | !IsValidName(jobTag) | !IsValidName(backupPath))
                            {
                                string invalidNameMessage = "The disk, virtual machine or folder name contains characters that are not supported";
                                Logger.error("Disk backup failed: " + ex.Message);
                                throw new Exception(invalidNameMessage);
                            }

                            Logger.error("Disk backup failed: " + ex.Message);
                            throw;
                        }

                        // Set only after a successful copy, so the next restart leaves this disk
                        // out.
                        progressActive = false;
                        completedDisk = disk;

                        Logger.message("Consolidating the disk");
                        // Consolidation runs before the size check, so the check sees the finished
                        // file.
                        myVMware.ConsolidateDisk(diskHandle);
                        Logger.message("Disk consolidated");

                        System.IO.FileInfo writtenFile = new System.IO.FileInfo(targetFile);
                        // The written file must be exactly diskBytes long. A mismatch throws and
                        // reaches the generic handler, which reports VDDK_ERROR.
                        if (writtenFile.Length != diskBytes)
                        {
                            Logger.error("Backup file size mismatch. Expected: " + diskBytes.ToString() + " Written: " + writtenFile.Length.ToString());
                            throw new Exception("Backup file size mismatch. Expected: " + diskBytes.ToString() + " Written: " + writtenFile.Length.ToString());
                        }

                        ConsoleFileLogger.WriteProgress(targetFile, diskBytes, diskBytes);
                    }
                } while (retry);
            }
            catch (ConfigurationFailureException)
            {
                // Abort path: closes the disk connection, reconnects the service to remove this
                // run's snapshot, disconnects, and rethrows the abort unchanged.
                Logger.message("Backup aborted");
                try
                {
                    myVMware.CloseConnection(true);
                }
                catch (Exception)
                {
                }

                if (useLock)
                {
                    // The service is reconnected first so snapshot removal can be sent. Errors in
                    // the removal are ignored so the abort is still rethrown.
                    AppConfig.ServiceContext.ServiceClient.Connect();
                    try
                    {
                        RemoveBackupSnapshot(snapshotTag);
                        Logger.message("Backup snapshot removed");
                    }
                    catch (Exception)
                    {
                    }
                    AppConfig.ServiceContext.ServiceClient.Disconnect();
                }
                throw;
            }
            catch (ApplicationFailure)
            {
                // Reached when the first Changed query fails with no fallback. Cleanup matches the
                // abort path, and ApplicationFailure is rethrown.
                Logger.message("Change tracking is not available");
                try
                {
                    myVMware.CloseConnection(true);
                }
                catch (Exception)
                {
                    Logger.message("Cannot close the disk connection");
                }

                if (useLock)
                {
                    AppConfig.ServiceContext.ServiceClient.Connect();
                    try
                    {
                        RemoveBackupSnapshot(snapshotTag);
                        Logger.message("Backup snapshot removed");
                    }
                    catch (Exception)
                    {
                    }
                    AppConfig.ServiceContext.ServiceClient.Disconnect();
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including a VimException from the space check inside the try,
                // is rethrown as a VDDK_ERROR VimException carrying the original message.
                Logger.error("Backup failed: " + ex.Message);
                try
                {
                    myVMware.CloseConnection(true);
                }
                catch (Exception)
                {
                    Logger.message("Cannot close the disk connection");
                }

                if (useLock)
                {
                    AppConfig.ServiceContext.ServiceClient.Connect();
                    try
                    {
                        RemoveBackupSnapshot(snapshotTag);
                        Logger.message("Backup snapshot removed");
                    }
                    catch (Exception)
                    {
                    }
                    AppConfig.ServiceContext.ServiceClient.Disconnect();
                }
                throw new VimException((int)AbortSettings.BackupErrorCode.VDDK_ERROR, ex.Message, true);
            }

            // On success the disk connection is closed. A close error is only logged, because all
            // disks are already written.
            try
            {
                myVMware.CloseConnection(true);
            }
            catch (Exception ex)
            {
                Logger.alert("Cannot close the disk connection: " + ex.Message);
            }
        }
        else
        {
            // File-copy path: the service session is dropped first, then the disk files are
            // uploaded and journaled.
            AppConfig.ServiceContext.ServiceClient.Disconnect();
            if (fullBackup)
            {
                dirtyDestinationStruct.bckType = BackupIniConfiguration.BackupType.full;
            }
            else
            {
                dirtyDestinationStruct.bckType = BackupIniConfiguration.BackupType.normal;
            }

            try
            {
                Logger.message("discover first disks and create new folders");
                UploadBatch.UploadFiles(diskFiles, backupPath, inventoryPath, fullBackup, true);
            }
            catch (Exception ex)
            {
                // After an upload failure the snapshot removal is attempted with errors ignored,
                // and the upload error is rethrown.
                Logger.error("fatal backup IandControl error" + ex.Message);
                if (useLock)
                {
                    try
                    {
                        AppConfig.ServiceContext.ServiceClient.Connect();
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        RemoveBackupSnapshot(snapshotTag);
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    RemoveBackupSnapshot(snapshotTag);
                    Logger.message("Backup snapshot removed");
                }
                catch (Exception)
                {
                }
                throw;
            }

            // Disk files are journaled only after the whole upload succeeded.
            foreach (string diskFile in diskFiles)
            {
                journal.AddEntry(diskFile, inventoryPath);
            }
        }

        // The session is dropped and reopened before cleanup. A disconnect failure is only logged.
        try
        {
            AppConfig.ServiceContext.ServiceClient.Disconnect();
        }
        catch (Exception ex)
        {
            Logger.alert("Cannot disconnect from vSphere: " + ex.Message);
        }

        // If reconnecting fails, TLS 1.1 and 1.2 are forced, and each further failure adds one
        // more protocol until the Tls entry is reached. The loop ends without an exception even if
        // no connect succeeded.
        try
        {
            AppConfig.ServiceContext.ServiceClient.Connect();
        }
        catch (Exception ex)
        {
            Logger.alert("Cannot reconnect to vSphere: " + ex.Message);
            // protocolLimit starts at the number of SecurityProtocolType values. Every protocol
            // added has an index below it.
            int protocolLimit = Enum.GetValues(typeof(SecurityProtocolType)).Length;
            // This replaces the process-wide protocol setting for all later connections.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            bool reconnecting = true;

            while (reconnecting)
            {
                // An abort request ends the reconnect loop with ConfigurationFailureException.
                if (AbortSettings.Enabled)
                {
                    throw new ConfigurationFailureException();
                }

                try
                {
                    AppConfig.ServiceContext.ServiceClient.Connect();
                    reconnecting = false;
                }
                catch (Exception retryEx)
                {
                    Array protocols = Enum.GetValues(typeof(SecurityProtocolType));
                    // Stops once the limit reaches the index of Tls. Example: with five values and
                    // Tls at index 2, failures add indices 4, 3 and 2 in turn, and the fourth
                    // failure gives up.
                    if (protocolLimit <= Array.IndexOf(protocols, SecurityProtocolType.Tls))
                    {
                        Logger.error("Cannot reconnect to vSphere: " + retryEx.Message);
                        reconnecting = false;
                    }

                    if (reconnecting)
                    {
                        // Walks from the highest index down, ORs in the first value below the
                        // limit, and lowers the limit to that index, so each failure adds exactly
                        // one older protocol.
                        for (int index = protocols.Length - 1; index >= 0; index--)
                        {
                            if (index < protocolLimit)
                            {
                                ServicePointManager.SecurityProtocol |= (SecurityProtocolType)protocols.GetValue(index);
                                Logger.alert("Trying security protocol " + ServicePointManager.SecurityProtocol.ToString());
                                protocolLimit = index;
                                break;
                            }
                        }
                    }
                }
            }
        }

        // Up to 10 tries to remove this run's snapshot, each failure followed by a reconnect and a
        // one-second pause. An exception from the reconnect is not caught here and ends Run.
        if (useLock)
        {
            int attempts = 10;
            while (attempts > 0)
            {
                try
                {
                    RemoveBackupSnapshot(snapshotTag);
                    attempts = 0;
                }
                catch (Exception)
                {
                    attempts--;
                    AppConfig.ServiceContext.ServiceClient.Connect();
                    Thread.Sleep(1000);
                }
            }
            Logger.message("Backup snapshot removed");
        }

        context = null;
        // The header records the server's full name, the VM's current name and the full flag.
        journal.SetHeader(AppConfig.ServiceContext.ServiceClient.GetServiceContent().about.fullName, targetVm.FetchName(ref context), fullBackup);

        // Up to 30 save tries one second apart. The last failure is rethrown, so a journal that
        // cannot be saved fails the run.
        int saveAttempts = 30;
        while (saveAttempts > 0)
        {
            try
            {
                // Saved as jobTag.xml inside the backup folder. That file is what marks the folder
                // as a kept backup in RemoveDailyWeekly.
                journal.Save(backupPath + Path.DirectorySeparatorChar + jobTag + ".xml");
                saveAttempts = 0;
            }
            catch (Exception ex)
            {
                saveAttempts--;
                Thread.Sleep(1000);
                Logger.alert("Cannot save the backup journal: " + ex.Message + " Retries left: " + saveAttempts.ToString());
                if (saveAttempts == 0)
                {
                    throw;
                }
            }
        }

        // Pruning runs only after the journal exists, so the folder just written counts among the
        // folders that are kept.
        RemoveDailyWeekly();
        fileEnd = DateTime.Now;
        // Reached only when every earlier step succeeded.
        statusText = "Completed";
    }


    /// <summary>
    /// Returns true when every character is a letter, digit, space, underscore, hyphen, dot,
    /// backslash, slash, colon, square bracket or round bracket. Example: "vm-01 (a)" gives 9
    /// matches for 9 characters and is valid, while "vm#1" gives 3 matches for 4 characters and is
    /// not. An empty name is valid, and a null name throws.
    /// </summary>
    public bool IsValidName(string name)
    {
        // The class matches one character at a time, so the match count equals the number of
        // allowed characters.
        Regex allowedChars = new Regex("[a-zA-Z0-9 _\\-\\.\\\\/:\\[\\]\\(\\)]");
        MatchCollection matches = allowedChars.Matches(name);
        if (matches.Count.Equals(name.Length))
        {
            return true;
        }
        return false;
    }


    /// <summary>
    /// Returns one answer of the changed-area query for the device from startOffset. When the error
    /// message contains "not authenticated", it reconnects once and repeats the query. Any other
    /// error, or a second failure, goes to the caller.
    /// </summary>
    public DiskChangeInfo QueryChangedAreas(ManagedObjectReference vmReference, ManagedObjectReference snapshotReference, int deviceKey, long startOffset, string changeId)
    {
        try
        {
            return AppConfig.ServiceContext.ServiceClient.GetService().QueryChangedDiskAreas(vmReference, snapshotReference, deviceKey, startOffset, changeId);
        }
        catch (Exception ex)
        {
            // Only an expired session is retried. Run's callers treat every other error as a
            // reason to change phase.
            if (ex.Message.Contains("not authenticated"))
            {
                Logger.message("Session expired, reconnecting");
                try
                {
                    AppConfig.ServiceContext.ServiceClient.Disconnect();
                }
                catch (Exception)
                {
                }
                AppConfig.ServiceContext.ServiceClient.Connect();
                // No second retry: an error here goes straight to the caller.
                return AppConfig.ServiceContext.ServiceClient.GetService().QueryChangedDiskAreas(vmReference, snapshotReference, deviceKey, startOffset, changeId);
            }
            throw;
        }
    }


    /// <summary>
    /// Counts how often character appears in text. Example: "host-snapshot-42" gives 2. A null text
    /// throws.
    /// </summary>
    public int CountChar(string text, char character)
    {
        int count = 0;
        foreach (char current in text)
        {
            if (current == character)
            {
                count++;
            }
        }
        return count;
    }
}
