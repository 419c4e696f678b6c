using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CommonLogic.Components;

namespace Virtualization.ESXi
{
    /// <summary>What is known of one backed-up disk: its place on the VM, its change ids and the
    /// areas the backup holds. Saved as one INI section.</summary>
    public partial class BackupConfiguration
    {
        public enum SettingsSections { HardDiskN }

        public string name = string.Empty;
        public string diskFileName = string.Empty;
        public string path = string.Empty;
        public string diskHash = string.Empty;
        public string uuid = string.Empty;
        public string changeId = string.Empty;
        public string oldChangeId = string.Empty;
        public bool thinProvisioned;
        public int controllerKey;
        public int unitNumber;
        public int deviceKey;
        public int busNumber;
        public long capacity;
        public ControllerType controller = ControllerType.Unknown;
        public BackupType type = BackupType.Full;
        public List<ChangedArea> changedAreas = new List<ChangedArea>();

        /// <summary>The section text: [sectionName] then one key=value line per field; the controller
        /// is written as "Kind|bus" and the areas as "start:length" pairs separated by ';'.</summary>
        public string GenerateSaveFile(SettingsSections kind, string sectionName)
        {
            StringBuilder areas = new StringBuilder();
            foreach (ChangedArea area in changedAreas)
            {
                areas.Append(areas.Length == 0 ? string.Empty : ";").Append(area.start).Append(':').Append(area.length);
            }
            StringBuilder text = new StringBuilder();
            text.AppendLine("[" + sectionName + "]");
            text.AppendLine("kind=" + kind);
            text.AppendLine("name=" + name);
            text.AppendLine("diskFileName=" + diskFileName);
            text.AppendLine("path=" + path);
            text.AppendLine("diskHash=" + diskHash);
            text.AppendLine("uuid=" + uuid);
            text.AppendLine("changeId=" + changeId);
            text.AppendLine("oldChangeId=" + oldChangeId);
            text.AppendLine("thinProvisioned=" + thinProvisioned);
            text.AppendLine("controllerKey=" + controllerKey);
            text.AppendLine("unitNumber=" + unitNumber);
            text.AppendLine("deviceKey=" + deviceKey);
            text.AppendLine("controller=" + controller + "|" + busNumber);
            text.AppendLine("capacity=" + capacity);
            text.AppendLine("type=" + type);
            text.AppendLine("changedAreas=" + areas);
            return text.ToString();
        }

        /// <summary>Reads the first section of a file written from GenerateSaveFile.</summary>
        public void ReadSaveFile(string fileName)
        {
            CommonLogic.Components.IniFile ini = new CommonLogic.Components.IniFile(fileName);
            List<string> sections = ini.ListSections();
            if (sections.Count == 0)
            {
                throw new FormatException("No disk section in " + fileName);
            }
            string s = sections[0];
            name = ini.IniReadValue(s, "name");
            diskFileName = ini.IniReadValue(s, "diskFileName");
            path = ini.IniReadValue(s, "path");
            diskHash = ini.IniReadValue(s, "diskHash");
            uuid = ini.IniReadValue(s, "uuid");
            changeId = ini.IniReadValue(s, "changeId");
            oldChangeId = ini.IniReadValue(s, "oldChangeId");
            thinProvisioned = Convert.ToBoolean(ini.IniReadValue(s, "thinProvisioned"));
            controllerKey = Convert.ToInt32(ini.IniReadValue(s, "controllerKey"));
            unitNumber = Convert.ToInt32(ini.IniReadValue(s, "unitNumber"));
            deviceKey = Convert.ToInt32(ini.IniReadValue(s, "deviceKey"));
            string[] controllerParts = ini.IniReadValue(s, "controller").Split('|');
            controller = (ControllerType)Enum.Parse(typeof(ControllerType), controllerParts[0]);
            busNumber = Convert.ToInt32(controllerParts[1]);
            capacity = Microsoft.VisualBasic.CompilerServices.Conversions.ToLong(ini.IniReadLongValue(s, "capacity"));
            type = (BackupType)Enum.Parse(typeof(BackupType), ini.IniReadValue(s, "type"));
            changedAreas = new List<ChangedArea>();
            foreach (string pair in ini.IniReadValue(s, "changedAreas").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(':');
                changedAreas.Add(new ChangedArea(long.Parse(parts[0], CultureInfo.InvariantCulture), long.Parse(parts[1], CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>The number of bytes the changed areas cover.</summary>
        public long CountChangedAreasBytes()
        {
            long total = 0;
            foreach (ChangedArea area in changedAreas)
            {
                total += area.length;
            }
            return total;
        }
    }
}
