// Stand-in for the backup Windows service: hosts BackupServiceStandIn on 127.0.0.1.
//   mono BackupService.exe [port] [work folder]
// port: default the setting URANIUM_SERVICE_PORT, else 8733. Endpoints (as the program addresses them):
//   net.tcp://127.0.0.1:<port>/UraniumService     NetTcpBinding(SecurityMode.None), duplex session
//   net.tcp://127.0.0.1:<port>/UraniumService_fs  streamed TCP; MTOM encoding as the program names it, except under
//                                                 Mono, whose net.tcp transport cannot carry MTOM: there binary encoding.
// Under Mono two net.tcp endpoints cannot share a port (each opens its own listening socket: "Address already in
// use"), so there the file endpoint listens on <port>+1 (FileStreamPort).
// The VMs are those of the Hyper-V stand-in (URANIUM_HYPERV_ROOT).
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Virtualization.HyperV;

namespace BackupServiceStandIn
{
    public static class Program
    {
        public static bool RunsOnMono
        {
            get { return Type.GetType("Mono.Runtime") != null; }
        }

        /// <summary>The streamed binding of the file endpoint (the same on both sides).</summary>
        public static Binding CreateFileStreamBinding()
        {
            TcpTransportBindingElement tcp = new TcpTransportBindingElement();
            tcp.TransferMode = TransferMode.Streamed;
            tcp.MaxReceivedMessageSize = long.MaxValue;
            tcp.HostNameComparisonMode = HostNameComparisonMode.Exact;
            MessageEncodingBindingElement encoding = RunsOnMono ? (MessageEncodingBindingElement)new BinaryMessageEncodingBindingElement() : new MtomMessageEncodingBindingElement();
            CustomBinding binding = new CustomBinding(encoding, tcp);
            binding.ReceiveTimeout = new TimeSpan(48, 0, 0);
            binding.SendTimeout = new TimeSpan(48, 0, 0);
            return binding;
        }

        public static int FileStreamPort(int port)
        {
            return RunsOnMono ? port + 1 : port;
        }

        public static ServiceHost Open(int port, string workFolder)
        {
            ServiceHost host = new ServiceHost(new BackupServiceStandIn(workFolder));
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.HostNameComparisonMode = HostNameComparisonMode.Exact;
            host.AddServiceEndpoint(typeof(UraniumServiceClient), binding, "net.tcp://127.0.0.1:" + port + "/UraniumService");
            host.AddServiceEndpoint(typeof(IServiceFileStream), CreateFileStreamBinding(), "net.tcp://127.0.0.1:" + FileStreamPort(port) + "/UraniumService_fs");
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            string setting = Environment.GetEnvironmentVariable("URANIUM_SERVICE_PORT");
            int port = args.Length > 0 ? Convert.ToInt32(args[0]) : (string.IsNullOrEmpty(setting) ? 8733 : Convert.ToInt32(setting));
            string workFolder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "uranium-service");
            ServiceHost host = Open(port, workFolder);
            Console.WriteLine("listening 127.0.0.1:" + port);
            Console.In.ReadLine();
            host.Close();
        }
    }
}
