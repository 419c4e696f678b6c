using System;
using System.IO;

namespace CommonLogic.Components.FileSystem
{
    public static partial class FSHelper
    {
        /// <summary>Deletes a directory without throwing: read-only attributes are cleared first; failures are logged.</summary>
        public static void SafeDeleteDirectory(string path, bool recursive)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                    return;
                foreach (string file in Directory.GetFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    File.SetAttributes(file, FileAttributes.Normal);
                Directory.Delete(path, recursive);
            }
            catch (Exception ex)
            {
                Logger.error("SafeDeleteDirectory " + path + ": " + ex.Message);
            }
        }
    }
}
