using System.IO;
using System.Text.RegularExpressions;

/// <summary>Reads a virtual disk descriptor: ReadSettingValue gives the file of its first extent.</summary>
public sealed class ConfigFileEditor
{
    private readonly string path;

    public ConfigFileEditor(string path)
    {
        this.path = path;
    }

    public string ReadSettingValue()
    {
        foreach (string line in File.ReadAllLines(path))
        {
            Match m = Regex.Match(line, "^\\s*(RW|RDONLY|NOACCESS)\\s+\\d+\\s+\\w+\\s+\"([^\"]+)\"");
            if (m.Success)
            {
                return m.Groups[2].Value;
            }
        }
        return string.Empty;
    }
}
