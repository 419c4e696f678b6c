// Stand-in for the VDDK disk library wrapper (ESXiClass): opens the disks of the stand-in ESXi host
// (stubs/EsxiHost) and reads/writes them sector by sector. A backup writes the changed areas (those of
// every AddDiskSectorInfo call on the disk) one after the other into <folder>/<hash>.vmdk and the disk's
// BackupConfiguration into <hash>.thd-xml; a restore writes a data file's areas back at their offsets.
using System;
using System.Collections.Generic;
using System.IO;
using EsxiStandIn;

namespace Virtualization.ESXi
{
    public partial class ESXiClass
    {
        private const int Sector = 512;
        public bool abort;
        public event EventHandler<ClassEventArgs> ClassEvent;
        private EsxiHost host;
        private string vmMoRef, snapshotMoRef;
        private long bytesDone;
        private readonly List<OpenDisk> disks = new List<OpenDisk>();

        private sealed class OpenDisk
        {
            public string DiskFile, DataFile, Hash;
            public Operation Mode;
            public BackupConfiguration Config;
        }

        public ESXiClass() { }

        public ESXiClass(string vddkPath) { }

        public void InitializeConnection(string vm, string snapshot, string userName, string password, string hostAddress, bool readOnly, uint majorVersion, uint minorVersion, string thumbprint = "", string a = "", string b = "", string c = "")
        {
            host = EsxiHost.ForAddress(hostAddress);
            host.CheckLogin(userName, password);
            vmMoRef = vm;
            snapshotMoRef = snapshot;
        }

        public IntPtr InitDisk(string diskPath, string localPath, Operation mode, string hash, bool readOnly = true)
        {
            OpenDisk disk = new OpenDisk { Mode = mode, Hash = hash, DiskFile = mode == Operation.Backup || mode == Operation.Incremental ? host.DiskFile(vmMoRef, snapshotMoRef, diskPath) : host.LocalPath(diskPath) };
            if (!File.Exists(disk.DiskFile)) throw new IOException("VixDiskLib: cannot open " + diskPath);
            disk.DataFile = mode == Operation.Backup || mode == Operation.Incremental ? Path.Combine(Path.GetDirectoryName(localPath), hash + ".vmdk") : localPath;
            disks.Add(disk);
            return new IntPtr(disks.Count);
        }

        private OpenDisk Get(IntPtr handle) { return disks[handle.ToInt32() - 1]; }

        public void InitNextRestoreFile(string localPath) { disks[disks.Count - 1].DataFile = localPath; }

        public long GetDiskSize(IntPtr handle) { return new FileInfo(Get(handle).DiskFile).Length; }

        public int GetDiskCount() { return disks.Count; }

        public void InitializeSectorsCount() { bytesDone = 0; }

        public long AddDiskSectorInfo(BackupConfiguration config, IntPtr handle)
        {
            OpenDisk disk = Get(handle);
            if (disk.Config == null) disk.Config = config;
            else if (disk.Config != config) disk.Config.changedAreas.AddRange(config.changedAreas);
            return disk.Config.CountChangedAreasBytes();
        }

        private void Copy(Stream from, Stream to, long length)
        {
            byte[] buffer = new byte[Sector * 128];
            while (length > 0)
            {
                if (abort) throw new IOException("VixDiskLib: operation aborted");
                int read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                if (read <= 0) throw new IOException("VixDiskLib: read past the end of the disk");
                to.Write(buffer, 0, read);
                length -= read;
                bytesDone += read;
                if (ClassEvent != null) ClassEvent(this, new ClassEventArgs { bytesDone = bytesDone });
            }
        }

        public void BackupDisk(IntPtr handle)
        {
            OpenDisk disk = Get(handle);
            using (FileStream source = File.OpenRead(disk.DiskFile))
            using (FileStream target = File.Create(disk.DataFile))
            {
                foreach (ChangedArea area in disk.Config.changedAreas)
                {
                    source.Position = area.start;
                    Copy(source, target, area.length);
                }
            }
        }

        public void ReplicaDisk(IntPtr sourceHandle, IntPtr targetHandle)
        {
            OpenDisk disk = Get(sourceHandle);
            using (FileStream source = File.OpenRead(disk.DiskFile))
            using (FileStream target = File.OpenWrite(Get(targetHandle).DiskFile))
            {
                foreach (ChangedArea area in disk.Config.changedAreas)
                {
                    source.Position = area.start;
                    target.Position = area.start;
                    Copy(source, target, area.length);
                }
            }
        }

        public void RestoreDisk(BackupConfiguration config, IntPtr handle)
        {
            OpenDisk disk = Get(handle);
            using (FileStream source = File.OpenRead(disk.DataFile))
            using (FileStream target = File.OpenWrite(disk.DiskFile))
            {
                foreach (ChangedArea area in config.changedAreas)
                {
                    target.Position = area.start;
                    Copy(source, target, area.length);
                }
            }
        }

        public void ConsolidateDisk(IntPtr handle)
        {
            OpenDisk disk = Get(handle);
            if (disk.Config != null && (disk.Mode == Operation.Backup || disk.Mode == Operation.Incremental))
            {
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(disk.DataFile), disk.Hash + MultipartVirtualDisk.ExtraFileExtension), disk.Config.GenerateSaveFile(BackupConfiguration.SettingsSections.HardDiskN, disk.Hash));
            }
        }

        public void CloseDisk(IntPtr handle) { }

        public void CloseConnection(bool cleanUp = true)
        {
            disks.Clear();
            host = null;
        }
    }
}
