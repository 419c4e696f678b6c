using System.Management.Automation.Runspaces;

namespace Uranium_Exchange
{
    class MailboxImportRequest
    {
        private readonly Runspace ExchangePowerShell;
        private readonly string TaskName = "";
        private readonly string Mailbox = "";
        private readonly string NetworkFilePath = "";
        private readonly string TargetRootFolder = "";
        private string Identity = "";
        public string PercentComplete = "0";
        public string Status = "Queued";
        public string BytesTransferred = "0";

        public MailboxImportRequest(Runspace ExchangePowerShell, string TaskName, string NetworkFilePath, string Mailbox, string TargetRootFolder = "")
        {
            this.ExchangePowerShell = ExchangePowerShell;
            this.TaskName = TaskName;
            this.Mailbox = Mailbox;
            this.NetworkFilePath = NetworkFilePath;
            this.TargetRootFolder = TargetRootFolder;
        }

        public void Start()
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            string PSCommands = "New-MailboxImportRequest -Name \"" + PowerShellString.Escape(this.TaskName) + "\" -Mailbox \"" + PowerShellString.Escape(this.Mailbox) + "\" -FilePath \"" + PowerShellString.Escape(this.NetworkFilePath) + "\"";
            if (this.TargetRootFolder != "")
            {
                PSCommands += " -TargetRootFolder \"" + PowerShellString.Escape(this.TargetRootFolder) + "\"";
            }
            Pipeline.Commands.AddScript(PSCommands);
            var results = Pipeline.Invoke();
            if (Pipeline.Error.Count > 0)
            {
                string ErrorText = Pipeline.Error.Read().ToString();
                Pipeline.Dispose();
                throw new System.Exception(ErrorText);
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
            Pipeline.Commands.AddScript("Suspend-MailboxImportRequest -Identity \"" + PowerShellString.Escape(this.Identity) + "\" -Confirm:$false");
            Pipeline.Invoke();
            Pipeline.Dispose();
        }

        public void Resume()
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("Resume-MailboxImportRequest -Identity \"" + PowerShellString.Escape(this.Identity) + "\" -Confirm:$false");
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
            Pipeline.Commands.AddScript("Remove-MailboxImportRequest -Identity \"" + PowerShellString.Escape(this.Identity) + "\" -Confirm:$false");
            Pipeline.Invoke();
            Pipeline.Dispose();
        }

        public void RefreshStatistics()
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("Get-MailboxImportRequest -Identity \"" + PowerShellString.Escape(this.Identity) + "\" | Get-MailboxImportRequestStatistics");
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
