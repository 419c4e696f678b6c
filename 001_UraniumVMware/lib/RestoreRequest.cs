using VimApi_60;

/// <summary>Where and how RestoreJob registers the restored VM.</summary>
public sealed class RestoreRequest
{
    public ManagedObjectReference Datacenter;
    public ManagedObjectReference Host;
    public ManagedObjectReference DatastoreRef;
    public string DatastoreName = string.Empty;
    public string FolderName = string.Empty;
    public string ServerName = string.Empty;
    public string UserName = string.Empty;
    public string Password = string.Empty;
    public string VddkPath = string.Empty;
}
