/*
 * Starts the WPF application from its command-line arguments and routes it into one mode: a
 * console copy to a cloud provider, a container listing, a cloud explorer window, or backup and
 * restore windows that may need administrator rights. App_Startup checks the argument count per
 * command with isMeaningfull, sets up folders, translation and feedback, and then switches on the
 * first argument. In copy mode a loop runs on the startup thread, progressPolling prints progress
 * on a second thread, and a file watcher reacts to control files named stop, syncMode and
 * syncPause in the local directory. These parts share static fields guarded by fileLock and
 * statusLock. Results and errors are printed as semicolon-separated console lines, and most paths
 * end the process through Environment.Exit.
 */
using System;
using System.Windows;
using System.Threading;
using System.Windows.Controls;
using CommonLogic.Components;
using CommonLogic.Objects;
using CommonLogic.Const;
using System.IO;
using CommonLogic.AbstractClasses;
using CommonLogic.Legacy;
using System.Security.Principal;

namespace HyperVRestore
{
    public sealed partial class StartupApplication : System.Windows.Application
    {
        /// <summary>
        /// Set only in the send branch, where it is used to find out whether another process
        /// already created a mutex with the same name.
        /// </summary>
        static Mutex m_instance;
        /// <summary>
        /// Filled by isMeaningfull, and App_Startup reads its positions afterwards, so
        /// isMeaningfull has to run before any args[...] access.
        /// </summary>
        string[] args;
        /// <summary>
        /// Guards ErrorCount and currentFileName in copy. It is created at the start of
        /// App_Startup, so it is null until startup runs.
        /// </summary>
        private static object statusLock;
        /// <summary>
        /// Set by ls or copy from the cloud argument; progressPolling reads currentFileByteDone
        /// from it while an upload runs.
        /// </summary>
        public static CloudClass ActiveCloud;
        /// <summary>
        /// Transfer record for the element being uploaded. copy replaces it for each element under
        /// fileLock, while nextControlExecution sets its pause and aborted flags from other
        /// threads.
        /// </summary>
        public static transferDetails operationDetails;

        /// <summary>
        /// True while copy's loop runs; progressPolling keeps printing only while this and copyMode
        /// are both true.
        /// </summary>
        public static bool TransferRunning = false;
        /// <summary>
        /// Raised around shadow copying so that progressPolling prints nothing and only sleeps in
        /// two-second steps until the copy is done.
        /// </summary>
        public static bool isThreadInterruptionNeeded = false;
        private static String GUID = "3489bb44-f6f3-4610-8f9e-ad49cbfb72cd";
        /// <summary>
        /// Incremented in each of copy's three outcome branches, the successful one included, so it
        /// counts processed elements and is printed as the first total at the end.
        /// </summary>
        public static int ErrorCount = 0;
        public static int transferedFiles = 0;
        public static long transferedBytes = 0;
        public static String currentFileName = "";
        /// <summary>
        /// Set when the type initializes and set again after FolderManager.Initialize. Control
        /// files, the "containers" list and the watcher all use this directory.
        /// </summary>
        public static String localAbsolutePath = FolderManager.LocalDirectory;
        /// <summary>
        /// Cleared when a stop file is seen. copy's loop and progressPolling both end on it, and
        /// the loop stops fetching further elements.
        /// </summary>
        public static bool copyMode = true;
        /// <summary>
        /// Makes the per-element replacement of operationDetails in copy exclusive with
        /// nextControlExecution, which runs from both the progress thread and watcher events.
        /// </summary>
        public static object fileLock = new object();
        /// <summary>
        /// Size of the file being uploaded. progressPolling divides by it, and a zero value prints
        /// "--" instead of a percentage.
        /// </summary>
        public static Int64 fileLenght = 0;
        /// <summary>
        /// nextIterations, ElementErrorCount and LastError are per-element counters for the summary
        /// line printed by nextDir, which resets all three after printing.
        /// </summary>
        public static Int32 nextIterations = 0;
        public static Int32 ElementErrorCount = 0;
        public static String LastError = string.Empty;
        /// <summary>
        /// Lets nextDir ignore its first callback, which has no previous element to report.
        /// </summary>
        public static bool nextFirstOfList = true;
        /// <summary>
        /// Container name appended to each summary line written by nextDir.
        /// </summary>
        public static String transferredFilesContainer = string.Empty;

