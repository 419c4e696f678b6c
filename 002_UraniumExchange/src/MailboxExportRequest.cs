using System.Management.Automation.Runspaces;

namespace Uranium_Exchange
{
    class MailboxExportRequest
    {
        private readonly Runspace ExchangePowerShell;
        private readonly string TaskName = "";
        private readonly string MailboxName = "";
        private readonly string NetworkFilePath = "";
        private string Identity = "";
        public string PercentComplete = "0";
        public string Status = "Queued";
        public string BytesTransferred = "0";

        public MailboxExportRequest(Runspace ExchangePowerShell, string TaskName, string MailboxName, string NetworkFilePath)
        {
            this.ExchangePowerShell = ExchangePowerShell;
            this.TaskName = TaskName;
            this.MailboxName = MailboxName;
            this.NetworkFilePath = NetworkFilePath;
        }

        public void Start()
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("New-MailboxExportRequest -Name \"" + PowerShellString.Escape(this.TaskName) + "\" -Mailbox \"" + PowerShellString.Escape(this.MailboxName) + "\" -FilePath \"" + PowerShellString.Escape(this.NetworkFilePath) + "\"");
            var results = Pipeline.Invoke();
            if (Pipeline.Error.Count > 0)
            {
                var error = Pipeline.Error.Read().ToString();
                Pipeline.Dispose();
                throw new System.Exception(error);
            }
            Pipeline.Dispose();
            if (results.Count == 1)
            {
                Identity = results[0].Properties["Identity"].Value.ToString();
            }
            else
            {
                throw new System.Exception("Unspecified error");
            }
        }

        public void Suspend()
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("Suspend-MailboxExportRequest -Identity \"" + PowerShellString.Escape(this.Identity) + "\" -Confirm:$false");
            Pipeline.Invoke();
            Pipeline.Dispose();
        }

        public void Resume()
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("Resume-MailboxExportRequest -Identity \"" + PowerShellString.Escape(this.Identity) + "\" -Confirm:$false");
            Pipeline.Invoke();
            Pipeline.Dispose();
        }

        public void Abort()
        {
            this.Status = "Abort";
        }

        public void Remove()
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("Remove-MailboxExportRequest -Identity \"" + PowerShellString.Escape(this.Identity) + "\" -Confirm:$false");
            Pipeline.Invoke();
            Pipeline.Dispose();
        }

        public void RefreshStatistics()
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("Get-MailboxExportRequest -Identity \"" + PowerShellString.Escape(this.Identity) + "\" | Get-MailboxExportRequestStatistics");
            var results = Pipeline.Invoke();
            Pipeline.Dispose();
            foreach (var result in results)
            {
                this.PercentComplete = result.Properties["PercentComplete"].Value.ToString();
                this.Status = result.Properties["Status"].Value.ToString();
                this.BytesTransferred = result.Properties["BytesTransferred"].Value.ToString();
                this.BytesTransferred = this.BytesTransferred.Substring(this.BytesTransferred.IndexOf('(') + 1, this.BytesTransferred.IndexOf(')') - this.BytesTransferred.IndexOf('(') - 1);
                this.BytesTransferred = this.BytesTransferred.Replace("bytes", string.Empty);
                this.BytesTransferred = this.BytesTransferred.Replace(",", string.Empty);
                this.BytesTransferred = this.BytesTransferred.Trim();
                break;
            }
        }
    }
}
