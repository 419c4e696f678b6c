extern alias standin;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Alphaleonis.Win32.Vss;
using CommonLogic.Components;
using Virtualization.HyperV;
using Xunit;

namespace Uranium.Tests.App
{
    [CollectionDefinition("Hyper-V stand-in", DisableParallelization = true)]
    public class HyperVStandInCollection { }

    /// <summary>The backup of Hyper-V VMs, locally and through the backup service.</summary>
    [Collection("Hyper-V stand-in")]
    public class HyperVBackupTests
    {
        public static HyperVBackupInformation ReadInformation(string runFolder, string vmName)
        {
            using (FileStream file = File.OpenRead(Path.Combine(runFolder, vmName + ".xml")))
                return (HyperVBackupInformation)new XmlSerializer(typeof(HyperVBackupInformation)).Deserialize(file);
        }

        [Fact]
        public void LocalBackupOfAVmCopiesItsFilesAndKeepsTheGivenNumberOfBackups()
        {
            using (HyperVStandInFolder host = new HyperVStandInFolder())
            {
                byte[] disk = { 1, 2, 3, 4, 5, 6, 7 };
                host.AddVM("VM1", "5A0D3B7E", disk);
                Assert.True(HyperVClass.IsHyperVInstalled());
                HyperVClass hyperV = new HyperVClass();
                List<HyperVClass.VirtualMachine> vms = hyperV.ListVMs();
                HyperVClass.VirtualMachine vm = Assert.Single(vms);
                hyperV.LoadHDsFromFile(vm);
                Assert.Equal(HyperVClass.VirtualHD.DriveType.Differential, vm.hdList[0].driveType);

                string target = host.Folder("backup");
                HyperVBackupVSS vss = new HyperVBackupVSS(string.Empty, false);
                vss.backupToSave = 1;
                vss.backupHyperV(vms, target, VssBackupType.Copy, true);
                vss.backupHyperV(vms, target, VssBackupType.Incremental, true);

                string run = Assert.Single(Directory.GetDirectories(target));
                HyperVBackupInformation information = ReadInformation(run, "VM1");
                Assert.Equal("5A0D3B7E", information.GUID);
                Assert.Equal(2, information.fileList.Count);
                HyperVElement diskElement = information.fileList.Find(e => e.driveType.Length > 0);
                Assert.Equal("IDE.0.0", diskElement.driveType);
                Assert.Equal(disk, File.ReadAllBytes(HyperVBackupVSS.BackupFilePath(run, information.Originalname, diskElement)));
                Assert.Equal(disk.Length + new FileInfo(vm.XmlPath).Length, HyperVClass.BackupSize(information, run));
                Assert.All(vss.localBackupFileList, file => Assert.True(file.Value));
            }
        }

        [Fact]
        public void LocalBackupReportsEachFileItWritesUnderItsUid()
        {
            using (HyperVStandInFolder host = new HyperVStandInFolder())
            {
                host.AddVM("VM3", "3C0FFEE3", new byte[] { 4, 2 });
                HyperVClass hyperV = new HyperVClass();
                List<HyperVClass.VirtualMachine> vms = hyperV.ListVMs();
                hyperV.LoadHDsFromFile(vms[0]);
                string uid = Logger.getUniqueID("test");
                List<string> completed = new List<string>();
                System.EventHandler<Logger.StatusEventArgs> handler = (sender, e) =>
                {
                    if (e.IdString == uid && e.Status == CommonLogic.Const.ServiceEvent.FileCompleted)
                        completed.Add(e.ErrorText);
                };
                Logger.StatusEvent += handler;
                try
                {
                    new HyperVBackupVSS(uid, false).backupHyperV(vms, host.Folder("backup"), VssBackupType.Full, false);
                }
                finally
                {
                    Logger.StatusEvent -= handler;
                }
                Assert.Equal(new[] { "3C0FFEE3.xml", "VM3.avhdx" }, completed);
            }
        }

