using System;
using System.Management.Automation.Runspaces;

namespace Uranium_Exchange
{
    class Session
    {
        public Session(Runspace ExchangePowerShell, string ConfigurationName, string ConnectionUri, string Authentication)
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            // Linux PowerShell has no WSMan client: URANIUM_EXCHANGE_STANDIN names the Exchange stand-in module that answers the session (stubs/ExchangeStandIn)
            if (Environment.GetEnvironmentVariable("URANIUM_EXCHANGE_STANDIN") is string StandIn) Pipeline.Commands.AddScript("Import-Module \"" + PowerShellString.Escape(StandIn) + "\" -Global");
            Pipeline.Commands.AddScript("$session = New-PSSession –ConfigurationName " + ConfigurationName + " –ConnectionUri \"" + PowerShellString.Escape(ConnectionUri) + "\" -Credential $credential –Authentication " + Authentication);
            Pipeline.Commands.AddScript("Import-PSSession $session");
            try
            {
                Pipeline.Invoke();
            }
            catch (Exception ex)
            {
                var ErrMsg = (Pipeline.Error.Read() ?? "").ToString().Trim();
                if (ErrMsg.Length == 0)
                {
                    ErrMsg = ex.Message;
                }
                throw new System.Exception(ErrMsg);
            }
            Pipeline.Dispose();
        }

        public void Close(Runspace ExchangePowerShell)
        {
            var Pipeline = ExchangePowerShell.CreatePipeline();
            Pipeline.Commands.AddScript("Remove-PSSession $session");
            Pipeline.Invoke();
            Pipeline.Dispose();
        }
    }
}
