using System.IO;

namespace CommonLogic.Components.FileSystem
{
    public static partial class FSHelper
    {
        /// <summary>Deletes a directory if it exists; read-only files are made writable first.</summary>
        public static void SafeDeleteDirectory(string path, bool recursive)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(path, recursive);
        }
    }
}
