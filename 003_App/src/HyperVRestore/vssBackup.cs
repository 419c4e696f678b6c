using System.Collections.Generic;
using System.IO;
using Alphaleonis.Win32.Vss;

namespace HyperVRestore
{
    /// <summary>Shadow copies of locked files for the copy mode; they live until CleanShadowCopies.</summary>
    public partial class vssBackup
    {
        private readonly List<VssSnapshotSet> snapshots = new List<VssSnapshotSet>();

        /// <summary>Gives a readable frozen copy of a file another program holds open.</summary>
        /// <param name="withoutWriters">true to take the snapshot without the optional writers (the retry when they fail).</param>
        public string CopyFileWithShadow(string path, bool withoutWriters, string command)
        {
            VssSnapshotSet snapshot = new VssSnapshotSet(VssBackupType.Copy);
            lock (snapshots)
                snapshots.Add(snapshot);
            return snapshot.Snapshot(path);
        }

        public void CleanShadowCopies()
        {
            lock (snapshots)
            {
                foreach (VssSnapshotSet snapshot in snapshots)
                    snapshot.Dispose();
                snapshots.Clear();
            }
        }
    }
}
