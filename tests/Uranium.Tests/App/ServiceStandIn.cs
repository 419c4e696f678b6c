extern alias standin;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Virtualization.HyperV;

namespace Uranium.Tests.App
{
    /// <summary>The backup service stand-in hosted on a free 127.0.0.1 port, with a connected client as the program opens it.</summary>
    public sealed class ServiceStandIn : IDisposable
    {
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        public sealed class Callbacks : UraniumServiceClientCallback
        {
            public readonly List<string> Status = new List<string>();
            public void NotifyStatus(string message) { lock (Status) Status.Add(message); }
            public void NotifyAlert(string message) { }
            public void NotifyError(string message) { }
            public void NotifyEvent(CommonLogic.Const.ServiceEvent myEvent, string idString, string errorText, float progress) { }
        }

        public readonly int Port;
        public readonly Callbacks Received = new Callbacks();
        public readonly UraniumServiceClientClient Client;
        private readonly ServiceHost host;

        public ServiceStandIn(string workFolder)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            if (Port == ushort.MaxValue)
                Port--;
            Environment.SetEnvironmentVariable("URANIUM_SERVICE_KEY", Key);
            host = standin::BackupServiceStandIn.Program.Open(Port, workFolder);
            Client = new UraniumServiceClientClient(new InstanceContext(Received), new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://127.0.0.1:" + Port + "/UraniumService"));
            Client.Open();
        }

        public const string Key = "test key";

        /// <summary>A token as the program asks for one.</summary>
        public string GetToken()
        {
            return CommonLogic.Objects.Token.DecodeToken(Client.GetToken(CommonLogic.Objects.Token.CallServiceForToken(Key, Client.GenerateString())));
        }

        public ServiceFileStreamClient FileStream()
        {
            return new ServiceFileStreamClient(standin::BackupServiceStandIn.Program.CreateFileStreamBinding(), new EndpointAddress("net.tcp://127.0.0.1:" + standin::BackupServiceStandIn.Program.FileStreamPort(Port) + "/UraniumService_fs"));
        }

        public void Dispose()
        {
            // Mono's duplex net.tcp session does not answer a graceful Close (it runs into the close timeout): end it.
            Client.Abort();
            host.Close();
        }
    }
}
