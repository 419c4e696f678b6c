/*
 * Wraps one vSphere virtual machine, identified by its ManagedObjectReference, and reads or
 * changes it through a ServiceContext whose Service reads properties and waits for tasks and whose
 * Connection issues API calls. Most methods use the shared AppConfig.ServiceContext. Several that
 * take a context by ref replace a null with that shared context and hand it back to the caller;
 * DeleteDiskFiles, GetDiskInfos and FindDiskInfo do not. Snapshot helpers work on a local
 * SnapshotItemList that LoadSnapshots fills. Disk queries combine the layoutEx.file, layoutEx.disk
 * and config.hardware.device properties, and GetDiskDetails adds the sizes of the disks it selects
 * into the capacity that GetTotalCapacity reports.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using UraniumVMware;
using VimApi_60;

/// <summary>
/// Holds a VM's display name, its reference and a snapshot list, plus a capacity total that grows
/// as GetDiskDetails runs; every server read goes through the property and task helpers of a
/// ServiceContext.
/// </summary>
public sealed class VirtualMachine
{
    /// <summary>
    /// Set once by the constructor and returned by GetName; it is also used in the shutdown and
    /// power-on log lines.
    /// </summary>
    private string name;
    /// <summary>
    /// Public as well as returned by GetReference, so callers may replace it; every property read
    /// and task in this class targets whatever it holds at call time.
    /// </summary>
    public ManagedObjectReference MoRef;
    /// <summary>
    /// Filled by LoadSnapshots with a single chain of snapshots; the Remove and Create helpers go
    /// through this list.
    /// </summary>
    public SnapshotItemList Snapshots;
    /// <summary>
    /// Running sum of capacityInKB, in kilobytes, for the disks that GetDiskDetails selects;
    /// nothing here resets it after construction.
    /// </summary>
    private long totalCapacity;

    /// <summary>
    /// Stores the name and reference as given, with no null checks; the snapshot list starts empty
    /// until LoadSnapshots is called.
    /// </summary>
    public VirtualMachine(string vmName, ManagedObjectReference moRef)
    {
        this.name = string.Empty;
        this.MoRef = null;
        this.Snapshots = new SnapshotItemList();
        this.totalCapacity = 0L;
        this.name = vmName;
        this.MoRef = moRef;
    }

    public string GetName()
    {
        return this.name;
    }

    public ManagedObjectReference GetReference()
    {
        return this.MoRef;
    }

    /// <summary>
    /// Reads the "config.version" property rather than the cached name field, and converts the
    /// result with the Visual Basic string conversion rules.
    /// </summary>
    public string FetchName(ref ServiceContext context)
    {
        // Writing back through ref lets the caller reuse the shared context on later calls.
        if (context == null)
        {
            context = AppConfig.ServiceContext;
        }
        return Conversions.ToString(context.Service.GetProperty(this.MoRef, "config.version"));
    }

    /// <summary>
    /// Makes two reads: the "guest.toolsRunningStatus" value is cast to a managed object reference,
    /// and that object's "id" property is then cast to a byte array.
    /// </summary>
    public byte[] GetScreenshot()
    {
        ManagedObjectReference managedObjectReference = (ManagedObjectReference)AppConfig.ServiceContext.Service.GetProperty(this.MoRef, "guest.toolsRunningStatus");
        return (byte[])AppConfig.ServiceContext.Service.GetProperty(managedObjectReference, "id");
    }

    /// <summary>
    /// Stays 0 until GetDiskDetails has selected disks, and counts again on each further call.
    /// </summary>
    public long GetTotalCapacity()
    {
        return this.totalCapacity;
    }

    /// <summary>
    /// Returns the datastore path of the VM's configuration file; GetSnapshotFilePaths uses the
    /// same property to find the VM's folder.
    /// </summary>
    public string GetVmPath()
    {
        return Conversions.ToString(AppConfig.ServiceContext.Service.GetProperty(this.MoRef, "config.files.vmPathName"));
    }

    /// <summary>
    /// Rebuilds the list from the server's "snapshot" property; a VM with no snapshots leaves it
    /// empty.
    /// </summary>
    public void LoadSnapshots()
    {
        this.Snapshots.Clear();
        VirtualMachineSnapshotInfo virtualMachineSnapshotInfo = (VirtualMachineSnapshotInfo)AppConfig.ServiceContext.Service.GetProperty(this.MoRef, "snapshot");
        if (virtualMachineSnapshotInfo != null)
        {
            // Only the first root snapshot is taken.
            this.Snapshots.Add(virtualMachineSnapshotInfo.rootSnapshotList[0]);
            // The loop follows the first child at each level until the server gives no child
            // array. For example, root A with children B and C, where B has child D, gives the
            // list A, B, D; C is never added.
            VirtualMachineSnapshotTree[] childSnapshotList = virtualMachineSnapshotInfo.rootSnapshotList[0].childSnapshotList;
            while (childSnapshotList != null)
            {
                this.Snapshots.Add(childSnapshotList[0]);
                childSnapshotList = childSnapshotList[0].childSnapshotList;
            }
        }
    }

    /// <summary>
    /// Reflects only what LoadSnapshots last loaded, not the server's current state.
    /// </summary>
    public bool HasSnapshots()
    {
        bool result;
        if (this.Snapshots.Count == 0)
        {
            result = false;
        }
        else
        {
            result = true;
        }
        return result;
    }

    /// <summary>
    /// Every snapshot whose name matches exactly is removed, using a case-sensitive compare.
    /// </summary>
    public void RemoveSnapshotsNamed(string snapshotName)
    {
        ConsoleFileLogger.WriteLogLine(StringTable.GetString(-651292924));
        // Walking from the end means a removal does not shift the indexes of entries still to be
        // checked.
        for (int i = this.Snapshots.Count - 1; i >= 0; i--)
        {
            if (Operators.CompareString(((SnapshotInfo)this.Snapshots[i]).GetName(), snapshotName, false) == 0)
            {
                this.Snapshots.Remove((SnapshotInfo)this.Snapshots[i]);
            }
        }
        ConsoleFileLogger.WriteLogLine(StringTable.GetString(-651292934));
    }

    /// <summary>
    /// Removes snapshots whose name starts with the prefix and that were created more than one day
    /// before the current local time.
    /// </summary>
    public void RemoveOldSnapshotsByPrefix(string prefix)
    {
        ConsoleFileLogger.WriteLogLine(StringTable.GetString(-651292924));
        for (int i = this.Snapshots.Count - 1; i >= 0; i--)
        {
            if (((SnapshotInfo)this.Snapshots[i]).GetName().StartsWith(prefix))
            {
                // As an example, with a current time of noon, a matching snapshot created at 11:00
                // the previous day is removed, while one created at 13:00 the previous day is
                // kept.
                if (DateTime.Compare(((SnapshotInfo)this.Snapshots[i]).createTime, DateTime.Now.AddDays(-1.0)) < 0)
                {
                    this.Snapshots.Remove((SnapshotInfo)this.Snapshots[i]);
                }
            }
        }
        ConsoleFileLogger.WriteLogLine(StringTable.GetString(-651292934));
    }

    /// <summary>
    /// Removes the last entry in the list, which after LoadSnapshots is the deepest snapshot in the
    /// followed chain; an empty list makes the index -1 and the indexer call fails.
    /// </summary>
    public void RemoveLastSnapshot()
    {
        ConsoleFileLogger.WriteLogLine(StringTable.GetString(-651292944));
        this.Snapshots.Remove((SnapshotInfo)this.Snapshots[this.Snapshots.Count - 1]);
        ConsoleFileLogger.WriteLogLine(StringTable.GetString(-651292954));
    }

    /// <summary>
    /// Creates the snapshot through the list. If that throws, the connection is reset once and the
    /// call is repeated with the last flag false.
    /// </summary>
    public void CreateSnapshot(string snapshotName, string description, bool includeMemory, bool quiesce)
    {
        ConsoleFileLogger.WriteLogLine(StringTable.GetString(-651292964));
        try
        {
            this.Snapshots.Add(this.MoRef, snapshotName, description, includeMemory, quiesce, true);
        }
        catch (Exception ex)
        {
            ProjectData.SetProjectError(ex);
            try
            {
                // A failure to disconnect is swallowed, so the reconnect is still attempted.
                AppConfig.ServiceContext.Connection.Disconnect();
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
            // The reconnect and the second Add are not guarded, so an exception from either one
            // reaches the caller.
            AppConfig.ServiceContext.Connection.Connect();
            this.Snapshots.Add(this.MoRef, snapshotName, description, includeMemory, quiesce, false);
            ProjectData.ClearProjectError();
        }
        ConsoleFileLogger.WriteLogLine(StringTable.GetString(-651292974));
    }

    /// <summary>
    /// Asks the guest OS to shut down, waits about five minutes for the VM to reach poweredOff, and
    /// powers it off if it is still running.
    /// </summary>
    public void ShutdownGuestOrPowerOff()
    {
        ServiceContext context = null;
        // A VM that is already powered off returns at once, without logging and without calling
        // ShutdownGuest.
        if (this.GetPowerStateCode(ref context) == 0)
        {
            return;
        }
        ConsoleFileLogger.WriteLogLine(StringTable.GetString(-651292984) + this.name);
        AppConfig.ServiceContext.Connection.GetService().ShutdownGuest(this.MoRef);
        // Budget in milliseconds. The loop sleeps 5000 ms while the VM is not off and the budget
        // is not negative, so 300000 drops to 0 and then to -5000, giving at most 61 sleeps, about
        // 305 seconds.
        int i = 300000;
        context = null;
        while (!(this.GetPowerStateCode(ref context) == 0 || i < 0))
        {
            Thread.Sleep(5000);
            i = checked(i - 5000);
            // Resetting the context to null makes each poll pick up AppConfig.ServiceContext
            // again.
            context = null;
        }
        context = null;
        if (this.GetPowerStateCode(ref context) != 0)
        {
            // The power-off task is started but not waited on; the fixed 5-second sleep is the
            // only delay before the log line.
            AppConfig.ServiceContext.Connection.GetService().PowerOffVM_Task(this.MoRef);
            Thread.Sleep(5000);
            ConsoleFileLogger.WriteLogLine("All Disk(s) of " + this.name + " VM Might have been ForceFully Made Offline");
        }
        else
        {
            ConsoleFileLogger.WriteLogLine("All Disk(s) of " + this.name + " VM Made Offline Gracefully");
        }
    }

    /// <summary>
    /// Only state code 0 (poweredOff) starts a power-on, so a suspended or running VM is left as it
    /// is; the task is not waited on.
    /// </summary>
    public void PowerOn()
    {
        ConsoleFileLogger.WriteLogLine("Putting Disk(s) Online " + this.name);
        ServiceContext context = null;
        if (this.GetPowerStateCode(ref context) == 0)
        {
            AppConfig.ServiceContext.Connection.GetService().PowerOnVM_Task(this.MoRef, null);
        }
    }

    /// <summary>
    /// Maps "runtime.powerState" to a code: poweredOff is 0, suspended is 1, poweredOn is 2, and
    /// any other text is -1.
    /// </summary>
    public int GetPowerStateCode(ref ServiceContext context)
    {
        if (context == null)
        {
            context = AppConfig.ServiceContext;
        }
        // The compares are binary, so case must match exactly.
        string text = context.Service.GetProperty(this.MoRef, "runtime.powerState").ToString();
        if (Operators.CompareString(text, "poweredOff", false) == 0)
        {
            return 0;
        }
        if (Operators.CompareString(text, "poweredOn", false) == 0)
        {
            return 2;
        }
        if (Operators.CompareString(text, "suspended", false) == 0)
        {
            return 1;
        }
        return -1;
    }

    public DateTime GetTimestamp()
    {
        return Conversions.ToDate(AppConfig.ServiceContext.Service.GetProperty(this.MoRef, "config.modified"));
    }

    /// <summary>
    /// Returns true when the VM's configuration changed after the given time, when it booted after
    /// that time, or when it is powered on or suspended; it returns false only for a powered-off VM
    /// untouched since then.
    /// </summary>
    public bool IsStaleOrInactive(DateTime since, ref ServiceContext context)
    {
        if (context == null)
        {
            context = AppConfig.ServiceContext;
        }
        bool result;
        // OrObject does not short-circuit, so both properties are read and GetPowerStateCode runs
        // twice on every call. For example, with a poweredOff VM modified before the given time
        // and a bootTime also before it, all four tests are false and the result is false.
        if (Conversions.ToBoolean(Operators.OrObject(Operators.OrObject(Operators.OrObject(Operators.CompareObjectLess(since, context.Service.GetProperty(this.MoRef, "config.modified"), false), Operators.CompareObjectLess(since, context.Service.GetProperty(this.MoRef, "runtime.bootTime"), false)), this.GetPowerStateCode(ref context) == 2), this.GetPowerStateCode(ref context) == 1)))
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Lists file names from "layoutEx.file" in the order the server gives them, filtered by file
    /// type.
    /// </summary>
    public string[] ListFileNames(bool disksOnly)
    {
        ArrayList arrayList = new ArrayList();
        IEnumerator enumerator = default(IEnumerator);
        try
        {
            enumerator = ((IEnumerable)AppConfig.ServiceContext.Service.GetProperty(this.MoRef, "layoutEx.file")).GetEnumerator();
            while (enumerator.MoveNext())
            {
                VirtualMachineFileLayoutExFileInfo virtualMachineFileLayoutExFileInfo = (VirtualMachineFileLayoutExFileInfo)enumerator.Current;
                // With disksOnly set, only descriptor, extent and raw-mapping files are kept.
                if (disksOnly)
                {
                    string type = virtualMachineFileLayoutExFileInfo.type;
                    if (Operators.CompareString(type, "diskDescriptor", false) == 0 || Operators.CompareString(type, "diskExtent", false) == 0 || Operators.CompareString(type, "rdm", false) == 0)
                    {
                        arrayList.Add(virtualMachineFileLayoutExFileInfo.name);
                    }
                }
                else
                {
                    string type = virtualMachineFileLayoutExFileInfo.type;
                    // The wider filter keeps the same three disk types plus three more types taken
                    // from the string table.
                    if (Operators.CompareString(type, "diskDescriptor", false) == 0 || Operators.CompareString(type, "diskExtent", false) == 0 || Operators.CompareString(type, StringTable.GetString(-651293156), false) == 0 || Operators.CompareString(type, StringTable.GetString(-651293173), false) == 0 || Operators.CompareString(type, StringTable.GetString(-651296266), false) == 0 || Operators.CompareString(type, "rdm", false) == 0)
                    {
                        arrayList.Add(virtualMachineFileLayoutExFileInfo.name);
                    }
                }
            }
        }
        finally
        {
            if (enumerator is IDisposable)
            {
                (enumerator as IDisposable).Dispose();
            }
        }
        // The ArrayList is copied into a string array.
        return (string[])arrayList.ToArray(typeof(string));
    }

    /// <summary>
    /// Builds a list that starts with the configuration file path, followed by the snapshot files
    /// from "layoutEx.snapshotFile" and then the .vmsn files from each "layoutEx.snapshot" entry.
    /// </summary>
    public string[] GetSnapshotFilePaths()
    {
        ArrayList arrayList = new ArrayList();
        // These entries are joined to the configuration file's folder below.
        string[] array = (string[])AppConfig.ServiceContext.Service.GetProperty(this.MoRef, "layoutEx.snapshotFile");
        string text = Conversions.ToString(AppConfig.ServiceContext.Service.GetProperty(this.MoRef, "config.files.vmPathName"));
        // This is the folder of the configuration file, so "[ds1] vm/vm.vmx" gives "[ds1] vm"; a
        // path with no '/' makes LastIndexOf return -1, and Substring then throws.
        string left = text.Substring(0, text.LastIndexOf('/'));
        arrayList.Add(text);
        string[] array2 = array;
        foreach (string text2 in array2)
        {
            // For example, "x.vmsd" becomes "[ds1] vm/x.vmsd".
            arrayList.Add(left + "/" + text2);
        }
        VirtualMachineFileLayoutSnapshotLayout[] array3 = (VirtualMachineFileLayoutSnapshotLayout[])AppConfig.ServiceContext.Service.GetProperty(this.MoRef, "layoutEx.snapshot");
        VirtualMachineFileLayoutSnapshotLayout[] array4 = array3;
        foreach (VirtualMachineFileLayoutSnapshotLayout virtualMachineFileLayoutSnapshotLayout in array4)
        {
            // These names are added exactly as the server returns them, without the folder prefix
            // used above.
            array2 = virtualMachineFileLayoutSnapshotLayout.snapshotFile;
            foreach (string text2 in array2)
            {
                if (text2.EndsWith(".vmsn"))
                {
                    arrayList.Add(text2);
                }
            }
        }
        return (string[])arrayList.ToArray(typeof(string));
    }

    /// <summary>
    /// Returns descriptor and extent names from "layoutEx.file" in server order. GetDiskDetails
    /// reads the result in steps of two, pairing each name with the one after it.
    /// </summary>
    private string[] GetDiskFileNames(ref ServiceContext context)
    {
        if (context == null)
        {
            context = AppConfig.ServiceContext;
        }
        ArrayList arrayList = new ArrayList();
        IEnumerator enumerator = default(IEnumerator);
        try
        {
            enumerator = ((IEnumerable)context.Service.GetProperty(this.MoRef, "layoutEx.file")).GetEnumerator();
            while (enumerator.MoveNext())
            {
                VirtualMachineFileLayoutExFileInfo virtualMachineFileLayoutExFileInfo = (VirtualMachineFileLayoutExFileInfo)enumerator.Current;
                string type = virtualMachineFileLayoutExFileInfo.type;
                if (Operators.CompareString(type, "diskDescriptor", false) == 0 || Operators.CompareString(type, "diskExtent", false) == 0)
                {
                    arrayList.Add(virtualMachineFileLayoutExFileInfo.name);
                }
            }
        }
        finally
        {
            if (enumerator is IDisposable)
            {
                (enumerator as IDisposable).Dispose();
            }
        }
        return (string[])arrayList.ToArray(typeof(string));
    }

    /// <summary>
    /// Returns one record per disk descriptor file, with only its name and key filled in.
    /// </summary>
    public ThinDiskInfo[] GetThinDisks()
    {
        List<ThinDiskInfo> list = new List<ThinDiskInfo>();
        IEnumerator enumerator = default(IEnumerator);
        try
        {
            enumerator = ((IEnumerable)AppConfig.ServiceContext.Service.GetProperty(this.MoRef, "layoutEx.file")).GetEnumerator();
            while (enumerator.MoveNext())
            {
                VirtualMachineFileLayoutExFileInfo virtualMachineFileLayoutExFileInfo = (VirtualMachineFileLayoutExFileInfo)enumerator.Current;
                string type = virtualMachineFileLayoutExFileInfo.type;
                if (Operators.CompareString(type, "diskDescriptor", false) == 0)
                {
                    // Uses the argument order of GetDiskInfos, so content id, base file name, unit
                    // number and uuid are empty, the fourth argument is "-1" and the controller
                    // key is -100.
                    list.Add(new ThinDiskInfo(virtualMachineFileLayoutExFileInfo.name, virtualMachineFileLayoutExFileInfo.key, string.Empty, "-1", string.Empty, string.Empty, -100, string.Empty));
                }
            }
        }
        finally
        {
            if (enumerator is IDisposable)
            {
                (enumerator as IDisposable).Dispose();
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Collects disks whose backing has a null uuid and, for each one, detaches it from the VM and
    /// deletes its file; context must not be null, because it is used without a fallback.
    /// </summary>
    public void DeleteDiskFiles(ref ServiceContext context, ManagedObjectReference moRef)
    {
        List<VirtualMachine.DiskFileEntry> list = new List<VirtualMachine.DiskFileEntry>();
        IEnumerator enumerator = default(IEnumerator);
        try
        {
            // Devices are read from "config.hardware.device", and every disk is inspected.
            enumerator = ((IEnumerable)context.Service.GetProperty(this.MoRef, "config.hardware.device")).GetEnumerator();
            while (enumerator.MoveNext())
            {
                VirtualDevice virtualDevice = (VirtualDevice)enumerator.Current;
                if (virtualDevice is VirtualDisk)
                {
                    if (virtualDevice.backing is VirtualDiskFlatVer2BackingInfo)
                    {
                        // For a flat version 2 backing, the disk and its fileName are recorded.
                        if (((VirtualDiskFlatVer2BackingInfo)virtualDevice.backing).uuid == null)
                        {
                            list.Add(new VirtualMachine.DiskFileEntry
                            {
                                Disk = (VirtualDisk)virtualDevice,
                                FileName = ((VirtualDiskFlatVer2BackingInfo)virtualDevice.backing).fileName
                            });
                        }
                    }
                    // Flat version 1 backings skip all the checks below.
                    if (!(virtualDevice.backing is VirtualDiskFlatVer1BackingInfo))
                    {
                        // Partitioned raw backings are read through the raw version 2 backing type
                        // and use descriptorFileName as the file to delete.
                        if (virtualDevice.backing is VirtualDiskPartitionedRawDiskVer2BackingInfo)
                        {
                            if (((VirtualDiskRawDiskVer2BackingInfo)virtualDevice.backing).uuid == null)
                            {
                                list.Add(new VirtualMachine.DiskFileEntry
                                {
                                    Disk = (VirtualDisk)virtualDevice,
                                    FileName = ((VirtualDiskRawDiskVer2BackingInfo)virtualDevice.backing).descriptorFileName
                                });
                            }
                        }
                        // Raw device mappings record their fileName.
                        if (virtualDevice.backing is VirtualDiskRawDiskMappingVer1BackingInfo)
                        {
                            if (((VirtualDiskRawDiskMappingVer1BackingInfo)virtualDevice.backing).uuid == null)
                            {
                                list.Add(new VirtualMachine.DiskFileEntry
                                {
                                    Disk = (VirtualDisk)virtualDevice,
                                    FileName = ((VirtualDiskRawDiskMappingVer1BackingInfo)virtualDevice.backing).fileName
                                });
                            }
                        }
                        // Raw version 2 backings record descriptorFileName.
                        if (virtualDevice.backing is VirtualDiskRawDiskVer2BackingInfo)
                        {
                            if (((VirtualDiskRawDiskVer2BackingInfo)virtualDevice.backing).uuid == null)
                            {
                                list.Add(new VirtualMachine.DiskFileEntry
                                {
                                    Disk = (VirtualDisk)virtualDevice,
                                    FileName = ((VirtualDiskRawDiskVer2BackingInfo)virtualDevice.backing).descriptorFileName
                                });
                            }
                        }
                        // Sparse version 1 backings are skipped; sparse version 2 backings record
                        // their fileName.
                        if (!(virtualDevice.backing is VirtualDiskSparseVer1BackingInfo))
                        {
                            if (virtualDevice.backing is VirtualDiskSparseVer2BackingInfo)
                            {
                                if (((VirtualDiskSparseVer2BackingInfo)virtualDevice.backing).uuid == null)
                                {
                                    list.Add(new VirtualMachine.DiskFileEntry
                                    {
                                        Disk = (VirtualDisk)virtualDevice,
                                        FileName = ((VirtualDiskSparseVer2BackingInfo)virtualDevice.backing).fileName
                                    });
                                }
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            if (enumerator is IDisposable)
            {
                (enumerator as IDisposable).Dispose();
            }
        }
        // Deletion starts only after the device enumeration has finished and its enumerator has
        // been disposed.
        foreach (VirtualMachine.DiskFileEntry current in list)
        {
            this.DeleteDiskFile(current, context, moRef);
        }
    }

    /// <summary>
    /// Removes the disk device from the VM's configuration and waits for that task. It then deletes
    /// the file through the file manager, passing moRef as the datacenter argument.
    /// </summary>
    public void DeleteDiskFile(VirtualMachine.DiskFileEntry entry, ServiceContext context, ManagedObjectReference moRef)
    {
        VirtualDeviceConfigSpec virtualDeviceConfigSpec = new VirtualDeviceConfigSpec();
        // The spec sets no file operation, so the reconfigure only detaches the device, and the
        // file is deleted separately below.
        virtualDeviceConfigSpec.operation = VirtualDeviceConfigSpecOperation.remove;
        virtualDeviceConfigSpec.operationSpecified = true;
        virtualDeviceConfigSpec.device = entry.Disk;
        VirtualMachineConfigSpec virtualMachineConfigSpec = new VirtualMachineConfigSpec();
        VirtualDeviceConfigSpec[] deviceChanges = new VirtualDeviceConfigSpec[1];
        deviceChanges[0] = virtualDeviceConfigSpec;
        virtualMachineConfigSpec.deviceChange = deviceChanges;
        // This wait comes before the file delete, so the device has been detached by the time the
        // delete is started.
        ManagedObjectReference managedObjectReference = context.Connection.GetService().ReconfigVM_Task(this.MoRef, virtualMachineConfigSpec);
        context.Service.WaitForTask(managedObjectReference);
        // The file path comes from the backing that DeleteDiskFiles read.
        ManagedObjectReference managedObjectReference2 = context.Connection.GetService().DeleteDatastoreFile_Task(context.Connection.GetServiceContent().fileManager, entry.FileName, moRef);
        try
        {
            context.Service.WaitForTask(managedObjectReference2);
        }
        catch (MethodFaultException ex)
        {
            ProjectData.SetProjectError(ex);
            // A FileNotFound fault is ignored, so a file that is already gone counts as deleted;
            // any other fault is rethrown.
            if (ex.Fault.GetType() != typeof(FileNotFound))
            {
                throw;
            }
            ProjectData.ClearProjectError();
        }
    }

    /// <summary>
    /// Builds one record per virtual disk, describing the base disk at the bottom of its parent
    /// chain; context must not be null.
    /// </summary>
    public List<ThinDiskInfo> GetDiskInfos(ref ServiceContext context)
    {
        List<ThinDiskInfo> list = new List<ThinDiskInfo>();
        IEnumerator enumerator = default(IEnumerator);
        try
        {
            enumerator = ((IEnumerable)context.Service.GetProperty(this.MoRef, "config.hardware.device")).GetEnumerator();
            while (enumerator.MoveNext())
            {
                VirtualDevice virtualDevice = (VirtualDevice)enumerator.Current;
                if (virtualDevice is VirtualDisk)
                {
                    object objectValue = null;
                    string uuid = string.Empty;
                    // The uuid is taken for flat version 2, partitioned raw, raw mapping, raw
                    // version 2 and sparse version 2 backings, and stays empty for flat and sparse
                    // version 1.
                    if (virtualDevice.backing is VirtualDiskFlatVer2BackingInfo)
                    {
                        objectValue = new VirtualDiskFlatVer2BackingInfo();
                        objectValue = virtualDevice.backing;
                        uuid = ((VirtualDiskFlatVer2BackingInfo)objectValue).uuid;
                    }
                    if (virtualDevice.backing is VirtualDiskFlatVer1BackingInfo)
                    {
                        objectValue = new VirtualDiskFlatVer1BackingInfo();
                        objectValue = virtualDevice.backing;
                    }
                    if (virtualDevice.backing is VirtualDiskPartitionedRawDiskVer2BackingInfo)
                    {
                        objectValue = new VirtualDiskPartitionedRawDiskVer2BackingInfo();
                        objectValue = virtualDevice.backing;
                        uuid = ((VirtualDiskRawDiskVer2BackingInfo)((VirtualDiskPartitionedRawDiskVer2BackingInfo)objectValue)).uuid;
                    }
                    if (virtualDevice.backing is VirtualDiskRawDiskMappingVer1BackingInfo)
                    {
                        objectValue = new VirtualDiskRawDiskMappingVer1BackingInfo();
                        objectValue = virtualDevice.backing;
                        uuid = ((VirtualDiskRawDiskMappingVer1BackingInfo)objectValue).uuid;
                    }
                    if (virtualDevice.backing is VirtualDiskRawDiskVer2BackingInfo)
                    {
                        objectValue = new VirtualDiskRawDiskVer2BackingInfo();
                        objectValue = virtualDevice.backing;
                        uuid = ((VirtualDiskRawDiskVer2BackingInfo)objectValue).uuid;
                    }
                    if (virtualDevice.backing is VirtualDiskSparseVer1BackingInfo)
                    {
                        objectValue = new VirtualDiskSparseVer1BackingInfo();
                        objectValue = virtualDevice.backing;
                    }
                    if (virtualDevice.backing is VirtualDiskSparseVer2BackingInfo)
                    {
                        objectValue = new VirtualDiskSparseVer2BackingInfo();
                        objectValue = virtualDevice.backing;
                        uuid = ((VirtualDiskSparseVer2BackingInfo)objectValue).uuid;
                    }
                    string thinPath = string.Empty;
                    // The parent chain is followed by late binding until a backing has no parent;
                    // the name, content id and short path below all come from that base backing.
                    while (NewLateBinding.LateGet(objectValue, null, "parent", new object[0], null, null, null) != null)
                    {
                        objectValue = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(objectValue, null, "parent", new object[0], null, null, null));
                    }
                    object parentFileName = NewLateBinding.LateGet(objectValue, null, "fileName", new object[0], null, null, null);
                    object lastSlash = NewLateBinding.LateGet(NewLateBinding.LateGet(objectValue, null, "fileName", new object[0], null, null, null), null, "LastIndexOf", new object[] { "/" }, null, null, null);
                    // The short path is the base file name after the last '/', with spaces
                    // removed, so "[ds1] vm/web 1.vmdk" becomes "web1.vmdk".
                    thinPath = Conversions.ToString(NewLateBinding.LateGet(parentFileName, null, "Substring", new object[] { Operators.AddObject(lastSlash, 1) }, null, null, null));
                    thinPath = thinPath.Replace(" ", string.Empty);
                    // The unit number is stored as a string; FindDiskInfo converts it back to a
                    // number when matching.
                    list.Add(new ThinDiskInfo(Conversions.ToString(NewLateBinding.LateGet(objectValue, null, "fileName", new object[0], null, null, null)), virtualDevice.key, Conversions.ToString(NewLateBinding.LateGet(objectValue, null, "contentId", new object[0], null, null, null)), "-1", thinPath, Conversions.ToString(virtualDevice.unitNumber), virtualDevice.controllerKey, uuid));
                }
            }
        }
        finally
        {
            if (enumerator is IDisposable)
            {
                (enumerator as IDisposable).Dispose();
            }
        }
        return list;
    }

    /// <summary>
    /// Returns the first disk whose uuid matches exactly and whose unit number equals unitNumber,
    /// or null if there is none. Each call reads the device list again through GetDiskInfos.
    /// </summary>
    public ThinDiskInfo FindDiskInfo(int unitNumber, string uuid, ref ServiceContext context)
    {
        List<ThinDiskInfo>.Enumerator enumerator = default(List<ThinDiskInfo>.Enumerator);
        ThinDiskInfo result;
        try
        {
            enumerator = this.GetDiskInfos(ref context).GetEnumerator();
            while (enumerator.MoveNext())
            {
                ThinDiskInfo current = enumerator.Current;
                // The stored unit number is converted to a double, so the text "0" matches the
                // integer 0.
                if (Operators.CompareString(current.uuid, uuid, false) == 0 && Conversions.ToDouble(current.unitNumber) == (double)unitNumber)
                {
                    result = current;
                    return result;
                }
            }
        }
        finally
        {
            enumerator.Dispose();
        }
        result = null;
        return result;
    }

    /// <summary>
    /// Reads the VM's "config.changeTrackingEnabled" property and converts it to a boolean.
    /// </summary>
    public bool IsChangeTrackingEnabled()
    {
        return Conversions.ToBoolean(AppConfig.ServiceContext.Service.GetProperty(this.MoRef, "config.changeTrackingEnabled"));
    }

    /// <summary>
    /// Reads the VM's "capability.changeTrackingSupported" property and converts it to a boolean.
    /// </summary>
    public bool IsChangeTrackingSupported()
    {
        return Conversions.ToBoolean(AppConfig.ServiceContext.Service.GetProperty(this.MoRef, "capability.changeTrackingSupported"));
    }

    /// <summary>
    /// Used for API versions below 4. For each disk file it adds the path and then a second path:
    /// the descriptor is downloaded over HTTP, a value is read from it, and that value is joined to
    /// the descriptor's folder. The output therefore alternates descriptor and resolved name, as
    /// GetDiskDetails expects.
    /// </summary>
    private string[] GetLegacyDiskFileNames(ref ServiceContext context)
    {
        if (context == null)
        {
            context = AppConfig.ServiceContext;
        }
        VirtualMachineFileLayoutDiskLayout[] diskLayouts = (VirtualMachineFileLayoutDiskLayout[])context.Service.GetProperty(this.MoRef, "layoutEx.disk");
        ArrayList arrayList = new ArrayList();
        foreach (VirtualMachineFileLayoutDiskLayout diskLayout in diskLayouts)
        {
            foreach (string addressPath in diskLayout.diskFile)
            {
                arrayList.Add(addressPath);
                // This cuts out the datastore name from a path that starts with '['. For "[ds1]
                // vm/a.vmdk", '[' is at 0 and ']' is at 4, so Substring(1, 3) gives "ds1".
                string datastoreName = UrlHelper.EscapeValue(addressPath.Substring(addressPath.IndexOf("[") + 1, addressPath.IndexOf("]") - 1));
                // This skips "] " to get the path inside the datastore, for example "vm/a.vmdk".
                string vmdkName = UrlHelper.EscapeValue(addressPath.Substring(addressPath.IndexOf("]") + 2));
                // The datacenter path comes from the VM's inventory path and is escaped so it can
                // be used as a query value.
                string datacenterPath = UrlHelper.EscapeValue(VimObjectLocator.GetInventoryPath(this.MoRef));
                string eqVmdkPath = addressPath.Substring(addressPath.LastIndexOf("/") + 1);
                // The URL has the form server URL, "/", file path, then dcPath and dsName query
                // parameters.
                string[] array = new string[]
                {
                    context.Connection.ServerUrl,
                    "/",
                    vmdkName,
                    "?dcPath=",
                    datacenterPath,
                    "&dsName=",
                    datastoreName
                };
                string text = string.Concat(array);
                using (WebClient webClient = new WebClient())
                {
                    webClient.Credentials = new NetworkCredential(context.Connection.Username, context.Connection.Password);
                    // The copy is saved under the application's Util folder with the same file
                    // name, so an existing local file of that name is overwritten.
                    webClient.DownloadFile(text, AppDomain.CurrentDomain.BaseDirectory + "Util/" + eqVmdkPath);
                }
                // The value read from the downloaded descriptor is treated as a file name in the
                // same folder.
                ConfigFileEditor descriptor = new ConfigFileEditor(AppDomain.CurrentDomain.BaseDirectory + "Util/" + eqVmdkPath);
                string equVmdkPath = descriptor.ReadSettingValue();
                // For example, "[ds1] vm/a.vmdk" and a read value of "a-flat.vmdk" give "[ds1]
                // vm/a-flat.vmdk".
                arrayList.Add(addressPath.Substring(0, addressPath.LastIndexOf("/") + 1) + equVmdkPath);
                // The local copy is deleted only when the download and read succeed, because there
                // is no finally block.
                File.Delete(AppDomain.CurrentDomain.BaseDirectory + "Util/" + eqVmdkPath);
            }
        }
        return (string[])arrayList.ToArray(typeof(string));
    }

    /// <summary>
    /// Returns either disk file names as strings (formater false) or ThinDiskInfo records (formater
    /// true), limited to the disks whose first file is in fileList; an empty fileList selects every
    /// disk. It also adds the selected disks' capacities to totalCapacity.
    /// </summary>
    public object[] GetDiskDetails(List<string> fileList, bool formater, ref ServiceContext context)
    {
        if (context == null)
        {
            context = AppConfig.ServiceContext;
        }
        string[] array = null;
        // Only the first character of the API version is read, so "6.0" gives 6. At 4 or above,
        // the formater path needs no name list and leaves array null.
        if (Conversion.Val(context.Connection.GetServiceContent().about.apiVersion[0]) >= 4.0)
        {
            if (!formater)
            {
                array = this.GetDiskFileNames(ref context);
            }
        }
        else
        {
            // Below version 4, ThinDiskInfo records are refused with REQUIREDTHIN, and file names
            // come from the descriptor-download path.
            if (formater)
            {
                throw new VimException((int)AbortSettings.BackupErrorCode.REQUIREDTHIN, string.Empty, true);
            }
            array = this.GetLegacyDiskFileNames(ref context);
        }
        List<string> list = new List<string>();
        List<int> list2 = new List<int>();
        List<ThinDiskInfo> list3 = new List<ThinDiskInfo>();
        List<ThinDiskInfo> list4 = new List<ThinDiskInfo>();
        IEnumerator enumerator = default(IEnumerator);
        try
        {
            // This builds the set of selected layout keys and their files from "layoutEx.disk"; a
            // disk is selected when its first file is listed.
            enumerator = ((IEnumerable)context.Service.GetProperty(this.MoRef, "layoutEx.disk")).GetEnumerator();
            while (enumerator.MoveNext())
            {
                VirtualMachineFileLayoutDiskLayout virtualMachineFileLayoutDiskLayout = (VirtualMachineFileLayoutDiskLayout)enumerator.Current;
                // Matching uses only diskFile[0], but every file of a selected disk is added to
                // the list used for the name filter below.
                if (fileList.Contains(virtualMachineFileLayoutDiskLayout.diskFile[0]) || fileList.Count == 0)
                {
                    list.AddRange(virtualMachineFileLayoutDiskLayout.diskFile);
                    list2.Add(virtualMachineFileLayoutDiskLayout.key);
                }
            }
        }
        finally
        {
            if (enumerator is IDisposable)
            {
                (enumerator as IDisposable).Dispose();
            }
        }
        IEnumerator enumerator2 = default(IEnumerator);
        try
        {
            // The second pass walks the actual disk devices and ties them to the selected layout
            // keys through the device key.
            enumerator2 = ((IEnumerable)context.Service.GetProperty(this.MoRef, "config.hardware.device")).GetEnumerator();
            while (enumerator2.MoveNext())
            {
                VirtualDevice virtualDevice = (VirtualDevice)enumerator2.Current;
                if (virtualDevice is VirtualDisk)
                {
                    object objectValue = null;
                    string text = string.Empty;
                    if (virtualDevice.backing is VirtualDiskFlatVer2BackingInfo)
                    {
                        objectValue = new VirtualDiskFlatVer2BackingInfo();
                        objectValue = virtualDevice.backing;
                        text = ((VirtualDiskFlatVer2BackingInfo)objectValue).uuid;
                    }
                    if (virtualDevice.backing is VirtualDiskFlatVer1BackingInfo)
                    {
                        objectValue = new VirtualDiskFlatVer1BackingInfo();
                        objectValue = virtualDevice.backing;
                    }
                    if (virtualDevice.backing is VirtualDiskPartitionedRawDiskVer2BackingInfo)
                    {
                        objectValue = new VirtualDiskPartitionedRawDiskVer2BackingInfo();
                        objectValue = virtualDevice.backing;
                        text = ((VirtualDiskRawDiskVer2BackingInfo)((VirtualDiskPartitionedRawDiskVer2BackingInfo)objectValue)).uuid;
                    }
                    if (virtualDevice.backing is VirtualDiskRawDiskMappingVer1BackingInfo)
                    {
                        objectValue = new VirtualDiskRawDiskMappingVer1BackingInfo();
                        objectValue = virtualDevice.backing;
                        text = ((VirtualDiskRawDiskMappingVer1BackingInfo)objectValue).uuid;
                    }
                    if (virtualDevice.backing is VirtualDiskRawDiskVer2BackingInfo)
                    {
                        objectValue = new VirtualDiskRawDiskVer2BackingInfo();
                        objectValue = virtualDevice.backing;
                        text = ((VirtualDiskRawDiskVer2BackingInfo)objectValue).uuid;
                    }
                    if (virtualDevice.backing is VirtualDiskSparseVer1BackingInfo)
                    {
                        objectValue = new VirtualDiskSparseVer1BackingInfo();
                        objectValue = virtualDevice.backing;
                    }
                    if (virtualDevice.backing is VirtualDiskSparseVer2BackingInfo)
                    {
                        objectValue = new VirtualDiskSparseVer2BackingInfo();
                        objectValue = virtualDevice.backing;
                        text = ((VirtualDiskSparseVer2BackingInfo)objectValue).uuid;
                    }
                    string text2 = string.Empty;
                    string text3 = string.Empty;
                    // In formater mode, a record is built for every disk, selected or not, using
                    // the top file name and the space-free base name found by walking the parent
                    // chain.
                    if (formater)
                    {
                        text2 = Conversions.ToString(NewLateBinding.LateGet(objectValue, null, "fileName", new object[0], null, null, null));
                        // After this walk, objectValue is the base backing, so the changeId check
                        // below reads the base disk in formater mode but the top backing
                        // otherwise.
                        while (NewLateBinding.LateGet(objectValue, null, "parent", new object[0], null, null, null) != null)
                        {
                            objectValue = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(objectValue, null, "parent", new object[0], null, null, null));
                        }
                        object parentFileName = NewLateBinding.LateGet(objectValue, null, "fileName", new object[0], null, null, null);
                        object lastSlash = NewLateBinding.LateGet(NewLateBinding.LateGet(objectValue, null, "fileName", new object[0], null, null, null), null, "LastIndexOf", new object[] { "/" }, null, null, null);
                        text3 = Conversions.ToString(NewLateBinding.LateGet(parentFileName, null, "Substring", new object[] { Operators.AddObject(lastSlash, 1) }, null, null, null));
                        text3 = text3.Replace(" ", string.Empty);
                        list3.Add(new ThinDiskInfo(text2, virtualDevice.key, Conversions.ToString(NewLateBinding.LateGet(objectValue, null, "contentId", new object[0], null, null, null)), "-1", text3, Conversions.ToString(virtualDevice.unitNumber), virtualDevice.controllerKey, text));
                    }
                    // Only devices whose key was selected above add to the capacity total and go
                    // through the tracking check.
                    if (list2.Contains(virtualDevice.key))
                    {
                        // The checked block makes an overflow throw instead of wrapping.
                        this.totalCapacity = checked(this.totalCapacity + ((VirtualDisk)virtualDevice).capacityInKB);
                        object changeId = NewLateBinding.LateGet(objectValue, null, "changeId", new object[0], null, null, null);
                        // A backing without a changeId counts as not tracked; otherwise the result
                        // of a late-bound call on changeId decides, with a method name and
                        // argument taken from the string table.
                        object changeTracked = changeId == null ? (object)false : NewLateBinding.LateGet(changeId, null, StringTable.GetString(-651290410), new object[] { StringTable.GetString(-651290423) }, null, null, null);
                        // A tracked disk on a powered-on VM stops the whole call with DISKNOTSNAP,
                        // after an alert that logs the changeId.
                        if (Conversions.ToBoolean(Operators.AndObject(changeTracked, this.GetPowerStateCode(ref context) == 2)))
                        {
                            CommonLogic.Components.Logger.alert(Conversions.ToString(Operators.ConcatenateObject("Changed Block Tracking is Enabled : ", NewLateBinding.LateGet(objectValue, null, "changeId", new object[0], null, null, null))), CommonLogic.Const.ServiceEvent.None, string.Empty);
                            throw new VimException((int)AbortSettings.BackupErrorCode.DISKNOTSNAP, Conversions.ToString(NewLateBinding.LateGet(objectValue, null, "fileName", new object[0], null, null, null)), true);
                        }
                        // The selected subset is built with the same field values as the full
                        // list.
                        if (formater)
                        {
                            list4.Add(new ThinDiskInfo(text2, virtualDevice.key, Conversions.ToString(NewLateBinding.LateGet(objectValue, null, "contentId", new object[0], null, null, null)), "-1", text3, Conversions.ToString(virtualDevice.unitNumber), virtualDevice.controllerKey, text));
                        }
                    }
                }
            }
        }
        finally
        {
            if (enumerator2 is IDisposable)
            {
                (enumerator2 as IDisposable).Dispose();
            }
        }
        // When no filter was given, the full result is returned as it is: every disk record, or
        // the full name list from the name lookup.
        if (formater)
        {
            if (fileList.Count == 0)
            {
                return list3.ToArray();
            }
        }
        else
        {
            if (fileList.Count == 0)
            {
                return array;
            }
        }
        if (formater)
        {
            // Intersect uses the default equality of ThinDiskInfo and also removes duplicates.
            return list3.Intersect(list4).ToArray<ThinDiskInfo>();
        }
        // File names are kept as descriptor-and-partner pairs whose first name appears among the
        // selected layout files.
        List<string> list6 = new List<string>();
        checked
        {
            int i = array.Length - 1;
            // Steps of two keep the pairing; j + 1 is read, so this assumes an even number of
            // names.
            for (int j = 0; j <= i; j += 2)
            {
                int num4 = list.Count - 1;
                for (int k = 0; k <= num4; k++)
                {
                    // For example, names [a.vmdk, a-flat.vmdk, b.vmdk, b-flat.vmdk] with only b
                    // selected give [b.vmdk, b-flat.vmdk]; a name that matches more than one list
                    // entry is added once per match.
                    if (Operators.CompareString(array[j], list[k], false) == 0)
                    {
                        list6.Add(array[j]);
                        list6.Add(array[j + 1]);
                    }
                }
            }
        }
        return list6.ToArray();
    }

    /// <summary>
    /// Compares arrays of equal length element by element, in order, so [1,2] and [2,1] differ at
    /// index 0; a null argument throws when its Length is read.
    /// </summary>
    public bool ArraysEqual<T>(T[] arrayA, T[] arrayB)
    {
        if (arrayA.Length != arrayB.Length)
        {
            return false;
        }
        // The default comparer uses the element type's own Equals, which is reference equality for
        // classes that do not override it.
        EqualityComparer<T> @default = EqualityComparer<T>.Default;
        checked
        {
            int num2 = arrayA.Length - 1;
            for (int i = 0; i <= num2; i++)
            {
                if (!@default.Equals(arrayA[i], arrayB[i]))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Links a disk device to the file path that DeleteDiskFile deletes after detaching that
    /// device.
    /// </summary>
    public struct DiskFileEntry
    {
        public string FileName;
        public VirtualDisk Disk;
    }
}
