using VimApi_60;

/// <summary>Finds inventory objects by name and gives the datacenter path of an object.</summary>
public static class VimObjectLocator
{
    /// <summary>The virtual machine with that name; VimException VMNOTFOUND (3) when there is none.</summary>
    public static ManagedObjectReference FindObjectByPath(string name, ref ServiceContext context, bool writeLog, bool destination)
    {
        if (context == null)
        {
            context = AppConfig.ServiceContext;
        }
        foreach (object[] pair in context.Service.GetPropertyPairs(null, "VirtualMachine"))
        {
            if ((string)pair[1] == name)
            {
                return (ManagedObjectReference)pair[0];
            }
        }
        throw new VimException((int)AbortSettings.BackupErrorCode.VMNOTFOUND, name, writeLog);
    }

    public static string GetInventoryPath(ManagedObjectReference obj)
    {
        return GetInventoryPathWith(obj, ref AppConfig.ServiceContext);
    }

    /// <summary>The name of the datacenter that holds the object.</summary>
    public static string GetInventoryPathWith(ManagedObjectReference obj, ref ServiceContext context)
    {
        ManagedObjectReference current = obj;
        while (current != null && current.type != "Datacenter")
        {
            current = (ManagedObjectReference)context.Service.GetProperty(current, "parent");
        }
        return current == null ? string.Empty : (string)context.Service.GetProperty(current, "name");
    }
}
