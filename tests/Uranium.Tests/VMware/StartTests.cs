using System;
using System.IO;
using Xunit;

namespace Uranium.Tests.VMware
{
    public class StartTests
    {
        [Fact]
        public void StartAnswersTheErrorCodesItChecks()
        {
            using (StandInHost host = new StandInHost())
            {
                Assert.Equal((int)AbortSettings.BackupErrorCode.INSUFFPARAM, StartModule.Main(new string[0]));
                Assert.Equal((int)AbortSettings.BackupErrorCode.INSUFFPARAM, StartModule.Main(new[] { "poweroff", host.Url, StandInHost.User, StandInHost.Password }));
                Assert.Equal((int)AbortSettings.BackupErrorCode.AUTHENTICATION, StartModule.Main(new[] { "poweroff", host.Url, StandInHost.User, "wrong", "vm1" }));
                Assert.Equal((int)AbortSettings.BackupErrorCode.VMNOTFOUND, StartModule.Main(new[] { "poweroff", host.Url, StandInHost.User, StandInHost.Password, "nosuchvm" }));
                Assert.Equal((int)AbortSettings.BackupErrorCode.CONNECTION, StartModule.Main(new[] { "poweroff", "http://127.0.0.1:1/sdk", StandInHost.User, StandInHost.Password, "vm1" }));
                // the licence check stays in force before the jobs that need the host's backup licence
                Assert.Equal((int)AbortSettings.BackupErrorCode.NOT_LICENSED, StartModule.Main(new[] { "backup", host.Url, StandInHost.User, StandInHost.Password, "vm1", host.Folder }));
            }
        }

        [Fact]
        public void PowerOffShutsTheGuestDown()
        {
            using (StandInHost host = new StandInHost())
            {
                string lockFile = Path.Combine(host.Folder, "vm1", "vm1.vmx.lck");
                File.WriteAllText(lockFile, string.Empty);
                Assert.Equal(0, StartModule.Main(new[] { "poweroff", host.Url, StandInHost.User, StandInHost.Password, "vm1" }));
                Assert.False(File.Exists(lockFile));
            }
        }

        [Fact]
        public void UploadPutsTheBackupSetOnTheDatastore()
        {
            using (StandInHost host = new StandInHost())
            {
                string set = Path.Combine(host.Folder, "set");
                Directory.CreateDirectory(set);
                File.WriteAllBytes(Path.Combine(set, "disk.vmdk"), StandInHost.Pattern(70000, 3));
                File.WriteAllText(Path.Combine(set, "vm1.vmx"), "displayName = \"vm1\"");
                File.WriteAllText(Path.Combine(set, "vm1.nvram"), "n");
                Assert.Equal(0, StartModule.Main(new[] { "upload", host.Url, StandInHost.User, StandInHost.Password, set, "up load", "-1", "bak" }));
                Assert.Equal(StandInHost.Pattern(70000, 3), File.ReadAllBytes(Path.Combine(host.Folder, "up load", "disk.vmdk.vm-1.bak")));
                Assert.Equal(3, Directory.GetFiles(Path.Combine(host.Folder, "up load")).Length);
            }
        }

        [Fact]
        public void ResumedDownloadAsksForTheRestOfTheFile()
        {
            using (StandInHost host = new StandInHost())
            {
                string disk = Path.Combine(host.Folder, "vm1", "vm1.vmdk");
                string part = Path.Combine(host.Folder, "part.vmdk");
                byte[] whole = File.ReadAllBytes(disk);
                byte[] start = new byte[20000];
                Array.Copy(whole, start, start.Length);
                File.WriteAllBytes(part, start);
                Assert.True(new ResumableDownloader().DownloadWithResume(host.Url.Replace("/sdk", "/folder/vm1/vm1.vmdk?dsName=datastore1"), part));
                Assert.Equal(whole, File.ReadAllBytes(part));
            }
        }

        [Fact]
        public void DownloadOverALargerOlderFileKeepsOnlyTheNewBytes()
        {
            using (StandInHost host = new StandInHost())
            {
                byte[] whole = StandInHost.Pattern(11 * 1024 * 1024, 5);
                File.WriteAllBytes(Path.Combine(host.Folder, "vm1", "big.vmdk"), whole);
                string target = Path.Combine(host.Folder, "big.vmdk");
                File.WriteAllBytes(target, new byte[12 * 1024 * 1024]);
                Assert.True(new ResumableDownloader().DownloadInParallel(host.Url.Replace("/sdk", "/folder/vm1/big.vmdk?dsName=datastore1"), target));
                Assert.Equal(whole, File.ReadAllBytes(target));
            }
        }
    }
}
