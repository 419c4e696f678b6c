using System;
using System.Collections.Generic;
using System.IO;
using VimApi_60;

/// <summary>The start of the program and the constants the lost start module held.</summary>
public static partial class StartModule
{
    /// <summary>File-name prefix that marks a backup folder as a chain base: the backup folders hold
    /// no fixed-prefix marker, so every folder with files counts.</summary>
    public const string writingIncremental = "";
    /// <summary>Prefix of the status lines (as "STATUS 202").</summary>
    public const string errno_snapNotCommit = "STATUS ";
    /// <summary>Change id of a disk whose change file was lost (Incremental.cs writes the same).</summary>
    public const string unknowChangeId = "no_backup_date";
    /// <summary>Folder-name format of a backup (as DiskBackupJob.BuildBackupPath).</summary>
    public const string shortDate = "ddMMyyyy_HHmmss";
}

public static partial class StartModule
{
    private static readonly string[] Commands = { "backup", "replicate", "restore", "upload", "inventory", "datastores", "poweroff" };
    private static readonly int[] ValuesNeeded = { 6, 10, 7, 6, 4, 4, 5 };

    /// <summary>UraniumVMware.exe command sdk-url user password values...; see README "Start".
    /// Returns 0 or an AbortSettings.BackupErrorCode.</summary>
    public static int Main(string[] args)
    {
        int command = args.Length == 0 ? -1 : Array.IndexOf(Commands, args[0].ToLowerInvariant());
        if (command < 0 || args.Length < ValuesNeeded[command])
        {
            ConsoleFileLogger.WriteLogLine("Usage: UraniumVMware (" + string.Join("|", Commands) + ") sdk-url user password values...");
            return (int)AbortSettings.BackupErrorCode.INSUFFPARAM;
        }
        VimConnection connection = AppConfig.ServiceContext.Connection;
        connection.ServerUrl = args[1];
        connection.Username = args[2];
        connection.Password = args[3];
        try
        {
            try
            {
                connection.Connect();
            }
            catch (Exception ex)
            {
                ConsoleFileLogger.WriteLogLine(ex.Message);
                return (int)(ex.Message.Contains("incorrect user name or password") ? AbortSettings.BackupErrorCode.AUTHENTICATION : AbortSettings.BackupErrorCode.CONNECTION);
            }
            if (command <= 2 && !IsLicensed())
            {
                return (int)AbortSettings.BackupErrorCode.NOT_LICENSED;
            }
            Run(args[0].ToLowerInvariant(), args);
            return 0;
        }
        catch (VimException ex)
        {
            return ex.ErrorCode;
        }
        catch (ErrorCodeException ex)
        {
            return ex.ErrorCode;
        }
        catch (UploadException ex)
        {
            return ex.ErrorCode;
        }
        catch (ConfigurationFailureException)
        {
            return (int)AbortSettings.BackupErrorCode.ABORT;
        }
        catch (Exception ex)
        {
            ConsoleFileLogger.WriteLogLine(ex.Message);
            return (int)AbortSettings.BackupErrorCode.GENERIC;
        }
        finally
        {
            ThreadWorker.Stop();
            try
            {
                connection.Disconnect();
            }
            catch (Exception)
            {
            }
        }
    }

    private static bool IsLicensed()
    {
        try
        {
            return LicenseChecker.HasFeatureLicense();
        }
        catch (Exception ex)
        {
            ConsoleFileLogger.WriteLogLine(ex.Message);
            return false;
        }
    }

    /// <summary>The host address (host:port) of an SDK URL, as the disk library takes it.</summary>
    private static string HostAddress(string url)
    {
        return new Uri(url).Authority;
    }

    internal static void Run(string command, string[] a)
    {
        switch (command)
        {
            case "backup":
                // backup url user password vm folder [keep] [chain] [cbt] [nolock]
                DiskBackupJob backup = new DiskBackupJob(a[4], a[5], new List<string>(), a.Length > 6 ? int.Parse(a[6]) : 1);
                backup.host = HostAddress(a[1]);
                backup.userName = a[2];
                backup.password = a[3];
                backup.keepCount = a.Length > 7 ? int.Parse(a[7]) : 0;
                backup.useChangeTracking = a.Length > 8 && a[8] == "cbt" || backup.keepCount > 0;
                backup.useLock = !(a.Length > 9 && a[9] == "nolock") || backup.useChangeTracking;
                backup.Run();
                ConsoleFileLogger.WriteLogLine(backup.GetStatus());
                break;
            case "replicate":
                // replicate url user password vm dest-url dest-user dest-password datastore folder
                ServiceContext destination = AppConfig.DestinationContext;
                destination.Connection.ServerUrl = a[5];
                destination.Connection.Username = a[6];
                destination.Connection.Password = a[7];
                destination.Connection.Connect();
                AppConfig.TargetContext = destination;
                ObjectSelection selection = new ObjectSelection();
                selection.rootObject = new ManagedObjectReference("Datacenter", "ha-datacenter");
                selection.rootName = VimObjectLocator.GetInventoryPathWith(selection.rootObject, ref destination);
                selection.parentObject = new ManagedObjectReference("Datastore", a[8]);
                selection.parentName = a[8];
                selection.childObject = new ManagedObjectReference("HostSystem", "ha-host");
                selection.traversalName = a[9];
                selection.propertyPath = HostAddress(a[5]);
                selection.selectSetName = a[6];
                selection.specName = a[7];
                BackupJob replication = new BackupJob(a[4], new List<string>());
                replication.HostAddress = HostAddress(a[1]);
                replication.UserName = a[2];
                replication.Password = a[3];
                replication.UseChangeTracking = true;
                replication.RunBackup(selection);
                ConsoleFileLogger.WriteLogLine(replication.GetLastStatus());
                break;
            case "restore":
                // restore url user password vm backup-folder datastore [folder]
                RestoreRequest request = new RestoreRequest();
                request.Datacenter = new ManagedObjectReference("Datacenter", "ha-datacenter");
                request.Host = new ManagedObjectReference("HostSystem", "ha-host");
                request.DatastoreRef = new ManagedObjectReference("Datastore", a[6]);
                request.DatastoreName = a[6];
                request.FolderName = a.Length > 7 ? a[7] : a[4];
                request.ServerName = HostAddress(a[1]);
                request.UserName = a[2];
                request.Password = a[3];
                new UraniumVMware.RestoreJob(a[4], a[5]).Restore(request);
                break;
            case "upload":
                // upload url user password backup-folder datastore-folder [variant] [extension] [zip]
                ItemList items = new ItemList();
                foreach (string file in Directory.GetFiles(a[4]))
                {
                    items.Items.Add(new StringPair(file, string.Empty));
                }
                UploadBatch.UploadProject(items, a.Length > 7 ? a[7] : "bak", a[5], a.Length > 6 ? a[6] : string.Empty, a.Length > 8 && a[8] == "zip");
                break;
            case "inventory":
                VmReporter inventory = new VmReporter();
                inventory.WriteHostHeader();
                inventory.WriteInventoryReport();
                break;
            case "datastores":
                new VmReporter().WriteDiskReport();
                break;
            case "poweroff":
                // poweroff url user password vm
                ServiceContext context = null;
                new VirtualMachine(a[4], VimObjectLocator.FindObjectByPath(a[4], ref context, true, false)).ShutdownGuestOrPowerOff();
                break;
        }
    }
}
