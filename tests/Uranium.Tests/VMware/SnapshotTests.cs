using System.IO;
using Xunit;

namespace Uranium.Tests.VMware
{
    public class SnapshotTests
    {
        [Fact]
        public void SnapshotCollectionAddsAndRemovesThroughTheHost()
        {
            using (StandInHost host = new StandInHost())
            {
                AppConfig.ServiceContext.Connection.Connect();
                ServiceContext context = null;
                VirtualMachine vm = new VirtualMachine("vm1", VimObjectLocator.FindObjectByPath("vm1", ref context, true, false));
                host.Host.CreateSnapshot(vm.GetReference(), "keep", "first");
                host.Host.CreateSnapshot(vm.GetReference(), "Uranium_Backup_x", "second");

                vm.LoadSnapshots();
                Assert.Equal(2, vm.Snapshots.Count);
                Assert.IsType<SnapshotInfo>(vm.Snapshots[1]);
                vm.RemoveSnapshotsNamed("Uranium_Backup_x");
                Assert.Single(vm.Snapshots);

                vm.LoadSnapshots();
                Assert.Single(vm.Snapshots);
                Assert.Equal("keep", ((SnapshotInfo)vm.Snapshots[0]).GetName());
            }
        }

        [Fact]
        public void VirtualMachineReadsItsPathAndChangeTimeFromTheHost()
        {
            using (StandInHost host = new StandInHost())
            {
                AppConfig.ServiceContext.Connection.Connect();
                ServiceContext context = null;
                VirtualMachine vm = new VirtualMachine("vm1", VimObjectLocator.FindObjectByPath("vm1", ref context, true, false));
                Assert.Equal("[datastore1] vm1/vm1.vmx", vm.GetVmPath());
                Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(host.Folder, "vm1", "vm1.vmx")), vm.GetTimestamp().ToUniversalTime());
            }
        }
    }
}
