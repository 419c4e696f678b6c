using System;
using System.Diagnostics;
using System.Reflection;

namespace CommonLogic.Components
{
    /// <summary>Starts the program again with the administrator's rights (Windows "runas").</summary>
    public partial class RunAsAdmin
    {
        public void RestartAsAdministrator(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(Assembly.GetEntryAssembly().Location, arguments);
            info.UseShellExecute = true;
            info.Verb = "runas";
            try
            {
                Process.Start(info);
            }
            catch (Exception ex)
            {
                Logger.error("RestartAsAdministrator: " + ex.Message);
            }
        }
    }
}
