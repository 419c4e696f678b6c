using System.ServiceModel;
using CommonLogic.Objects;
using Xunit;

namespace Uranium.Tests.App
{
    /// <summary>The token the program asks the backup service for, and the calls that need it.</summary>
    [Collection("Hyper-V stand-in")]
    public class ServiceTokenTests
    {
        [Fact]
        public void OnlyARequestSignedWithTheKeyGetsATokenAndCallsNeedOne()
        {
            using (HyperVStandInFolder host = new HyperVStandInFolder())
            using (ServiceStandIn service = new ServiceStandIn(host.Folder("service")))
            {
                string token = service.GetToken();
                Assert.False(service.Client.FileExists(token, host.Root + "/missing"));

                string challenge = service.Client.GenerateString();
                Assert.Throws<FaultException>(() => service.Client.GetToken(Token.CallServiceForToken("another key", challenge)));
                Assert.Throws<FaultException>(() => service.Client.FileExists("forged", host.Root));
            }
        }
    }
}
