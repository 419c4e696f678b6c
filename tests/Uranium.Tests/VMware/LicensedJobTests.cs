using System;
using System.IO;
using System.Web.Services.Protocols;
using Microsoft.VisualBasic.CompilerServices;
using UraniumVMware;
using Virtualization.ESXi;
using Xunit;

namespace Uranium.Tests.VMware
{
    /// <summary>The jobs behind the licence check, started the way the start dispatches them. Each
    /// stops where a hidden string (string-table stand-in) reaches the host or the runtime.</summary>
    public class LicensedJobTests
    {
        private static string[] Args(StandInHost host, params string[] values)
        {
            string[] args = new string[values.Length + 4];
            args[0] = values[0];
            args[1] = host.Url;
            args[2] = StandInHost.User;
            args[3] = StandInHost.Password;
            Array.Copy(values, 1, args, 4, values.Length - 1);
            return args;
        }

        [Fact]
        public void BackupTurnsTrackingOnThenStopsAtTheHiddenDiskCheck()
        {
            using (StandInHost host = new StandInHost())
            {
                AppConfig.ServiceContext.Connection.Connect();
                MissingMemberException stop = Assert.Throws<MissingMemberException>(() => StartModule.Run("backup", Args(host, "backup", "vm1", Path.Combine(host.Folder, "dest"), "1", "2", "cbt")));
                ThreadWorker.Stop();
                Assert.Contains("str_-651290410", stop.Message);
                Assert.Contains("ctkEnabled = \"TRUE\"", File.ReadAllText(Path.Combine(host.Folder, "vm1", "vm1.vmx")));
            }
        }

        [Fact]
        public void BackupWithoutTrackingCopiesTheDisksThenStopsAtTheHiddenJournalPath()
        {
            using (StandInHost host = new StandInHost())
            {
                AppConfig.ServiceContext.Connection.Connect();
                string dest = Path.Combine(host.Folder, "dest");
                Assert.Throws<ArgumentOutOfRangeException>(() => StartModule.Run("backup", Args(host, "backup", "vm1", dest, "1", "0", "-", "nolock")));
                ThreadWorker.Stop();
                string[] copied = Directory.GetFiles(Path.Combine(dest, "vm1"), "vm1.vmdk", SearchOption.AllDirectories);
                Assert.Equal(File.ReadAllBytes(Path.Combine(host.Folder, "vm1", "vm1.vmdk")), File.ReadAllBytes(Assert.Single(copied)));
            }
        }

        /// <summary>Leaves vm1 without disks, so that a backup goes past the hidden disk check; returns its .vmx.</summary>
        private static string WithoutDisks(StandInHost host)
        {
            string vmx = Path.Combine(host.Folder, "vm1", "vm1.vmx");
            File.WriteAllText(vmx, "displayName = \"vm1\"\nvirtualHW.version = \"13\"\n");
            AppConfig.ServiceContext.Connection.Connect();
            return vmx;
        }

