using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Alphaleonis.Win32.Vss;
using CommonLogic.Components;
using CommonLogic.Const;

namespace Virtualization.HyperV
{
    /// <summary>
    /// Local backup of Hyper-V VMs through a shadow copy. Each run of a VM goes to its own folder
    /// "&lt;backup path&gt;/&lt;VM name&gt;_&lt;yyyyMMddHHmmssfff&gt;" holding "&lt;VM name&gt;.xml" (the HyperVBackupInformation the restore
    /// opens) and "&lt;VM name&gt;/" with the configuration and "&lt;VM name&gt;/&lt;drive&gt;/" with each disk.
    /// Reports each file and VM to the backup window as Logger status events under UID, as the remote backup does.
    /// </summary>
    public partial class HyperVBackupVSS
    {
        public string UID;
        public int backupToSave = -1;
        public bool aborted;
        public bool paused;
        public Semaphore pauseSemaphore = new Semaphore(0, 1);
        /// <summary>Each file written, relative to the backup path, with whether it was copied whole.</summary>
        public List<KeyValuePair<string, bool>> localBackupFileList = new List<KeyValuePair<string, bool>>();
        private readonly bool serviceMode;

        public HyperVBackupVSS(string uid, bool serviceMode)
        {
            this.UID = uid;
            this.serviceMode = serviceMode;
        }

        public static string BackupFilePath(string runFolder, string originalName, HyperVElement elem)
        {
            if (elem.driveType.Length != 0)
                return Path.Combine(Path.Combine(Path.Combine(runFolder, originalName), elem.driveType), elem.fileName);
            return Path.Combine(Path.Combine(runFolder, originalName), elem.fileName);
        }

        public void backupHyperV(List<HyperVClass.VirtualMachine> vms, string backupPath, VssBackupType backupType, bool deleteOld)
        {
            aborted = false;
            localBackupFileList.Clear();
            using (VssSnapshotSet snapshot = new VssSnapshotSet(backupType))
            {
                foreach (HyperVClass.VirtualMachine vm in vms)
                {
                    if (aborted)
                        return;
                    string runFolder = Path.Combine(backupPath, vm.Name + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                    HyperVBackupInformation information = new HyperVBackupInformation();
                    information.name = vm.Name;
                    information.Originalname = vm.Name;
                    information.GUID = vm.GUID;
                    information.settingsPath = vm.settingsPath;
                    information.snapshotPath = vm.snapshotPath;
                    information.xmlPath = vm.XmlPath;
                    information.fileList.Add(new HyperVElement { fileName = Path.GetFileName(vm.XmlPath), destPath = Path.GetDirectoryName(vm.XmlPath), originalPath = Path.GetDirectoryName(vm.XmlPath) });
                    foreach (HyperVClass.VirtualHD hd in vm.hdList)
                    {
                        if (!hd.enabledForBackup)
                            continue;
                        string folder = Path.GetDirectoryName(hd.path);
                        information.fileList.Add(new HyperVElement { driveType = hd.type + "." + hd.controllerNumber + "." + hd.driveNumber, fileName = Path.GetFileName(hd.path), destPath = folder, originalPath = folder });
                    }
                    bool success = true;
                    foreach (HyperVElement elem in information.fileList)
                    {
                        if (aborted)
                            return;
                        string target = BackupFilePath(runFolder, information.Originalname, elem);
                        Logger.message(elem.fileName, ServiceEvent.ActualFile, UID);
                        Logger.message(string.Empty, ServiceEvent.OpeningFile, UID);
                        bool copied;
                        try
                        {
                            copied = CopyFile(snapshot.Snapshot(Path.Combine(elem.originalPath, elem.fileName)), target);
                        }
                        catch (Exception ex)
                        {
                            Logger.message(elem.fileName + " " + ex.Message, ServiceEvent.FileFailed, UID);
                            Logger.message(vm.Name + "232361219", ServiceEvent.VirtualMachineResult, UID);
                            throw;
                        }
                        localBackupFileList.Add(new KeyValuePair<string, bool>(target.Substring(backupPath.Length).TrimStart(Path.DirectorySeparatorChar), copied));
                        if (!copied)
                        {
                            success = false;
                            continue;
                        }
                        Logger.message(new FileInfo(target).Length.ToString(), ServiceEvent.ActualFileSize, UID);
                        Logger.message(elem.fileName, ServiceEvent.FileCompleted, UID);
                    }
                    using (FileStream infoFile = File.Create(Path.Combine(runFolder, vm.Name + ".xml")))
                        new XmlSerializer(typeof(HyperVBackupInformation)).Serialize(infoFile, information);
                    Logger.message(vm.Name + (success ? "219898082" : "232361219"), ServiceEvent.VirtualMachineResult, UID);
                    if (deleteOld)
                        DeleteOldBackups(backupPath, vm.Name, vm.GUID);
                }
            }
        }

        private bool CopyFile(string source, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            byte[] buffer = new byte[65536];
            using (ProgressStream input = new ProgressStream(File.OpenRead(source)))
            using (FileStream output = File.Create(target))
            {
                int count;
                input.setMsToWait(5000);
                input.ProgressChanged += (sender, e) => Logger.triggerEvent(ServiceEvent.TransferProgress, UID, string.Empty, e.ProgressPercentage);
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (paused)
                    {
                        pauseSemaphore.WaitOne();
                        paused = false;
                    }
                    if (aborted)
                        return false;
                    output.Write(buffer, 0, count);
                }
            }
            return true;
        }

        /// <summary>Keeps the newest backupToSave runs of a VM in the backup path (all of them when it is not set).</summary>
        public void DeleteOldBackups(string backupPath, string vmName, string vmGuid)
        {
            if (backupToSave < 1 || !Directory.Exists(backupPath))
                return;
            List<string> runs = new List<string>(Directory.GetDirectories(backupPath, vmName + "_*"));
            runs.RemoveAll(run => !File.Exists(Path.Combine(run, vmName + ".xml")));
            runs.Sort(StringComparer.Ordinal);
            for (int i = 0; i < runs.Count - backupToSave; i++)
                Directory.Delete(runs[i], true);
        }
    }
}
