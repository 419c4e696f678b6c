using System.Collections.Generic;

namespace Virtualization.HyperV
{
    /// <summary>One file of a VM backup: its original folder and, for a disk, the drive it sat on.</summary>
    public partial class HyperVElement
    {
        public string driveType = string.Empty;
        public string destPath = string.Empty;
        public string fileName = string.Empty;
        public string originalPath = string.Empty;
    }

    /// <summary>The description of one VM backup, saved beside it as XML (read back with XmlSerializer by the restore).</summary>
    public partial class HyperVBackupInformation
    {
        public string name = string.Empty;
        public string Originalname = string.Empty;
        public string GUID = string.Empty;
        public string settingsPath = string.Empty;
        public string snapshotPath = string.Empty;
        public string xmlPath = string.Empty;
        public List<HyperVElement> fileList = new List<HyperVElement>();
    }
}
