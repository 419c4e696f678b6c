using System.Collections;
using System.Threading;
using VimApi_60;

/// <summary>Reads managed-object properties through the property collector and waits for tasks.</summary>
public sealed class PropertyReader
{
    private readonly VimConnection connection;

    public PropertyReader(VimConnection connection)
    {
        this.connection = connection;
    }

    private ObjectContent[] Retrieve(ManagedObjectReference obj, string type, bool all, string[] paths)
    {
        ObjectSpec objectSpec = new ObjectSpec();
        objectSpec.obj = obj;
        if (all)
        {
            TraversalSpec everything = new TraversalSpec();
            everything.name = "everything";
            objectSpec.selectSet = new SelectionSpec[] { everything };
        }
        PropertySpec propertySpec = new PropertySpec();
        propertySpec.type = type;
        propertySpec.pathSet = paths;
        PropertyFilterSpec filter = new PropertyFilterSpec();
        filter.propSet = new PropertySpec[] { propertySpec };
        filter.objectSet = new ObjectSpec[] { objectSpec };
        return connection.GetService().RetrieveProperties(connection.GetPropertyCollector(), new PropertyFilterSpec[] { filter });
    }

    /// <summary>The value of one property path of an object.</summary>
    public object GetProperty(ManagedObjectReference obj, string path)
    {
        ObjectContent[] contents = Retrieve(obj, obj.type, false, new string[] { path });
        if (contents == null || contents.Length == 0 || contents[0].propSet == null || contents[0].propSet.Length == 0)
        {
            return null;
        }
        return contents[0].propSet[0].val;
    }

    /// <summary>Every object of a type under root (the root folder when null), as { reference, name } pairs.</summary>
    public ArrayList GetPropertyPairs(ManagedObjectReference root, string type)
    {
        ArrayList pairs = new ArrayList();
        foreach (ObjectContent content in Retrieve(root ?? connection.GetRootFolder(), type, true, new string[] { "name" }))
        {
            pairs.Add(new object[] { content.obj, content.propSet[0].val });
        }
        return pairs;
    }

    /// <summary>Waits until a task ends; a failed task throws its fault.</summary>
    public object WaitForTask(ManagedObjectReference task)
    {
        while (true)
        {
            TaskInfo info = (TaskInfo)GetProperty(task, "info");
            if (info.state == TaskInfoState.success)
            {
                return info.result;
            }
            if (info.state == TaskInfoState.error)
            {
                throw new MethodFaultException(info.error);
            }
            Thread.Sleep(500);
        }
    }
}
