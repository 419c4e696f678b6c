extern alias app;
using System.ServiceModel;
using Xunit;
using AppHyperV = app::Virtualization.HyperV;

namespace Uranium.Tests.App
{
    /// <summary>The connector (BackupServiceClient) opens the service client and checks the service version.</summary>
    [Collection("Hyper-V stand-in")]
    public class ConnectorTests
    {
        private sealed class Callbacks : AppHyperV.UraniumServiceClientCallback
        {
            public void NotifyStatus(string message) { }
            public void NotifyAlert(string message) { }
            public void NotifyError(string message) { }
            public void NotifyEvent(CommonLogic.Const.ServiceEvent myEvent, string idString, string errorText, float progress) { }
        }

        [Fact]
        public void ConnectorOpensTheServiceAndFindsItsVersionCompatible()
        {
            using (HyperVStandInFolder host = new HyperVStandInFolder())
            using (ServiceStandIn service = new ServiceStandIn(host.Folder("service")))
            {
                app::BackupServiceClient connector = new app::BackupServiceClient();
                AppHyperV.UraniumServiceClientClient client = connector.OpenServiceClient("127.0.0.1", service.Port.ToString(), new InstanceContext(new Callbacks()), 1);
                try
                {
                    Assert.True(connector.serviceConnected);
                    Assert.Equal(service.Port.ToString(), connector.servicePort);
                    Assert.Equal(string.Empty, connector.CheckServiceVersion(client, "127.0.0.1"));
                }
                finally
                {
                    client.Abort();
                }
            }
        }
    }
}
