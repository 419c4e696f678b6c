using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using EsxiStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Uranium.Tests.VMware
{
    /// <summary>A stand-in ESXi host on a fresh folder holding VM "vm1" with two disks, the source
    /// connection of the program pointed at it.</summary>
    public sealed class StandInHost : IDisposable
    {
        public const string User = "root";
        public const string Password = "secret";
        public readonly string Folder;
        public readonly string Url;
        public readonly EsxiHost Host;

        public StandInHost()
        {
            Folder = Path.Combine(Path.GetTempPath(), "esxi-" + Guid.NewGuid().ToString("N"));
            string vm = Path.Combine(Folder, "vm1");
            Directory.CreateDirectory(vm);
            File.WriteAllText(Path.Combine(Folder, "host.ini"), "[host]\nuser=" + User + "\npassword=" + Password + "\n");
            File.WriteAllText(Path.Combine(vm, "vm1.vmx"), "displayName = \"vm1\"\nvirtualHW.version = \"13\"\nscsi0:0.fileName = \"vm1.vmdk\"\nscsi0:1.fileName = \"vm1_1.vmdk\"\n");
            File.WriteAllBytes(Path.Combine(vm, "vm1.vmdk"), Pattern(256 * 1024, 1));
            File.WriteAllBytes(Path.Combine(vm, "vm1_1.vmdk"), Pattern(128 * 1024, 7));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Host = EsxiHost.Start(Folder, port);
            Url = "http://127.0.0.1:" + port + "/sdk";
            AppConfig.ServiceContext = new ServiceContext();
            AppConfig.ServiceContext.Connection.ServerUrl = Url;
            AppConfig.ServiceContext.Connection.Username = User;
            AppConfig.ServiceContext.Connection.Password = Password;
        }

        public static byte[] Pattern(int length, int seed)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                data[i] = (byte)((i * seed + seed) % 251 + 1);
            }
            return data;
        }

        public void Dispose()
        {
            try { AppConfig.ServiceContext.Connection.Disconnect(); } catch (Exception) { }
            Host.Stop();
            Directory.Delete(Folder, true);
        }
    }
}
