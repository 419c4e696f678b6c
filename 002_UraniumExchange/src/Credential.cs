using System.Management.Automation.Runspaces;

namespace Uranium_Exchange
{
    class Credential
    {
        private readonly string Username = "";
        private readonly string Password = "";

        public Credential(string Username, string Password)
        {
            this.Username = PowerShellString.Escape(Username);
            this.Password = PowerShellString.Escape(Password);
        }

        public void Login(Runspace ExchangePowerShell)
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("$username = \"" + this.Username + "\"");
            Pipeline.Commands.AddScript("$password = \"" + this.Password + "\" | ConvertTo-SecureString -asPlainText -Force");
            Pipeline.Commands.AddScript("$credential = New-Object System.Management.Automation.PSCredential($username,$password)");
            Pipeline.Invoke();
            Pipeline.Dispose();
        }
    }
}
