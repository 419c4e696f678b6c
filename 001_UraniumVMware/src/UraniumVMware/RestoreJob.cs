/*
 * Restores a virtual machine from a backup folder. Restore loads the folder's journal, checks that
 * the server version is compatible, creates the target datastore folder and prepares the backup
 * files. It then mounts the backup data on the datastore and registers the VM. When per-disk
 * configuration files are present, Restore replaces each disk with a freshly created one, then
 * uses ESXiClass to write the disk data from the whole chain of backup folders in date order.
 * While data is written, OnClassEvent reports progress from the shared currentFileName,
 * currentFileSize and bDataProcessing fields and passes the abort setting on to the disk client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualBasic.CompilerServices;
using Virtualization.ESXi;
using VimApi_60;

namespace UraniumVMware
{
    /// <summary>
    /// Each instance handles one VM name and one backup folder. Restore fills in the start time,
    /// state and, on success, the end time.
    /// </summary>
    public sealed class RestoreJob
    {
        /// <summary>
        /// Chooses how RestoreDisk builds its device change: Create adds a new disk and creates its
        /// file, while Remove detaches the existing device by its backed-up key.
        /// </summary>
        private enum DiskAttachMode
        {
            Create = 0,
            Remove = 1
        }

        /// <summary>
        /// Restore sets startTime when it begins. endTime is set only when Restore reaches its last
        /// step, so it stays MinValue after any exception.
        /// </summary>
        private DateTime startTime;
        private DateTime endTime;
        /// <summary>
        /// Holds one resource string while Restore runs and another after it finishes; the
        /// constructor leaves it empty.
        /// </summary>
        private string state;
        private string vmName;
        private string dirPath;
        /// <summary>
        /// Journal loaded from the single matching file in dirPath. Restore reads the header flag,
        /// version, timestamp, size and registration entry from it.
        /// </summary>
        private BackupJournal currentJobData;
        /// <summary>
        /// Progress label and total byte count for the disk being written; OnClassEvent reads both.
        /// </summary>
        private string currentFileName;
        private long currentFileSize;
        /// <summary>
        /// Gates progress output: Restore sets it only around each esxiClient.RestoreDisk call, so
        /// events raised while disks are opened or consolidated are not reported.
        /// </summary>
        private bool bDataProcessing;
        /// <summary>
        /// Created in Restore only when disk data is written. OnClassEvent is subscribed after
        /// creation, so the handler always finds it set.
        /// </summary>
        private ESXiClass esxiClient;

        /// <summary>
        /// The fields are reset first and then overwritten by vm and dir, so only vmName and
        /// dirPath take values from the arguments.
        /// </summary>
        public RestoreJob(string vm, string dir)
        {
            startTime = DateTime.MinValue;
            endTime = DateTime.MinValue;
            state = string.Empty;
            vmName = string.Empty;
            dirPath = string.Empty;
            currentJobData = null;
            currentFileName = string.Empty;
            currentFileSize = 0L;
            bDataProcessing = false;
            vmName = vm;
            dirPath = dir;
        }

        // Progress of the disk library
        private void OnClassEvent(object sender, ClassEventArgs e)
        {
            // Reports bytesDone against currentFileSize, which Restore sums over every backup
            // folder in the chain for the current disk.
            if (bDataProcessing)
            {
                ConsoleFileLogger.WriteProgress(currentFileName, e.bytesDone, currentFileSize);
            }

            // The global abort setting is checked on every event, so an abort request takes effect
            // at the next progress callback from the disk library.
            if (AbortSettings.Enabled)
            {
                esxiClient.abort = true;
            }
        }

        // Prepare exception with version
        public void ThrowVersionError(string version)
        {
            // Always throws. The message joins the backup's version, a resource text and the
            // connected server's about.version.
            throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.VMNOTCOMPATIBLE, version + ResourceStrings.Get(1700740415) + AppConfig.ServiceContext.Connection.GetServiceContent().about.version);
        }

        // Check version
        private void CheckVersion(string version)
        {
            try
            {
                // Splits the server version at dots; for example "5.5.0" gives major 5 and minor
                // 5, which the cases below compare.
                var versionParts = AppConfig.ServiceContext.Connection.GetServiceContent().about.version.Split(new char[] {'.'});
                // The backup's version string has a resource token removed and the rest is parsed
                // as an integer. A value that does not parse throws, and the catch below turns
                // that into a version error.
                switch (Convert.ToInt32(version.Replace(ResourceStrings.Get(1700734706), string.Empty)))
                {
                    // Cases that break instead of returning fall through to the version error
                    // after the switch.
                    case 4:
                    {
                        if (Convert.ToInt32(versionParts[0]) >= 3)
                        {
                            return;
                        }

                        break;
                    }

                    case 7:
                    {
                        if (Convert.ToInt32(versionParts[0]) >= 4)
                        {
                            return;
                        }

                        break;
                    }

                    case 8:
                    {
                        if (Convert.ToInt32(versionParts[0]) >= 5)
                        {
                            return;
                        }

                        break;
                    }

                    case 9:
                    {
                        // Since & binds tighter than |, this reads as major > 5 or (major == 5 and
                        // minor >= 1). With "6.0" it passes through the first test, and with "5.0"
                        // the minor check fails.
                        if (Convert.ToInt32(versionParts[0]) > 5 | Convert.ToInt32(versionParts[0]) == 5 & Convert.ToInt32(versionParts[1]) >= 1)
                        {
                            return;
                        }

                        ThrowVersionError(version);
                        return;
                    }

                    case 10:
                    {
                        if (Convert.ToInt32(versionParts[0]) > 5 | Convert.ToInt32(versionParts[0]) == 5 & Convert.ToInt32(versionParts[1]) >= 5)
                        {
                            return;
                        }

                        ThrowVersionError(version);
                        return;
                    }

                    case 11:
                    {
                        if (Convert.ToInt32(versionParts[0]) >= 6)
                        {
                            return;
                        }

                        break;
                    }

                    // Any version number without its own case is rejected.
                    default:
                    {
                        ThrowVersionError(version);
                        return;
                    }
                }

                // Reached only from a case whose server check failed and that used break.
                ThrowVersionError(version);
            }
            catch (Exception exception1)
            {
                // Every exception from the try, including the version error thrown inside it, is
                // logged as a restore warning and then replaced by a fresh version error, so this
                // method either returns normally or throws that error code.
                ProjectData.SetProjectError(exception1);
                CommonLogic.Components.Logger.alert(ResourceStrings.Get(1700734695) + exception1.Message, CommonLogic.Const.ServiceEvent.RestoreWarning, string.Empty);
                CommonLogic.Components.Logger.error(exception1, CommonLogic.Const.ServiceEvent.RestoreWarning, string.Empty);
                ThrowVersionError(version);
                ProjectData.ClearProjectError();
            }
        }

        // Restore disk
        private void RestoreDisk(BackupConfiguration backupConfig, VirtualMachine target, DiskAttachMode mode, ManagedObjectReference destinationDatastore, string vmDirPath)
        {
            // The backing file name is vmDirPath plus the backed-up disk file name plus a resource
            // suffix. Restore passes the datastore folder path here, so the new disk lands in the
            // registered VM's folder.
            var deviceBackingInfo = new VirtualDiskFlatVer2BackingInfo();
            deviceBackingInfo.datastore = destinationDatastore;
            deviceBackingInfo.diskMode = ResourceStrings.Get(1700734649);
            deviceBackingInfo.fileName = vmDirPath + backupConfig.diskFileName + ResourceStrings.Get(1700739419);
            deviceBackingInfo.thinProvisioned = backupConfig.thinProvisioned;
            deviceBackingInfo.thinProvisionedSpecified = true;
            var disk = new VirtualDisk();
            // A negative key marks a device that the server has not yet assigned. Remove must use
            // the real key saved in the backup configuration so that the server finds the existing
            // disk.
            if (mode == DiskAttachMode.Create)
            {
                disk.key = -100;
            }

            if (mode == DiskAttachMode.Remove)
            {
                disk.key = backupConfig.deviceKey;
            }

            disk.controllerKey = backupConfig.controllerKey;
            disk.controllerKeySpecified = true;
            disk.backing = deviceBackingInfo;
            disk.unitNumber = backupConfig.unitNumber;
            disk.unitNumberSpecified = true;
            // The capacity is saved in bytes and converted to KB with rounding; for example
            // 10737418240 bytes gives 10485760 KB. The checked cast throws if the rounded value
            // does not fit in a long.
            disk.capacityInKB = checked((long) Math.Round(backupConfig.capacity / 1024.0));
            var deviceConfigSpec = new VirtualDeviceConfigSpec();
            if (mode == DiskAttachMode.Create)
            {
                deviceConfigSpec.operation = VirtualDeviceConfigSpecOperation.add;
            }

            if (mode == DiskAttachMode.Remove)
            {
                deviceConfigSpec.operation = VirtualDeviceConfigSpecOperation.remove;
            }

            deviceConfigSpec.operationSpecified = true;
            deviceConfigSpec.device = disk;
            // The file operation is set only for Create, so the Remove step only detaches the
            // device and names no file operation.
            if (mode == DiskAttachMode.Create)
            {
                deviceConfigSpec.fileOperation = VirtualDeviceConfigSpecFileOperation.create;
                deviceConfigSpec.fileOperationSpecified = true;
            }

            var vmspec = new VirtualMachineConfigSpec();
            vmspec.deviceChange = new[] {deviceConfigSpec};
            // Each call sends one device change and blocks until the reconfigure task completes,
            // so a Remove is finished before the following Create starts.
            var reconfigTask = AppConfig.ServiceContext.Connection.GetService().ReconfigVM_Task(target.GetReference(), vmspec);
            AppConfig.ServiceContext.Service.WaitForTask(reconfigTask);
        }

        // Restore the virtual machine
        public void Restore(RestoreRequest request)
        {
            // tempJobData collects one entry per backup folder in the chain. bcBackupList and
            // vmFileList hold the configurations and base names found in dirPath, and both lists
            // keep the same order.
            var tempJobData = new List<IncrementalData>();
            var bcBackupList = new List<BackupConfiguration>();
            var vmFileList = new List<string>();
            bool hasIncrementalBackup = false;
            bool isIncremental = false;
            startTime = DateTime.Now;
            state = ResourceStrings.Get(1700739130);
            // The worker thread is a background thread, so it does not keep the process alive;
            // nothing here waits for it.
            var thread = new Thread(ThreadWorker.Work)
            {
                IsBackground = true
            };
            thread.Start();
            string datacenterName = VimObjectLocator.GetInventoryPath(request.Datacenter);
            string[] snapFiles;
            try
            {
                // Exactly one matching journal file must exist. Zero or several files throw inside
                // the try and are reported as XmlNotFound, like a missing folder.
                snapFiles = Directory.GetFiles(dirPath, ResourceStrings.Get(1700740592));
                if (snapFiles.Length != 1)
                {
                    throw new Exception();
                }
            }
            catch (Exception ex1)
            {
                ProjectData.SetProjectError(ex1);
                CommonLogic.Components.Logger.error(ResourceStrings.Get(1700734632), CommonLogic.Const.ServiceEvent.RestoreWarning, string.Empty);
                throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.XmlNotFound, ex1.Message);
            }

            currentJobData = new BackupJournal();
            currentJobData.Load(snapFiles[0]);
            // The version check runs before anything is created on the server, so an incompatible
            // backup fails without side effects.
            CheckVersion(currentJobData.GetHeaderSecondValue());
            ConsoleFileLogger.WriteLogLine(ResourceStrings.Get(1700734585));
            try
            {
                // The datastore folder path is built from resource tokens, the datastore name and
                // the folder name; any failure becomes a MAKINGDIR error.
                AppConfig.ServiceContext.Connection.GetService().MakeDirectory(AppConfig.ServiceContext.Connection.GetServiceContent().fileManager, ResourceStrings.Get(1700733364) + request.DatastoreName + ResourceStrings.Get(1700734563) + request.FolderName, request.Datacenter, false, false);
            }
            catch (Exception ex1)
            {
                ProjectData.SetProjectError(ex1);
                throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.MAKINGDIR, ex1.Message);
            }

            ConsoleFileLogger.WriteLogLine(ResourceStrings.Get(1700734570));
            // When the journal's header flag is set, files in dirPath matching a resource pattern
            // are deleted first if they end in one of three suffixes.
            if (currentJobData.IsHeaderFlagSet())
            {
                string[] vmList = Directory.GetFiles(dirPath, ResourceStrings.Get(1700734556));
                foreach (string fragment in vmList)
                {
                    // Because & binds tighter than |, the two Contains exclusions apply only to
                    // the third suffix test; files with either of the first two suffixes are
                    // always deleted.
                    if (fragment.EndsWith(ResourceStrings.Get(1700734528)) | fragment.EndsWith(ResourceStrings.Get(1700734513)) | fragment.EndsWith(ResourceStrings.Get(1700734497)) & !(fragment.Contains(ResourceStrings.Get(1700734481)) | fragment.Contains(ResourceStrings.Get(1700734468))))
                    {
                        FileHelper.Delete(fragment);
                    }
                }
            }

            // A second scan over every file in dirPath: marker files are reset by extension, and
            // per-disk configuration files are collected.
            string[] backupFileList = Directory.GetFiles(dirPath);
            foreach (string file in backupFileList)
            {
                string extension = Path.GetExtension(file);
                // Files with either of two extensions get one reset token. Files with the disk
                // extension get another, except names containing either excluded token.
                if (extension == ResourceStrings.Get(1700734472) || extension == ResourceStrings.Get(1700734973))
                {
                    var tFragment = new ManifestMarker(file);
                    tFragment.Reset(ResourceStrings.Get(1700733443));
                }
                else if (extension == ResourceStrings.Get(1700739419))
                {
                    if (!(file.Contains(ResourceStrings.Get(1700734481)) | file.Contains(ResourceStrings.Get(1700734468))))
                    {
                        var tFragment1 = new ManifestMarker(file);
                        tFragment1.Reset(ResourceStrings.Get(1700734945));
                    }
                }

                // A configuration file is used only when its companion file, named by dropping the
                // last nine characters, exists; otherwise the restore stops with XmlNotFound.
                if (file.ToLowerInvariant().EndsWith(ResourceStrings.Get(1700740586)))
                {
                    if (!File.Exists(file.Substring(0, checked(file.Length - 9))))
                    {
                        CommonLogic.Components.Logger.error(ResourceStrings.Get(1700734936) + file.Substring(0, checked(file.Length - 9)), CommonLogic.Const.ServiceEvent.RestoreWarning, string.Empty);
                        throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.XmlNotFound, ResourceStrings.Get(1700734893) + file.Substring(0, checked(file.Length - 9)));
                    }

                    var backConfig = new BackupConfiguration();
                    try
                    {
                        backConfig.ReadSaveFile(file);
                    }
                    catch (Exception ex1)
                    {
                        ProjectData.SetProjectError(ex1);
                        CommonLogic.Components.Logger.error(ResourceStrings.Get(1700734853) + ex1.Message, CommonLogic.Const.ServiceEvent.RestoreWarning, string.Empty);
                        throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.XmlNotFound, ex1.Message);
                    }

                    // Takes the name after the last separator and drops its final 14 characters;
                    // for example a 30-character segment keeps its first 16. The result is used
                    // later to rebuild the configuration path, together with the suffix tested
                    // above.
                    string changeId = file.Substring(checked(file.LastIndexOf(ResourceStrings.Get(1700739267)) + 1));
                    changeId = changeId.Substring(0, checked(changeId.Length - 14));
                    vmFileList.Add(changeId);
                    bcBackupList.Add(backConfig);
                    // Set for any configuration file, full or incremental. It turns on disk
                    // replacement and data writing after registration, while isIncremental alone
                    // turns on the chain search.
                    hasIncrementalBackup = true;
                    if (backConfig.type == BackupType.Incremental)
                    {
                        isIncremental = true;
                    }
                }
            }

            if (hasIncrementalBackup)
            {
                string vmDirPath;
                // For an incremental backup, the parent of dirPath holds the sibling folders that
                // make up the chain.
                if (isIncremental)
                {
                    vmDirPath = Directory.GetParent(dirPath).FullName;
                }
                else
                {
                    vmDirPath = dirPath;
                }

                var disk = new List<Disk>();
                foreach (var bc in bcBackupList)
                {
                    disk.Add(new Disk(bc.name, bc.changeId, bc.oldChangeId));
                }

                // The current folder always joins the chain first, dated by the journal timestamp
                // and marked valid.
                tempJobData.Add(new IncrementalData(currentJobData.GetTimestamp(), disk, true, dirPath));
                if (isIncremental)
                {
                    // An incremental backup needs sibling folders; if the parent has none, the
                    // restore fails with error code 8.
                    string[] subDirectories = Directory.GetDirectories(vmDirPath);
                    if (subDirectories.Length == 0)
                    {
                        CommonLogic.Components.Logger.error(ResourceStrings.Get(1700734847) + vmDirPath, CommonLogic.Const.ServiceEvent.RestoreWarning, string.Empty);
                        throw new ErrorCodeException(8, ResourceStrings.Get(1700734801));
                    }

                    foreach (string subDirectory in subDirectories)
                    {
                        // A subdirectory equal to dirPath is swapped for the parent path, so the
                        // current folder is not read a second time from its own path.
                        string dir = subDirectory;
                        if (dir == dirPath)
                        {
                            dir = vmDirPath;
                        }

                        BackupJournal currentData;
                        bool bParse = true;
                        try
                        {
                            // Folders that cannot be opened as a backup are skipped without being
                            // recorded.
                            currentData = BackupReader.OpenBackup(dir, true);
                        }
                        catch (Exception ex1)
                        {
                            ProjectData.SetProjectError(ex1);
                            ProjectData.ClearProjectError();
                            continue;
                        }

                        // changeId and oldChangeId keep the values from the last file that was
                        // read successfully, so a configuration without a companion file adds no
                        // disk and changes nothing.
                        string[] configFileList = Directory.GetFiles(dir, ResourceStrings.Get(1700734773));
                        string changeId = string.Empty;
                        string oldChangeId = string.Empty;
                        disk = new List<Disk>();
                        foreach (string configFile in configFileList)
                        {
                            var backConfig = new BackupConfiguration();
                            bool hasIncrementalChangeId = true;
                            if (File.Exists(configFile.Substring(0, checked(configFile.Length - 9))))
                            {
                                try
                                {
                                    backConfig.ReadSaveFile(configFile);
                                    changeId = backConfig.changeId;
                                    oldChangeId = backConfig.oldChangeId;
                                }
                                catch (Exception ex1)
                                {
                                    ProjectData.SetProjectError(ex1);
                                    // A configuration that fails to parse stops the scan of this
                                    // folder, and the folder is recorded as invalid with the disks
                                    // gathered so far.
                                    bParse = false;
                                    ProjectData.ClearProjectError();
                                    break;
                                }
                            }
                            else
                            {
                                hasIncrementalChangeId = false;
                            }

                            if (hasIncrementalChangeId)
                            {
                                disk.Add(new Disk(backConfig.name, changeId, oldChangeId));
                            }
                        }

                        if (bParse)
                        {
                            tempJobData.Add(new IncrementalData(currentData.GetTimestamp(), disk, true, dir));
                        }
                        else
                        {
                            tempJobData.Add(new IncrementalData(currentData.GetTimestamp(), disk, false, dir));
                        }
                    }

                    // Sorted oldest first, so the chain below and the later data writes run in
                    // date order.
                    tempJobData = tempJobData.OrderBy(data => data.backupDate).ToList();
                    // The oldChangeId values of the disks in the current backup, used to find the
                    // folder in the chain where the current set starts.
                    var currentOldChangeIds = new List<string>();
                    foreach (var backup in bcBackupList)
                    {
                        currentOldChangeIds.Add(backup.oldChangeId);
                    }

                    // Walks the chain from the oldest folder and counts folders up to and
                    // including the first whose disk oldChangeIds match the current set. An
                    // invalid folder reached before that point stops the restore with error code
                    // 8, and its disks are logged.
                    bool bFound = false;
                    int iValidRestoreFolders = 0;
                    foreach (var tempBackupJob in tempJobData)
                    {
                        if (!tempBackupJob.valid)
                        {
                            string r2 = string.Empty;
                            foreach (var diskCheck in tempBackupJob.disks)
                            {
                                r2 = r2 + ResourceStrings.Get(1700734756) + diskCheck.changeId + ResourceStrings.Get(1700734764) + diskCheck.name + ResourceStrings.Get(1700734764) + diskCheck.oldChangeId + ResourceStrings.Get(1700734740);
                            }

                            CommonLogic.Components.Logger.error(ResourceStrings.Get(1700734751) + tempBackupJob.backupDate + ResourceStrings.Get(1700735217) + tempBackupJob.path + ResourceStrings.Get(1700735217) + tempBackupJob.valid + ResourceStrings.Get(1700735227) + r2, CommonLogic.Const.ServiceEvent.RestoreWarning, string.Empty);
                            throw new ErrorCodeException(8, ResourceStrings.Get(1700735213));
                        }

                        var vmListFull = new List<string>();
                        foreach (var disk2 in tempBackupJob.disks)
                        {
                            vmListFull.Add(disk2.oldChangeId);
                        }

                        iValidRestoreFolders = checked(iValidRestoreFolders + 1);
                        // For example, with four sorted folders and a match at the third, the
                        // count is 3 and the RemoveRange below drops only the fourth.
                        if (CommonLogic.Components.StringHelper.CompareLists(vmListFull, currentOldChangeIds))
                        {
                            bFound = true;
                            break;
                        }
                    }

                    if (!bFound)
                    {
                        CommonLogic.Components.Logger.error(ResourceStrings.Get(1700735139), CommonLogic.Const.ServiceEvent.RestoreWarning, string.Empty);
                        throw new ErrorCodeException(8, ResourceStrings.Get(1700735213));
                    }

                    // Folders newer than the match are removed, so only the needed part of the
                    // chain is written to the disks.
                    if (iValidRestoreFolders != tempJobData.Count)
                    {
                        tempJobData.RemoveRange(iValidRestoreFolders, checked(tempJobData.Count - iValidRestoreFolders));
                    }
                }
            }

            // With the header flag set, matching fragments are renamed by swapping one name token
            // for another as the source and dropping it for the target, and then files with the
            // three disk-related suffixes are deleted from dirPath.
            if (currentJobData.IsHeaderFlagSet())
            {
                string[] fragmentList = Directory.GetFiles(dirPath, ResourceStrings.Get(1700735130));
                foreach (string fragment in fragmentList)
                {
                    FileHelper.Move(fragment.Replace(ResourceStrings.Get(1700740471), ResourceStrings.Get(1700740371)), fragment.Replace(ResourceStrings.Get(1700740471), string.Empty));
                }

                string[] fileList = Directory.GetFiles(dirPath);
                foreach (string file in fileList)
                {
                    if (file.EndsWith(ResourceStrings.Get(1700734472)) | file.EndsWith(ResourceStrings.Get(1700734973)) | file.EndsWith(ResourceStrings.Get(1700739419)))
                    {
                        File.Delete(file);
                    }
                }
            }

            try
            {
                // Runs an external command built from the connection's command path with a token
                // replaced, plus the quoted folder, datacenter and datastore names; any failure is
                // reported as AUTHENTICATION.
                CommandRunner.Run(AppConfig.ServiceContext.Connection.CommandPath.Replace(ResourceStrings.Get(1700740826), ResourceStrings.Get(1700740812)) + ResourceStrings.Get(1700739411) + ArgumentQuoter.Quote(request.FolderName) + ResourceStrings.Get(1700740787) + ArgumentQuoter.Quote(datacenterName) + ResourceStrings.Get(1700740768) + ArgumentQuoter.Quote(request.DatastoreName));
            }
            catch (Exception ex1)
            {
                ProjectData.SetProjectError(ex1);
                throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.AUTHENTICATION, ex1.Message);
            }

            AppConfig.ServiceContext.Connection.Refresh();
            ConsoleFileLogger.WriteLogLine(ResourceStrings.Get(1700735113) + currentJobData.GetTableName() + ResourceStrings.Get(1700739291) + vmName);
            // Writes the backup contents into the datastore folder, using the journal's size for
            // dirPath and its header flag.
            BackupCatalog.Mount(currentJobData.GetSize(dirPath), request.DatastoreName, request.FolderName, datacenterName, currentJobData.IsHeaderFlagSet());
            ConsoleFileLogger.WriteLogLine(ResourceStrings.Get(1700735090));
            AppConfig.ServiceContext.Connection.RefreshViews();
            // Resource pool and VM folder are looked up from the host's compute resource and the
            // datacenter, after RefreshViews so that the newly placed files are visible.
            var computeResource = (ManagedObjectReference) AppConfig.ServiceContext.Service.GetProperty(request.Host, ResourceStrings.Get(1700733305));
            var resourcePool = (ManagedObjectReference) AppConfig.ServiceContext.Service.GetProperty(computeResource, ResourceStrings.Get(1700735076));
            var vmFolder = (ManagedObjectReference) AppConfig.ServiceContext.Service.GetProperty(request.Datacenter, ResourceStrings.Get(1700735057));
            ConsoleFileLogger.WriteLogLine(ResourceStrings.Get(1700735046) + vmName);
            ManagedObjectReference registerTask = null;
            // Registers the VM file that the journal marks, inside the new datastore folder, as a
            // normal VM on the requested host and pool; a failed task becomes REGISTERVM.
            registerTask = AppConfig.ServiceContext.Connection.GetService().RegisterVM_Task(vmFolder, ResourceStrings.Get(1700733364) + request.DatastoreName + ResourceStrings.Get(1700734563) + request.FolderName + ResourceStrings.Get(1700739411) + currentJobData.FindMarkedEntry(), vmName, false, resourcePool, request.Host);
            try
            {
                AppConfig.ServiceContext.Service.WaitForTask(registerTask);
            }
            catch (Exception ex1)
            {
                ProjectData.SetProjectError(ex1);
                throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.REGISTERVM, ex1.Message);
            }

            // The disk steps below run only if configuration files were found; otherwise the
            // registered VM keeps the disks as mounted.
            if (hasIncrementalBackup)
            {
                // Finds the just-registered VM by its name, so the name must resolve to that VM in
                // the inventory.
                var target = new VirtualMachine(vmName, VimObjectLocator.FindObjectByPath(vmName, ref AppConfig.ServiceContext, true, false));
                string datastorePath = ResourceStrings.Get(1700733364) + request.DatastoreName + ResourceStrings.Get(1700734563) + request.FolderName + ResourceStrings.Get(1700739411);
                var backConfigSync = new BackupConfiguration();
                // For each saved disk, the configuration is reread into the shared backConfigSync
                // object, the existing disk is detached, and a new one is created at the same
                // controller and unit with the saved capacity and thin setting.
                foreach (var backConfigName in vmFileList)
                {
                    backConfigSync.ReadSaveFile(Path.Combine(dirPath, backConfigName) + ResourceStrings.Get(1700740586));
                    RestoreDisk(backConfigSync, target, DiskAttachMode.Remove, request.DatastoreRef, datastorePath);
                    RestoreDisk(backConfigSync, target, DiskAttachMode.Create, request.DatastoreRef, datastorePath);
                }

                // Uses the first character of the API version; for example "6.0" gives 6, so
                // storage info is refreshed and the code pauses one second.
                if (Microsoft.VisualBasic.Conversion.Val(AppConfig.ServiceContext.Connection.GetServiceContent().about.apiVersion[0]) >= 4)
                {
                    AppConfig.ServiceContext.Connection.GetService().RefreshStorageInfo(target.GetReference());
                    Thread.Sleep(1000);
                }

                // Change tracking is turned off on the target before disk data is written through
                // the disk library.
                var trackingSpec = new VirtualMachineConfigSpec();
                trackingSpec.changeTrackingEnabled = false;
                trackingSpec.changeTrackingEnabledSpecified = true;
                var trackingTask = AppConfig.ServiceContext.Connection.GetService().ReconfigVM_Task(target.GetReference(), trackingSpec);
                AppConfig.ServiceContext.Service.WaitForTask(trackingTask);
                AppConfig.ServiceContext.Connection.Refresh();
                esxiClient = new ESXiClass(request.VddkPath);
                try
                {
                    // Opens the disk library session for the target VM by its managed object ID;
                    // on failure the session is closed and VDDK_ERROR is thrown.
                    esxiClient.InitializeConnection(target.MoRef.Value, null, request.UserName, request.Password, request.ServerName, false, 1u, 0u);
                }
                catch (Exception ex1)
                {
                    ProjectData.SetProjectError(ex1);
                    esxiClient.CloseConnection();
                    Console.WriteLine(ex1.Message);
                    throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.VDDK_ERROR, ex1.Message);
                }

                // Subscribed only after the connection succeeds, so progress and abort checks
                // cover just the data writes below.
                esxiClient.ClassEvent += OnClassEvent;
                foreach (var diskConfig in bcBackupList)
                {
                    // First pass over the chain: sums the changed-area bytes of every
                    // configuration for this disk file, giving the total that progress is measured
                    // against.
                    long totalBytes = 0L;
                    try
                    {
                        foreach (var data in tempJobData)
                        {
                            string[] configFiles = Directory.GetFiles(data.path, ResourceStrings.Get(1700734773));
                            foreach (string configFile in configFiles)
                            {
                                backConfigSync.ReadSaveFile(configFile);
                                if (diskConfig.diskFileName == backConfigSync.diskFileName)
                                {
                                    // checked addition throws on overflow instead of wrapping; any
                                    // exception in this pass closes the session before rethrowing.
                                    totalBytes = checked(totalBytes + backConfigSync.CountChangedAreasBytes());
                                }
                            }
                        }
                    }
                    catch (Exception ex1)
                    {
                        ProjectData.SetProjectError(ex1);
                        esxiClient.CloseConnection();
                        throw;
                    }

                    currentFileSize = totalBytes;
                    bool diskOpened = false;
                    IntPtr diskHandle = IntPtr.Zero;
                    // The sector count is reset for each disk, and each disk is written in a
                    // separate second pass over the chain in date order.
                    esxiClient.InitializeSectorsCount();
                    currentFileName = datastorePath + diskConfig.diskFileName + ResourceStrings.Get(1700739419);
                    foreach (var data in tempJobData)
                    {
                        string[] configFiles = Directory.GetFiles(data.path, ResourceStrings.Get(1700734773));
                        foreach (string configFile in configFiles)
                        {
                            try
                            {
                                backConfigSync.ReadSaveFile(configFile);
                            }
                            catch (Exception ex1)
                            {
                                ProjectData.SetProjectError(ex1);
                                esxiClient.CloseConnection();
                                throw;
                            }

                            if (diskConfig.diskFileName == backConfigSync.diskFileName)
                            {
                                // The first matching folder opens the disk with InitDisk and keeps
                                // the handle; later folders only switch the data file with
                                // InitNextRestoreFile, so all layers go into the same open disk.
                                if (!diskOpened)
                                {
                                    try
                                    {
                                        diskHandle = esxiClient.InitDisk(datastorePath + backConfigSync.diskFileName + ResourceStrings.Get(1700739419), configFile.Substring(0, checked(configFile.Length - 9)), Operation.Restore, string.Empty);
                                        diskOpened = true;
                                    }
                                    catch (Exception ex1)
                                    {
                                        ProjectData.SetProjectError(ex1);
                                        esxiClient.CloseConnection();
                                        Console.WriteLine(ex1.Message);
                                        throw;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        esxiClient.InitNextRestoreFile(configFile.Substring(0, checked(configFile.Length - 9)));
                                    }
                                    catch (Exception ex1)
                                    {
                                        ProjectData.SetProjectError(ex1);
                                        esxiClient.CloseConnection();
                                        throw;
                                    }
                                }

                                // Progress is reported only while this write runs. If it throws,
                                // the flag stays set, but the session is already closed and the
                                // restore is aborted.
                                bDataProcessing = true;
                                try
                                {
                                    esxiClient.RestoreDisk(backConfigSync, diskHandle);
                                }
                                catch (Exception ex1)
                                {
                                    ProjectData.SetProjectError(ex1);
                                    esxiClient.CloseConnection();
                                    Console.WriteLine(ex1.Message);
                                    throw new ErrorCodeException((int)AbortSettings.BackupErrorCode.VDDK_ERROR, ex1.Message);
                                }

                                bDataProcessing = false;
                            }
                        }
                    }

                    // Consolidation runs once per disk after all its layers are written, using the
                    // last handle that was opened. If no folder matched, the handle is still
                    // IntPtr.Zero.
                    try
                    {
                        esxiClient.ConsolidateDisk(diskHandle);
                    }
                    catch (Exception ex1)
                    {
                        ProjectData.SetProjectError(ex1);
                        esxiClient.CloseConnection();
                        throw;
                    }
                }

                // Every failure path in the data section closes the session before propagating,
                // and success closes it here.
                esxiClient.CloseConnection();
            }

            ConsoleFileLogger.WriteLogLine(ResourceStrings.Get(1700735051) + vmName);
            // Reached only if every step succeeded, so endTime and the final state mark a
            // completed restore.
            endTime = DateTime.Now;
            state = ResourceStrings.Get(1700740265);
        }

        // Check that every restore point has its files
        public bool AllFilesExist(ref List<string> vmFileList, ref string restoreFolder)
        {
            // Returns true for an empty list. The first name that lacks either companion file in
            // restoreFolder returns false; the ref arguments are only read.
            foreach (var vmFile in vmFileList)
            {
                // The non-short-circuit | makes both File.Exists checks run for every name, even
                // when the first already failed.
                if (!File.Exists(Path.Combine(restoreFolder, vmFile) + ResourceStrings.Get(1700740083)) | !File.Exists(Path.Combine(restoreFolder, vmFile) + ResourceStrings.Get(1700740586)))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
