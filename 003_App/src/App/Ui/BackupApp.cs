/*
 * Runs a backup tool whose mode is picked by the first command-line argument once
 * Application_Startup has prepared logging, translation and folders. The command-line backup mode
 * walks source files, uploads each one that should be written to a cloud container, and retries
 * locked files from a shadow copy. While it runs, a background thread prints a progress line each
 * second and polls marker files in localDirectory. Those files steer the run: "speedtest" aborts
 * it, "speedtest_recheck" pauses it and "speedtest_check" resumes it. The upload loop, the
 * progress thread and a file watcher callback share static counters and CurrentTransfer, guarded
 * by counterLock and refreshLock. Other modes list containers to a file or open windows and then
 * leave the process to the window or to Environment.Exit.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace App.Ui
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public sealed partial class BackupApp : Application
    {
        /// <summary>
        /// Set true by startCmdBackup before the progress thread starts and cleared when the loop
        /// ends; _mainthread keeps printing only while both this and IsRunning are true.
        /// </summary>
        public static bool TransferRunning = false;
        /// <summary>
        /// True while a shadow copy of a locked file is being made; during that time _mainthread
        /// sleeps two seconds per pass instead of printing progress or checking marker files.
        /// </summary>
        public static bool VssInProgress = false;
        /// <summary>
        /// Appended to a fixed prefix to form the named mutex that lets a second GUI-mode instance
        /// detect the first one.
        /// </summary>
        private static string backupMutex = "UO7gaqPAr96sUpQ5zgta35gCQy25I6DeTuVVpSE5";
        /// <summary>
        /// Kept in a static field so the named mutex handle stays open, and the name stays claimed,
        /// for the life of the process.
        /// </summary>
        private static Mutex guiMutex;
        /// <summary>
        /// Created in Application_Startup rather than here, so it is null until startup runs and
        /// any lock on it before then would throw. It guards writes to the counters and
        /// currentFileName; _mainthread reads them without taking it.
        /// </summary>
        private static object counterLock;
        /// <summary>
        /// Raised once for every file whose local info could be read, whether it was copied,
        /// skipped or failed; files whose local info failed are not counted.
        /// </summary>
        public static int processedCount = 0;
        /// <summary>
        /// copiedCount and copiedBytes grow only in the success branch, so they reflect uploaded
        /// files alone and appear in the final totals line.
        /// </summary>
        public static int copiedCount = 0;
        public static long copiedBytes = 0;
        public static string currentFileName = string.Empty;

        /// <summary>
        /// Assigned only for the "AWS" type in InitKaff and startCmdBackup; every upload, remote
        /// lookup and progress percentage goes through it.
        /// </summary>
        public static CommonLogic.AbstractClasses.CloudClass ActiveCloud;
        /// <summary>
        /// Read by position in Application_Startup after init returns true: index 0 picks the mode
        /// and indexes 1 to 10 carry per-mode values.
        /// </summary>
        private string[] argvals;
        /// <summary>
        /// Replaced by a fresh object for each file under refreshLock, carrying only the pause flag
        /// across; the progress thread and bandwidthError read its pause flag and semaphore.
        /// </summary>
        public static CommonLogic.Objects.transferDetails CurrentTransfer;

        /// <summary>
        /// Read at type initialization and read again after FolderManager.Initialize in
        /// Application_Startup. The marker files and InitKaff's container list live in this folder.
        /// </summary>
        public static string localDirectory = CommonLogic.Components.FolderManager.LocalDirectory;
        /// <summary>
        /// Cleared only by the abort branch of bandwidthError; the upload loop, the progress thread
        /// and the error counting all check it.
        /// </summary>
        public static Boolean IsRunning = true;
        /// <summary>
        /// Serializes the per-file replacement of CurrentTransfer against bandwidthError, which
        /// runs from both the progress thread and the watcher callback.
        /// </summary>
        public static object refreshLock = new object();
        /// <summary>
        /// Divisor for the progress percentage; when it is zero, the percentage text comes from a
        /// lookup instead.
        /// </summary>
        public static long currentFileSize = 0;
        /// <summary>
        /// The three batch fields collect results since the last NextElement report and are reset
        /// by _cleanertask after it prints them.
        /// </summary>
        public static int batchCopiedCount = 0;
        public static int batchErrorCount = 0;
        public static string batchLastError = String.Empty;
        /// <summary>
        /// Lets _cleanertask ignore its first call, when no element has been processed yet.
        /// </summary>
        public static Boolean firstReport = true;
        /// <summary>
        /// Copied from the container argument so _cleanertask can add it to each report line.
        /// </summary>
        public static string targetContainer = String.Empty;

        /// <summary>
        /// Hands this instance and the raw arguments to ReflectionBridge; a false result stops
        /// startup with a NOARGS message.
        /// </summary>
        private Boolean init(string[] a)
        {
            return (Boolean)ReflectionBridge.itk().thm(ReflectionBridge.itl(), String.Empty, new object[] { this, a });
        }

        /// <summary>
        /// Prints a framed message with the exception text to the console, logs the message, shows
        /// the crash window modally and exits with code 0.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            Console.WriteLine(StringLookup.yss(-884005130));
            Console.WriteLine("The current domain has thrown an unhandled exception");
            Console.WriteLine(StringLookup.yss(-884005312));
            Console.WriteLine("CAUGHT : " + ex.Message);
            Console.WriteLine("IsTerminating? {0}", e.IsTerminating);
            Console.WriteLine("Shutting Down");
            Console.WriteLine("Check the logs for more info");
            Console.WriteLine(StringLookup.yss(-884005130));
            
            CommonLogic.Components.Logger.error("[ERROR] the unhandled exception was: " + ex.Message, CommonLogic.Const.ServiceEvent.GUI, string.Empty);

            CrashReportWindow te = new CrashReportWindow();
            te.ShowDialog();
            Environment.Exit(0);
        }


        /// <summary>
        /// Subscribed in Application_Startup once init succeeds. It logs the whole exception rather
        /// than only its message, shows the crash window modally, then exits with code 0 whatever
        /// IsTerminating says.
        /// </summary>
        private static void CurrentDomain_UnhandledException_recover(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;

            CommonLogic.Components.Logger.alert("[RECOVERING]", CommonLogic.Const.ServiceEvent.GUI, String.Empty);            
            CommonLogic.Components.Logger.error(ex,CommonLogic.Const.ServiceEvent.GUI, String.Empty);

            Console.WriteLine("[ERROR] " + CommonLogic.Components.Translator.GetTrad("EXCEPTION_UNHANDLED") + " : " + ex.Message);

            CrashReportWindow te = new CrashReportWindow();
            te.ShowDialog();
            Environment.Exit(0);
        }

        /// <summary>
        /// Connects with the given credentials, writes every container name on its own line to a
        /// file in localDirectory, prints a message and ends the process; every path, success or
        /// failure, ends in Environment.Exit(0).
        /// </summary>
        private static void InitKaff(string type, string un, string pd)
        {
            // ToUpper makes the type match case-insensitive, so "aws" and "Aws" both pick the AWS
            // branch.
            switch (type.ToUpper())
            {
                case ("AWS"):
                    ActiveCloud = new LocalStorageCloud();
                    break;
                case ("AZURE"):
                    break;
                default:
                    // Unknown type: prints the translated message, waits two seconds and exits;
                    // the return after Exit is never reached.
                    Console.WriteLine(StringLookup.yss(-884004155) + CommonLogic.Components.Translator.GetTrad(StringLookup.yss(-884004112)));
                    Thread.Sleep(2000);
                    Environment.Exit(0);
                    return;
            }

            try
            {
                // Login and connect share one try, so a failure in either one gives the same
                // INVALID_CLOUD message.
                ActiveCloud.setLoginParameters(un, pd);
                ActiveCloud.connect();
            }
            catch (Exception)
            {
                Console.WriteLine(StringLookup.yss(-884004155) + CommonLogic.Components.Translator.GetTrad("INVALID_CLOUD"));
                Thread.Sleep(2000);
                Environment.Exit(0);
            }

            try
            {
                // StreamWriter(string) creates the file or overwrites an existing one, so each run
                // replaces the earlier list instead of appending to it.
                StreamWriter writer = new StreamWriter(Path.Combine(localDirectory, StringLookup.yss(-884004307)));
                foreach (string containerName in ActiveCloud.getContainers())
                {
                    writer.WriteLine(containerName);
                }
                writer.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(StringLookup.yss(-884004155) + ex.Message);
                Thread.Sleep(2000);
                Environment.Exit(0);
            }

            // Success also exits with code 0, so a caller cannot tell success from failure by exit
            // code alone.
            Console.WriteLine(StringLookup.yss(-884004264));
            Thread.Sleep(2000);
            Environment.Exit(0);
        }

        /// <summary>
        /// Called from Application_Startup with type=argvals[5], source=[7], un=[8], pd=[9],
        /// container=[10], vssMode=[1], overwriteMode=[6]. Every exit path ends the process.
        /// </summary>
        private static void startCmdBackup(string type, string source, string un, string pd, string container, string vssMode, string overwriteMode)
        {
            switch (type.ToUpper())
            {
                case ("AWS"):
                    ActiveCloud = new LocalStorageCloud();
                    break;
                case ("AZURE"):
                    break;
                default:
                    Console.WriteLine("[ERROR] " + CommonLogic.Components.Translator.GetTrad(StringLookup.yss(-884004112)));
                    Thread.Sleep(2000);
                    Environment.Exit(0);
                    return;
            }

            targetContainer = container;
            // The bridge holds the copy policy: ShouldWrite decides write or skip, ShouldVSS
            // allows shadow copies, and specialCopy picks the branch that decides from local
            // details only.
            CommonLogic.Components.UraniumBridge bridge = new CommonLogic.Components.UraniumBridge(@"-BCMP");
            bridge.SetVssFromNumber(vssMode);
            bridge.SetOverwriteFromNumber(overwriteMode);
            CommonLogic.Components.vssBackup vss = new CommonLogic.Components.vssBackup();
            // Set once any file has been read through a shadow copy, so that CleanShadowCopies
            // runs at the end or after a failure.
            bool shadowUsed = false;

            try
            {
                // Only credentials are set here; connect runs later inside the main try, so a
                // connection failure reaches the outer catch.
                ActiveCloud.setLoginParameters(un, pd);
            }
            catch (Exception)
            {
                Console.WriteLine("[ERROR] " + CommonLogic.Components.Translator.GetTrad("INVALID_CLOUD"));
                Thread.Sleep(2000);
                Environment.Exit(0);               
            }

            // Must be true before mainThread starts, otherwise the loop in _mainthread would end
            // on its first check.
            TransferRunning = true;
            // Deletes any leftover markers before the watcher starts; bandwidthError treats their
            // presence as commands, so a stale file would otherwise abort or pause the new run.
            _checkUploadSpeed("speedtest");
            _checkUploadSpeed("speedtest_check");
            _checkUploadSpeed("speedtest_recheck");
            // CurrentTransfer must exist before the watcher or the progress thread can read its
            // pause flag.
            CurrentTransfer = new CommonLogic.Objects.transferDetails();
            // Created events for speedtest* files call _speedtest, so a new marker is acted on at
            // once instead of waiting for the one-second poll in _mainthread.
            FileSystemWatcher w = new FileSystemWatcher
            {
                Path = localDirectory,
                Filter = "speedtest*",
                NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite | NotifyFilters.FileName,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            w.Created += new FileSystemEventHandler(_speedtest);

            // Created now but started only after connect succeeds and the first file name is
            // fetched.
            Thread mainThread = new Thread(_mainthread);

            batchCopiedCount = 0;
            batchErrorCount = 0;
            batchLastError = string.Empty;
            CommonLogic.Objects.FileDetails remoteInfo = new CommonLogic.Objects.FileDetails();
            bool pathResolved = false;
            CommonLogic.Objects.FileDetails fileInfo;

            Console.WriteLine("[INFO] Backup started, in progress..");
            try
            {
                // The cleaner enumerates the source; its NextElement event drives _cleanertask
                // reports, and elementErrors holds pairs for missing source entries, which are
                // printed as skipped.
                CommonLogic.Components.cleaner ex = new CommonLogic.Components.cleaner(source);
                ex.NextElement+=new CommonLogic.Components.cleaner.NextElementEventHandler(_cleanertask);
                string fileName = string.Empty;
                string remoteFile = string.Empty;
                pathResolved = false;

                foreach (CommonLogic.Objects.ClassessUtils.DoubleString fe in ex.elementErrors)
                {
                    Console.WriteLine(StringLookup.yss(-884003393) + fe.first + " not exists, skipped. " + fe.second + "," + targetContainer);
                }


                ActiveCloud.connect();
                // threadlessGetNext returns the next local path, or the PATHNOTFOUND constant when
                // the enumeration is done.
                fileName = ex.threadlessGetNext();

                fileInfo = new CommonLogic.Objects.FileDetails();
                fileInfo.loadFlag = false;
                remoteFile = string.Empty;

                // -1 marks the case where the file path does not contain the current scanning
                // root.
                int scanLocalRoot = -1;

                mainThread.Start();
                ActiveCloud.addContainer(container);

                // Ends when the enumeration is exhausted or when an abort marker has cleared
                // IsRunning.
                while (fileName != CommonLogic.Const.Commands.PATHNOTFOUND && IsRunning)
                    {
                        // Reset for each file; any text left in it after processing sends the file
                        // to the error tally instead of the copied or skipped tallies.
                        ActiveCloud.consoleError = string.Empty;
                        fileInfo = new CommonLogic.Objects.FileDetails();
                        fileInfo.loadFlag = false;
                        // The lock keeps bandwidthError from setting pause on the old object
                        // between the read and the swap, which would lose the request. Carrying
                        // the flag over keeps a pause asked for during the previous file.
                        lock (refreshLock)
                        {
                            bool pendingPause = CurrentTransfer.pause;
                            CurrentTransfer = new CommonLogic.Objects.transferDetails();
                            CurrentTransfer.pause = pendingPause;
                        }

                        fileInfo.getFileInfoError = String.Empty;

                        // When local info cannot be read, the file is only warned about with
                        // getFileInfoError and does not count toward processedCount.
                        if (fileInfo.getLocalFileInfo(fileName) == true)
                        {
                            lock (counterLock)
                            {
                                currentFileName = fileInfo.fileName;
                            }
                            
                            Console.WriteLine(getBandwidthHumanpartString(StringLookup.yss(-884003389), copiedCount.ToString(), copiedBytes.ToString(), currentFileName, StringLookup.yss(-884095763)));

                            bool write = false;
                            bool skip = false;

                            // Special copy decides from local details alone, passing null for the
                            // remote ones, with no remote lookup. pathResolved is set only in the
                            // other branch, so the remote path is worked out at the write step
                            // instead.
                            if (bridge.specialCopy)
                            {
                                if (bridge.ShouldWrite(fileInfo, null))
                                {
                                    write = true;
                                    skip = false;
                                }
                                else
                                {
                                    skip = true;
                                    write = false;
                                }
                            }
                            else
                            {
                                try
                                {
                                    // Finds the current root inside the file path; for example
                                    // "C:\data\a\b.txt" with root "C:\data" gives 0, and the
                                    // remote path is built relative to that root. A throw here,
                                    // such as a null root, logs it and moves to the next file.
                                    scanLocalRoot = fileName.IndexOf(ex.currentScanningElement);
                                }
                                catch (Exception e)
                                {
                                    fileName = ex.threadlessGetNext();
                                    CommonLogic.Components.Logger.error(StringLookup.yss(-884003341) + e.Message, CommonLogic.Const.ServiceEvent.GUI, string.Empty);
                                    continue;
                                }

                                if (scanLocalRoot != -1)
                                {
                                    remoteFile = ActiveCloud.generateRemotePath(container, fileName, ex.currentScanningElement);
                                }
                                else
                                {
                                    // A file outside the current root moves the root to the file's
                                    // parent folder; for example "D:\x\y.txt" makes the root
                                    // "D:\x". The file itself is not uploaded or counted.
                                    ex.currentScanningElement = Directory.GetParent(fileName).FullName;
                                    CommonLogic.Components.Logger.error(StringLookup.yss(-884003578) + fileName + StringLookup.yss(-884003490) + ex.currentScanningElement, CommonLogic.Const.ServiceEvent.GUI, string.Empty);
                                    fileName = ex.threadlessGetNext();
                                    continue;
                                }

                                pathResolved = true;

                                try
                                {
                                    // An existing remote file is compared through ShouldWrite with
                                    // its remote details; a missing one is always written.
                                    if (ActiveCloud.fileExists(remoteFile))
                                    {
                                        remoteInfo = ActiveCloud.getFileInfo(remoteFile);
                                        if (bridge.ShouldWrite(fileInfo, remoteInfo))
                                        {
                                            write = true;
                                            skip = false;
                                        }
                                        else
                                        {
                                            skip = true;
                                            write = false;
                                        }
                                    }
                                    else
                                    {
                                        write = true;
                                        skip = false;
                                    }
                                }
                                catch (Exception)
                                {
                                    // A failed remote lookup marks the file as skipped and sets
                                    // consoleError, so it lands in the error tally and is not
                                    // uploaded.
                                    write = false;
                                    skip = true;
                                    ActiveCloud.consoleError = "Error getting file info, assume write it. ";
                                }
                            }

                            if (write == true)
                            {
                                // In the special-copy branch the remote path has not been built
                                // yet, so the same root check as above runs here before uploading.
                                if (pathResolved == false)
                                {
                                    try
                                    {
                                        scanLocalRoot = fileName.IndexOf(ex.currentScanningElement);
                                    }
                                    catch (Exception e)
                                    {
                                        fileName = ex.threadlessGetNext();
                                        CommonLogic.Components.Logger.error(StringLookup.yss(-884003341) + e.Message, CommonLogic.Const.ServiceEvent.GUI, string.Empty);
                                        continue;
                                    }

                                    if (scanLocalRoot != -1)
                                    {
                                        remoteFile = ActiveCloud.generateRemotePath(container, fileName, ex.currentScanningElement);
                                    }
                                    else
                                    {
                                        ex.currentScanningElement = Directory.GetParent(fileName).FullName;
                                        fileName = ex.threadlessGetNext();
                                        CommonLogic.Components.Logger.error(StringLookup.yss(-884003462) + fileName + StringLookup.yss(-884003490) + ex.currentScanningElement, CommonLogic.Const.ServiceEvent.GUI, string.Empty);
                                        continue;
                                    }
                                }

                                // Upload reads these fields; while it runs, the progress thread
                                // reports ActiveCloud.currentFileByteDone against currentFileSize.
                                CurrentTransfer.details = fileInfo;
                                CurrentTransfer.type = ActiveCloud.getCloudServiceName();
                                CurrentTransfer.cloudIstance = ActiveCloud;
                                CurrentTransfer.fileName = fileInfo.fileName;
                                CurrentTransfer.remotePath = remoteFile;
                                CurrentTransfer.localPath = fileName;
                                CurrentTransfer.status = CommonLogic.Objects.transferDetails.currentStatus.NOT_STARTED;
                                CurrentTransfer.statusText = CommonLogic.Components.Translator.GetTrad("NOT_STARTED");
                                CurrentTransfer.byteTotal = fileInfo.size;
                                CurrentTransfer.timeStart = System.DateTime.Now;
                                CurrentTransfer.fileLenght = (long)fileInfo.fileSize;
                                CurrentTransfer.tranType = CommonLogic.Objects.transferDetails.transferType.UPLOAD;
                                // Builds a slash path from the account and the remote path, for
                                // example account "acct" and remote "bk\dir\f.txt" give
                                // "/acct/bk/dir/f.txt".
                                CurrentTransfer.AbsolutePath = @"/" + ActiveCloud.getAccount() + @"/" + CurrentTransfer.remotePath.Replace(@"\", @"/");
                                CurrentTransfer.container = container;
                                // Updated only for files being written, so a skipped file leaves
                                // the previous file's size as the progress divisor.
                                currentFileSize = fileInfo.fileSize;
                                try
                                {
                                    ActiveCloud.Upload(CurrentTransfer);
                                }
                                catch (IOException ex2)
                                {
                                    // The low 16 bits of the HRESULT hold the Win32 error code;
                                    // for example 0x80070020 & 0xFFFF = 32. Codes 32 and 33 are
                                    // the Win32 sharing-violation and lock-violation errors.
                                    int en = Marshal.GetHRForException(ex2) & ((1 << 16) - 1);
                                    if (en == 32 || en == 33) // locked file cases
                                    {
                                        // A shadow copy is tried only when the policy allows it
                                        // for this file; otherwise the file is skipped with the
                                        // bridge's translated vssError.
                                        if (bridge.ShouldVSS(CurrentTransfer.details) == true)
                                        {
                                            //vss backup case
                                            try
                                            {
                                                // Raised so the progress thread stops printing while
                                                // the snapshot is built, and lowered on both the
                                                // success and failure paths.
                                                VssInProgress = true;
                                                try
                                                {
                                                    // The first attempt passes false; if it throws, a
                                                    // message is printed and the copy is retried with
                                                    // true, and a second failure falls through to the
                                                    // ex3 handler.
                                                    CurrentTransfer.localPath = vss.CopyFileWithShadow(fileName, false, @"-BCMP");
                                                }
                                                catch (Exception)
                                                {
                                                    Console.WriteLine(StringLookup.yss(-884003680) + CommonLogic.Components.Translator.GetTrad(StringLookup.yss(-884003630)));
                                                    CurrentTransfer.localPath = vss.CopyFileWithShadow(fileName, true, @"-BCMP");
                                                }
                                                // The transfer now points at the shadow copy path,
                                                // and the upload is repeated from there.
                                                shadowUsed = true;
                                                VssInProgress = false;
                                                ActiveCloud.Upload(CurrentTransfer);
                                            }
                                            catch (Exception ex3)
                                            {
                                                VssInProgress = false;
                                                ActiveCloud.consoleError = "Uranium Messaggio errore: The file might be locked/used, VSS enabled with error " + CommonLogic.Components.Translator.GetTrad("RECHECK_USERNAME_PASSWORD_KEY") + " : " + ex3.Message;
                                            }
                                        }
                                        else
                                        {
                                            skip = true;
                                            ActiveCloud.consoleError = CommonLogic.Components.Translator.GetTrad(bridge.vssError);
                                        }

                                    }
                                    else if (IsRunning)
                                    {
                                        ActiveCloud.consoleError = CommonLogic.Components.Translator.GetTrad("RECHECK_USERNAME_PASSWORD_KEY") + " : " + ex2.Message;
                                        skip = true;
                                    }
                                }
                                catch (Exception ex3)
                                {
                                    ActiveCloud.consoleError = ex3.Message;
                                }

                            }

                            // Errors take priority over skips, and skips over copies; errors are
                            // counted only while IsRunning, so files cut short by an abort are not
                            // tallied as errors.
                            if (ActiveCloud.consoleError != String.Empty)
                            {
                                if (IsRunning)
                                {
                                    Console.WriteLine("[WARN] skipping " + fileInfo.fullPath + "," + ActiveCloud.consoleError);
                                    lock (counterLock)
                                    {
                                        processedCount++;
                                    }
                                    batchLastError = ActiveCloud.consoleError;
                                    batchErrorCount++;
                                }
                            }
                            else if (skip == true)
                            {
                                lock (counterLock)
                                {
                                    processedCount++;
                                }
                            }
                            else
                            {
                                // Copy counters change inside counterLock alongside
                                // processedCount, so the progress thread and the final totals see
                                // the two move together.
                                Console.WriteLine(getBandwidthHumanpartString(StringLookup.yss(-884003727), copiedCount.ToString(), copiedBytes.ToString(), currentFileName, StringLookup.yss(-884003737)));

                                lock (counterLock)
                                {
                                    processedCount++;
                                    if (write == true)
                                    {
                                        copiedBytes += fileInfo.fileSize;
                                        batchCopiedCount++;
                                        copiedCount++;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Console.WriteLine("[WARN] skipping " + fileInfo.fullPath + "," + fileInfo.getFileInfoError);
                        }

                        // A pause blocks the loop on the semaphore until bandwidthError releases
                        // it, either on a resume marker or on an abort.
                        if (CurrentTransfer.pause == true)
                        {
                            CurrentTransfer.pauseSemaphore.WaitOne();
                            CurrentTransfer.pause = false;
                        }

                        // After an abort the next file is not fetched, and the loop condition then
                        // ends the run.
                        if (IsRunning == true)
                        {
                            fileName = ex.threadlessGetNext();
                        }
                    }                
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ERROR] " + ex.Message);
                TransferRunning = false;
                if (shadowUsed)
                {
                    vss.CleanShadowCopies();
                }
                Thread.Sleep(2000);		
                Environment.Exit(0);
                return;
            }

            // Clearing TransferRunning stops the progress thread; the totals line then gives
            // processed files, copied files and copied bytes.
            TransferRunning = false;
            if (shadowUsed)
            {
                Console.WriteLine(StringLookup.yss(-884003680) + CommonLogic.Components.Translator.GetTrad(StringLookup.yss(-884002926)));
                vss.CleanShadowCopies();
            }

            Console.WriteLine("[INFO] Total backupped files: " + processedCount.ToString() + "," + copiedCount.ToString() + "," + copiedBytes.ToString());


            Thread.Sleep(2000);		
            Environment.Exit(0);
            
            }

        /// <summary>
        /// Handles the cleaner's NextElement event by reporting the element just finished: its
        /// file, OK or ERROR, the batch copy and error counts, and the container. It then resets
        /// the batch counters, so each line covers one element.
        /// </summary>
        private static void _cleanertask(CommonLogic.Components.reportNextElement nextelement)
        {
            if (firstReport)
            {
                firstReport = false;
                return;
            }
            string uploadResult = "UPLOAD OK";
            // The report shows an error if either the cleaner's own lastError or any file in the
            // batch failed.
            if (nextelement.lastError != String.Empty)
            {
                uploadResult = "UPLOAD ERROR: ";
            }
            if (batchLastError != String.Empty)
            {
                uploadResult = "UPLOAD ERROR: ";
            }
            // Falls back to the element name when the cleaner reports no last file.
            string fileComplete = (nextelement.lastFile != String.Empty) ? nextelement.lastFile : nextelement.currentElement;
            Console.WriteLine(StringLookup.yss(-884003393) + fileComplete + "," + uploadResult + "," + batchCopiedCount.ToString() + "," + batchErrorCount.ToString() + "," + targetContainer);

            batchCopiedCount = 0;
            batchErrorCount = 0;

            batchLastError = String.Empty;
        }

        /// <summary>
        /// Joins the parts with commas after an "[INFO] " prefix; for example
        /// "X","3","1024","a.txt","50" gives "[INFO] X,3,1024,a.txt,50".
        /// </summary>
        private static string getBandwidthHumanpartString(string form, string total, string size, string file, string perc)
        {
            return "[INFO] " + form + "," + total + "," + size + "," + file + "," + perc;
        }
        /// <summary>
        /// Runs on its own thread after a one-second delay. About once a second it prints a
        /// progress line and then checks the marker files under refreshLock, until the transfer
        /// ends or is aborted.
        /// </summary>
        private static void _mainthread()
        {
            Thread.Sleep(1000);
            while (TransferRunning && IsRunning)
            {
                if(VssInProgress==true){
                    Thread.Sleep(2000);
                }
                else
                {
                    if (CurrentTransfer.pause == true)
                    {
                        // While paused, the second field shows processedCount and the last field
                        // shows the raw byte count, where the normal line shows copiedCount and a
                        // percentage.
                        Console.WriteLine(getBandwidthHumanpartString("BANDWIDTH-PAUSED", processedCount.ToString(), copiedBytes.ToString(), currentFileName, ActiveCloud.currentFileByteDone.ToString()));
                    }
                    else
                    {
                        string percent = string.Empty;
                        
                        //getting partial bandwidth value
                        if (currentFileSize != 0)
                        {
                            // Long arithmetic keeps the multiply by 100 from overflowing; for
                            // example 2,500 bytes done of 10,000 gives "25".
                            percent = (ActiveCloud.currentFileByteDone * 100L / currentFileSize).ToString();
                        }
                        else
                        {
                            percent = StringLookup.yss(-884095763);
                        }
                        Console.WriteLine(getBandwidthHumanpartString("BANDWIDTH-norm", copiedCount.ToString(), copiedBytes.ToString(), currentFileName, percent));
                    }

                    bool bandmonitorLock = false;
                    try
                    {
                        // The ref flag becomes true only once the lock is taken, so the finally
                        // block exits only a lock it actually holds.
                        Monitor.Enter(refreshLock, ref bandmonitorLock);
                        bandwidthError();
                    }
                    finally
                    {
                        if (bandmonitorLock)
                        {
                            Monitor.Exit(refreshLock);
                        }
                    }

                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Called by the FileSystemWatcher on its own thread whenever a matching file is created;
        /// it takes the same lock as _mainthread so the two never run bandwidthError at once.
        /// </summary>
        private static void _speedtest(object source, FileSystemEventArgs e)
        {
            bool speedTestLock = false;
            try
            {
                Monitor.Enter(refreshLock, ref speedTestLock);
                bandwidthError();
                
            }
            finally
            {
                if (speedTestLock)
                {
                    Monitor.Exit(refreshLock);
                }
            }

        }
        /// <summary>
        /// Scans localDirectory once for the three markers, then acts on them. The abort branch
        /// does not return, so the pause and resume branches still run with the flags from that
        /// same scan. Each branch deletes the markers it consumes, so a marker acts only once.
        /// </summary>
        private static void bandwidthError()
        {
            bool haveSpeedTest = false;
            bool haveSpeedTestc = false;
            bool haveSpeedTestrc = false;
            string[] speedfiles = Directory.GetFiles(localDirectory, "speedtest*");
            foreach (string s in speedfiles)
            {
                if (s.EndsWith("speedtest"))
                {
                    haveSpeedTest = true;
                }
                if (s.EndsWith("speedtest_check"))
                {
                    haveSpeedTestc = true;
                }
                if (s.EndsWith("speedtest_recheck"))
                {
                    haveSpeedTestrc = true;
                }
            }
            // Abort: deletes every marker, flags the transfer as aborted, clears IsRunning, and
            // releases a waiting pause so the loop can wake up and exit.
            if (haveSpeedTest == true)
            {
                _checkUploadSpeed("speedtest");
                _checkUploadSpeed("speedtest_check");
                _checkUploadSpeed("speedtest_recheck");
                Console.WriteLine("[WARN] ABORT - File : any file");
                CurrentTransfer.aborted = true;
                IsRunning = false;
                if (CurrentTransfer.pause)
                {
                    CurrentTransfer.pauseSemaphore.Release();
                }
            }
            // Pause and resume together cancel out: both markers are deleted and nothing changes.
            // Pause alone sets the pause flag, which the loop honours after the current file.
            if (haveSpeedTestrc == true)
            {
                if (haveSpeedTestc == true)
                {
                    _checkUploadSpeed("speedtest_check");
                    _checkUploadSpeed("speedtest_recheck");
                    return;
                }
                _checkUploadSpeed("speedtest_recheck");
                CurrentTransfer.pause = true;
            }
            // Resume: deletes the marker and releases the semaphore that a paused loop is waiting
            // on.
            if (haveSpeedTestc == true)
            {
                _checkUploadSpeed("speedtest_check");
                CurrentTransfer.pauseSemaphore.Release();
            }
        }
        /// <summary>
        /// File.Delete does nothing for a missing file, and any other failure is swallowed, so
        /// callers can delete a marker whether it exists or not.
        /// </summary>
        private static void _checkUploadSpeed(string type)
        {
            try
            {
                File.Delete(localDirectory + @"\" + type);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns true only when the current token is in the Administrators role; under UAC a
        /// non-elevated token reports false, and any exception also gives false.
        /// </summary>
        public static bool IsRunningAsAdmin()
        {
            try
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Startup order matters: counterLock must exist before any lock on it, init must succeed
        /// before argvals is read, and FolderManager must be initialized before localDirectory is
        /// read again. The first argument then selects the mode.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            counterLock = new object();
        	AppDomain currentDomain = AppDomain.CurrentDomain;
                                        
            if (init(e.Args) == false)
            {
                Console.WriteLine("Internal error: NOARGS");
                Thread.Sleep(2000);		
                Environment.Exit(0);
                return;
            }

            currentDomain.UnhandledException += CurrentDomain_UnhandledException_recover;

            try
            {
                // A COM security setup failure is only logged, and startup goes on.
                Marshal.ThrowExceptionForHR(CommonLogic.Components.NativeMethods.CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero,
                  CommonLogic.Components.NativeMethods.RpcAuthnLevel.None, CommonLogic.Components.NativeMethods.RpcImpLevel.Impersonate, IntPtr.Zero, CommonLogic.Components.NativeMethods.EoAuthnCap.None, IntPtr.Zero));
            }
            catch (Exception ex)
            {
                CommonLogic.Components.Logger.message("[ERROR] UNABLE to set COM+ security" + ex.Message, CommonLogic.Const.ServiceEvent.GUI, String.Empty);
            }

            CommonLogic.Components.FolderManager.Initialize();

            // Read again because the field initializer ran before FolderManager.Initialize.
            localDirectory = CommonLogic.Components.FolderManager.LocalDirectory;
            CommonLogic.Components.Translator.setParameters(argvals[4], argvals[3]);

            CommonLogic.Components.Feedback.setUIDPath(argvals[2]);
            CommonLogic.Components.MachineInfo.fillMachineInfo();            

            StartupInitializer.gqx();

            try
		    {
                // Too few arguments throw IndexOutOfRangeException, and the catch below prints it
                // and exits.
                switch (argvals[0].ToUpper())
                {
                    case (@"-BCMP"):
                        CommonLogic.Components.Feedback.sendFeedback("main-action", "backup-command-line-mode");
		                startCmdBackup(argvals[5], argvals[7], argvals[8], argvals[9], argvals[10], argvals[1], argvals[6]);
		                return;
                    case (@"-BLCK"):
                        bool createdNew;
                        // The mutex is released at once when it is new, but the open handle keeps
                        // the name alive. A second GUI-mode launch gets createdNew false, brings
                        // the existing window to the front by its title, and exits.
                        guiMutex = new Mutex(true, "Muuuutex" + backupMutex, out createdNew);

                        if (createdNew == true)
                        {
                            guiMutex.ReleaseMutex();
                        }
                        if (createdNew == false)
                        {
                            IntPtr f = CommonLogic.Components.NativeMethods.FindWindow(null,"Uranium Backup - GUI Mode");
                            if (f != IntPtr.Zero)
                            {
                                CommonLogic.Components.NativeMethods.SetForegroundWindow(f);
                            }
                            Environment.Exit(0);
                            return;
                        }
                        
                        CommonLogic.Components.Feedback.sendFeedback("main-action", "create-new-backup");
                        CloudExplorerWindow explorer = new CloudExplorerWindow(argvals[1],false, argvals[2]);

                        // Credentials are passed only when argvals[7] is non-empty: user from [6],
                        // engine from [5], password from [7], and container from [8] when present.
                        if (argvals[7] != string.Empty)
                        {
                            explorer.Username = argvals[6];
                            explorer.CloudEngine = argvals[5];
                            if (argvals[7] != string.Empty)
                            {
                                explorer.Password = argvals[7];
                                if (argvals[8] != string.Empty)
                                {
                                    explorer.InitialContainer = argvals[8];
                                }
                            }
                        }
                        explorer.Show();
                        return;
                    case (@"-KFNB"):
                        CommonLogic.Components.Feedback.sendFeedback("main-action", "kaffeine-backup");
                        InitKaff(argvals[5], argvals[6], argvals[7]);
                        return;
                    case (@"-TASK"):
                        // Without elevation the process relaunches as administrator with the first
                        // argument, shows a message and exits with code 1; Shutdown is never
                        // reached.
                        if(IsRunningAsAdmin()==false){
                            new CommonLogic.Components.RunAsAdmin().RestartAsAdministrator(e.Args[0]);
                            System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("ADMIN_PRIVILEGES_REQUIRED"));
                            Environment.Exit(1);
                            Application.Current.Shutdown();
                        }

                        Uranium.Net.Forms.HyperV.RemoteBackupWindow task = new Uranium.Net.Forms.HyperV.RemoteBackupWindow(Uranium.Net.Forms.HyperV.RemoteBackupWindow.BackupMode.TASK, argvals[6], argvals[7]);
                        task.backupSetPath = argvals[6];
                        // argvals[5] must parse as a 32-bit integer window handle; a format error
                        // throws and ends the process through the catch below.
                        task.callingWindow = (IntPtr)Convert.ToInt32(argvals[5]);

                        // Disables the calling window while this one is open; Application_Exit
                        // enables it again.
                        CommonLogic.Legacy.UraniumConsole.SetWindowHandle(argvals[5]);
                        CommonLogic.Legacy.UraniumConsole.DisableWindow();
                        CommonLogic.Legacy.UraniumConsole.SetCenterWindow(task);
                        task.Show();
                        return;
                    case (@"-VSSE"):
                        if (IsRunningAsAdmin() == false)
                        {
                            new CommonLogic.Components.RunAsAdmin().RestartAsAdministrator(e.Args[0]);
                            System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("ADMIN_PRIVILEGES_REQUIRED"));
                            Environment.Exit(1);
                            Application.Current.Shutdown();
                        }

                        // The override marker in argvals[7] changes only the feedback label, not
                        // the window that opens.
                        if (argvals[7] == CommonLogic.Const.Commands.STYPEVSSBROWSER)
                        {
                            CommonLogic.Components.Feedback.sendFeedback(StringLookup.yss(-884004062), "vss-enable-override");
                        }
                        else
                        {
                            CommonLogic.Components.Feedback.sendFeedback(StringLookup.yss(-884004062), "vss-enable");
                        }

                        Uranium.Net.Forms.HyperV.RemoteBackupWindow backupWindow = new Uranium.Net.Forms.HyperV.RemoteBackupWindow(Uranium.Net.Forms.HyperV.RemoteBackupWindow.BackupMode.VSS, string.Empty, string.Empty);
                        backupWindow.backupSetPath = argvals[6];
                        backupWindow.callingWindow = (IntPtr)Convert.ToInt32(argvals[5]);

                        CommonLogic.Legacy.UraniumConsole.SetWindowHandle(argvals[5]);

                        CommonLogic.Legacy.UraniumConsole.DisableWindow();
                            
                        CommonLogic.Legacy.UraniumConsole.SetCenterWindow(backupWindow);

                        backupWindow.Show();
                        return;
                    case (@"-VSSD"):
                        // Elevation is needed here only for the browser type, and this mode prints
                        // a message instead of relaunching.
                        if (IsRunningAsAdmin() == false && argvals[7] == CommonLogic.Const.Commands.STYPEVSSBROWSER)
                        {
                            Console.WriteLine(StringLookup.yss(-884003984) + CommonLogic.Components.Translator.GetTrad("ADMIN_PRIVILEGES_REQUIRED"));
                            Environment.Exit(1);
                            Application.Current.Shutdown();
                        }

                        if (argvals[7] == CommonLogic.Const.Commands.STYPEVSSBROWSER)
                        {
                            CommonLogic.Components.Feedback.sendFeedback(StringLookup.yss(-884004062), "vss-disable-browser");
                        }
                        else
                        {
                            CommonLogic.Components.Feedback.sendFeedback(StringLookup.yss(-884004062), "vss-disable");
                        }

                        // The window is constructed with the disable mode but never shown; the
                        // process then waits two seconds and exits with code 0.
                        new Uranium.Net.Forms.HyperV.RemoteBackupWindow(Uranium.Net.Forms.HyperV.RemoteBackupWindow.BackupMode.VSSDISABLE, argvals[6], argvals[7]);

                        Thread.Sleep(2000);
                        System.Environment.Exit(0);
                        return;
                    case (@"-VSSR"):
                        if (IsRunningAsAdmin() == false)
                        {
                            new CommonLogic.Components.RunAsAdmin().RestartAsAdministrator(e.Args[0]);
                            System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("ADMIN_PRIVILEGES_REQUIRED"));
                            Environment.Exit(1);
                            Application.Current.Shutdown();
                        }

                        Uranium.Net.Forms.HyperV.RemoteRestoreWindow restorebrowser = new Uranium.Net.Forms.HyperV.RemoteRestoreWindow();

                        CommonLogic.Legacy.UraniumConsole.SetWindowHandle(argvals[5]);
                        CommonLogic.Legacy.UraniumConsole.DisableWindow();
                        CommonLogic.Legacy.UraniumConsole.SetCenterWindow(restorebrowser);
                        restorebrowser.Show();
                        return;
                    default:
                        // An unrecognised mode prints a translated message and returns without
                        // calling Environment.Exit.
                        Console.WriteLine(CommonLogic.Components.Translator.GetTrad("Uranium Messaggio errore: COMMAND NOT RECOGNIZED"));
                        return;
                }
            }
            catch (Exception ex)
		    {
                Console.WriteLine(ex.Message);
                Thread.Sleep(2000);
                Environment.Exit(0);
            }
                       
        }

        /// <summary>
        /// Enables again the caller window that the -TASK, -VSSE and -VSSR modes disabled at
        /// startup.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            CommonLogic.Legacy.UraniumConsole.EnableWindow();
        }
    }
}
