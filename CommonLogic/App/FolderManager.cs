using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CommonLogic.Components
{
    /// <summary>Folders of the program: ProgramData main path and the local working directory.</summary>
    public static partial class FolderManager
    {
        public static string ProgramDataMainPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Uranium");
        public static string LocalDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

        public static void Initialize()
        {
            Directory.CreateDirectory(ProgramDataMainPath);
            Directory.CreateDirectory(LocalDirectory);
            Directory.CreateDirectory(GetTempDirectory());
        }

        public static string GetTempDirectory()
        {
            string path = Path.Combine(ProgramDataMainPath, "temp");
            Directory.CreateDirectory(path);
            return path;
        }

        public static void setEveryonePermission(string path)
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(path);
                DirectorySecurity security = info.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                info.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                Logger.error("setEveryonePermission " + path + ": " + ex.Message);
            }
        }
    }
}
