using System;
using System.IO;

namespace Uranium.Tests.App
{
    /// <summary>A fresh Hyper-V stand-in folder (URANIUM_HYPERV_ROOT) holding VMs with real disk files.</summary>
    public sealed class HyperVStandInFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "uranium-test-" + Guid.NewGuid().ToString("N"));

        public HyperVStandInFolder()
        {
            Directory.CreateDirectory(Path.Combine(Root, "host"));
            Environment.SetEnvironmentVariable("URANIUM_HYPERV_ROOT", Path.Combine(Root, "host"));
        }

        public string Folder(string name)
        {
            string folder = Path.Combine(Root, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Registers a VM whose one disk (a differencing disk on IDE 0:0) holds the given bytes; gives the disk path.</summary>
        public string AddVM(string name, string guid, byte[] disk)
        {
            string vmFolder = Path.Combine(Path.Combine(Root, "host"), name);
            string diskPath = Path.Combine(Path.Combine(vmFolder, "Virtual Hard Disks"), name + ".avhdx");
            Directory.CreateDirectory(Path.GetDirectoryName(diskPath));
            File.WriteAllBytes(diskPath, disk);
            Directory.CreateDirectory(Path.Combine(vmFolder, "Virtual Machines"));
            File.WriteAllText(Path.Combine(Path.Combine(vmFolder, "Virtual Machines"), guid + ".xml"),
                "<configuration generation=\"2\" state=\"3\"><name>" + name + "</name><notes>test</notes>" +
                "<drive controller=\"IDE\" controllerNumber=\"0\" number=\"0\" type=\"Differential\" parent=\"\" path=\"" + diskPath + "\" /></configuration>");
            return diskPath;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("URANIUM_HYPERV_ROOT", null);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
