// Stand-in for a VMware ESXi host, run in-process behind the VimService stand-in. It answers from a
// folder: the folder is datastore "datastore1", each sub-folder holding a .vmx is a VM, the .vmx
// "scsi0:N.fileName" entries are its disks (raw disk bytes); a reconfiguration adds, removes or grows them
// (the disk file and its line). Snapshots keep a copy of the disks under
// <vm>/.ctk/<n>/ so that changed-block tracking answers the areas really written since a change id.
// A ".vmx.lck" file marks a powered-on VM. The datastore file service (GET with Range, PUT, HEAD on
// /folder/...; a path without dsName is on datastore1) listens on http://127.0.0.1:<port>/ only. Optional <folder>/host.ini, section [host]:
// user, password, version, build.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Services.Protocols;
using System.Xml;
using CommonLogic.Components;
using VimApi_60;

namespace EsxiStandIn
{
    public sealed partial class EsxiHost
    {
        public const string DatastoreName = "datastore1";
        private const int Block = 65536;
        private static readonly Dictionary<string, EsxiHost> hosts = new Dictionary<string, EsxiHost>();
        public readonly string Root;
        public readonly string Address;
        private readonly string user, password, version, build;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, TaskInfo> tasks = new Dictionary<string, TaskInfo>();
        private readonly List<Snap> snaps = new List<Snap>();
        private int lastId;

        private sealed class Snap { public int Id, Epoch; public string Vm, Name, Description; public DateTime Created; }

