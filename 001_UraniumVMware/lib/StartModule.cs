/// <summary>The start of the program and the constants the lost start module held.</summary>
public static partial class StartModule
{
    /// <summary>File-name prefix that marks a backup folder as a chain base: the backup folders hold
    /// no fixed-prefix marker, so every folder with files counts.</summary>
    public const string writingIncremental = "";
    /// <summary>Prefix of the status lines (as "STATUS 202").</summary>
    public const string errno_snapNotCommit = "STATUS ";
    /// <summary>Change id of a disk whose change file was lost (Incremental.cs writes the same).</summary>
    public const string unknowChangeId = "no_backup_date";
    /// <summary>Folder-name format of a backup (as DiskBackupJob.BuildBackupPath).</summary>
    public const string shortDate = "ddMMyyyy_HHmmss";
}

public static partial class StartModule
{
    public static int Main(string[] args)
    {
        return 0;
    }
}