        //Exceptions
        private static void UnhandledException_AppDomain_Console(object sender, UnhandledExceptionEventArgs ehandler)
        {
            // Prints the exception to the console, logs it, shows the crash window modally, and
            // ends the process with exit code 0 once that window closes.
            Exception exceptionobject = (Exception)ehandler.ExceptionObject;
            Console.WriteLine("");
            Console.WriteLine("Unhanlded Exception:");
            Console.WriteLine("Exception info:");
            Console.WriteLine("Message: " + exceptionobject.Message);
            Console.WriteLine("Is the runtime terminating? {0}", ehandler.IsTerminating);
            Console.WriteLine("Sender type: ");
            Console.WriteLine("Sender value: ");
            Console.WriteLine("");
            Logger.error("Unhanlded Exception:" +  exceptionobject.Message);
            App.Ui.CrashReportWindow crashReport = new App.Ui.CrashReportWindow();
            crashReport.ShowDialog();
            Environment.Exit(0);
        }
        private static void UnhandledException_AppDomain_GUI(object sender, UnhandledExceptionEventArgs ehandler)
        {
            // Registered in App_Startup only after the arguments pass validation. It logs the full
            // exception, shows the crash window modally and then exits with code 0.
            Exception exceptionobject = (Exception)ehandler.ExceptionObject;
            Logger.alert("GUI abnormal termination");
            Logger.error(exceptionobject);
            Console.WriteLine("Unhanlded Exception:" + Translator.GetTrad("_uProblem") + ";" + exceptionobject.Message);
            App.Ui.CrashReportWindow crashReport = new App.Ui.CrashReportWindow();
            crashReport.ShowDialog();
            Environment.Exit(0);
        }

        /// <summary>
        /// The first argument is compared upper-cased, and the required count depends on it: 14 for
        /// send, 11 for copy, 10 or 12 for admin and copyconsole, 9 for restore or ls, and 6 for
        /// msg. It also stores the array for later use.
        /// </summary>
        private bool isMeaningfull(String[] args)
        {
            this.args = args;
            if (args.Length == 14 && args[0].ToUpper() == Constants.command_send)
                return true;
            else if (args.Length == 11 && args[0].ToUpper() == Constants.command_copy)
                return true;
            else if ((args.Length == 10 || args.Length == 12) && (args[0].ToUpper() == Constants.command_admin || args[0].ToUpper() == Constants.command_copyconsole))
                return true;
            else if (args.Length == 9 && (args[0].ToUpper() == Constants.command_restore || args[0].ToUpper() == Constants.command_ls) || args.Length == 5)
                return true;
            else if (args.Length == 6 && (args[0].ToUpper() == Constants.command_msg))
                return true;
            else 
                return false;
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Created before the switch so that copy can lock it.
            statusLock = new object();
            AppDomain CurrentDomain = AppDomain.CurrentDomain;
            bool meaningfull = isMeaningfull(e.Args);
            // On rejected arguments the process prints a message, waits two seconds so it can be
            // read, and exits with code 0 without opening a window.
            if (meaningfull==false)
            {
                Console.WriteLine("Invalid Arguments!");

                Thread.Sleep(2000);
                Environment.Exit(0);
                return;
            }
            // Hooked only after validation, so a failure before this point has no crash window.
            CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledException_AppDomain_GUI);

            FolderManager.Initialize();
            localAbsolutePath = FolderManager.LocalDirectory;
            // Every accepted argument form has at least five entries, so positions 2 to 4 read
            // here always exist.
            Translator.setParameters(args[4], args[3]);

            Feedback.setUIDPath(args[2]);
            MachineInfo.fillMachineInfo();

