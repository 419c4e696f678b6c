using System.IO;
using Virtualization.ESXi;
using Xunit;

namespace Uranium.Tests.VMware
{
    using IniFile = CommonLogic.Components.IniFile;

    public class IniAndConfigurationTests
    {
        [Fact]
        public void IniFileReadsSectionsValuesAndNumbers()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "; comment\n[Job]\nStart = 42\nName=vm one\n[Disk0]\nname=a\n");
            IniFile ini = new IniFile(path);
            Assert.Equal(new[] { "Job", "Disk0" }, ini.ListSections());
            Assert.Equal("vm one", ini.IniReadValue("job", "NAME"));
            Assert.Equal("42", ini.IniReadLongValue("Job", "Start"));
            Assert.Equal(string.Empty, ini.IniReadValue("Disk0", "Start"));
            File.Delete(path);
        }

        [Fact]
        public void BackupConfigurationSurvivesSaveAndRead()
        {
            BackupConfiguration saved = new BackupConfiguration();
            saved.name = "disk1";
            saved.diskFileName = "vm1.vmdk";
            saved.changeId = "52 a/2";
            saved.oldChangeId = "52 a/1";
            saved.thinProvisioned = true;
            saved.controllerKey = 1000;
            saved.unitNumber = 1;
            saved.deviceKey = 2001;
            saved.controller = ControllerType.LsiLogicSas;
            saved.busNumber = 2;
            saved.capacity = 1L << 33;
            saved.type = BackupType.Incremental;
            saved.changedAreas.Add(new ChangedArea(0, 65536));
            saved.changedAreas.Add(new ChangedArea(1L << 32, 512));
            string path = Path.GetTempFileName();
            File.WriteAllText(path, saved.GenerateSaveFile(BackupConfiguration.SettingsSections.HardDiskN, "Disk0"));

            BackupConfiguration read = new BackupConfiguration();
            read.ReadSaveFile(path);
            Assert.Equal(saved.GenerateSaveFile(BackupConfiguration.SettingsSections.HardDiskN, "Disk0"), read.GenerateSaveFile(BackupConfiguration.SettingsSections.HardDiskN, "Disk0"));
            Assert.Equal(ControllerType.LsiLogicSas, read.controller);
            Assert.Equal(65536L + 512, read.CountChangedAreasBytes());
            File.Delete(path);
        }
    }
}
