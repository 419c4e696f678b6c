// Stand-in for the VMware vSphere SDK proxy data types (VimApi_60): only the types and members the
// code reads. Backing infos expose properties because the code reads them by reflection.
using System;

namespace VimApi_60
{
    public class ManagedObjectReference
    {
        public string type;
        public string Value;
        public ManagedObjectReference() { }
        public ManagedObjectReference(string type, string value) { this.type = type; Value = value; }
        public override bool Equals(object obj)
        {
            ManagedObjectReference other = obj as ManagedObjectReference;
            return other != null && other.type == type && other.Value == Value;
        }
        public override int GetHashCode() { return (type + ":" + Value).GetHashCode(); }
    }

    public class AboutInfo { public string name, fullName, version, build, apiVersion, apiType, productLineId; }

    public class ServiceContent
    {
        public AboutInfo about;
        public ManagedObjectReference rootFolder, propertyCollector, sessionManager, licenseManager, fileManager, searchIndex;
    }

    public class KeyValue { public string key, value; }
    public class KeyAnyValue { public string key; public object value; }
    public class LicenseManagerLicenseInfo { public string licenseKey, editionKey, name; public int total; public KeyAnyValue[] properties; }

    public class Description { public string label, summary; }
    public class VirtualDeviceBackingInfo { }
    public class VirtualDeviceFileBackingInfo : VirtualDeviceBackingInfo
    {
        public string fileName { get; set; }
        public ManagedObjectReference datastore { get; set; }
    }
    public class VirtualDiskFlatVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode { get; set; }
        public VirtualDiskFlatVer1BackingInfo parent { get; set; }
        public string changeId { get; set; }
    }
    public class VirtualDiskFlatVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode { get; set; }
        public bool thinProvisioned { get; set; }
        public bool thinProvisionedSpecified { get; set; }
        public string uuid { get; set; }
        public string contentId { get; set; }
        public string changeId { get; set; }
        public VirtualDiskFlatVer2BackingInfo parent { get; set; }
    }
    public class VirtualDiskSparseVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode { get; set; }
        public VirtualDiskSparseVer1BackingInfo parent { get; set; }
        public string changeId { get; set; }
    }
    public class VirtualDiskSparseVer2BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string diskMode { get; set; }
        public string uuid { get; set; }
        public string changeId { get; set; }
        public VirtualDiskSparseVer2BackingInfo parent { get; set; }
    }
    public class VirtualDiskRawDiskMappingVer1BackingInfo : VirtualDeviceFileBackingInfo
    {
        public string deviceName { get; set; }
        public string uuid { get; set; }
        public string changeId { get; set; }
        public VirtualDiskRawDiskMappingVer1BackingInfo parent { get; set; }
    }
    public class VirtualDiskRawDiskVer2BackingInfo : VirtualDeviceBackingInfo
    {
        public string deviceName { get; set; }
        public string descriptorFileName { get; set; }
        public string uuid { get; set; }
        public string changeId { get; set; }
    }
    public class VirtualDiskPartitionedRawDiskVer2BackingInfo : VirtualDiskRawDiskVer2BackingInfo { }

    public class VirtualDevice
    {
        public int key;
        public Description deviceInfo;
        public VirtualDeviceBackingInfo backing;
        public int controllerKey;
        public bool controllerKeySpecified;
        public int unitNumber;
        public bool unitNumberSpecified;
    }
    public class VirtualDisk : VirtualDevice { public long capacityInKB; public long capacityInBytes; public bool capacityInBytesSpecified; }
    public class VirtualController : VirtualDevice { public int busNumber; public int[] device; }
    public class VirtualIDEController : VirtualController { }
    public class VirtualSCSIController : VirtualController { }
    public class VirtualBusLogicController : VirtualSCSIController { }
    public class VirtualLsiLogicController : VirtualSCSIController { }
    public class VirtualLsiLogicSASController : VirtualSCSIController { }
    public class ParaVirtualSCSIController : VirtualSCSIController { }

    public enum VirtualDeviceConfigSpecOperation { add, remove, edit }
    public enum VirtualDeviceConfigSpecFileOperation { create, destroy, replace }
    public class VirtualDeviceConfigSpec
    {
        public VirtualDeviceConfigSpecOperation operation;
        public bool operationSpecified;
        public VirtualDeviceConfigSpecFileOperation fileOperation;
        public bool fileOperationSpecified;
        public VirtualDevice device;
    }
    public class VirtualMachineConfigSpec
    {
        public string name;
        public bool changeTrackingEnabled;
        public bool changeTrackingEnabledSpecified;
        public VirtualDeviceConfigSpec[] deviceChange;
    }

    public class VirtualMachineSnapshotTree
    {
        public ManagedObjectReference snapshot, vm;
        public string name, description;
        public DateTime createTime;
        public VirtualMachineSnapshotTree[] childSnapshotList;
    }
    public class VirtualMachineSnapshotInfo { public ManagedObjectReference currentSnapshot; public VirtualMachineSnapshotTree[] rootSnapshotList; }

    public class VirtualMachineFileLayoutExFileInfo { public int key; public string name, type; public long size; }
    public class VirtualMachineFileLayoutDiskLayout { public int key; public string[] diskFile; }
    public class VirtualMachineFileLayoutSnapshotLayout { public ManagedObjectReference key; public string[] snapshotFile; }

    public class DiskChangeExtent { public long start, length; }
    public class DiskChangeInfo { public long startOffset, length; public DiskChangeExtent[] changedArea; }

    public enum TaskInfoState { queued, running, success, error }
    public class MethodFault { public LocalizedMethodFault[] faultMessage; }
    public class FileFault : MethodFault { public string file; }
    public class FileNotFound : FileFault { }
    public class InvalidState : MethodFault { }
    public class LocalizedMethodFault { public MethodFault fault; public string localizedMessage; }
    public class TaskInfo
    {
        public ManagedObjectReference task, entity;
        public string key, descriptionId;
        public TaskInfoState state;
        public object result;
        public LocalizedMethodFault error;
    }

    public class FileInfo { public string path; public long fileSize; public bool fileSizeSpecified; }
    public class HostDatastoreBrowserSearchSpec { public string[] matchPattern; }
    public class HostDatastoreBrowserSearchResults { public ManagedObjectReference datastore; public string folderPath; public FileInfo[] file; }
    public class DatastoreInfo { public string name, url; public long freeSpace, maxFileSize; }

    public class HostCpuInfo { public short numCpuPackages, numCpuCores, numCpuThreads; public long hz; }
    public class HostHardwareInfo { public HostCpuInfo cpuInfo; public long memorySize; }

    public class PropertySpec { public string type; public bool all; public bool allSpecified; public string[] pathSet; }
    public class SelectionSpec { public string name; }
    public class TraversalSpec : SelectionSpec { public string type, path; public bool skip; public SelectionSpec[] selectSet; }
    public class ObjectSpec { public ManagedObjectReference obj; public bool skip; public bool skipSpecified; public SelectionSpec[] selectSet; }
    public class PropertyFilterSpec { public PropertySpec[] propSet; public ObjectSpec[] objectSet; }
    public class DynamicProperty { public string name; public object val; }
    public class ObjectContent { public ManagedObjectReference obj; public DynamicProperty[] propSet; }
}
