public sealed class BackupIniConfiguration
{
    public enum BackupType { normal, full, snap, Full, ChangeTracking }

    public BackupType bckType;
}
