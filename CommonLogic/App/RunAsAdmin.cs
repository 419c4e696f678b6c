using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CommonLogic.Components
{
    /// <summary>Starts the program again with the administrator's rights (Windows "runas").</summary>
    public partial class RunAsAdmin
    {
        /// <summary>Its callers pass the mode (the first argument); the restart carries all the arguments the program was started with.</summary>
        public void RestartAsAdministrator(string mode)
        {
            string[] args = Environment.GetCommandLineArgs();
            string[] quoted = new string[args.Length - 1];
            for (int i = 1; i < args.Length; i++)
                quoted[i - 1] = "\"" + Regex.Replace(args[i], @"(\\*)(""|$)", m => m.Groups[1].Value + m.Groups[1].Value + (m.Groups[2].Length > 0 ? "\\\"" : string.Empty)) + "\"";
            ProcessStartInfo info = new ProcessStartInfo(Assembly.GetEntryAssembly().Location, string.Join(" ", quoted));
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
