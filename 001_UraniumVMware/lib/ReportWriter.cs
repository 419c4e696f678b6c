using System;

/// <summary>Writes the report records: one "section|key|value" line each on the standard output.</summary>
internal static class ReportWriter
{
    public static void WriteRecord(string section, string key, string value)
    {
        Console.WriteLine(section + "|" + key + "|" + value);
    }
}
