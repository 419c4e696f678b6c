using System;
using System.IO;

namespace CommonLogic.Objects
{
    /// <summary>A local or cloud file (size null for a folder).</summary>
    public partial class FileDetails
    {
        public string fileName = string.Empty;
        public string fullPath = string.Empty;
        /// <summary>Readable size; null for a folder.</summary>
        public string size;
        public long fileSize;
        public DateTime lastModified;
        public bool loadFlag;
        /// <summary>Icon shown beside the file.</summary>
        public object flag;
        public string getFileInfoError = string.Empty;

        public static string GetFriendlySize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = 0;
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString(unit == 0 ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + units[unit];
        }

        public bool getLocalFileInfo(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                fileName = info.Name;
                fullPath = info.FullName;
                fileSize = info.Length;
                size = GetFriendlySize(info.Length);
                lastModified = info.LastWriteTimeUtc;
                return true;
            }
            catch (Exception ex)
            {
                fullPath = path;
                getFileInfoError = ex.Message;
                return false;
            }
        }
    }
}