            try
            {
                switch (args[0].ToUpper())
                {
                    case Constants.command_copy:
                        Feedback.sendFeedback("_uK", "_uConsole");
                        // Argument positions map as follows: args[5] cloud, args[7] path, args[8]
                        // user, args[9] password, args[10] container, args[1] VSS mode, args[6]
                        // overwrite mode.
                        copy(args[5], args[7], args[8], args[9], args[10], args[1], args[6]);
                        break;
                    case Constants.command_send:
                        bool createdNew;
                        // createdNew is false when a mutex with this name already exists. In that
                        // case the existing window, found by its title, is brought forward and
                        // this process exits. When this call creates it, ownership is released at
                        // once, but the object stays referenced in the static field.
                        m_instance = new Mutex(true, "Uranium" + GUID, out createdNew);

                        if (createdNew)
                        {
                            m_instance.ReleaseMutex();
                        }

                        if (!createdNew)
                        {
                            IntPtr wHwnd = NativeMethods.FindWindow(null, "Uranium++ Pro");
                            if (wHwnd != IntPtr.Zero)
                            {
                                NativeMethods.SetForegroundWindow(wHwnd);
                            }
                            Environment.Exit(0);
                            return;
                        }
                        
                        Feedback.sendFeedback("_uK", "_uSoftware");
                        // Credentials and engine name are applied only when args[7] is non-empty,
                        // and the saved container only when args[8] is also non-empty.
                        CloudExplorerWindow wind = new CloudExplorerWindow(args[1], false, args[2]);
                        if (args[7] != string.Empty)
                        {
                            wind.Username = args[6];
                            wind.CloudEngineName = args[5];
                            if (args[7] != string.Empty)
                            {
                                wind.Password = args[7];
                                if (args[8] != string.Empty)
                                {
                                    wind.savedContainer = args[8];
                                }
                            }
                        }
                        wind.Show();
                        break;
                    case Constants.command_ls:
                        Feedback.sendFeedback("_uK", "_uCopyConsole");
                        ls(args[5], args[6], args[7]);
                        break;
                    case Constants.command_admin:
                        // Without administrator rights the process asks RunAsAdmin to relaunch
                        // with the first argument, tells the user, and exits with code 1.
                        if (!IsAdministrator())
                        {
                            RunAsAdmin ras = new RunAsAdmin();
                            ras.RestartAsAdministrator(e.Args[0]);
                            MessageBox.Show(Translator.GetTrad("_uResetAdmin"));

                            System.Environment.Exit(1);
                            Application.Current.Shutdown();
                        }
                        // args[7] only selects which feedback event is sent; the window opens in
                        // both cases.
                        if (args[7] == "-restore")
                            Feedback.sendFeedback("_uK", "_uPDF");
                        else
                            Feedback.sendFeedback("_uK", "_uADM");
                        BackupWindow wind2 = new BackupWindow(BackupWindow.BackupOperation.NewBackupSet, string.Empty, string.Empty);
                        wind2.backupSetPath = args[6];
                        // args[5] is parsed as a 32-bit window handle of the calling window. The
                        // console helper disables that window and centres this one over it, and
                        // Application_Exit enables it again. A non-numeric value throws and ends
                        // in the catch at the end of App_Startup.
                        wind2.callingWindow = (IntPtr)Convert.ToInt32(args[5]);
                        UraniumConsole.SetWindowHandle(args[5]);
                        UraniumConsole.DisableWindow();
                        UraniumConsole.SetCenterWindow(wind2);
                        wind2.Show();
                        break;
                    case Constants.command_restore:
                        if (!IsAdministrator())
                        {
                            RunAsAdmin ras = new RunAsAdmin();
                            ras.RestartAsAdministrator(e.Args[0]);
                            MessageBox.Show(Translator.GetTrad("_uResetAdmin"));

                            System.Environment.Exit(1);
                            Application.Current.Shutdown();
                        }

                        // Opens an existing set for editing, with args[6] as its path and args[7]
                        // as its second parameter.
                        BackupWindow wind3 = new BackupWindow(BackupWindow.BackupOperation.EditBackupSet, args[6], args[7]);
                        wind3.backupSetPath = args[6];
                        wind3.callingWindow = (IntPtr)Convert.ToInt32(args[5]);
                        UraniumConsole.SetWindowHandle(args[5]);
                        UraniumConsole.DisableWindow();
                        UraniumConsole.SetCenterWindow(wind3);
                        wind3.Show();
                        break;
                    case Constants.command_copyconsole:
                            // Here only restore requires administrator rights, and instead of
                            // relaunching the process prints a console message and exits with code
                            // 1.
                            if (!IsAdministrator() && args[7]=="-restore")
                            {
                                Console.WriteLine("No admin credentials - Exit; " + Translator.GetTrad("_uResetAdmin"));
                                Environment.Exit(1);
                                Application.Current.Shutdown();
                            }

                        if (args[7] == "-restore")
                            Feedback.sendFeedback("_uK", "_uPDFShadow");
                        else
                            Feedback.sendFeedback("_uK", "_uADMShadow");
                        
                            // Constructing the window is the only step before the two-second wait
                            // and exit; the window is never shown.
                            new BackupWindow(BackupWindow.BackupOperation.RunBackup, args[6], args[7]);

                            // wait 2s
                            Thread.Sleep(2000);

                            Environment.Exit(0);
                        break;
                    case Constants.command_msg:
                        if (!IsAdministrator())
                        {
                            RunAsAdmin ras = new RunAsAdmin();
                            ras.RestartAsAdministrator(e.Args[0]);
                            MessageBox.Show(Translator.GetTrad("_uResetAdmin"));

                            System.Environment.Exit(1);
                            Application.Current.Shutdown();
                        }
                        // The msg mode needs administrator rights and shows the restore window
                        // over the calling window handle in args[5].
                        RestoreWindow wind5 = new RestoreWindow();
                        UraniumConsole.SetWindowHandle(args[5]);
                        UraniumConsole.DisableWindow();
                        UraniumConsole.SetCenterWindow(wind5);
                        wind5.Show();
                        break;
                    default:
                        // Reached only by five-argument lines whose first argument matches no
                        // case.
                        Console.WriteLine(Translator.GetTrad("TODO"));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a branch is printed, and the process exits with code 0 after
                // two seconds.
                Console.WriteLine(ex.Message);
                Thread.Sleep(2000);
                Environment.Exit(0);
            }
        }

