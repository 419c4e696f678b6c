using CommonLogic.Components;
using Xunit;

namespace Uranium.Tests.App
{
    // The connector's version check (BackupServiceClient.CheckServiceVersion / EnsureServiceConnection):
    // an older service is updated, a newer major one refuses this client, the same version goes on.
    public class ServiceVersionTests
    {
        [Fact]
        public void ServiceVersionDecidesWhoMustBeUpdated()
        {
            string shipped = ServiceVersion.CurrentServiceVersion;
            Assert.Equal(ServiceVersion.NeedToUpdate.None, ServiceVersion.VerifyServiceCapability(ServiceVersion.Type.UraniumService, shipped));
            Assert.Equal(ServiceVersion.NeedToUpdate.Service, ServiceVersion.VerifyServiceCapability(ServiceVersion.Type.UraniumService, "0.9.0.0"));
            Assert.Equal(ServiceVersion.NeedToUpdate.Client, ServiceVersion.VerifyServiceCapability(ServiceVersion.Type.UraniumService, "2.0.0.0"));
            Assert.Equal("1.0", ServiceVersion.GetSmallServiceVersion());
        }
    }
}
