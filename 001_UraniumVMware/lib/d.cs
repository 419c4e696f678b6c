using System;

/// <summary>Writes the report records: one "section|key|value" line each on the standard output.</summary>
internal static class d
{
    public static void ge(string section, string key, string value)
    {
        Console.WriteLine(section + "|" + key + "|" + value);
    }
}
