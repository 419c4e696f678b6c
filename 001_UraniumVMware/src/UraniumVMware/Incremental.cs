namespace UraniumVMware
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using CommonLogic.Components;
   using CommonLogic.Const;
   using Virtualization.ESXi;

   /// <exclude/>
   public sealed class Incremental
   {
      public string DestinationRoot;
      public string VmName;
      public ThinDiskInfo[] Disks;
      public List<string> ChangedPaths;
      public string LastBackupPath;
      public bool NeedsFullBackup;
      public int MinimumValidBackups;
      public DateTime BackupTimestamp;

      /// <exclude/>
      public Incremental()
      {
         DestinationRoot = string.Empty;
         VmName = string.Empty;
         Disks = null;
         ChangedPaths = new List<string>();
         LastBackupPath = string.Empty;
         NeedsFullBackup = true;
         MinimumValidBackups = 0;
         BackupTimestamp = DateTime.MinValue;
      }

      /// <exclude/>
      public string RunBackup()
      {
         long lastTimeStamp = 0;
         long newestTimeStamp = 0;
         List<IncrementalData> incrementalData;
         List<Disk> diskArray;
         IncrementalData lastIncData;
         int count = 0;
         bool foundIncorrect = false;

         try
         {
            if (!System.IO.Directory.Exists(DestinationRoot + "/" + VmName))
               return foundIncorrect.ToString();

            string[] vmSubs = System.IO.Directory.GetDirectories(DestinationRoot + "/" + VmName);

            if (vmSubs.Length <= 0)
               return foundIncorrect.ToString();

            string vmSub = vmSubs[0];

            foreach (string sub in vmSubs)
            {
               try
               {
                  BackupJournal dir = BackupReader.OpenBackup(sub, true);
                  if(dir.GetTimestamp() > newestTimeStamp)
                  {
                     newestTimeStamp = dir.GetTimestamp();
                     vmSub = sub;
                  }
               }
               catch (Exception)
               {
                  ConsoleFileLogger.WriteLogLine("De directory op pad " + "201" + " is niet toegankelijk : " + sub);
                  foundIncorrect = true;
                  break;
               }
            }

            if (foundIncorrect)
               return foundIncorrect.ToString();

            string[] vmBackups = System.IO.Directory.GetDirectories(vmSub);

            Logger.message("Valid backups", ServiceEvent.None, string.Empty);
            
            if (vmBackups.Length > 0)
            {
               incrementalData = new List<IncrementalData>();

               foreach (string vmBackup in vmBackups)
               {
                  string diskOldChangeId = string.Empty;
                  string diskChangeId = string.Empty;

                  try
                  {
                     lastTimeStamp = BackupReader.OpenBackup(vmBackup, true).GetTimestamp();

                     bool isValid = true;
                     diskArray = new List<Disk>();
                     diskOldChangeId = string.Empty;
                     diskChangeId = string.Empty;

                     foreach (ThinDiskInfo thinDisk in Disks)
                     {
                        string strTestPath = System.IO.Path.Combine(vmBackup, thinDisk.diskName) + "-ctk.vmdk";
                        if (strTestPath.ToUpperInvariant().EndsWith(".VMDK"))
                        {
                           strTestPath = strTestPath.Substring(0, strTestPath.Length - 4) + "-ctk.json";
                           if (System.IO.File.Exists(strTestPath) && System.IO.File.Exists(strTestPath + ".save"))
                           {
                              BackupConfiguration diskConfig = new BackupConfiguration();
                              try
                              {
                                 diskConfig.ReadSaveFile(strTestPath + ".save");
                                 diskChangeId = diskConfig.changeId;
                                 diskOldChangeId = diskConfig.oldChangeId;
                              }
                              catch (Exception)
                              {
                                 isValid = false;
                                 break;
                              }
                           }
                           else
                           {
                              diskChangeId = "no_backup_date";
                              diskOldChangeId = "no_backup_date";
                           }
                        }
                        diskArray.Add(new Disk(thinDisk.fileName, diskChangeId, diskOldChangeId));
                     }

                     if (isValid)
                     {
                        incrementalData.Add(new IncrementalData(lastTimeStamp, diskArray, true, vmBackup));
                     }
                     else
                     {
                        incrementalData.Add(new IncrementalData(lastTimeStamp, diskArray, false, vmBackup));
                     }
                  }
                  catch (Exception)
                  {
                     incrementalData.Add(new IncrementalData(lastTimeStamp, null, false, vmBackup));
                  }
               }

               incrementalData = incrementalData.OrderBy(a => a.backupDate).ToList();

               count = 0;
               lastIncData = null;
               

               bool chainBroken = false;
               List<string> lastChangeIds = new List<string>();
               List<string> wrongChanges = new List<string>();
               ChangedPaths = new List<string>();

               foreach (IncrementalData backup in incrementalData)
               {
                  if (lastIncData == null)
                  {
                     if(backup.valid)
                     {
                        lastIncData = backup;
                        count = 1;
                        foreach (Disk disk in backup.disks)
                        {
                           lastChangeIds.Add(disk.changeId);
                        }
                        continue;
                     }
                     else
                     {
                        chainBroken = true;
                     }
                  }

                  if(backup.disks == null)
                  {
                     chainBroken = true;
                  }
                  else
                  {
                     wrongChanges = new List<string>();
                     foreach (Disk backupDisk in backup.disks)
                     {
                        wrongChanges.Add(backupDisk.oldChangeId);
                     }
                     if(StringHelper.CompareLists(wrongChanges, lastChangeIds))
                     {
                        lastChangeIds = new List<string>();

                        foreach (Disk backupDisk in backup.disks)
                        {
                           lastChangeIds.Add(backupDisk.changeId);
                        }
                     }
                     else
                     {
                        chainBroken = true;
                     }
                  }

                  if(chainBroken)
                  {
                     ChangedPaths.Add(backup.path);
                  }
                  else
                  {
                     if(backup.valid)
                     {
                        lastIncData = backup;
                        count += 1;
                     }
                     else
                     {
                        chainBroken = true;
                     }
                  }
               }

               if(lastIncData == null || incrementalData.Count == 0)
               {
                  try
                  {
                     BackupJournal lastBackupDate = BackupReader.OpenBackup(vmSub, true);
                     foreach (ThinDiskInfo thinDisk in Disks)
                     {
                        if (lastIncData != null && !(System.IO.File.Exists(System.IO.Path.Combine(lastIncData.path, thinDisk.diskName) + "-ctk.vmdk")))
                        {
                           thinDisk.oldChangeId = "no_backup_date";
                        }
                        else
                        {
                           ThinDiskInfo diskInfo = thinDisk;
                           string strThinPath = System.IO.Path.Combine(vmSub, thinDisk.fileName);

                           if(!BackupReader.RefreshDiskChangeId(ref diskInfo, strThinPath, lastBackupDate))
                           {
                              ConsoleFileLogger.WriteLogLine("De directory op pad " + "201" + " is niet toegankelijk : " + vmSub);
                              CommonLogic.Components.Logger.alert("Fail to configure new BackupVm, check CBT or ESXi Path" + vmSub, ServiceEvent.None, string.Empty);
                              foundIncorrect = true;
                              break;
                           }
                        }
                     }

                     LastBackupPath = System.IO.Path.Combine(vmSub, this.BackupTimestamp.ToString("yyyyMMdd"));
                     NeedsFullBackup = false;
                  }
                  catch (Exception)
                  {
                     ConsoleFileLogger.WriteLogLine("De directory op pad " + "201" + " is niet toegankelijk : " + vmSub);
                     CommonLogic.Components.Logger.alert("Fail to configure new BackupVm, check CBT or ESXi Path" + vmSub, ServiceEvent.None, string.Empty);
                     foundIncorrect = true;
                  }

                  return foundIncorrect.ToString();
               }
               
               if(count < MinimumValidBackups)
               {
                  // continue the chain from the last valid backup
                  try
                  {
                     BackupJournal lastBackupDate = BackupReader.OpenBackup(vmSub, true);
                     foreach (ThinDiskInfo thinDisk in Disks)
                     {
                        if (!(System.IO.File.Exists(System.IO.Path.Combine(lastIncData.path, thinDisk.diskName) + "-ctk.vmdk")))
                        {
                           thinDisk.oldChangeId = "no_backup_date";
                        }
                        else
                        {
                           ThinDiskInfo diskInfo = thinDisk;
                           string strThinPath = System.IO.Path.Combine(lastIncData.path, thinDisk.fileName);

                           if (!(BackupReader.RefreshDiskChangeId(ref diskInfo, strThinPath, lastBackupDate)))
                           {
                              ConsoleFileLogger.WriteLogLine("De directory op pad " + "201" + " is niet toegankelijk : " + vmSub);
                              CommonLogic.Components.Logger.alert("Fail to configure new BackupVm, check CBT or ESXi Path" + vmSub, ServiceEvent.None, string.Empty);
                              foundIncorrect = true;
                              break;
                           }
                        }
                     }
                  }
                  catch (Exception)
                  {
                     ConsoleFileLogger.WriteLogLine("De directory op pad " + "201" + " is niet toegankelijk : " + vmSub);
                     CommonLogic.Components.Logger.alert("Fail to configure new BackupVm, check CBT or ESXi Path" + vmSub, ServiceEvent.None, string.Empty);
                     foundIncorrect = true;
                  }
                  LastBackupPath = System.IO.Path.Combine(vmSub, this.BackupTimestamp.ToString("yyyyMMdd"));
                  NeedsFullBackup = false;
               }
            }
            else
            {
               try
               {
                  BackupJournal lastBackupDate = BackupReader.OpenBackup(vmSub, true);

                  foreach (ThinDiskInfo thinDisk in Disks)
                  {
                     string strThinPath = System.IO.Path.Combine(vmSub, thinDisk.fileName);
                     if(!(System.IO.File.Exists(System.IO.Path.Combine(vmSub, thinDisk.diskName) + "-ctk.vmdk")))
                     {
                        thinDisk.oldChangeId = "no_backup_date";
                     }
                     else
                     {
                        ThinDiskInfo diskInfo = thinDisk;
                        if(!(BackupReader.RefreshDiskChangeId(ref diskInfo, strThinPath, lastBackupDate)))
                        {
                           ConsoleFileLogger.WriteLogLine("De directory op pad " + "201" + " is niet toegankelijk : " + vmSub);
                           CommonLogic.Components.Logger.alert("Fail to configure new BackupVm, check CBT or ESXi Path" + vmSub, ServiceEvent.None, string.Empty);
                           foundIncorrect = true;
                           break;
                        }
                     }
                  }
               }
               catch (Exception)
               {
                  ConsoleFileLogger.WriteLogLine("De directory op pad " + "201" + " is niet toegankelijk : " + vmSub);
                  CommonLogic.Components.Logger.alert("Fail to configure new BackupVm, check CBT or ESXi Path" + vmSub, ServiceEvent.None, string.Empty);
                  foundIncorrect = true;
               }
               if(!foundIncorrect)
               {
                  LastBackupPath = System.IO.Path.Combine(vmSub, this.BackupTimestamp.ToString("yyyyMMdd"));
                  NeedsFullBackup = false;
               }
            }
         }
         catch (Exception ex)
         {
            throw new VimException((int)AbortSettings.BackupErrorCode.XmlNotFound, ex.Message);
         }
         return foundIncorrect.ToString();
      }
   }
}