        private EsxiHost(string folder, int port)
        {
            Root = Path.GetFullPath(folder);
            Address = "127.0.0.1:" + port;
            CommonLogic.Components.IniFile ini = new CommonLogic.Components.IniFile(Path.Combine(Root, "host.ini"));
            user = Or(ini.IniReadValue("host", "user"), "root");
            password = ini.IniReadValue("host", "password");
            version = Or(ini.IniReadValue("host", "version"), "6.7.0");
            build = Or(ini.IniReadValue("host", "build"), "8169922");
            listener.Prefixes.Add("http://" + Address + "/folder/");
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        private static string Or(string value, string fallback) { return value == string.Empty ? fallback : value; }

        /// <summary>Starts a host on 127.0.0.1:port answering from folder (or returns the one running there).</summary>
        public static EsxiHost Start(string folder, int port)
        {
            lock (hosts)
            {
                EsxiHost host;
                if (!hosts.TryGetValue("127.0.0.1:" + port, out host))
                {
                    host = new EsxiHost(folder, port);
                    hosts[host.Address] = host;
                }
                return host;
            }
        }

        public void Stop()
        {
            lock (hosts) { hosts.Remove(Address); }
            listener.Close();
        }

        /// <summary>The host behind an SDK URL; started from the URANIUM_ESXI_FOLDER setting when none runs there.</summary>
        public static EsxiHost ForUrl(string url)
        {
            Uri uri = new Uri(url);
            return ForAddress(uri.Host + ":" + uri.Port);
        }

        public static EsxiHost ForAddress(string address)
        {
            if (!address.Contains(":")) address += ":80";
            lock (hosts)
            {
                EsxiHost host;
                if (hosts.TryGetValue(address, out host)) return host;
            }
            string folder = Environment.GetEnvironmentVariable("URANIUM_ESXI_FOLDER");
            if (!string.IsNullOrEmpty(folder) && address.StartsWith("127.0.0.1:"))
            {
                return Start(folder, int.Parse(address.Substring(10)));
            }
            throw new WebException("Unable to connect to the remote server", WebExceptionStatus.ConnectFailure);
        }

        /// <summary>A SOAP fault as a host sends it: its detail element names the fault type (as "FileAlreadyExistsFault").</summary>
        public static SoapException Fault(string type, string message)
        {
            XmlDocument document = new XmlDocument();
            XmlElement detail = document.CreateElement(SoapException.DetailElementName.Name);
            detail.AppendChild(document.CreateElement(type + "Fault", "urn:vim25"));
            return new SoapException(message, SoapException.ServerFaultCode, null, detail);
        }
        private static ManagedObjectReference Ref(string type, string value) { return new ManagedObjectReference(type, value); }

        public ServiceContent ServiceContent()
        {
            return new ServiceContent
            {
                about = new AboutInfo { name = "VMware ESXi", fullName = "VMware ESXi " + version + " build-" + build, version = version, build = build, apiVersion = version.Substring(0, 3), apiType = "HostAgent", productLineId = "embeddedEsx" },
                rootFolder = Ref("Folder", "ha-folder-root"), propertyCollector = Ref("PropertyCollector", "ha-property-collector"),
                sessionManager = Ref("SessionManager", "ha-sessionmgr"), licenseManager = Ref("LicenseManager", "ha-license-manager"),
                fileManager = Ref("FileManager", "ha-nfc-file-manager"), searchIndex = Ref("SearchIndex", "ha-searchindex")
            };
        }

        public void CheckLogin(string userName, string pass)
        {
            if (userName != user || pass != password)
                throw Fault("InvalidLogin", "Cannot complete login due to an incorrect user name or password.");
        }

        // ---- inventory ----
        private IEnumerable<string> VmFolders()
        {
            return Directory.GetDirectories(Root).Where(d => Directory.GetFiles(d, "*.vmx").Length > 0).OrderBy(d => d);
        }

        private static string VmxPath(string vmFolder) { return Directory.GetFiles(vmFolder, "*.vmx")[0]; }

        private static Dictionary<string, string> ReadVmx(string vmx)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(vmx))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Trim('"');
            }
            return values;
        }

        private static void WriteVmx(string vmx, string key, string value)
        {
            List<string> lines = File.ReadAllLines(vmx).Where(l => !l.StartsWith(key + " ", StringComparison.OrdinalIgnoreCase) && !l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)).ToList();
            if (value != null) lines.Add(key + " = \"" + value + "\"");
            File.WriteAllLines(vmx, lines);
        }

        /// <summary>The VM folder of a VirtualMachine reference; ManagedObjectNotFound when none.</summary>
        public string Vm(ManagedObjectReference vm)
        {
            string folder = vm == null || vm.type != "VirtualMachine" ? null : Path.Combine(Root, vm.Value.Substring(3));
            if (folder == null || !Directory.Exists(folder) || Directory.GetFiles(folder, "*.vmx").Length == 0)
                throw Fault("ManagedObjectNotFound", "The object has already been deleted or has not been completely created");
            return folder;
        }

        private static string Name(string vmFolder)
        {
            string name;
            return ReadVmx(VmxPath(vmFolder)).TryGetValue("displayName", out name) ? name : Path.GetFileName(vmFolder);
        }

        public string DsPath(string file) { return "[" + DatastoreName + "] " + file.Substring(Root.Length + 1).Replace('\\', '/'); }

        /// <summary>Local file of a "[datastore1] dir/file" path.</summary>
        public string LocalPath(string dsPath)
        {
            Match m = Regex.Match(dsPath, @"^\[(.*?)\]\s*(.*)$");
            if (!m.Success || m.Groups[1].Value != DatastoreName) throw Fault("InvalidDatastorePath", "Invalid datastore path '" + dsPath + "'.");
            return Path.Combine(Root, m.Groups[2].Value);
        }

        private List<KeyValuePair<int, string>> Disks(string vmFolder)
        {
            List<KeyValuePair<int, string>> disks = new List<KeyValuePair<int, string>>();
            foreach (KeyValuePair<string, string> pair in ReadVmx(VmxPath(vmFolder)))
            {
                Match m = Regex.Match(pair.Key, @"^scsi0:(\d+)\.fileName$", RegexOptions.IgnoreCase);
                if (m.Success) disks.Add(new KeyValuePair<int, string>(int.Parse(m.Groups[1].Value), Path.Combine(vmFolder, pair.Value)));
            }
            return disks.OrderBy(d => d.Key).ToList();
        }

        private bool CtkEnabled(string vmFolder)
        {
            string value;
            return ReadVmx(VmxPath(vmFolder)).TryGetValue("ctkEnabled", out value) && value.ToUpperInvariant() == "TRUE";
        }

        private string ChangeId(string vmFolder, int epoch) { return CtkEnabled(vmFolder) ? "52 " + Path.GetFileName(vmFolder) + "/" + epoch : null; }

        private VirtualDevice[] Devices(string vmFolder, Snap snap)
        {
            List<VirtualDevice> devices = new List<VirtualDevice> { new VirtualLsiLogicController { key = 1000, busNumber = 0, deviceInfo = new Description { label = "SCSI controller 0" } } };
            foreach (KeyValuePair<int, string> disk in Disks(vmFolder))
            {
                string file = snap == null ? disk.Value : EpochFile(vmFolder, snap.Epoch, disk.Value);
                devices.Add(new VirtualDisk
                {
                    key = 2000 + disk.Key, controllerKey = 1000, unitNumber = disk.Key, capacityInKB = new System.IO.FileInfo(file).Length / 1024,
                    deviceInfo = new Description { label = "Hard disk " + (disk.Key + 1) },
                    backing = new VirtualDiskFlatVer2BackingInfo
                    {
                        fileName = DsPath(disk.Value), diskMode = "persistent", thinProvisioned = true,
                        uuid = "6000C29" + Path.GetFileName(vmFolder) + disk.Key, changeId = ChangeId(vmFolder, snap == null ? LastEpoch(vmFolder) : snap.Epoch)
                    }
                });
            }
            return devices.ToArray();
        }

        // ---- properties ----
        public ObjectContent[] RetrieveProperties(PropertyFilterSpec spec)
        {
            List<ManagedObjectReference> objects = new List<ManagedObjectReference>();
            if (spec.objectSet[0].selectSet != null)
            {
                string type = spec.propSet[0].type;
                if (type == "VirtualMachine") objects.AddRange(VmFolders().Select(f => Ref(type, "vm-" + Path.GetFileName(f))));
                else if (type == "HostSystem") objects.Add(Ref(type, "ha-host"));
                else if (type == "Datastore") objects.Add(Ref(type, DatastoreName));
                else if (type == "Datacenter") objects.Add(Ref(type, "ha-datacenter"));
                else throw Fault("InvalidType", "InvalidType: " + type);
            }
            else
            {
                objects.AddRange(spec.objectSet.Select(o => o.obj));
            }
            return objects.Select(o => new ObjectContent { obj = o, propSet = (spec.propSet[0].pathSet ?? new string[0]).Select(p => new DynamicProperty { name = p, val = Property(o, p) }).ToArray() }).ToArray();
        }

        private object Property(ManagedObjectReference obj, string path)
        {
            switch (obj.type + "/" + path)
            {
                case "Folder/childEntity": return obj.Value == "ha-folder-root" ? new[] { Ref("Datacenter", "ha-datacenter") } : VmFolders().Select(f => Ref("VirtualMachine", "vm-" + Path.GetFileName(f))).ToArray();
                case "Folder/name": return obj.Value == "ha-folder-root" ? "Datacenters" : "vm";
                case "Folder/parent": return obj.Value == "ha-folder-root" ? null : Ref("Datacenter", "ha-datacenter");
                case "Datacenter/name": return "ha-datacenter";
                case "Datacenter/vmFolder": return Ref("Folder", "ha-folder-vm");
                case "Datacenter/hostFolder": return Ref("Folder", "ha-folder-host");
                case "Datacenter/parent": return Ref("Folder", "ha-folder-root");
                case "Datacenter/datastore": case "HostSystem/datastore": return new[] { Ref("Datastore", DatastoreName) };
                case "HostSystem/name": return "127.0.0.1";
                case "HostSystem/runtime.connectionState": return "connected";
                case "HostSystem/hardware": return new HostHardwareInfo { cpuInfo = new HostCpuInfo { numCpuPackages = 1, numCpuCores = (short)Environment.ProcessorCount, numCpuThreads = (short)Environment.ProcessorCount } };
                case "Datastore/name": case "Datastore/summary.name": return DatastoreName;
                case "Datastore/browser": return Ref("HostDatastoreBrowser", "ha-datastore-browser");
                case "Datastore/info":
                    DriveInfo drive = new DriveInfo(Path.GetPathRoot(Root));
                    return new DatastoreInfo { name = DatastoreName, url = Root, freeSpace = drive.AvailableFreeSpace, maxFileSize = 62L << 40 };
                case "Task/info":
                    lock (tasks) { if (tasks.ContainsKey(obj.Value)) return tasks[obj.Value]; }
                    break;
            }
            if (obj.type == "VirtualMachineSnapshot")
            {
                Snap snap = FindSnap(obj);
                string folder = Path.Combine(Root, snap.Vm);
                if (path == "config.hardware.device") return Devices(folder, snap);
                if (path == "name") return snap.Name;
            }
            if (obj.type == "VirtualMachine")
            {
                string folder = Vm(obj);
                Dictionary<string, string> vmx = ReadVmx(VmxPath(folder));
                string value;
                switch (path)
                {
                    case "name": return Name(folder);
                    case "runtime.powerState": return File.Exists(VmxPath(folder) + ".lck") ? "poweredOn" : "poweredOff";
                    case "config.hardware.device": return Devices(folder, null);
                    case "config.version": return vmx.TryGetValue("virtualHW.version", out value) ? "vmx-" + value : "vmx-13";
                    case "config.changeTrackingEnabled": return vmx.TryGetValue("ctkEnabled", out value) && value.ToUpperInvariant() == "TRUE";
                    case "config.files.vmPathName": return DsPath(VmxPath(folder));
                    case "config.modified": return File.GetLastWriteTimeUtc(VmxPath(folder));
                    case "capability.changeTrackingSupported": return true;
                    case "guest.hostName": return vmx.TryGetValue("guestinfo.hostname", out value) ? value : null;
                    case "parent": return Ref("Folder", "ha-folder-vm");
                    case "datastore": return new[] { Ref("Datastore", DatastoreName) };
                    case "snapshot": return SnapshotInfo(obj, folder);
                    case "layoutEx.file": return LayoutFiles(folder);
                    case "layoutEx.disk": return Disks(folder).Select(d => new VirtualMachineFileLayoutDiskLayout { key = 2000 + d.Key, diskFile = new[] { DsPath(d.Value) } }).ToArray();
                }
            }
            throw Fault("InvalidProperty", "InvalidProperty: " + path);
        }

        private VirtualMachineFileLayoutExFileInfo[] LayoutFiles(string folder)
        {
            List<VirtualMachineFileLayoutExFileInfo> files = new List<VirtualMachineFileLayoutExFileInfo>();
            HashSet<string> disks = new HashSet<string>(Disks(folder).Select(d => Path.GetFullPath(d.Value)));
            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                string type = disks.Contains(Path.GetFullPath(file)) ? "diskDescriptor" : ext == ".vmx" ? "config" : ext == ".nvram" ? "nvram" : ext == ".vmsd" ? "snapshotList" : ext == ".vmxf" ? "extendedConfig" : ext == ".log" ? "log" : null;
                if (type != null) files.Add(new VirtualMachineFileLayoutExFileInfo { key = files.Count, name = DsPath(file), type = type, size = new System.IO.FileInfo(file).Length });
            }
            return files.ToArray();
        }

        // ---- snapshots and changed-block tracking ----
        private VirtualMachineSnapshotInfo SnapshotInfo(ManagedObjectReference vm, string folder)
        {
            VirtualMachineSnapshotTree root = null, last = null;
            foreach (Snap snap in snaps.Where(s => s.Vm == Path.GetFileName(folder)))
            {
                VirtualMachineSnapshotTree tree = new VirtualMachineSnapshotTree { snapshot = Ref("VirtualMachineSnapshot", "snapshot-" + snap.Id), vm = vm, name = snap.Name, description = snap.Description, createTime = snap.Created };
                if (last == null) root = tree; else last.childSnapshotList = new[] { tree };
                last = tree;
            }
            return root == null ? null : new VirtualMachineSnapshotInfo { currentSnapshot = last.snapshot, rootSnapshotList = new[] { root } };
        }

        private Snap FindSnap(ManagedObjectReference snapshot)
        {
            Snap snap = snapshot == null ? null : snaps.FirstOrDefault(s => "snapshot-" + s.Id == snapshot.Value);
            if (snap == null) throw Fault("ManagedObjectNotFound", "The object has already been deleted or has not been completely created");
            return snap;
        }

        private static int LastEpoch(string folder)
        {
            string ctk = Path.Combine(folder, ".ctk");
            return Directory.Exists(ctk) ? Directory.GetDirectories(ctk).Select(d => int.Parse(Path.GetFileName(d))).DefaultIfEmpty(0).Max() : 0;
        }

        private static string EpochFile(string folder, int epoch, string disk)
        {
            return Path.Combine(folder, ".ctk", epoch.ToString(), Path.GetFileName(disk));
        }

        public ManagedObjectReference CreateSnapshot(ManagedObjectReference vm, string name, string description)
        {
            string folder = Vm(vm);
            int epoch = LastEpoch(folder) + 1;
            foreach (KeyValuePair<int, string> disk in Disks(folder))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(EpochFile(folder, epoch, disk.Value)));
                File.Copy(disk.Value, EpochFile(folder, epoch, disk.Value));
            }
            Snap snap = new Snap { Id = ++lastId, Epoch = epoch, Vm = Path.GetFileName(folder), Name = name, Description = description, Created = DateTime.Now };
            snaps.Add(snap);
            return Ref("VirtualMachineSnapshot", "snapshot-" + snap.Id);
        }

        public void RemoveSnapshot(ManagedObjectReference snapshot)
        {
            snaps.Remove(FindSnap(snapshot));
        }

        public void Reconfigure(ManagedObjectReference vm, VirtualMachineConfigSpec spec)
        {
            string folder = Vm(vm);
            if (spec.changeTrackingEnabledSpecified)
            {
                if (!spec.changeTrackingEnabled && Directory.Exists(Path.Combine(folder, ".ctk")) && !snaps.Any(s => s.Vm == Path.GetFileName(folder)))
                    Directory.Delete(Path.Combine(folder, ".ctk"), true);
                WriteVmx(VmxPath(folder), "ctkEnabled", spec.changeTrackingEnabled ? "TRUE" : "FALSE");
            }
            if (spec.name != null) WriteVmx(VmxPath(folder), "displayName", spec.name);
            foreach (VirtualDeviceConfigSpec change in spec.deviceChange ?? new VirtualDeviceConfigSpec[0]) ChangeDisk(folder, change);
        }

        /// <summary>Adds a disk (making its file with fileOperation create), removes one (deleting its file with destroy)
        /// or grows one: the disk file and its .vmx line.</summary>
        private void ChangeDisk(string folder, VirtualDeviceConfigSpec change)
        {
            VirtualDisk disk = change.device as VirtualDisk;
            bool add = change.operation == VirtualDeviceConfigSpecOperation.add;
            int unit = disk == null ? -1 : add ? disk.unitNumber : disk.key - 2000;
            string file = Disks(folder).Where(d => d.Key == unit).Select(d => d.Value).FirstOrDefault();
            bool create = change.fileOperationSpecified && change.fileOperation == VirtualDeviceConfigSpecFileOperation.create;
            if (disk == null || disk.controllerKey != 1000 || add == (file != null) || change.operation == VirtualDeviceConfigSpecOperation.edit && disk.capacityInKB * 1024 < new System.IO.FileInfo(file).Length)
                throw Fault("InvalidDeviceSpec", "Invalid configuration for device '" + (disk == null ? 0 : disk.key) + "'.");
            if (add)
            {
                string dsPath = ((VirtualDeviceFileBackingInfo)disk.backing).fileName;
                file = LocalPath(dsPath);
                if (create && File.Exists(file)) throw Fault("FileAlreadyExists", "Cannot complete the operation because the file or folder " + dsPath + " already exists");
                if (!create && !File.Exists(file)) throw new FileNotFoundException("File " + dsPath + " was not found", dsPath);
                WriteVmx(VmxPath(folder), "scsi0:" + unit + ".fileName", Path.GetDirectoryName(file) == folder ? Path.GetFileName(file) : file);
            }
            else if (change.operation == VirtualDeviceConfigSpecOperation.remove)
            {
                WriteVmx(VmxPath(folder), "scsi0:" + unit + ".fileName", null);
                if (change.fileOperationSpecified && change.fileOperation == VirtualDeviceConfigSpecFileOperation.destroy) File.Delete(file);
            }
            if (create || change.operation == VirtualDeviceConfigSpecOperation.edit)
                using (FileStream stream = File.OpenWrite(file)) stream.SetLength(disk.capacityInKB * 1024);
        }

        /// <summary>Areas of the snapshot's disk that differ from the disk as it was at changeId ("*": all non-zero areas).</summary>
        public DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference vm, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId)
        {
            string folder = Vm(vm);
            Snap snap = FindSnap(snapshot);
            KeyValuePair<int, string> disk = Disks(folder).FirstOrDefault(d => 2000 + d.Key == deviceKey);
            if (disk.Value == null || !CtkEnabled(folder)) throw Fault("FileFault", "Error caused by file " + (disk.Value ?? deviceKey.ToString()));
            byte[] current = File.ReadAllBytes(EpochFile(folder, snap.Epoch, disk.Value));
            byte[] before = null;
            if (changeId != "*")
            {
                string prefix = "52 " + Path.GetFileName(folder) + "/";
                int epoch;
                if (changeId == null || !changeId.StartsWith(prefix) || !int.TryParse(changeId.Substring(prefix.Length), out epoch) || !File.Exists(EpochFile(folder, epoch, disk.Value)))
                    throw Fault("InvalidArgument", "A specified parameter was not correct: changeId");
                before = File.ReadAllBytes(EpochFile(folder, epoch, disk.Value));
            }
            List<DiskChangeExtent> areas = new List<DiskChangeExtent>();
            for (long start = startOffset; start < current.Length; start += Block)
            {
                int length = (int)Math.Min(Block, current.Length - start);
                bool changed = false;
                for (int i = 0; i < length && !changed; i++)
                    changed = before == null ? current[start + i] != 0 : start + i >= before.Length || current[start + i] != before[start + i];
                if (!changed) continue;
                DiskChangeExtent prev = areas.LastOrDefault();
                if (prev != null && prev.start + prev.length == start) prev.length += length;
                else areas.Add(new DiskChangeExtent { start = start, length = length });
            }
            return new DiskChangeInfo { startOffset = startOffset, length = current.Length - startOffset, changedArea = areas.ToArray() };
        }

        /// <summary>The file the disk library reads for a disk of a VM, at a snapshot when given.</summary>
        public string DiskFile(string vmMoRef, string snapshotMoRef, string dsPath)
        {
            string file = LocalPath(dsPath);
            if (string.IsNullOrEmpty(snapshotMoRef)) return file;
            string value = snapshotMoRef.StartsWith("snapshot-") ? snapshotMoRef : "snapshot-" + snapshotMoRef;
            Snap snap = FindSnap(Ref("VirtualMachineSnapshot", value));
            return EpochFile(Path.Combine(Root, snap.Vm), snap.Epoch, file);
        }

        // ---- tasks, files, registration, power ----
        public ManagedObjectReference RunTask(ManagedObjectReference entity, Func<object> work)
        {
            TaskInfo info = new TaskInfo { entity = entity, state = TaskInfoState.running };
            lock (tasks) { info.key = "task-" + (++lastId); tasks[info.key] = info; }
            info.task = Ref("Task", info.key);
            try
            {
                info.result = work();
                info.state = TaskInfoState.success;
            }
            catch (Exception ex)
            {
                info.error = new LocalizedMethodFault { fault = ex is FileNotFoundException ? new FileNotFound() : new MethodFault(), localizedMessage = ex.Message };
                info.state = TaskInfoState.error;
            }
            return info.task;
        }

        public void MakeDirectory(string dsPath)
        {
            string path = LocalPath(dsPath);
            if (Directory.Exists(path)) throw Fault("FileAlreadyExists", "Cannot complete file creation operation.");
            Directory.CreateDirectory(path);
        }

        public void DeleteDatastoreFile(string dsPath)
        {
            string path = LocalPath(dsPath);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
            else throw new FileNotFoundException("File " + dsPath + " was not found", dsPath);
        }

        public void Destroy(ManagedObjectReference vm)
        {
            Directory.Delete(Vm(vm), true);
        }

        public void Unregister(ManagedObjectReference vm)
        {
            string vmx = VmxPath(Vm(vm));
            File.Move(vmx, vmx + ".unregistered");
        }

        public ManagedObjectReference Register(string dsPath, string name)
        {
            string vmx = LocalPath(dsPath);
            if (!File.Exists(vmx) && File.Exists(vmx + ".unregistered")) File.Move(vmx + ".unregistered", vmx);
            if (!File.Exists(vmx)) throw new FileNotFoundException("File " + dsPath + " was not found", dsPath);
            if (name != null) WriteVmx(vmx, "displayName", name);
            return Ref("VirtualMachine", "vm-" + Path.GetFileName(Path.GetDirectoryName(vmx)));
        }

        public HostDatastoreBrowserSearchResults Search(string dsPath, HostDatastoreBrowserSearchSpec spec)
        {
            string folder = LocalPath(dsPath);
            if (!Directory.Exists(folder)) throw new FileNotFoundException("File " + dsPath + " was not found", dsPath);
            string pattern = spec != null && spec.matchPattern != null ? spec.matchPattern[0] : "*";
            return new HostDatastoreBrowserSearchResults
            {
                datastore = Ref("Datastore", DatastoreName), folderPath = dsPath,
                file = Directory.GetFiles(folder, pattern).Select(f => new VimApi_60.FileInfo { path = Path.GetFileName(f), fileSize = new System.IO.FileInfo(f).Length, fileSizeSpecified = true }).ToArray()
            };
        }

        public void SetPower(ManagedObjectReference vm, string state)
        {
            string lck = VmxPath(Vm(vm)) + ".lck";
            if (state == "poweredOn") File.WriteAllText(lck, string.Empty);
            else File.Delete(lck);
        }

        // ---- datastore file service ----
        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            HttpListenerResponse response = context.Response;
            response.ContentLength64 = 0;
            try
            {
                HttpListenerBasicIdentity id = context.User == null ? null : context.User.Identity as HttpListenerBasicIdentity;
                string ds = context.Request.QueryString["dsName"];
                string file = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring("/folder/".Length)));
                if (id == null || id.Name != user || id.Password != password) response.StatusCode = 401;
                else if ((ds != null && ds != DatastoreName) || !Path.GetFullPath(file).StartsWith(Root)) response.StatusCode = 404;
                else if (context.Request.HttpMethod == "PUT")
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    using (FileStream output = File.Create(file)) context.Request.InputStream.CopyTo(output);
                    response.StatusCode = 201;
                }
                else if (!File.Exists(file)) response.StatusCode = 404;
                else
                {
                    long start = 0;
                    Match range = Regex.Match(context.Request.Headers["Range"] ?? string.Empty, @"bytes=(\d+)-");
                    using (FileStream input = File.OpenRead(file))
                    {
                        if (range.Success) { start = long.Parse(range.Groups[1].Value); response.StatusCode = 206; }
                        response.ContentLength64 = input.Length - start;
                        if (context.Request.HttpMethod == "GET")
                        {
                            input.Position = start;
                            input.CopyTo(response.OutputStream);
                        }
                    }
                }
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            try { response.Close(); } catch (Exception) { }
        }
    }
}
