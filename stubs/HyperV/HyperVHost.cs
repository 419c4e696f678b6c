// Stand-in for the Windows Hyper-V host (WMI root\virtualization\v2), which does not exist on this machine.
// The "host" is a folder (setting URANIUM_HYPERV_ROOT, default <temp>/uranium-hyperv): every
// "<root>/<vm name>/Virtual Machines/<GUID>.xml" is a registered VM; its <drive> elements name the real disk
// files (anywhere on disk), so a backup copies real files. Importing a VM writes such a configuration.
//
//   <configuration generation="2" state="3"><name>VM</name><notes>...</notes>
//     <drive controller="IDE" controllerNumber="0" number="0" type="Dynamic" parent="" path="/abs/disk.vhdx"/>
//   </configuration>
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Virtualization.HyperV.Host
{
    public sealed class HyperVHost
    {
        public sealed class Drive
        {
            public string Controller;
            public int ControllerNumber;
            public int Number;
            public string Type;
            public string Parent;
            public string Path;
        }

        public sealed class Machine
        {
            public string Guid;
            public string Name;
            public string Notes;
            public int Generation;
            public int State;
            public string ConfigPath;
            public List<Drive> Drives = new List<Drive>();
        }

        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("URANIUM_HYPERV_ROOT");
                if (string.IsNullOrEmpty(root))
                    root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "uranium-hyperv");
                return root;
            }
        }

        public static bool IsInstalled()
        {
            return Directory.Exists(Root);
        }

        public static List<Machine> ListMachines()
        {
            List<Machine> result = new List<Machine>();
            if (!Directory.Exists(Root))
                return result;
            foreach (string vmFolder in Directory.GetDirectories(Root))
            {
                string configFolder = System.IO.Path.Combine(vmFolder, "Virtual Machines");
                if (!Directory.Exists(configFolder))
                    continue;
                foreach (string config in Directory.GetFiles(configFolder, "*.xml"))
                    result.Add(ReadConfiguration(config));
            }
            return result;
        }

        public static Machine ReadConfiguration(string configPath)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(configPath);
            return ReadConfiguration(doc, configPath);
        }

        public static Machine ReadConfiguration(XmlDocument doc, string configPath)
        {
            XmlElement root = doc.DocumentElement;
            Machine machine = new Machine();
            machine.ConfigPath = configPath;
            machine.Guid = System.IO.Path.GetFileNameWithoutExtension(configPath);
            machine.Name = root["name"] != null ? root["name"].InnerText : machine.Guid;
            machine.Notes = root["notes"] != null ? root["notes"].InnerText : string.Empty;
            machine.Generation = Convert.ToInt32(root.GetAttribute("generation") == string.Empty ? "1" : root.GetAttribute("generation"));
            machine.State = Convert.ToInt32(root.GetAttribute("state") == string.Empty ? "3" : root.GetAttribute("state"));
            foreach (XmlElement drive in root.GetElementsByTagName("drive"))
            {
                machine.Drives.Add(new Drive
                {
                    Controller = drive.GetAttribute("controller"),
                    ControllerNumber = Convert.ToInt32(drive.GetAttribute("controllerNumber")),
                    Number = Convert.ToInt32(drive.GetAttribute("number")),
                    Type = drive.GetAttribute("type"),
                    Parent = drive.GetAttribute("parent"),
                    Path = drive.GetAttribute("path")
                });
            }
            return machine;
        }

        /// <summary>Registers a VM from its configuration (as Hyper-V's ImportSystemDefinition): all its disks must exist.</summary>
        public static Machine Import(XmlDocument config, string name, string guid, bool overwrite)
        {
            Machine machine = ReadConfiguration(config, guid + ".xml");
            foreach (Drive drive in machine.Drives)
            {
                if (!File.Exists(drive.Path))
                    throw new FileNotFoundException("Disk of the imported machine not found", drive.Path);
            }
            string configFolder = System.IO.Path.Combine(System.IO.Path.Combine(Root, name), "Virtual Machines");
            string configPath = System.IO.Path.Combine(configFolder, guid + ".xml");
            if (File.Exists(configPath) && !overwrite)
                throw new IOException("A machine with this identifier is already registered: " + guid);
            Directory.CreateDirectory(configFolder);
            config.DocumentElement["name"].InnerText = name;
            config.Save(configPath);
            machine.ConfigPath = configPath;
            machine.Name = name;
            machine.Guid = guid;
            return machine;
        }
    }
}
