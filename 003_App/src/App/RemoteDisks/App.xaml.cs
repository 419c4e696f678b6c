using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Legacy;
using CommonLogic.Objects;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;

namespace App.RemoteDisks
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public sealed partial class LauncherApplication : Application
    {
        static Mutex mutex;

        String[] args;

        public static bool IsStartupComplete = false, StatusFlag = false;

        static String mutexKey = "UraniumGUI32392";

        public static int RetryCount = 0, popup_progress = 0;

        public static long LastEventTicks = 0;

        public static string LastReportText = String.Empty;

        public static String WorkingDirectory = FolderManager.LocalDirectory;

        public static bool IsMonitoring = true;

        public static object fileWatchLock = new object();

        public static long LastWriteTicks = 0;

        public static int ProcessedCount = 0, SkippedCount = 0;

        public static string LastMessage = String.Empty;

        public static bool IsFirstRun = true;

        public static String CurrentStatus = String.Empty;

        public static transferDetails TransferControl;

        private static System.Object writeToLock;

        private static void handleException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            Console.WriteLine("------------------------------------------------------------------------");
            Console.WriteLine("------------------------------------------------------------------------");
            Console.WriteLine("------------------------------------------------------------------------");
            Console.WriteLine("UNHANDLED EXCEPTION : " + ex.Message);
            Console.WriteLine("IsTerminating : {0}", e.IsTerminating);
            Console.WriteLine("------------------------------------------------------------------------");
            Console.WriteLine("------------------------------------------------------------------------");
            Console.WriteLine("------------------------------------------------------------------------");
            Logger.error("+#220 UNHANDLED EXCEPTION : " + ex.Message, ServiceEvent.DAEMON);
            ErrorReportWindow errorFeedback = new ErrorReportWindow();
            errorFeedback.ShowDialog();
            Environment.Exit(0);
        }

        private static void handleApplicationException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var ex = (Exception)e.ExceptionObject;
                Logger.alert("+ UNHANDLED EXCEPTION. OPENING BETA_TEST", ServiceEvent.DAEMON);
                Logger.error(ex, ServiceEvent.DAEMON);
                System.Console.WriteLine("Error while Transfering : " + Translator.GetTrad("TRANSFERING") + " : " + ex.Message);
                ErrorReportWindow errorFeedback = new ErrorReportWindow();
                errorFeedback.ShowDialog();
                Environment.Exit(0);
            }
            catch { }
        }

        private Boolean checkArgsApplication(string[] args)
        {
            object[] invokeArgs = new object[] { this, args };
            return (Boolean)MethodInvoker.xcc().tyg(MethodInvoker.xcd(), "d1kvdu7tb11rce", invokeArgs);
        }

        private void baseOnStartup(object sender, StartupEventArgs e)
        {
            try
            {
                Marshal.ThrowExceptionForHR(CommonLogic.Components.NativeMethods.CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, CommonLogic.Components.NativeMethods.RpcAuthnLevel.None, CommonLogic.Components.NativeMethods.RpcImpLevel.Impersonate, IntPtr.Zero, CommonLogic.Components.NativeMethods.EoAuthnCap.None, IntPtr.Zero));
            }
            catch (Exception ex2)
            {
                Logger.message("+#214 CoInitializeSecurity failed: 1 is already initialized : " + ex2.Message, ServiceEvent.DAEMON);
            }
            writeToLock = new object();
            AppDomain currentDomain = AppDomain.CurrentDomain;
            Boolean checkArgs = checkArgsApplication(e.Args);
            if (!checkArgs)
            {
                Console.WriteLine("No Action Set");
                System.Threading.Thread.Sleep(2000);
                Environment.Exit(0);
                return;
            }
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(handleApplicationException);
            FolderManager.Initialize();
            WorkingDirectory = FolderManager.LocalDirectory;
            Translator.setParameters(args[4], args[3]);
            Feedback.setUIDPath(args[2]);
            CommonLogic.Components.MachineInfo.fillMachineInfo();
            Bootstrapper.vtt();
            try
            {
                switch (args[0].ToUpper())
                {
                    case "DELETE":
                        if (!IsAdministrator())
                        {
                            RunAsAdmin admin = new CommonLogic.Components.RunAsAdmin();
                            admin.RestartAsAdministrator(e.Args[0]);
                            MessageBox.Show(Translator.GetTrad("RIGHTS_ERROR"));
                            Environment.Exit(1);
                            Current.Shutdown();
                        }
                        BackupWindow delWind = new BackupWindow(BackupWindow.OperationMode.Delete, String.Empty, String.Empty);
                        delWind.backupSetPath = args[6];
                        delWind.callingWindow = (IntPtr)Convert.ToInt32(args[5]);
                        CommonLogic.Legacy.UraniumConsole.SetWindowHandle(args[5]);
                        CommonLogic.Legacy.UraniumConsole.DisableWindow();
                        CommonLogic.Legacy.UraniumConsole.SetCenterWindow(delWind);
                        delWind.Show();
                        break;
                    case "BACKUP":
                        if (!IsAdministrator())
                        {
                            RunAsAdmin admin2 = new CommonLogic.Components.RunAsAdmin();
                            admin2.RestartAsAdministrator(e.Args[0]);
                            MessageBox.Show(Translator.GetTrad("RIGHTS_ERROR"));
                            Environment.Exit(1);
                            Current.Shutdown();
                        }

                        BackupWindow backupWindow = new BackupWindow(BackupWindow.OperationMode.Backup, args[6], args[7]);
                        backupWindow.backupSetPath = args[6];
                        backupWindow.callingWindow = (IntPtr)Convert.ToInt32(args[5]);

                        CommonLogic.Legacy.UraniumConsole.SetWindowHandle(args[5]);
                        CommonLogic.Legacy.UraniumConsole.DisableWindow();
                        CommonLogic.Legacy.UraniumConsole.SetCenterWindow(backupWindow);
                        backupWindow.Show();
                        break;
                    case "MOUNT":
                        if (!IsAdministrator() && args[7] == "true")
                        {
                            Console.WriteLine("Error: Need to be in Administrator mode to mount " + Translator.GetTrad("RIGHTS_ERROR"));
                            Environment.Exit(1);
                            Current.Shutdown();
                        }

                        new BackupWindow(BackupWindow.OperationMode.Mount, args[6], args[7]);
                        System.Threading.Thread.Sleep(2000);
                        Environment.Exit(0);
                        break;
                    case "LOGS":
                        if (!IsAdministrator())
                        {
                            RunAsAdmin admin3 = new CommonLogic.Components.RunAsAdmin();
                            admin3.RestartAsAdministrator(e.Args[0]);
                            MessageBox.Show(Translator.GetTrad("RIGHTS_ERROR"));
                            Environment.Exit(1);
                            Current.Shutdown();
                        }

                        ViewWindow loggerWindow1 = new ViewWindow();
                        CommonLogic.Legacy.UraniumConsole.SetWindowHandle(args[5]);
                        CommonLogic.Legacy.UraniumConsole.DisableWindow();
                        CommonLogic.Legacy.UraniumConsole.SetCenterWindow(loggerWindow1);
                        loggerWindow1.Show();
                        break;
                    default:
                        Console.WriteLine(Translator.GetTrad("ERR_NO_GUI"));
                        return;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                Thread.Sleep(2000);
                Environment.Exit(0);
            }
        }

        private void applicationExit(object sender, ExitEventArgs e)
        {
            CommonLogic.Legacy.UraniumConsole.EnableWindow();
        }

        private static void OnChanged(object sender, FileSystemEventArgs e)
        {
            bool gotLock = false;
            try
            {
                Monitor.Enter(fileWatchLock, ref gotLock);
                checkMoveFiles();
            }
            finally
            {
                if (gotLock)
                {
                    Monitor.Exit(fileWatchLock);
                }
            }
        }

        private static void checkMoveFiles()
        {
            bool pauseFirst = false;
            bool canceled = false;
            bool pauseSecond = false;
            String[] files = Directory.GetFiles(WorkingDirectory, "*.user");
            foreach (String file in files)
            {
                if (file.EndsWith("CANCELED.user"))
                {
                    canceled = true;
                }

                if (file.EndsWith("PAUSE1.user"))
                {
                    pauseFirst = true;
                }

                if (file.EndsWith("PAUSE2.user"))
                {
                    pauseSecond = true;
                }
            }

            if (canceled)
            {
                deleteFile("CANCELED.user");
                deleteFile("PAUSE1.user");
                deleteFile("PAUSE2.user");
                Console.WriteLine("Sending cancel");
                TransferControl.aborted = true;
                IsMonitoring = false;
            }

            if (pauseSecond)
            {
                if (pauseFirst)
                {
                    deleteFile("PAUSE1.user");
                    deleteFile("PAUSE2.user");
                    return;
                }
                deleteFile("PAUSE2.user");
                TransferControl.pause = true;
            }

            if (pauseFirst)
            {
                deleteFile("PAUSE1.user");
                TransferControl.pauseSemaphore.Release();
            }
        }

        private static void deleteFile(string fileName)
        {
            try
            {
                File.Delete(WorkingDirectory + "\\" + fileName);
            }
            catch (Exception)
            {
            }
        }

        public static bool IsAdministrator()
        {
            try
            {
                WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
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
    }
}
