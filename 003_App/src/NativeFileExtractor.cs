using Alphaleonis.Win32.Filesystem;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Components.FileSystem;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;

public static class NativeFileExtractor
{
    public static string tempDirectory = string.Empty;

    public static List<string> extractedFiles = new List<string>();

    public static void ExtractNativeFiles()
    {
        Logger.message("Extracting Resources for Service Installation.", ServiceEvent.AppInformation, string.Empty);

        //Generate a temp directory
        string folderName = Path.GetRandomFileName();
        string temp = System.IO.Path.GetTempPath();
        string outputPath = string.Empty;
        while (Directory.Exists(Path.Combine(temp, folderName)))
        {
            folderName = Path.GetRandomFileName();
        }
        tempDirectory = Path.Combine(temp, folderName);
        Directory.CreateDirectory(tempDirectory);

        //Extract the Uranium Remote Service
        outputPath = Path.Combine(tempDirectory, "Uranium_Remote_Service.exe");
        File.WriteAllBytes(outputPath, ServiceInstallerLogic.Properties.Resources.Uranium_Remote_Service);
        extractedFiles.Add(outputPath);

        //Extract AlphaFS
        outputPath = Path.Combine(tempDirectory, "AlphaFS.dll");
        if (!File.Exists(outputPath))
        {
            File.WriteAllBytes(outputPath, ServiceInstallerLogic.Properties.Resources.AlphaFS);
            extractedFiles.Add(outputPath);
        }

        //Extract AlphaVSS
        outputPath = Path.Combine(tempDirectory, "AlphaVSS_5.1_x86.dll");
        if (!File.Exists(outputPath))
        {
            File.WriteAllBytes(outputPath, ServiceInstallerLogic.Properties.Resources.AlphaVSS_51_x86);
            extractedFiles.Add(outputPath);
        }
        outputPath = Path.Combine(tempDirectory, "AlphaVSS_5.2_x64.dll");
        if (!File.Exists(outputPath))
        {
            File.WriteAllBytes(outputPath, ServiceInstallerLogic.Properties.Resources.AlphaVSS_52_x64);
            extractedFiles.Add(outputPath);
        }
        outputPath = Path.Combine(tempDirectory, "AlphaVSS_5.2_x86.dll");
        if (!File.Exists(outputPath))
        {
            File.WriteAllBytes(outputPath, ServiceInstallerLogic.Properties.Resources.AlphaVSS_52_x86);
            extractedFiles.Add(outputPath);
        }
        outputPath = Path.Combine(tempDirectory, "AlphaVSS_6.0_x64.dll");
        if (!File.Exists(outputPath))
        {
            File.WriteAllBytes(outputPath, ServiceInstallerLogic.Properties.Resources.AlphaVSS_60_x64);
            extractedFiles.Add(outputPath);
        }
        outputPath = Path.Combine(tempDirectory, "AlphaVSS_6.0_x86.dll");
        if (!File.Exists(outputPath))
        {
            File.WriteAllBytes(outputPath, ServiceInstallerLogic.Properties.Resources.AlphaVSS_60_x86);
            extractedFiles.Add(outputPath);
        }
        outputPath = Path.Combine(tempDirectory, "AlphaVSS.Common.dll");
        if (!File.Exists(outputPath))
        {
            File.WriteAllBytes(outputPath, ServiceInstallerLogic.Properties.Resources.AlphaVSS_Common);
            extractedFiles.Add(outputPath);
        }
        outputPath = Path.Combine(tempDirectory, "msvcr100_x64.dll");
        if (!File.Exists(outputPath))
        {
            File.WriteAllBytes(outputPath, ServiceInstallerLogic.Properties.Resources.msvcr100_x64);
            extractedFiles.Add(outputPath);
        }
    }

    public static void CleanupNativeFiles()
    {
        try
        {
            foreach (string s in extractedFiles)
            {
                File.Delete(s);
            }
            FSHelper.SafeDeleteDirectory(tempDirectory, true);
            tempDirectory = String.Empty;
            extractedFiles = new List<string>();
        }
        catch
        {
        }
    }
}
