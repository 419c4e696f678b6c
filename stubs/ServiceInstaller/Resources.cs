// Stand-in for the service installer's embedded files (the remote backup service and the DLLs it needs),
// which are not in the sources: each property reads the file of that name from the folder named by the
// setting URANIUM_SERVICE_FILES (e.g. the backup service stand-in's build output); a missing file fails the install.
using System;
using System.IO;

namespace ServiceInstallerLogic.Properties
{
    internal static class Resources
    {
        private static byte[] read(string name)
        {
            string folder = Environment.GetEnvironmentVariable("URANIUM_SERVICE_FILES") ?? AppDomain.CurrentDomain.BaseDirectory;
            return File.ReadAllBytes(Path.Combine(folder, name));
        }

        internal static byte[] Uranium_Remote_Service { get { return read("Uranium_Remote_Service.exe"); } }
        internal static byte[] AlphaFS { get { return read("AlphaFS.dll"); } }
        internal static byte[] AlphaVSS_51_x86 { get { return read("AlphaVSS_5.1_x86.dll"); } }
        internal static byte[] AlphaVSS_52_x64 { get { return read("AlphaVSS_5.2_x64.dll"); } }
        internal static byte[] AlphaVSS_52_x86 { get { return read("AlphaVSS_5.2_x86.dll"); } }
        internal static byte[] AlphaVSS_60_x64 { get { return read("AlphaVSS_6.0_x64.dll"); } }
        internal static byte[] AlphaVSS_60_x86 { get { return read("AlphaVSS_6.0_x86.dll"); } }
        internal static byte[] AlphaVSS_Common { get { return read("AlphaVSS.Common.dll"); } }
        internal static byte[] msvcr100_x64 { get { return read("msvcr100_x64.dll"); } }
    }
}
