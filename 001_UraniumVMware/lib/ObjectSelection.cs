using VimApi_60;

/// <summary>Where a replication goes: destination datacenter, datastore and host, folder and names.</summary>
public sealed class ObjectSelection
{
    public ManagedObjectReference rootObject;
    public ManagedObjectReference parentObject;
    public ManagedObjectReference childObject;
    public string rootName = string.Empty;
    public string parentName = string.Empty;
    public string traversalName = string.Empty;
    public string description = string.Empty;
    public string propertyPath = string.Empty;
    public string selectSetName = string.Empty;
    public string specName = string.Empty;
}