        [Fact]
        public void BackupKeepsWhatItJustWroteWithoutTurningTrackingOn()
        {
            using (StandInHost host = new StandInHost())
            {
                string vmx = WithoutDisks(host);
                string older = Path.Combine(host.Folder, "dest", "vm1", "31121999_000000");
                Directory.CreateDirectory(older);
                File.WriteAllText(Path.Combine(older, "vm1.xml"), string.Empty);
                StartModule.Run("backup", Args(host, "backup", "vm1", Path.Combine(host.Folder, "dest"), "1", "0", "-", "nolock"));
                ThreadWorker.Stop();
                Assert.False(Directory.Exists(older));
                Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "dest", "vm1"), "vm1.xml", SearchOption.AllDirectories));
                Assert.DoesNotContain("ctkEnabled", File.ReadAllText(vmx));
            }
        }

        [Fact]
        public void BackupWithAChainTakesTheSnapshotDespiteNolock()
        {
            using (StandInHost host = new StandInHost())
            {
                WithoutDisks(host);
                // it stops where the new snapshot's hidden property is read
                SoapException stop = Assert.Throws<SoapException>(() => StartModule.Run("backup", Args(host, "backup", "vm1", Path.Combine(host.Folder, "dest"), "1", "2", "-", "nolock")));
                ThreadWorker.Stop();
                Assert.Contains("str_-651293624", stop.Message);
            }
        }

        [Fact]
        public void ReplicationStopsAtTheHardwareVersionCheck()
        {
            using (StandInHost host = new StandInHost())
            {
                AppConfig.ServiceContext.Connection.Connect();
                AppConfig.DestinationContext = new ServiceContext();
                ErrorCodeException stop = Assert.Throws<ErrorCodeException>(() => StartModule.Run("replicate", Args(host, "replicate", "vm1", host.Url, StandInHost.User, StandInHost.Password, "datastore1", "copy")));
                ThreadWorker.Stop();
                Assert.Equal((int)AbortSettings.BackupErrorCode.VMNOTCOMPATIBLE, stop.ErrorCode);
            }
        }

        [Fact]
        public void RestoreStopsWhereItLooksForTheBackupJournal()
        {
            using (StandInHost host = new StandInHost())
            {
                AppConfig.ServiceContext.Connection.Connect();
                string backup = Path.Combine(host.Folder, "backup");
                Directory.CreateDirectory(backup);
                ErrorCodeException stop = Assert.Throws<ErrorCodeException>(() => StartModule.Run("restore", Args(host, "restore", "vm1", backup, "datastore1", "restored")));
                ThreadWorker.Stop();
                Assert.Equal((int)AbortSettings.BackupErrorCode.XmlNotFound, stop.ErrorCode);
                Assert.False(Directory.Exists(Path.Combine(host.Folder, "restored")));
            }
        }
    }

    public class ReportTests
    {
        [Fact]
        public void InventoryWritesTheHostHeaderThenStopsAtTheHiddenObjectType()
        {
            using (StandInHost host = new StandInHost())
            {
                TextWriter console = Console.Out;
                StringWriter output = new StringWriter();
                Console.SetOut(output);
                int code;
                try
                {
                    code = StartModule.Main(new[] { "inventory", host.Url, StandInHost.User, StandInHost.Password });
                }
                finally
                {
                    Console.SetOut(console);
                }
                Assert.Equal((int)AbortSettings.BackupErrorCode.GENERIC, code);
                Assert.Contains("|6.7.0|8169922", output.ToString());
                Assert.Contains("InvalidType: str_-651290451", output.ToString());
            }
        }
    }

    public class IncrementalChainTests
    {
        private static void SaveJournal(string folder)
        {
            BackupJournal journal = new BackupJournal("vm1");
            journal.SetHeader("VMware ESXi", "vmx-13", false);
            journal.Save(Path.Combine(folder, "vm1.xml"));
        }

        /// <summary>The chain of vm1 under dest, for a run on 2 January 2026, with chains of two backups.</summary>
        private static BackupJob2 NewChain(string dest, ThinDiskInfo disk)
        {
            BackupJob2 chain = new BackupJob2();
            chain.BaseFolder = dest;
            chain.VmName = "vm1";
            chain.Disks = new[] { disk };
            chain.MinimumChainLength = 2;
            chain.RunDate = new DateTime(2026, 1, 2, 10, 0, 0);
            return chain;
        }

        [Fact]
        public void ChainResolvesTheLastChangeIdOfTheFullBackup()
        {
            string dest = Path.Combine(Path.GetTempPath(), "chain-" + Guid.NewGuid().ToString("N"));
            string full = Path.Combine(dest, "vm1", "01012026_100000");
            Directory.CreateDirectory(full);
            SaveJournal(full);
            ThinDiskInfo disk = new ThinDiskInfo("[datastore1] vm1/vm1.vmdk", 2000, string.Empty, "52 vm1/2", "vm1.vmdk", "0", 1000, "u0");
            BackupConfiguration saved = new BackupConfiguration();
            saved.changeId = "52 vm1/1";
            saved.controller = ControllerType.LsiLogic;
            File.WriteAllText(Path.Combine(full, disk.hash + MultipartVirtualDisk.ExtraFileExtension), saved.GenerateSaveFile(BackupConfiguration.SettingsSections.HardDiskN, disk.hash));

            BackupJob2 chain = NewChain(dest, disk);
            Assert.Equal("False", chain.ResolveIncremental());
            Assert.False(chain.IsPending);
            Assert.Equal("52 vm1/1", disk.oldChangeId);
            Assert.Equal(Path.Combine(full, "02012026_100000"), chain.ResultPath.Replace('\\', '/'));
            Directory.Delete(dest, true);
        }

        [Fact]
        public void ChainWithAFullBackupWithoutItsChangeFileStaysPending()
        {
            string dest = Path.Combine(Path.GetTempPath(), "chain-" + Guid.NewGuid().ToString("N"));
            string full = Path.Combine(dest, "vm1", "01012026_100000");
            Directory.CreateDirectory(Path.Combine(full, "01012026_110000"));
            SaveJournal(full);

            BackupJob2 chain = NewChain(dest, new ThinDiskInfo("[datastore1] vm1/vm1.vmdk", 2000, string.Empty, "52 vm1/2", "vm1.vmdk", "0", 1000, "u0"));
            Assert.Equal("True", chain.ResolveIncremental());
            Assert.True(chain.IsPending);
            Assert.Equal(string.Empty, chain.ResultPath);
            Directory.Delete(dest, true);
        }

        [Fact]
        public void ChainSkipsAnIncrementalThatDoesNotFollowTheOneBefore()
        {
            string dest = Path.Combine(Path.GetTempPath(), "chain-" + Guid.NewGuid().ToString("N"));
            string full = Path.Combine(dest, "vm1", "01012026_100000");
            string[] changes = { "52 vm1/1", "52 vm1/2", "52 vm1/9", "52 vm1/3" };
            string[] incrementals = { Path.Combine(full, "01012026_110000"), Path.Combine(full, "01012026_120000") };
            for (int i = 0; i < incrementals.Length; i++)
            {
                Directory.CreateDirectory(incrementals[i]);
                SaveJournal(incrementals[i]);
                BackupConfiguration saved = new BackupConfiguration();
                saved.oldChangeId = changes[2 * i];
                saved.changeId = changes[2 * i + 1];
                saved.controller = ControllerType.LsiLogic;
                File.WriteAllText(Path.Combine(incrementals[i], "vm1.vmdk.thd"), string.Empty);
                File.WriteAllText(Path.Combine(incrementals[i], "vm1.vmdk.thd.xml"), saved.GenerateSaveFile(BackupConfiguration.SettingsSections.HardDiskN, "vm1.vmdk"));
            }
            SaveJournal(full);

            BackupJob2 chain = NewChain(dest, new ThinDiskInfo("[datastore1] vm1/vm1.vmdk", 2000, string.Empty, "52 vm1/4", "vm1.vmdk", "0", 1000, "u0"));
            Assert.Equal("False", chain.ResolveIncremental());
            Assert.Equal(incrementals[1], Assert.Single(chain.SkippedPaths).Replace('\\', '/'));
            Assert.False(chain.IsPending);
            Directory.Delete(dest, true);
        }
    }
}