        [Fact]
        public void RemoteBackupThroughTheServiceStandInStreamsTheVmFiles()
        {
            using (HyperVStandInFolder host = new HyperVStandInFolder())
            {
                byte[] disk = { 9, 8, 7, 6 };
                host.AddVM("VM2", "77C1E0AA", disk);
                using (ServiceStandIn service = new ServiceStandIn(host.Folder("service")))
                {
                    UraniumServiceClientClient client = service.Client;
                    string token = service.GetToken();
                    string uid = client.GetUID("test");
                    client.Subscribe(uid);
                    HyperVClassSerializableVirtualMachine listed = Assert.Single(client.ListVMs(uid));
                    Assert.Equal("VM2", listed.Name);
                    HyperVClassVirtualMachine chosen = new HyperVClassVirtualMachine { backupEnabled = true, GUID = listed.GUID, Name = listed.Name, XmlPath = listed.XmlPath, settingsPath = listed.settingsPath, snapshotPath = listed.snapshotPath, hdList = listed.hdList, observableHdList = listed.observableHdList };

                    string backupId = client.SetBackup(new[] { chosen }, uid);
                    Assert.Equal(3, client.GetFileList(token, backupId).Length);

                    Dictionary<string, byte[]> received = new Dictionary<string, byte[]>();
                    ServiceFileStreamClient stream = service.FileStream();
                    string fileName, logFolder, logDate, vmGuid;
                    long size;
                    Stream data;
                    stream.GetNextFile(backupId, token, out fileName, out size, out logFolder, out logDate, out vmGuid, out data);
                    while (logDate != standin::BackupServiceStandIn.BackupServiceStandIn.EndOfBackup)
                    {
                        MemoryStream copy = new MemoryStream();
                        data.CopyTo(copy);
                        data.Close();
                        Assert.Equal(size, copy.Length);
                        Assert.Equal("77C1E0AA", vmGuid);
                        Assert.StartsWith("VM2_", logFolder);
                        received[fileName] = copy.ToArray();
                        stream.GetNextFile(backupId, token, out fileName, out size, out logFolder, out logDate, out vmGuid, out data);
                    }
                    stream.Close();
                    Assert.Equal(disk, received["VM2.avhdx"]);
                    Assert.Contains("77C1E0AA.xml", received.Keys);
                    Assert.Contains("VM2.xml", received.Keys);
                    lock (service.Received.Status)
                        Assert.Contains("Backup ready", service.Received.Status);
                }
            }
        }

        [Fact]
        public void BackupSetFileRunsOnlyWhileItsVmListIsTheOneItsIdWasMadeFrom()
        {
            using (HyperVStandInFolder host = new HyperVStandInFolder())
            {
                // written as BackupWindow saves a remote backup set, read back as its copyconsole run checks it
                string section = "server.logFile.HOST1";
                string vmList = "5A0D3B7E|IDE.0.0|77C1E0AA|SCSI.0.1|";
                CommonLogic.Components.IniFile set = new CommonLogic.Components.IniFile(Path.Combine(host.Folder("sets"), "set.ini"));
                set.IniWriteValue(section, "id", StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(vmList, KeyCollector.RequestKey(KeyCollector.KeyType.logfileencryption)))));
                set.IniWriteValue(section, "5359", vmList);
                System.Func<bool> runAccepted = () => new CommonLogic.Components.IniFile(set.path).IniReadVeryLongValue(section, "id")
                    == StringHelper.TextAsHex(HashHelper.Sha512(PelvavioCryptoUtils.AES128_Encrypt(new CommonLogic.Components.IniFile(set.path).IniReadLongValue(section, "5359"), KeyCollector.RequestKey(KeyCollector.KeyType.logfileencryption))));
                Assert.True(runAccepted());

                File.WriteAllText(set.path, File.ReadAllText(set.path).Replace("SCSI.0.1", "SCSI.0.2"));
                Assert.False(runAccepted());
            }
        }
    }
}
