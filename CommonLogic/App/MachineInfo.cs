using System;

namespace CommonLogic.Components
{
    /// <summary>Facts about the machine the program runs on.</summary>
    public static partial class MachineInfo
    {
        public static string currentOS = string.Empty;
        public static Version OsVersion = new Version(0, 0);
        public static bool IsWindows = false;

        public static void fillMachineInfo()
        {
            OperatingSystem os = Environment.OSVersion;
            OsVersion = os.Version;
            IsWindows = os.Platform == PlatformID.Win32NT;
            currentOS = os.VersionString + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
            Logger.message("Machine: " + Environment.MachineName + " " + currentOS);
        }

        /// <summary>Logs whether the .NET Framework 4.5+ the backup needs is installed (registry "Release" value).</summary>
        public static bool checkFrameworkAndRedist()
        {
            object release = null;
            try
            {
                release = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", null);
            }
            catch (Exception) { }
            bool ok = release is int && (int)release >= 378389;
            if (!ok)
                Logger.alert(".NET Framework 4.5 or later not found");
            return ok;
        }

        public static bool IsWindows8OrGreater(bool serverOnly)
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(6, 2);
        }
    }
}
