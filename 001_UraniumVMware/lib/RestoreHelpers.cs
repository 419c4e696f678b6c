using System;
using System.Diagnostics;
using System.IO;

/// <summary>Runs the command line RestoreJob builds (program path, then its arguments) and fails on a non-zero exit.</summary>
internal static class CommandRunner
{
    public static void Run(string commandLine)
    {
        string program = commandLine.StartsWith("\"") ? commandLine.Substring(1, commandLine.IndexOf('"', 1) - 1) : commandLine.Split(' ')[0];
        string arguments = commandLine.Substring(Math.Min(commandLine.Length, program.Length + (commandLine.StartsWith("\"") ? 2 : 0))).Trim();
        using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new Exception(program + " exited with " + process.ExitCode);
            }
        }
    }
}

internal static class ArgumentQuoter
{
    public static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}

internal static class FileHelper
{
    public static void Delete(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public static void Move(string source, string target)
    {
        if (File.Exists(source))
        {
            Delete(target);
            File.Move(source, target);
        }
    }
}

/// <summary>A restored file whose first line is its marker; Reset writes a new one.</summary>
internal sealed class ManifestMarker
{
    private readonly string path;

    public ManifestMarker(string path)
    {
        this.path = path;
    }

    public void Reset(string marker)
    {
        string[] lines = File.ReadAllLines(path);
        if (lines.Length > 0)
        {
            lines[0] = marker;
            File.WriteAllLines(path, lines);
        }
    }
}

/// <summary>Logs the backup set a restore mounts.</summary>
internal static class BackupCatalog
{
    public static void Mount(long size, string datastoreName, string folderName, string datacenterName, bool rotating)
    {
        ConsoleFileLogger.WriteLogLine("[" + datastoreName + "] " + folderName + " (" + datacenterName + "), " + size + " bytes" + (rotating ? ", rotating" : string.Empty));
    }
}

public sealed partial class BackupJournal
{
    /// <summary>Bytes of the files in a backup folder.</summary>
    public long GetSize(string folder)
    {
        long size = 0;
        foreach (string file in Directory.GetFiles(folder))
        {
            size += new FileInfo(file).Length;
        }
        return size;
    }
}
