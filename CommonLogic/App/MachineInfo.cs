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

        public static bool IsWindows8OrGreater(bool serverOnly)
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version >= new Version(6, 2);
        }
    }
}
