using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CommonLogic.Components
{
    /// <summary>A backup-set INI file read and written the way the Windows private-profile API does
    /// (sections "[name]", lines "key=value", the system code page; a missing key reads as an empty string), in managed code.</summary>
    public partial class IniFile
    {
        public string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public string IniReadValue(string Section, string Key)
        {
            if (!File.Exists(path))
                return string.Empty;
            string current = null;
            foreach (string raw in File.ReadAllLines(path, Encoding.Default))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(current, Section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, eq).Trim(), Key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return string.Empty;
        }

        public string IniReadLongValue(string Section, string Key)
        {
            return IniReadValue(Section, Key);
        }

        public string IniReadVeryLongValue(string Section, string Key)
        {
            return IniReadValue(Section, Key);
        }

        /// <summary>The section names in file order.</summary>
        public List<string> ListSections()
        {
            List<string> sections = new List<string>();
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path, Encoding.Default) : new string[0])
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    sections.Add(line.Substring(1, line.Length - 2).Trim());
                }
            }
            return sections;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path, Encoding.Default)) : new List<string>();
            string current = null;
            int sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    if (string.Equals(current, Section, StringComparison.OrdinalIgnoreCase))
                        sectionEnd = i + 1;
                    continue;
                }
                if (!string.Equals(current, Section, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (line.Length > 0)
                    sectionEnd = i + 1;
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), Key, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = Key + "=" + Value;
                    File.WriteAllLines(path, lines.ToArray(), Encoding.Default);
                    return;
                }
            }
            if (sectionEnd < 0)
            {
                lines.Add("[" + Section + "]");
                sectionEnd = lines.Count;
            }
            lines.Insert(sectionEnd, Key + "=" + Value);
            File.WriteAllLines(path, lines.ToArray(), Encoding.Default);
        }
    }
}
