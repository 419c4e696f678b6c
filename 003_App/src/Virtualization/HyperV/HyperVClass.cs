using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Xml;
using Virtualization.HyperV.Host;

namespace Virtualization.HyperV
{
    /// <summary>The local Hyper-V host: its VMs, their disks, backup sizes and the import of a restored VM.</summary>
    public partial class HyperVClass
    {
        public enum PowerState
        {
            Unknown = 0, Other = 1, Enabled = 2, Disabled = 3, ShuttingDown = 4, NotApplicable = 5, EnabledButOffline = 6,
            InTest = 7, Deferred = 8, Quiesce = 9, Starting = 10, Paused = 32768, Suspended = 32769, StartingLegacy = 32770,
            Snapshotting = 32771, Saving = 32773, Stopping = 32774, Pausing = 32776, Resuming = 32777
        }

        public partial class VirtualHD : INotifyPropertyChanged
        {
            public enum DriveType { Fixed, Dynamic, Differential }

            public enum ControllerType { IDE, SCSI }

            private bool m_enabledForBackup = true;

            public event PropertyChangedEventHandler PropertyChanged;

            public int controllerNumber { get; set; }
            public int driveNumber { get; set; }
            public DriveType driveType { get; set; }
            public string istanceID { get; set; }
            public string parent { get; set; }
            public string path { get; set; }
            public ControllerType type { get; set; }

            public bool enabledForBackup
            {
                get { return m_enabledForBackup; }
                set
                {
                    m_enabledForBackup = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("enabledForBackup"));
                }
            }
        }

        public partial class VirtualMachine : INotifyPropertyChanged
        {
            private bool m_backupEnabled;

            public event PropertyChangedEventHandler PropertyChanged;

            public string Description { get; set; }
            public int generation { get; set; }
            public string GUID { get; set; }
            public string Name { get; set; }
            public PowerState PowerState { get; set; }
            public string settingsPath { get; set; }
            public string snapshotPath { get; set; }
            public bool usedWMI { get; set; }
            public string XmlPath { get; set; }
            public List<VirtualHD> hdList { get; set; }
            public ObservableCollection<VirtualHD> observableHdList { get; set; }

            public VirtualMachine()
            {
                hdList = new List<VirtualHD>();
                observableHdList = new ObservableCollection<VirtualHD>();
            }

            public bool backupEnabled
            {
                get { return m_backupEnabled; }
                set
                {
                    m_backupEnabled = value;
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs("backupEnabled"));
                }
            }

            public void LoadObservableHdList()
            {
                observableHdList.Clear();
                foreach (VirtualHD hd in hdList)
                    observableHdList.Add(hd);
            }
        }

        public string uniqueID = string.Empty;

        public static bool IsHyperVInstalled()
        {
            return HyperVHost.IsInstalled();
        }

        public List<VirtualMachine> ListVMs()
        {
            List<VirtualMachine> result = new List<VirtualMachine>();
            foreach (HyperVHost.Machine machine in HyperVHost.ListMachines())
            {
                VirtualMachine vm = new VirtualMachine();
                vm.GUID = machine.Guid;
                vm.Name = machine.Name;
                vm.Description = machine.Notes;
                vm.generation = machine.Generation;
                vm.PowerState = (PowerState)machine.State;
                vm.XmlPath = machine.ConfigPath;
                vm.settingsPath = Path.GetDirectoryName(Path.GetDirectoryName(machine.ConfigPath));
                vm.snapshotPath = Path.Combine(vm.settingsPath, "Snapshots");
                vm.usedWMI = true;
                result.Add(vm);
            }
            return result;
        }

        public void LoadHDsFromFile(VirtualMachine vm)
        {
            vm.hdList.Clear();
            foreach (HyperVHost.Drive drive in HyperVHost.ReadConfiguration(vm.XmlPath).Drives)
            {
                VirtualHD hd = new VirtualHD();
                hd.type = (VirtualHD.ControllerType)Enum.Parse(typeof(VirtualHD.ControllerType), drive.Controller, true);
                hd.controllerNumber = drive.ControllerNumber;
                hd.driveNumber = drive.Number;
                hd.driveType = (VirtualHD.DriveType)Enum.Parse(typeof(VirtualHD.DriveType), drive.Type, true);
                hd.parent = drive.Parent;
                hd.path = drive.Path;
                hd.istanceID = vm.GUID + "\\" + drive.Controller + "\\" + drive.ControllerNumber + "\\" + drive.Number;
                vm.hdList.Add(hd);
            }
        }

        /// <summary>Size in bytes of the files of a backup, found under backupFolder as the backup wrote them.</summary>
        public static long BackupSize(HyperVBackupInformation information, string backupFolder)
        {
            long size = 0;
            foreach (HyperVElement elem in information.fileList)
                size += new FileInfo(HyperVBackupVSS.BackupFilePath(backupFolder, information.Originalname, elem)).Length;
            return size;
        }

        public static RemoteHyperVBackupInformation ConvertToRemoteBackupInfo(HyperVBackupInformation information)
        {
            RemoteHyperVBackupInformation remote = new RemoteHyperVBackupInformation();
            remote.name = information.name;
            remote.Originalname = information.Originalname;
            remote.GUID = information.GUID;
            remote.settingsPath = information.settingsPath;
            remote.snapshotPath = information.snapshotPath;
            remote.xmlPath = information.xmlPath;
            remote.fileList = new RemoteHyperVElement[information.fileList.Count];
            for (int i = 0; i < information.fileList.Count; i++)
            {
                HyperVElement elem = information.fileList[i];
                remote.fileList[i] = new RemoteHyperVElement { driveType = elem.driveType, destPath = elem.destPath, fileName = elem.fileName, originalPath = elem.originalPath };
            }
            return remote;
        }

        /// <summary>
        /// Registers the restored VM with the host from its configuration, whose disk paths the caller already pointed at
        /// the restored files. With overwrite the VM keeps its identifier (replacing the registered one), else it gets a new one.
        /// </summary>
        public bool RestoreFromBackup(XmlDocument xmlDoc, HyperVBackupInformation backupInfo, string destination, bool overwrite)
        {
            try
            {
                string guid = overwrite ? backupInfo.GUID : Guid.NewGuid().ToString().ToUpperInvariant();
                HyperVHost.Import(xmlDoc, backupInfo.name, guid, overwrite);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Restore of " + backupInfo.name + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