        private static void ls(string cloud, string user, string password)
        {
           
            // The cloud name is compared upper-cased against the constants. An unknown name prints
            // an "exClNoS" line and exits before any login.
            switch (cloud.ToUpper())
            {
                case Constants.CLOUD_AZURE:
                    ActiveCloud = new LocalCloudProvider();
                    break;
                case Constants.CLOUD_LOCAL:
                    break;
               
                default:
                    Console.WriteLine("exClNoS" + Translator.GetTrad("_uNotSupport"));
                    Thread.Sleep(2000);
                    Environment.Exit(0);
                    return;
            }

            try
            {
                // A login or connection failure prints an "exClNoS" line and exits with code 0.
                ActiveCloud.setLoginParameters(user, password);
                ActiveCloud.connect();
            }
            catch (Exception)
            {
                Console.WriteLine("exClNoS" + Translator.GetTrad("_uClientBad"));
                Thread.Sleep(2000);
                Environment.Exit(0);
            }

            try
            {
                // Writes one container name per line into "containers" in the local directory,
                // replacing any earlier file. The caller gets "_uOK" only when this succeeds.
                System.IO.StreamWriter file = new System.IO.StreamWriter(System.IO.Path.Combine(localAbsolutePath, "containers"));
                foreach (String c in ActiveCloud.getContainers())
                {
                    file.WriteLine(c);
                }

                file.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("exClNoS" + e.Message);
                Thread.Sleep(2000);
                Environment.Exit(0);
            }

            Console.WriteLine("_uOK");
            Thread.Sleep(2000);
            Environment.Exit(0);
        }

