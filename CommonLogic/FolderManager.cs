using System;
using System.IO;

namespace CommonLogic.Components.FileSystem
{
    public static partial class FolderManager
    {
        /// <summary>Creates and returns a new empty folder under the system temp folder.</summary>
        public static string GetTempDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
