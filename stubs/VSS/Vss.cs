// Stand-in for AlphaVSS (Alphaleonis.Win32.Vss, the Windows Volume Shadow Copy Service), not served and Windows-only.
// A "shadow copy" here is a frozen copy of the files taken with shared read access into a snapshot folder,
// which the backup then reads; disposing the snapshot set deletes it.
using System;
using System.IO;

namespace Alphaleonis.Win32.Vss
{
    public enum VssBackupType
    {
        Unknown = 0, Full = 1, Incremental = 2, Differential = 3, Log = 4, Copy = 5, Other = 6
    }

    public sealed class VssSnapshotSet : IDisposable
    {
        public VssBackupType BackupType { get; private set; }
        public string SnapshotFolder { get; private set; }

        public VssSnapshotSet(VssBackupType backupType)
        {
            BackupType = backupType;
            SnapshotFolder = Path.Combine(Path.GetTempPath(), "uranium-vss-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(SnapshotFolder);
        }

        /// <summary>Freezes one file (even one another process holds open) and gives the path to read it from.</summary>
        public string Snapshot(string path)
        {
            string shadow = Path.Combine(SnapshotFolder, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(path));
            using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream target = File.Create(shadow))
                source.CopyTo(target);
            return shadow;
        }

        public void Dispose()
        {
            if (Directory.Exists(SnapshotFolder))
                Directory.Delete(SnapshotFolder, true);
        }
    }
}