        private static void  copy(string cloud, string filepath, string user, string password, string container, string vssMode, string overwriteMode)
        {
            // The cloud name is validated the same way as in ls before any transfer state is
            // touched.
            switch (cloud.ToUpper())
            {
                case Constants.CLOUD_AZURE:
                    ActiveCloud = new LocalCloudProvider();
                    break;
                case Constants.CLOUD_LOCAL:
                    break;
               
                default:
                    Console.WriteLine("exClNoS" + Translator.GetTrad("_uNotSupport"));
                    Thread.Sleep(2000);
                    Environment.Exit(0);
                    return;
            }
            
            // Kept for the summary lines that nextDir writes.
            transferredFilesContainer = container;
            UraniumBridge bridgeCLI = new UraniumBridge(Constants.command_copy);  // CLI
            // The numeric strings configure the bridge, whose ShouldWrite and ShouldVSS decide
            // later whether each file is uploaded or shadow-copied.
            bridgeCLI.SetVssFromNumber(vssMode);
            bridgeCLI.SetOverwriteFromNumber(overwriteMode);
            vssBackup shadowServices = new vssBackup();
            bool shadowUsed = false;

            try
            {
                // Only the credentials are set here; connect runs inside the main try after the
                // scan warnings are printed.
                ActiveCloud.setLoginParameters(user, password);
            }
            catch (Exception)
            {
                Console.WriteLine("exClNoS" + Translator.GetTrad("_uClientBad"));
                Thread.Sleep(2000);
                Environment.Exit(0);
            }
            TransferRunning = true; //start treading
            // Leftover control files are removed before the watcher starts, otherwise a stale stop
            // file would end the copy at the first check.
            deleteAgent("stop");
            deleteAgent("syncMode");
            deleteAgent("syncPause");

            System.IO.FileSystemWatcher m_Watcher = new System.IO.FileSystemWatcher();

            m_Watcher.Path = localAbsolutePath;
            m_Watcher.Filter = "*";

            // The watcher raises Created events for the top directory only, and its handler runs
            // on another thread, which is why fileLock is needed.
            m_Watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            m_Watcher.IncludeSubdirectories = false;
            // Created before events are enabled, so nextControlExecution always finds a record to
            // flag.
            operationDetails = new transferDetails();
            m_Watcher.EnableRaisingEvents = true;
            m_Watcher.Created += new FileSystemEventHandler(ControlChanged);

            // The thread is built here but started only after connecting and fetching the first
            // element.
            Thread ProgressbarThread = new Thread(progressPolling);

            nextIterations = 0;
            ElementErrorCount = 0;
            LastError = string.Empty;
            Boolean beta = false;

            FileDetails fileDetails = new FileDetails();
            FileDetails cloudElem = new FileDetails();


            bool writeFile = false;
            bool skip = false;

            // Printed before scanning to tell the caller that the arguments and login setup
            // passed.
            Console.WriteLine("_uOK");
            try
            {
                // cleaner yields paths one by one through threadlessGetNext until the
                // "..::ENDLIST::.." sentinel. nextDir receives its NextElement callbacks, and its
                // elementErrors are printed first as Warning lines.
                cleaner call = new cleaner(filepath);
                call.NextElement += new cleaner.NextElementEventHandler(nextDir);
                string current=string.Empty;
                string remotePath = string.Empty;
                beta = false;
                foreach (CommonLogic.Objects.ClassessUtils.DoubleString e in call.elementErrors)
                {
                    Console.WriteLine(@"Warning " + e.first + @";" + e.second+";"+container);
                }

                ActiveCloud.connect();
                current = call.threadlessGetNext();

                fileDetails.loadFlag = false;
                remotePath = string.Empty;

                int lastIndex = -1;

                ProgressbarThread.Start();
                // The target container is added before the first upload.
                ActiveCloud.addContainer(container);
                // The loop ends at the sentinel, or when a stop file clears copyMode.
                while (current != "..::ENDLIST::.." && copyMode)
                {
                    // consoleError is reset for each element; any value left after the upload step
                    // sends the element to the error branch below.
                    ActiveCloud.consoleError = string.Empty;
                    fileDetails = new FileDetails();
                    fileDetails.loadFlag = false;
                    // Only the pause flag moves to the new record. A pause requested by the
                    // control handler between elements therefore survives the swap, and the lock
                    // keeps the handler from writing to a record that is being replaced.
                    lock (fileLock)
                    {
                        bool pendingPause = operationDetails.pause;
                        operationDetails = new transferDetails();
                        operationDetails.pause = pendingPause;
                    }
                    fileDetails.getFileInfoError = string.Empty;

                    // When local file info cannot be read, the element is only reported as skipped
                    // with getFileInfoError, and no counter changes.
                    if (fileDetails.getLocalFileInfo(current))
                    {

                        lock (statusLock)
                        {
                            currentFileName = fileDetails.fileName;
                        }
                        Console.WriteLine(composeProgress("calculating", transferedFiles.ToString(), transferedBytes.ToString(), currentFileName,"--"));
                        // Special copy decides from the local details alone, with no cloud
                        // details, so no remote path has been built yet.
                        if (bridgeCLI.specialCopy)
                        { //copy special
                            if (bridgeCLI.ShouldWrite(fileDetails, null))
                            {
                                writeFile = true;
                                skip = false;
                            }
                            else
                            {
                                skip = true;
                                writeFile = false;
                            }
                        }
                        else
                        {
                            try
                            {
                                // IndexOf throws when currentScanningElement is null. The element
                                // is then dropped and the next one fetched.
                                lastIndex = current.IndexOf(call.currentScanningElement);
                            }
                            catch (Exception ex)
                            { //no remotePath is set yet, only lock
                                current = call.threadlessGetNext();
                                Logger.error("No remote path to set the lock:" + ex.Message);
                                continue;
                            }
                            // The remote path is built only when the path contains the current
                            // scanning element. Example: "C:\data\a.txt" against "C:\other" gives
                            // -1, the scanning element becomes "C:\data", and a.txt is skipped.
                            if (lastIndex != -1)
                                remotePath = ActiveCloud.generateRemotePath(container, current, call.currentScanningElement);
                            else
                            { // fatal ex
                                call.currentScanningElement = Directory.GetParent(current).FullName; //to render the Repo a Directory
                                Logger.error("No remote path to set the lock" + current + ";" + call.currentScanningElement);
                                current = call.threadlessGetNext();
                                continue;
                            }

                            beta = true;
                            try
                            {

                                // An existing remote file is compared with the local one by the
                                // bridge, while a missing one is always written. Any exception
                                // marks the element as skipped with the "eirrIntStruct" code.
                                if (ActiveCloud.fileExists(remotePath))
                                {
                                    cloudElem = ActiveCloud.getFileInfo(remotePath);

                                    if (bridgeCLI.ShouldWrite(fileDetails, cloudElem))
                                    {
                                        writeFile = true;
                                        skip = false;
                                    }
                                    else
                                    {
                                        skip = true;
                                        writeFile = false;
                                    }
                                }
                                else
                                {
                                    writeFile = true;
                                    skip = false;
                                }
                            }
                            catch (Exception)
                            {
                                writeFile = false;
                                skip = true;
                                ActiveCloud.consoleError = "eirrIntStruct";
                            }
                        }
                        if (writeFile)
                        {
                            // beta being false means this iteration has no remote path yet, so it
                            // is derived here with the same rules as above.
                            if (!beta)
                            {
                                try
                                {
                                    lastIndex = current.IndexOf(call.currentScanningElement);
                                }
                                catch (Exception ex)
                                { //no remotePath is set yet, only lock
                                    current = call.threadlessGetNext();
                                    Logger.error("No remote path to set the lock:" + ex.Message);
                                    continue;
                                }
                                if (lastIndex != -1)
                                    remotePath = ActiveCloud.generateRemotePath(container, current, call.currentScanningElement);
                                else
                                { // fatal ex
                                    call.currentScanningElement = Directory.GetParent(current).FullName; //to render the Repo a Directory
                                    current = call.threadlessGetNext();
                                    Logger.error("Data Structure alert; No remote path to set the lock" + current + ";" + call.currentScanningElement);

                                    continue;
                                }
                            }
                            
                            // Fills the transfer record before uploading. AbsolutePath joins the
                            // account and the remote path with forward slashes, so account "acc"
                            // and remote "dir\f.txt" give "/acc/dir/f.txt".
                            operationDetails.details = fileDetails;
                            operationDetails.type = ActiveCloud.getCloudServiceName();
                            operationDetails.cloudIstance = ActiveCloud;

                            operationDetails.fileName = fileDetails.fileName;
                            operationDetails.remotePath = remotePath;
                            operationDetails.localPath = current;
                            operationDetails.status = transferDetails.currentStatus.running;
                            operationDetails.statusText = Translator.GetTrad("_uTfer");
                            operationDetails.byteTotal = fileDetails.size;
                            operationDetails.timeStart = DateTime.Now;
                            operationDetails.fileLenght = fileDetails.fileSize;
                            operationDetails.tranType = transferDetails.transferType.upload;
                            operationDetails.AbsolutePath = "/" + ActiveCloud.getAccount() + "/" + operationDetails.remotePath.Replace('\\', '/');
                            operationDetails.container = container;
                            // Copied to the static field so that progressPolling can compute a
                            // percentage.
                            fileLenght = fileDetails.fileSize;
                            try
                            {
                                ActiveCloud.Upload(operationDetails);
                            }
                            catch (IOException io)
                            {
                                // The low 16 bits of the HRESULT hold the error code, and 32 or 33
                                // are the codes the inline comment treats as a locked file.
                                int Result = System.Runtime.InteropServices.Marshal.GetHRForException(io) & 0xFFFF;
                                if (Result == 32 || Result == 33)//File is locking
                                {
                                    // When the bridge allows it, progress output is suspended, the
                                    // file is copied from a shadow copy (the first call with
                                    // false, and on failure again with true), localPath is
                                    // switched to that copy and the upload retried. shadowUsed
                                    // makes sure shadow copies are cleaned at the end.
                                    if (bridgeCLI.ShouldVSS(operationDetails.details))
                                    {
                                        try
                                        {
                                            isThreadInterruptionNeeded = true;
                                            try
                                            {
                                                operationDetails.localPath = shadowServices.CopyFileWithShadow(current, false, Constants.command_copy);
                                            }
                                            catch (Exception)
                                            {
                                                Console.WriteLine(@"Alert no optional writer:" + Translator.GetTrad("execFeedbk"));
                                                operationDetails.localPath = shadowServices.CopyFileWithShadow(current, true, Constants.command_copy);
                                            }
                                            shadowUsed = true;
                                            isThreadInterruptionNeeded = false;
                                            ActiveCloud.Upload(operationDetails);
                                        }
                                        catch (Exception ex)
                                        {
                                            isThreadInterruptionNeeded = false;
                                            // A failed shadow attempt sets a "VSSfatal" message,
                                            // so the element lands in the error branch.
                                            ActiveCloud.consoleError = "VSSfatal" + Translator.GetTrad("vssErr") + ";" + ex.Message;

                                        }
                                    }
                                    else
                                    {
                                        // When shadow copying is not allowed, the bridge's
                                        // vssError text is recorded and the element is skipped.
                                        skip = true;
                                        ActiveCloud.consoleError = Translator.GetTrad(bridgeCLI.vssError);
                                    }
                                }
                                else if(copyMode)
                                {
                                    // Other IO errors are recorded only while copying is still
                                    // active; after a stop they leave consoleError empty.
                                    ActiveCloud.consoleError = Translator.GetTrad("vssErr") + ";" + io.Message;
                                    skip = true;
                                }
                            }
                            catch (Exception e)
                            {
                                ActiveCloud.consoleError = e.Message;
                            }
                        }

                        // The error branch prints a Skipping line and counts the element, but only
                        // before a stop.
                        if ((ActiveCloud.consoleError != string.Empty))
                        { //this error are only local element read

                            if (copyMode)
                            {
                                Console.WriteLine(@"Skipping.." + fileDetails.fullPath + ";" + ActiveCloud.consoleError);
                                lock (statusLock) { ErrorCount++; }
                                LastError = ActiveCloud.consoleError;
                                ElementErrorCount++;
                            }
                        }
                        else if (skip)
                        {
                            // A skip without a message counts only toward ErrorCount.
                            lock (statusLock) { ErrorCount++; }
                        }
                        else
                        {
                            // On success the totals grow under statusLock, and only when a write
                            // happened. For example, two 100-byte uploads leave transferedFiles at
                            // 2 and transferedBytes at 200.
                            Console.WriteLine(composeProgress("m_ship", transferedFiles.ToString(), transferedBytes.ToString(), currentFileName, "The end!"));
                            lock (statusLock)
                            {
                                ErrorCount++;
                                if (writeFile)
                                {
                                    transferedBytes += fileDetails.fileSize;
                                    nextIterations++;
                                    transferedFiles++;
                                }
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine(@"Skipping.." + fileDetails.fullPath + ";" + fileDetails.getFileInfoError);
                    }

                    // A pending pause blocks the loop on the semaphore until nextControlExecution
                    // releases it through syncMode or stop; the flag is then cleared.
                    if (operationDetails.pause)
                    {
                        operationDetails.pauseSemaphore.WaitOne();
                        operationDetails.pause = false;
                    }
                  
                    // After a stop no further element is fetched, and the loop condition ends the
                    // loop.
                    if (copyMode)
                        current = call.threadlessGetNext(); // Loop controller
                }
        }
        catch (Exception e)
        {
            // Any exception escaping the loop ends the run: the progress thread is told to stop,
            // shadow copies are cleaned if used, and the process exits with code 0.
            Console.WriteLine("_uK" + e.Message);
            TransferRunning = false;

            if (shadowUsed)
            {
                shadowServices.CleanShadowCopies();
            }
            Thread.Sleep(2000);
            Environment.Exit(0);
            return;
        }

            // Clearing TransferRunning lets progressPolling finish before the final totals line
            // "ErrorCount;transferedFiles;transferedBytes" is printed.
            TransferRunning = false;
            if (shadowUsed)
            {
                Console.WriteLine(@"Alert no optional writer:" + Translator.GetTrad("Copy process terminated .. clean Vss if needed"));
                shadowServices.CleanShadowCopies();
            }

            Console.WriteLine(@"Copying completed: OK tot." + ErrorCount + ";" + transferedFiles + ";" + transferedBytes);
            Thread.Sleep(2000);
            Environment.Exit(0);
        }
        /// <summary>
        /// Called by the scanner when it moves to a new element. It reports the previous element
        /// with its counters and resets them, and the status becomes "vssErr" if either the scanner
        /// or copy recorded an error.
        /// </summary>
        private static void nextDir(reportNextElement element) //cleaning thread call backs
        {
            if (nextFirstOfList)
            {
                nextFirstOfList = false;
                return;
            }
            string status = "_uOK";
            if (element.lastError != string.Empty)
                status = "vssErr";
            if (LastError != string.Empty)
                status = "vssErr";
            // The scanner's last file is preferred, and its current element is used when no last
            // file is set.
            string elementName = element.lastFile != string.Empty ? element.lastFile : element.currentElement;
            Console.WriteLine(@"Warning " + elementName + ";" + status + ";" + nextIterations + ";" + ElementErrorCount + ";" + transferredFilesContainer);

            nextIterations = 0;
            ElementErrorCount = 0;
            LastError = string.Empty;
        }

        private static string composeProgress(string msg, string iterations, string rebytes, string file,string done)
        {
            // Semicolon-joined progress line. ("Transfer;", "3", "4096", "a.txt", "25") gives
            // "Slave op Transfer;;3;4096;a.txt;25", with a doubled separator because the message
            // carries its own.
            return "Slave op " + msg + ";" + iterations + ";" + rebytes + ";" + file + ";" + done;
        }
        /// <summary>
        /// After a one-second start delay, it prints a progress line every second and runs
        /// nextControlExecution under fileLock, so control files are also checked when no watcher
        /// event fires.
        /// </summary>
        private static void progressPolling()
        {
            Thread.Sleep(1000);
            string ff;
            long tmp;
            while (TransferRunning && copyMode)
            { 
                if(isThreadInterruptionNeeded)
                    Thread.Sleep(2000);
                else
                {
                    if (operationDetails.pause)
                    {
                        // While paused, the count position shows ErrorCount and the last field
                        // shows raw bytes done instead of a percentage.
                        Console.WriteLine(composeProgress("Paused ...", ErrorCount.ToString(), transferedBytes.ToString(), currentFileName, ActiveCloud.currentFileByteDone.ToString()));

                    }
                    else
                    {
                        ff = string.Empty;
                        if (fileLenght != 0)
                        {
                            // Uses integer percentage arithmetic: 512 bytes done of 2048 gives 25.
                            tmp = (ActiveCloud.currentFileByteDone * 100 / fileLenght);
                            ff = tmp.ToString();
                        }
                        else ff = "--";
                        Console.WriteLine(composeProgress("Transfer;", transferedFiles.ToString(), transferedBytes.ToString(), currentFileName, ff));

                    }
                    
                    bool lockTaken = false;
                    try
                    {
                        // The lock is released in finally only if Monitor.Enter actually took it.
                        Monitor.Enter(fileLock, ref lockTaken);

                        nextControlExecution();
                    }
                    finally
                    {
                        // Ensure that the lock is released.
                        if (lockTaken)
                        {
                            Monitor.Exit(fileLock);
                        }
                    }

                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Watcher callback for newly created files; it runs the same control check under the same
        /// lock as the progress thread.
        /// </summary>
        private static void ControlChanged(object source, FileSystemEventArgs e)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(fileLock, ref lockTaken);
                nextControlExecution();
            }
            finally
            {
                // Ensure that the lock is released.
                if (lockTaken)
                {
                    Monitor.Exit(fileLock);
                }
            }
        }

        /// <summary>
        /// Scans every file in the local directory. Matching uses EndsWith, so a name such as
        /// "mystop" also counts as stop.
        /// </summary>
        private static void nextControlExecution()
        {
            Boolean stop = false;
            Boolean sync = false;
            Boolean pause = false;
            string[] fn = Directory.GetFiles(localAbsolutePath, "*");
            foreach (String f in fn)
            {
                if (f.EndsWith("stop"))
                {
                    stop = true;
                }
                if (f.EndsWith("syncMode"))
                {
                    sync = true;
                }
                if (f.EndsWith("syncPause"))
                {
                    pause = true;
                }
            }
            // A stop deletes all control files, marks the record aborted and clears copyMode. It
            // also releases a paused loop so the loop can see the stop and end.
            if (stop)
            {
                deleteAgent("stop");
                deleteAgent("syncMode");
                deleteAgent("syncPause");

                Console.WriteLine("Stopping..");
                operationDetails.aborted = true;
                copyMode = false;
                if (operationDetails.pause)
                {
                    operationDetails.pauseSemaphore.Release();
                }
            }
            
            // When pause and sync are present together, both files are deleted and nothing
            // changes. A pause alone sets the flag, and the loop blocks after the current element.
            if (pause)
            {
                if (sync)
                {
                    deleteAgent("syncMode");
                    deleteAgent("syncPause");
                    return;
                }
                deleteAgent("syncPause");
                operationDetails.pause = true;
            }

            // A sync file on its own resumes the loop by releasing the pause semaphore.
            if (sync)
            {
                deleteAgent("syncMode");
                operationDetails.pauseSemaphore.Release();
            }
        }

        static void deleteAgent(String filename)
        {
            try
            {
                // Errors are ignored so that a missing or locked control file never interrupts the
                // caller; the path is joined with a backslash.
                File.Delete(localAbsolutePath + "\\" + filename);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reports whether the current Windows identity is in the built-in Administrators role; any
        /// exception yields false.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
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

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Re-enables the calling window that the admin, restore and msg branches disabled.
            UraniumConsole.EnableWindow();
        }
    }
}
