using System.Collections.Generic;
using System.Management.Automation.Runspaces;

namespace Uranium_Exchange
{
    class Server
    {
        private readonly string FQDN = "";

        public Server(string FQDN)
        {
            this.FQDN = FQDN;
        }

        public void AssignImportExportRole(Runspace ExchangePowerShell, string Username)
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("New-ManagementRoleAssignment –Role \"Mailbox Import Export\" –User \"" + PowerShellString.Escape(Username) + "\"");
            Pipeline.Invoke();
            Pipeline.Dispose();
        }

        public List<Mailbox> GetMailboxList(Runspace ExchangePowerShell)
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("Get-Mailbox -ResultSize Unlimited -RecipientTypeDetails UserMailbox,SharedMailbox -Server \"" + PowerShellString.Escape(this.FQDN) + "\" | Select-Object PrimarySmtpAddress, Database, @{label=\"TotalItemSize\";expression={(Get-MailboxStatistics $_).TotalItemSize.Value}}");
            var results = Pipeline.Invoke();
            Pipeline.Dispose();

            var MailboxArray = new List<Mailbox>();

            string PrimarySmtpAddress, DatabaseName, TotalItemSize;
            foreach (var result in results)
            {
                PrimarySmtpAddress = "";
                DatabaseName = "";
                TotalItemSize = "";
                try
                {
                    PrimarySmtpAddress = result.Properties["PrimarySmtpAddress"].Value.ToString();
                    DatabaseName = result.Properties["Database"].Value.ToString();
                    TotalItemSize = result.Properties["TotalItemSize"].Value.ToString();
                }
                catch (System.Exception)
                {
                }

                if (PrimarySmtpAddress != "" && DatabaseName != "")
                {
                    MailboxArray.Add(new Mailbox(PrimarySmtpAddress, DatabaseName, TotalItemSize));
                }
            }

            return MailboxArray;
        }

        public string GetExchangeVersion(Runspace ExchangePowerShell)
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("Get-ExchangeServer -Identity \"" + PowerShellString.Escape(this.FQDN) + "\"");
            System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> results;
            try
            {
                results = Pipeline.Invoke();
            }
            catch (System.Exception)
            {
                throw new System.Exception(Pipeline.Error.Read().ToString());
            }
            Pipeline.Dispose();

            foreach (var result in results)
            {
                return result.Properties["AdminDisplayVersion"].Value.ToString();
            }

            return "";
        }
    }
}
