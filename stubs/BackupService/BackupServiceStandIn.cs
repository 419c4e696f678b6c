// Stand-in for the backup Windows service that the program reaches over WCF (contract Virtualization.HyperV.UraniumServiceClient,
// duplex, and IServiceFileStream, streamed). It does the real file work on this machine: lists the VMs of the Hyper-V
// stand-in, backs them up into a staging folder and streams the files out, takes uploaded files and registers a restored VM.
// Tokens are issued by GetToken for a challenge of GenerateString signed with the shared key (setting URANIUM_SERVICE_KEY;
// none set: every request is refused) and required by the calls that take one; Windows logons are the settings
// URANIUM_SERVICE_USER / URANIUM_SERVICE_PASSWORD (none set: every logon is refused).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Xml;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Enums;
using CommonLogic.Objects;
using ServiceCommunicatorManager;
using Virtualization.HyperV;

namespace BackupServiceStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class BackupServiceStandIn : UraniumServiceClient, IServiceFileStream
    {
        /// <summary>LogDate of the answer of GetNextFile that closes a backup (the value the program waits for).</summary>
        public const string EndOfBackup = "231196977";

        private sealed class RemoteBackup
        {
            public string Folder;
            public List<SingleVMFileInfo> Files = new List<SingleVMFileInfo>();
            public int Next;
        }

        private readonly object sync = new object();
        private readonly string workFolder;
        private readonly Dictionary<string, UraniumServiceClientCallback> subscribers = new Dictionary<string, UraniumServiceClientCallback>();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly HashSet<string> challenges = new HashSet<string>();
        private readonly Dictionary<string, RemoteBackup> backups = new Dictionary<string, RemoteBackup>();
        private readonly Dictionary<string, RemoteHyperVBackupInformation> restores = new Dictionary<string, RemoteHyperVBackupInformation>();
        private readonly Dictionary<string, DateTime> beats = new Dictionary<string, DateTime>();
        private HyperVBackupVSS runningBackup;
        private string updateFolder;
        private string updateHash;

        public BackupServiceStandIn(string workFolder)
        {
            this.workFolder = workFolder;
            Directory.CreateDirectory(workFolder);
        }

        private void RequireToken(string token)
        {
            lock (sync)
            {
                if (token == null || !tokens.Contains(token))
                    throw new FaultException("Invalid token");
            }
        }

        private void Notify(string uniqueID, ServiceEvent kind, string text, float progress)
        {
            UraniumServiceClientCallback callback;
            lock (sync)
            {
                if (uniqueID == null || !subscribers.TryGetValue(uniqueID, out callback))
                    return;
            }
            try
            {
                callback.NotifyStatus(text);
                callback.NotifyEvent(kind, uniqueID, string.Empty, progress);
            }
            catch (CommunicationException)
            {
                lock (sync)
                    subscribers.Remove(uniqueID);
            }
        }

        public void Subscribe(string clientName)
        {
            lock (sync)
                subscribers[clientName] = OperationContext.Current.GetCallbackChannel<UraniumServiceClientCallback>();
        }

        public string GetUID(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N");
        }

        public string GetServiceVersion()
        {
            return typeof(BackupServiceStandIn).Assembly.GetName().Version.ToString();
        }

        public string GetToken(string legitString)
        {
            // the windows sign with different placeholder keys (key_ute, key_GetKey): the setting may list several, ';'-separated
            string challenge = null;
            foreach (string key in (Environment.GetEnvironmentVariable("URANIUM_SERVICE_KEY") ?? string.Empty).Split(';'))
                if (key.Length > 0 && challenge == null)
                    challenge = Token.VerifyServiceCall(key, legitString);
            string token = Guid.NewGuid().ToString("N");
            lock (sync)
            {
                if (challenge == null || !challenges.Remove(challenge))
                    throw new FaultException("Token request refused");
                tokens.Add(token);
            }
            return Token.EncodeToken(token);
        }

        public string GetTimeToken(string legitString, int minutes)
        {
            return GetToken(legitString);
        }

        public string GenerateString()
        {
            byte[] random = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(random);
            string challenge = Convert.ToBase64String(random);
            lock (sync)
                challenges.Add(challenge);
            return challenge;
        }

        public void SendBeat(string uniqueID)
        {
            lock (sync)
                beats[uniqueID] = DateTime.Now;
        }

        public bool CheckIP(string host)
        {
            foreach (IPAddress address in Dns.GetHostAddresses(host))
            {
                if (IPAddress.IsLoopback(address))
                    return true;
            }
            return false;
        }

        public bool CheckCredentials(string domain, string username, string password)
        {
            string user = Environment.GetEnvironmentVariable("URANIUM_SERVICE_USER");
            return !string.IsNullOrEmpty(user) && user == username && Environment.GetEnvironmentVariable("URANIUM_SERVICE_PASSWORD") == password;
        }

        public string PrepareUpdate(string myToken, string hash)
        {
            lock (sync)
                if (myToken == null || !tokens.Contains(myToken))
                    return "DATAFAILED";
            updateFolder = Path.Combine(workFolder, "update");
            Directory.CreateDirectory(updateFolder);
            updateHash = hash;
            return updateFolder;
        }

        /// <summary>Checks the uploaded package against the hash given to PrepareUpdate (Sha512 of the package, AES128 with the
        /// AESWCF_Verfication key, as the update window sends it) and writes the script that installs it; answers as the window reads it.</summary>
        public string ExecuteUpdate()
        {
            if (updateFolder == null)
                return "UPDATITY_FAILD";
            string package = Path.Combine(updateFolder, "NewVersion.exe");
            if (!File.Exists(package))
                return "Update package missing";
            string expected = PelvavioCryptoUtils.AES128_Decrypt(updateHash, KeyCollector.RequestKey(KeyCollector.KeyType.AESWCF_Verfication));
            if (HashHelper.Sha512(File.ReadAllBytes(package)) != expected)
                return "Update package damaged";
            File.WriteAllText(Path.Combine(updateFolder, "update.bat"), "\"" + package + "\" /S\r\n");
            return "OVERUPDITY";
        }

        public bool FileExists(string myToken, string path)
        {
            RequireToken(myToken);
            return File.Exists(path);
        }

        private static HyperVClassVirtualHD[] ToRemote(IEnumerable<HyperVClass.VirtualHD> hds)
        {
            List<HyperVClassVirtualHD> result = new List<HyperVClassVirtualHD>();
            foreach (HyperVClass.VirtualHD hd in hds)
                result.Add(new HyperVClassVirtualHD { controllerNumber = hd.controllerNumber, driveNumber = hd.driveNumber, driveType = hd.driveType, enabledForBackup = hd.enabledForBackup, istanceID = hd.istanceID, parent = hd.parent, path = hd.path, type = hd.type });
            return result.ToArray();
        }

        public HyperVClassSerializableVirtualMachine[] ListVMs(string uniqueID)
        {
            HyperVClass hyperV = new HyperVClass();
            List<HyperVClassSerializableVirtualMachine> result = new List<HyperVClassSerializableVirtualMachine>();
            foreach (HyperVClass.VirtualMachine vm in hyperV.ListVMs())
            {
                hyperV.LoadHDsFromFile(vm);
                vm.LoadObservableHdList();
                result.Add(new HyperVClassSerializableVirtualMachine { backupEnabled = vm.backupEnabled, Description = vm.Description, generation = vm.generation, GUID = vm.GUID, Name = vm.Name, PowerState = vm.PowerState, settingsPath = vm.settingsPath, snapshotPath = vm.snapshotPath, usedWMI = vm.usedWMI, XmlPath = vm.XmlPath, hdList = ToRemote(vm.hdList), observableHdList = ToRemote(vm.observableHdList) });
            }
            return result.ToArray();
        }

        /// <summary>Backs up the VMs into a staging folder of the service and gives the id under which GetFileList/GetNextFile serve it.</summary>
        public string SetBackup(HyperVClassVirtualMachine[] VMList, string uniqueID)
        {
            List<HyperVClass.VirtualMachine> vms = new List<HyperVClass.VirtualMachine>();
            foreach (HyperVClassVirtualMachine remote in VMList)
            {
                HyperVClass.VirtualMachine vm = new HyperVClass.VirtualMachine { GUID = remote.GUID, Name = remote.Name, Description = remote.Description, generation = remote.generation, PowerState = remote.PowerState, settingsPath = remote.settingsPath, snapshotPath = remote.snapshotPath, XmlPath = remote.XmlPath, usedWMI = remote.usedWMI, backupEnabled = true };
                foreach (HyperVClassVirtualHD hd in remote.hdList)
                    vm.hdList.Add(new HyperVClass.VirtualHD { controllerNumber = hd.controllerNumber, driveNumber = hd.driveNumber, driveType = hd.driveType, enabledForBackup = hd.enabledForBackup, istanceID = hd.istanceID, parent = hd.parent, path = hd.path, type = hd.type });
                vms.Add(vm);
            }
            string backupId = Guid.NewGuid().ToString("N");
            RemoteBackup backup = new RemoteBackup { Folder = Path.Combine(workFolder, backupId) };
            HyperVBackupVSS vss = new HyperVBackupVSS(uniqueID, true);
            lock (sync)
                runningBackup = vss;
            Notify(uniqueID, ServiceEvent.JobProgress, "Backup started", 0);
            vss.backupHyperV(vms, backup.Folder, Alphaleonis.Win32.Vss.VssBackupType.Copy, false);
            List<string> files = new List<string>(Directory.GetFiles(backup.Folder, "*", SearchOption.AllDirectories));
            files.Sort(StringComparer.Ordinal);
            foreach (string path in files)
            {
                string relative = path.Substring(backup.Folder.Length + 1);
                string runFolder = relative.Substring(0, relative.IndexOf(Path.DirectorySeparatorChar));
                HyperVClass.VirtualMachine vm = vms.Find(v => runFolder.StartsWith(v.Name + "_"));
                bool failed = vss.localBackupFileList.Exists(file => file.Key == relative && !file.Value);
                backup.Files.Add(new SingleVMFileInfo { filePathAndName = relative, VMName = vm.Name, VMGUID = vm.GUID, size = new FileInfo(path).Length, success = !failed });
            }
            lock (sync)
            {
                backups[backupId] = backup;
                runningBackup = null;
            }
            Notify(uniqueID, ServiceEvent.JobDone, "Backup ready", 100);
            return backupId;
        }

        public SingleVMFileInfo[] GetFileList(string token, string uniqueID)
        {
            RequireToken(token);
            lock (sync)
                return backups[uniqueID].Files.ToArray();
        }

        /// <summary>The next file of a backup: name, size, its folder below the backup ("&lt;run folder&gt;\...\") and the VM; EndOfBackup after the last.</summary>
        public RemoteFileInfo GetNextFile(GUIDSetting request)
        {
            RequireToken(request.token);
            RemoteBackup backup;
            SingleVMFileInfo file = null;
            lock (sync)
            {
                backup = backups[request.Guid];
                if (backup.Next < backup.Files.Count)
                    file = backup.Files[backup.Next++];
            }
            if (file == null)
                return new RemoteFileInfo(string.Empty, 0, string.Empty, EndOfBackup, string.Empty, new MemoryStream());
            string folder = Path.GetDirectoryName(file.filePathAndName).Replace(Path.DirectorySeparatorChar, '\\') + "\\";
            string path = Path.Combine(backup.Folder, file.filePathAndName);
            return new RemoteFileInfo(Path.GetFileName(file.filePathAndName), new FileInfo(path).Length, folder, DateTime.Now.ToString("yyyyMMddHHmmss"), file.VMGUID, File.OpenRead(path));
        }

        public RemoteFileResume ResumeFile(RemoteFileResumeInfo request)
        {
            throw new FaultException("ResumeFile is not provided by the stand-in");
        }

        public UploadResponse Upload(UploadRequest request)
        {
            RequireToken(request.token);
            Directory.CreateDirectory(Path.GetDirectoryName(request.FileName));
            using (FileStream output = File.Create(request.FileName))
                request.FileByteStream.CopyTo(output);
            return new UploadResponse(true);
        }

        public DiskInfo[] GetDiskList()
        {
            List<DiskInfo> disks = new List<DiskInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                    continue;
                disks.Add(new DiskInfo { diskLetter = drive.Name, label = drive.VolumeLabel, diskFreeSpace = drive.AvailableFreeSpace, diskTotalSpace = drive.TotalSize });
            }
            return disks.ToArray();
        }

        public void SetRestore(RemoteHyperVBackupInformation VMInfo, string uniqueID)
        {
            lock (sync)
                restores[uniqueID] = VMInfo;
        }

        /// <summary>Registers the VM whose files (configuration included) were uploaded below basePath.</summary>
        public ServiceCustomOperationResult StartRestore(string token, string uniqueID, bool startAfterRestore, string basePath)
        {
            RequireToken(token);
            RemoteHyperVBackupInformation remote;
            lock (sync)
                remote = restores[uniqueID];
            HyperVBackupInformation information = new HyperVBackupInformation { name = remote.name, Originalname = remote.Originalname, GUID = remote.GUID, settingsPath = remote.settingsPath, snapshotPath = remote.snapshotPath, xmlPath = remote.xmlPath };
            string configName = remote.xmlPath.Substring(remote.xmlPath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            XmlDocument config = new XmlDocument();
            config.XmlResolver = null;
            config.Load(Path.Combine(basePath, configName));
            bool restored = new HyperVClass { uniqueID = uniqueID }.RestoreFromBackup(config, information, basePath, false);
            Notify(uniqueID, restored ? ServiceEvent.JobDone : ServiceEvent.JobError, restored ? "Restore done" : "Restore failed", 100);
            return new ServiceCustomOperationResult { Success = restored, Message = restored ? string.Empty : "Restore of " + remote.name + " failed" };
        }

        public void StartLocalBackup(string token, string uniqueID, int backupToSave)
        {
            throw new FaultException("StartLocalBackup is not provided by the stand-in");
        }

        public ServiceRemotePathReachability CheckNetworkPathWithCreds(string uniqueID, string path, string username = "", string password = "")
        {
            if (!Directory.Exists(path))
                return ServiceRemotePathReachability.NotReachable;
            try
            {
                string probe = Path.Combine(path, Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return ServiceRemotePathReachability.ReachableWrite;
            }
            catch (IOException)
            {
                return ServiceRemotePathReachability.Reachable;
            }
            catch (UnauthorizedAccessException)
            {
                return ServiceRemotePathReachability.Reachable;
            }
        }

        public void PauseLocalBackup(string uniqueID)
        {
            lock (sync)
            {
                if (runningBackup != null)
                    runningBackup.paused = true;
            }
        }

        public void ResumeLocalBackup(string uniqueID)
        {
            lock (sync)
            {
                if (runningBackup != null && runningBackup.paused)
                    runningBackup.pauseSemaphore.Release();
            }
        }

        public void AbortLocalBackup(string uniqueID)
        {
            lock (sync)
            {
                if (runningBackup != null)
                    runningBackup.aborted = true;
            }
        }

        public void Ping()
        {
        }

        public HostInfo GetMachineInfo()
        {
            return new HostInfo { machineName = Environment.MachineName, osVersion = Environment.OSVersion.ToString(), processorCount = Environment.ProcessorCount };
        }
    }
}
