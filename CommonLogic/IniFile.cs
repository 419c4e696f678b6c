using System;
using System.Collections.Generic;
using System.IO;

namespace CommonLogic.Components
{
    /// <summary>Reads a Windows-style INI file ([section] lines, key=value lines, ';' comments).</summary>
    public partial class IniFile
    {
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>The value of key in section (names match case-insensitively), or an empty string.</summary>
        public string IniReadValue(string section, string key)
        {
            string current = null;
            foreach (string raw in ReadLines())
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current == null || eq <= 0 || line.StartsWith(";"))
                {
                    continue;
                }
                if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase) && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>The value read as a whole number; 0 when missing or not a number.</summary>
        public long IniReadLongValue(string section, string key)
        {
            long value;
            return long.TryParse(IniReadValue(section, key), out value) ? value : 0L;
        }

        /// <summary>The section names in file order.</summary>
        public List<string> ListSections()
        {
            List<string> sections = new List<string>();
            foreach (string raw in ReadLines())
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    sections.Add(line.Substring(1, line.Length - 2).Trim());
                }
            }
            return sections;
        }

        private string[] ReadLines()
        {
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }
    }
}
