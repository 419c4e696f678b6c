using System.Collections.Generic;
using System.IO;
using System.Xml;
using Alphaleonis.Win32.Vss;
using Virtualization.HyperV;
using Xunit;

namespace Uranium.Tests.App
{
    /// <summary>A VM restored from a backup folder, locally and through the backup service.</summary>
    [Collection("Hyper-V stand-in")]
    public class HyperVRestoreTests
    {
        private static string BackUp(HyperVStandInFolder host, string name, byte[] disk)
        {
            host.AddVM(name, "0F1E2D3C", disk);
            HyperVClass hyperV = new HyperVClass();
            List<HyperVClass.VirtualMachine> vms = hyperV.ListVMs();
            hyperV.LoadHDsFromFile(vms[0]);
            new HyperVBackupVSS(string.Empty, false).backupHyperV(vms, host.Folder("backup"), VssBackupType.Copy, false);
            return Directory.GetDirectories(host.Folder("backup"))[0];
        }

        private static HyperVClass.VirtualHD RestoredDisk(string name)
        {
            HyperVClass hyperV = new HyperVClass();
            HyperVClass.VirtualMachine restored = hyperV.ListVMs().Find(vm => vm.Name == name);
            Assert.NotNull(restored);
            hyperV.LoadHDsFromFile(restored);
            return Assert.Single(restored.hdList);
        }

        [Fact]
        public void LocalRestoreRegistersTheVmOnTheFilesOfTheBackup()
        {
            using (HyperVStandInFolder host = new HyperVStandInFolder())
            {
                byte[] disk = { 4, 4, 2, 2 };
                string run = BackUp(host, "VM3", disk);
                HyperVBackupInformation information = HyperVBackupTests.ReadInformation(run, "VM3");
                information.name = "VM3_restore";
                string destination = host.Folder("restored");

                // the restore window's part: copy the files and point the configuration at them
                XmlDocument config = new XmlDocument();
                string xmlText = File.ReadAllText(HyperVBackupVSS.BackupFilePath(run, information.Originalname, information.fileList[0]));
                foreach (HyperVElement elem in information.fileList)
                {
                    string target = Path.Combine(Path.Combine(destination, Path.GetFileName(elem.destPath)), elem.fileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(HyperVBackupVSS.BackupFilePath(run, information.Originalname, elem), target);
                    xmlText = xmlText.Replace(Path.Combine(elem.originalPath, elem.fileName), target);
                }
                config.LoadXml(xmlText);

                Assert.True(new HyperVClass().RestoreFromBackup(config, information, destination, false));
                HyperVClass.VirtualHD restoredDisk = RestoredDisk("VM3_restore");
                Assert.StartsWith(destination, restoredDisk.path);
                Assert.Equal(disk, File.ReadAllBytes(restoredDisk.path));
            }
        }

        [Fact]
        public void RemoteRestoreUploadsTheFilesAndStartsTheRestoreOnTheService()
        {
            using (HyperVStandInFolder host = new HyperVStandInFolder())
            {
                byte[] disk = { 7, 7, 7 };
                string run = BackUp(host, "VM4", disk);
                HyperVBackupInformation information = HyperVBackupTests.ReadInformation(run, "VM4");
                information.name = "VM4_remote";
                string remoteFolder = Path.Combine(host.Folder("remote"), information.name);
                using (ServiceStandIn service = new ServiceStandIn(host.Folder("service")))
                {
                    UraniumServiceClientClient client = service.Client;
                    string token = service.GetToken();
                    string uid = client.GetUID("RestoreApp");
                    client.Subscribe(uid);
                    client.SetRestore(HyperVClass.ConvertToRemoteBackupInfo(information), uid);

                    ServiceFileStreamClient files = service.FileStream();
                    string xmlText = File.ReadAllText(HyperVBackupVSS.BackupFilePath(run, information.Originalname, information.fileList[0]));
                    foreach (HyperVElement elem in information.fileList)
                    {
                        if (elem.driveType.Length == 0)
                            continue;
                        string destFile = Path.Combine(Path.Combine(remoteFolder, elem.driveType), elem.fileName);
                        Assert.False(client.FileExists(token, destFile));
                        using (FileStream input = File.OpenRead(HyperVBackupVSS.BackupFilePath(run, information.Originalname, elem)))
                            Assert.True(files.Upload(destFile, token, input));
                        xmlText = xmlText.Replace(Path.Combine(elem.originalPath, elem.fileName), destFile);
                    }
                    using (MemoryStream xml = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xmlText)))
                        Assert.True(files.Upload(Path.Combine(remoteFolder, information.fileList[0].fileName), token, xml));

                    ServiceCommunicatorManager.ServiceCustomOperationResult result = client.StartRestore(token, uid, false, remoteFolder);
                    Assert.True(result.Success, result.Message);
                }
                HyperVClass.VirtualHD restoredDisk = RestoredDisk("VM4_remote");
                Assert.StartsWith(remoteFolder, restoredDisk.path);
                Assert.Equal(disk, File.ReadAllBytes(restoredDisk.path));
            }
        }

        [Fact]
        public void AFolderWithoutTheBackupCannotBeRestored()
        {
            using (HyperVStandInFolder host = new HyperVStandInFolder())
            {
                string run = BackUp(host, "VM5", new byte[] { 1 });
                HyperVBackupInformation information = HyperVBackupTests.ReadInformation(run, "VM5");
                string empty = host.Folder("empty");
                Assert.Throws<FileNotFoundException>(() => HyperVClass.BackupSize(information, empty));

                // a configuration whose disks were never put back is refused by the host
                XmlDocument config = new XmlDocument();
                config.LoadXml(File.ReadAllText(HyperVBackupVSS.BackupFilePath(run, information.Originalname, information.fileList[0])).Replace(host.Root, empty));
                information.name = "VM5_restore";
                Assert.False(new HyperVClass().RestoreFromBackup(config, information, empty, false));
                Assert.DoesNotContain(new HyperVClass().ListVMs(), vm => vm.Name == "VM5_restore");
            }
        }
    }
}
