/*
 * Runs a WPF application whose startup handler checks a license, prepares folders, translation and
 * machine info, then maps the upper-cased first element of `arguments` to one of seven actions: a
 * console upload run, the single-instance main window, a container listing, three backup windows
 * that need administrator rights, or an offline restore. The upload run takes local paths from a
 * `cleaner` and decides per file whether to write it, comparing with the remote copy when there is
 * one. It uploads through the static `cloudService` and falls back to a shadow copy when the file
 * is locked. A second thread prints progress every second and, together with a FileSystemWatcher,
 * reads command files in `localDirectory` to pause, resume or abort. Both threads share static
 * counters guarded by `counterLock` and transfer state guarded by `pauseLock`, and most console
 * paths end with a two-second sleep and Environment.Exit.
 */
using CommonLogic;
using CommonLogic.AbstractClasses;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Legacy;
using CommonLogic.Objects;
using CommonLogic.Objects.ClassessUtils;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;

namespace App.Reporting
{
  /// <summary>
  /// Logica di interazione per App.xaml
  /// </summary>
  public sealed partial class UploaderApplication
  {
    /// <summary>
    /// Named mutex used by the main-window action to detect another instance; kept in a static
    /// field so the named object stays open for the life of the process.
    /// </summary>
    private static Mutex instanceMutex;

    /// <summary>
    /// Set true before the upload loop and false after it; ReportProgress keeps looping only while
    /// this and keepRunning are both true.
    /// </summary>
    public static bool uploadInProgress = false;

    /// <summary>
    /// True while a locked file is being copied from a shadow copy; ReportProgress prints nothing
    /// during that time and sleeps two seconds per check instead.
    /// </summary>
    public static bool shadowCopyInProgress = false;

    public UploaderApplication()
    {
    }

    /// <summary>
    /// Prefix of the mutex name used by the single-instance check.
    /// </summary>
    private static string applicationName = (StringTable.afot(1499646155));

    /// <summary>
    /// Positional arguments read by the startup handler: index 0 selects the action, indexes 3 and
    /// 4 go to Translator, index 2 is the UID path, and the remaining indexes carry the parameters
    /// of the chosen action.
    /// </summary>
    private string[] arguments;

    /// <summary>
    /// Created in ApplicationStartup before any action runs, because UploadFiles locks on it while
    /// updating the counters and currentFileName.
    /// </summary>
    private static object counterLock;

    /// <summary>
    /// Counts files whose info loaded and that ended as uploaded, skipped by the write rule, or
    /// failed while keepRunning was true; shown while paused and in the final summary.
    /// </summary>
    public static int processedFiles = 0;

    /// <summary>
    /// Grows only for a file uploaded with no consoleError and no RedundancyError.
    /// </summary>
    public static int uploadedFiles = 0;

    /// <summary>
    /// Sum of fileSize over uploaded files; a long, so totals past about 2 GB still fit.
    /// </summary>
    public static long uploadedBytes = 0;

    public static string currentFileName = string.Empty;

    /// <summary>
    /// Set by ListContainers or UploadFiles from the service argument; ReportProgress also reads
    /// currentFileByteDone from it for the percentage.
    /// </summary>
    public static CloudClass cloudService;

    /// <summary>
    /// Replaced for every file in the upload loop, keeping only the pause flag; ProcessCommandFiles
    /// sets its pause and aborted flags and releases its pauseSemaphore.
    /// </summary>
    public static transferDetails currentTransfer;

    /// <summary>
    /// Read when the type is initialized and read again in ApplicationStartup after
    /// FolderManager.Initialize.
    /// </summary>
    public static string localDirectory = FolderManager.LocalDirectory;

    /// <summary>
    /// Cleared only by an abort command; it stops the upload loop, the progress thread and the
    /// recording of further errors.
    /// </summary>
    public static bool keepRunning = true;

    /// <summary>
    /// Serializes command-file handling between the watcher callback and the progress thread, and
    /// the swap of currentTransfer in the loop, so a pause set by a command is carried into the new
    /// transfer object and not lost.
    /// </summary>
    public static object pauseLock = new object();

    /// <summary>
    /// Divisor for the percentage in ReportProgress; zero selects the fallback text so no division
    /// by zero happens.
    /// </summary>
    public static long currentFileSize = 0;

    /// <summary>
    /// Batch counters and last error for the current source element; OnNextElement prints them and
    /// resets all three.
    /// </summary>
    public static int batchFilesUploaded = 0;

    public static int batchErrors = 0;

    public static string batchLastError = string.Empty;

    /// <summary>
    /// OnNextElement ignores exactly its first call and clears this flag.
    /// </summary>
    public static bool skipFirstReport = true;

    /// <summary>
    /// Container name, added at the end of every batch line printed by OnNextElement.
    /// </summary>
    public static string remoteRoot = string.Empty;

    /// <summary>
    /// Registered only after the license check passes; logs the exception, prints a translated line
    /// with its message, shows ErrorDialog modally and exits with code 0 once the dialog closes.
    /// </summary>
    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      Exception exception = (Exception)e.ExceptionObject;
      Logger.alert(StringTable.afot(1499646293));
      Logger.error(exception);
      Console.WriteLine(StringTable.afot(1499646284) + Translator.GetTrad(StringTable.afot(1499646624)) + StringTable.afot(1499646711) + exception.Message);
      ErrorDialog dialog = new ErrorDialog();
      dialog.ShowDialog();
      Environment.Exit(0);
    }

    /// <summary>
    /// Passes the raw startup arguments and this instance to the LicenseChecker call and returns
    /// its result cast to bool.
    /// </summary>
    private bool CheckLicense(string[] a)
    {
      return (bool)LicenseChecker.hge().alcx(LicenseChecker.hgf(), (StringTable.afot(1499646506)), this, a);
    }

    private void ApplicationStartup(object sender, System.Windows.StartupEventArgs e)
    {
      try
      {
        // Sets process-wide COM security with impersonation level Impersonate; a failing HRESULT
        // becomes an exception through ThrowExceptionForHR, which is only logged, so startup
        // continues.
        Marshal.ThrowExceptionForHR((int)NativeMethods.CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, NativeMethods.RpcAuthnLevel.Default, NativeMethods.RpcImpLevel.Impersonate, IntPtr.Zero, NativeMethods.EoAuthnCap.None, IntPtr.Zero));
      }
      catch (Exception error)
      {
        Logger.message(StringTable.afot(1499646656) + error.Message);
      }

      UploaderApplication.counterLock = new object();
      AppDomain domain = AppDomain.CurrentDomain;
      // An unlicensed run prints a message, waits two seconds and exits with code 0 before the
      // exception handler is registered or any folder setup happens.
      bool licensed = CheckLicense(e.Args);
      if (!licensed)
      {
        Console.WriteLine(StringTable.afot(1499646500));
        Thread.Sleep(2000);
        Environment.Exit(0);
        return;
      }

      domain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
      FolderManager.Initialize();
      // Refreshed here because the field initializer ran before FolderManager.Initialize.
      localDirectory = FolderManager.LocalDirectory;
      Translator.setParameters(arguments[4], arguments[3]);
      Feedback.setUIDPath(arguments[2]);
      MachineInfo.fillMachineInfo();
      SystemPreparer.spt();
      try
      {
        // The action map is built once and cached in ActionTable.pfe; keys are upper-cased action
        // names and values are the case numbers of the switch below.
        if (ActionTable.pfe == null)
        {
          Dictionary<string, int> actions = new Dictionary<string, int>(7);
          actions.Add(StringTable.afot(1499646488), 0);
          actions.Add(StringTable.afot(1499646469), 1);
          actions.Add(StringTable.afot(1499646580), 2);
          actions.Add(StringTable.afot(1499646560), 3);
          actions.Add(StringTable.afot(1499646544), 4);
          actions.Add(StringTable.afot(1499646529), 5);
          actions.Add(StringTable.afot(1499646900), 6);
          ActionTable.pfe = actions;
        }

        string action;
        // A name missing from the map gives -1, which reaches the default branch and prints a
        // translated message.
        switch (((action = (arguments[0].ToUpper())) == null) ? -1 : ActionTable.pfe.TryGetValue(action, out int actionIndex) ? actionIndex : -1)
        {
          case 0:
            // Service, source list, account, key and container come from indexes 5, 7, 8, 9 and
            // 10, the VSS mode from index 1 and the overwrite mode from index 6.
            UploadFiles(arguments[5], arguments[7], arguments[8], arguments[9], arguments[10], arguments[1], arguments[6]);
            break;
          case 1:
            // If the named mutex already existed, the window found by its title is brought to the
            // front and this process exits; otherwise the ownership taken by the constructor is
            // released at once.
            UploaderApplication.instanceMutex = new Mutex(true, applicationName + StringTable.afot(1499646888), out bool createdNew);
            if (createdNew)
            {
              UploaderApplication.instanceMutex.ReleaseMutex();
            }

            if (!createdNew)
            {
              IntPtr windowHandle = NativeMethods.FindWindow(null, StringTable.afot(1499646874));
              if (windowHandle != IntPtr.Zero)
              {
                NativeMethods.SetForegroundWindow(windowHandle);
              }

              Environment.Exit(0);
              return;
            }

            MainWindow mainWindow = new MainWindow(arguments[1], false, arguments[2]);
            // The optional fields from indexes 5 and 6 are copied only when arguments[7] is
            // non-empty, and arguments[8] only when it is non-empty as well.
            if (!arguments[7].Equals(string.Empty))
            {
              mainWindow.amjr = arguments[6];
              mainWindow.amju = arguments[5];
              if (!arguments[7].Equals(string.Empty))
              {
                mainWindow.amjs = arguments[7];
                if (!arguments[8].Equals(string.Empty))
                {
                  mainWindow.amjt = arguments[8];
                }
              }
            }

            mainWindow.Show();
            break;
          case 2:
            // Service, account and key for the listing come from indexes 5, 6 and 7.
            ListContainers(arguments[5], arguments[6], arguments[7]);
            break;
          case 3:
            // Without administrator rights the process relaunches elevated with the first raw
            // argument, shows a translated message and exits with code 1.
            if (!IsRunningAsAdministrator())
            {
              RunAsAdmin deleteRestarter = new RunAsAdmin();
              deleteRestarter.RestartAsAdministrator(e.Args[0]);
              System.Windows.MessageBox.Show(Translator.GetTrad(StringTable.afot(1499646967)));
              Environment.Exit(1);
              System.Windows.Application.Current.Shutdown();
            }

            BackupWindow deleteWindow = new BackupWindow(BackupWindow.dst.delete, string.Empty, string.Empty);
            deleteWindow.backupSetPath = arguments[6];
            // arguments[5] is parsed as a 32-bit handle of the calling window; that window is
            // disabled through UraniumConsole, and ApplicationExit enables it again.
            deleteWindow.callingWindow = ((IntPtr)Convert.ToInt32(arguments[5]));
            UraniumConsole.SetWindowHandle(arguments[5]);
            UraniumConsole.DisableWindow();
            UraniumConsole.SetCenterWindow(deleteWindow);
            deleteWindow.Show();
            break;
          case 4:
            if (!IsRunningAsAdministrator())
            {
              RunAsAdmin overwriteRestarter = new RunAsAdmin();
              overwriteRestarter.RestartAsAdministrator(e.Args[0]);
              System.Windows.MessageBox.Show(Translator.GetTrad(StringTable.afot(1499646967)));
              Environment.Exit(1);
              System.Windows.Application.Current.Shutdown();
            }

            BackupWindow overwriteWindow = new BackupWindow(BackupWindow.dst.overwrite, arguments[6], arguments[7]);
            overwriteWindow.backupSetPath = arguments[6];
            overwriteWindow.callingWindow = ((IntPtr)Convert.ToInt32(arguments[5]));
            UraniumConsole.SetWindowHandle(arguments[5]);
            UraniumConsole.DisableWindow();
            UraniumConsole.SetCenterWindow(overwriteWindow);
            overwriteWindow.Show();
            break;
          case 5:
            // Offline restore checks rights only when arguments[7] equals one particular value,
            // and then prints a message and exits with code 1 without relaunching.
            if (!IsRunningAsAdministrator() && arguments[7] == StringTable.afot(1499646726))
            {
              Console.WriteLine(StringTable.afot(1499646838) + Translator.GetTrad(StringTable.afot(1499646967)));
              Environment.Exit(1);
              System.Windows.Application.Current.Shutdown();
            }

            // Only the constructor runs here; the window is not shown, and the process then waits
            // two seconds and exits with code 0.
            new BackupWindow(BackupWindow.dst.restoreBackupOffline, arguments[6], arguments[7]);
            Thread.Sleep(2000);
            Environment.Exit(0);
            break;
          case 6:
            if (!IsRunningAsAdministrator())
            {
              RunAsAdmin wizardRestarter = new RunAsAdmin();
              wizardRestarter.RestartAsAdministrator(e.Args[0]);
              System.Windows.MessageBox.Show(Translator.GetTrad(StringTable.afot(1499646967)));
              Environment.Exit(1);
              System.Windows.Application.Current.Shutdown();
            }

            BackupWindow2 wizardWindow = new BackupWindow2();
            UraniumConsole.SetWindowHandle(arguments[5]);
            UraniumConsole.DisableWindow();
            UraniumConsole.SetCenterWindow(wizardWindow);
            wizardWindow.Show();
            break;
          default:
            // Message printed for any action name the map does not contain.
            Console.WriteLine(Translator.GetTrad(StringTable.afot(1499646826)));
            break;
        }
      }
      catch (Exception anet)
      {
        // Any exception while dispatching, including an index past the end of arguments, is
        // printed and ends the process after two seconds.
        Console.WriteLine(anet.Message);
        Thread.Sleep(2000);
        Environment.Exit(0);
      }
    }

    /// <summary>
    /// Connects to the chosen service, writes every container name on its own line to a fixed file
    /// in localDirectory, prints a completion line and exits; each failure path prints a message
    /// and exits with code 0 after two seconds.
    /// </summary>
    private static void ListContainers(string service, string account, string key)
    {
      string serviceName = service.ToUpper();
      // One service name creates a CloudStorageService, a second name goes on without creating one
      // and keeps the current cloudService, and any other name exits.
      if (serviceName == StringTable.afot(1499646791))
      {
        cloudService = new CloudStorageService();
      }
      else if (serviceName != StringTable.afot(1499645107))
      {
        Console.WriteLine(StringTable.afot(1499645112) + Translator.GetTrad(StringTable.afot(1499645103)));
        Thread.Sleep(2000);
        Environment.Exit(0);
        return;
      }

      try
      {
        cloudService.setLoginParameters(account, key);
        cloudService.connect();
      }
      catch (Exception)
      {
        Console.WriteLine(StringTable.afot(1499645112) + Translator.GetTrad(StringTable.afot(1499645182)));
        Thread.Sleep(2000);
        Environment.Exit(0);
      }

      try
      {
        // StreamWriter with a path replaces an existing file, so the list holds only the
        // containers from this run.
        StreamWriter anfp = new StreamWriter(Path.Combine(localDirectory, StringTable.afot(1499645120)));
        foreach (string anfq in cloudService.getContainers())
        {
          anfp.WriteLine(anfq);
        }

        anfp.Close();
      }
      catch (Exception anhd)
      {
        Console.WriteLine(StringTable.afot(1499645112) + anhd.Message);
        Thread.Sleep(2000);
        Environment.Exit(0);
      }

      Console.WriteLine(StringTable.afot(1499644983));
      Thread.Sleep(2000);
      Environment.Exit(0);
    }

    /// <summary>
    /// Uploads every file produced by a cleaner for sourceList into container, then prints
    /// processed files, uploaded files and uploaded bytes and exits; the work runs on this thread
    /// while ReportProgress runs on theTh, and both read the static counters and currentTransfer.
    /// </summary>
    private static void UploadFiles(string service, string sourceList, string account, string key, string container, string vssMode, string overwriteMode)
    {
      string serviceName = service.ToUpper();
      if (serviceName == StringTable.afot(1499646791))
      {
        cloudService = new CloudStorageService();
      }
      else if (serviceName != StringTable.afot(1499645107))
      {
        Console.WriteLine(StringTable.afot(1499646284) + Translator.GetTrad(StringTable.afot(1499645103)));
        Thread.Sleep(2000);
        Environment.Exit(0);
        return;
      }

      // Stored for the batch lines printed by OnNextElement.
      remoteRoot = container;
      UraniumBridge bridge = new UraniumBridge(StringTable.afot(1499646488));
      // The bridge receives the VSS mode and overwrite mode strings, and ShouldWrite and ShouldVSS
      // are consulted for each file.
      bridge.SetVssFromNumber(vssMode);
      bridge.SetOverwriteFromNumber(overwriteMode);
      vssBackup backupVSS = new vssBackup();
      bool vssSucceded = false;
      try
      {
        cloudService.setLoginParameters(account, key);
      }
      catch (Exception)
      {
        Console.WriteLine(StringTable.afot(1499646284) + Translator.GetTrad(StringTable.afot(1499645182)));
        Thread.Sleep(2000);
        Environment.Exit(0);
      }

      uploadInProgress = true;
      // Command files left from an earlier run are deleted before the watcher starts, so they
      // cannot pause or abort this run at once.
      DeleteCommandFile(StringTable.afot(1499644966));
      DeleteCommandFile(StringTable.afot(1499644950));
      DeleteCommandFile(StringTable.afot(1499644935));
      FileSystemWatcher award = new FileSystemWatcher();
      award.Path = localDirectory;
      award.Filter = StringTable.afot(1499645047);
      award.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
      award.IncludeSubdirectories = false;
      // currentTransfer must exist before events are enabled, because ProcessCommandFiles writes
      // to it.
      currentTransfer = new transferDetails();
      award.EnableRaisingEvents = true;
      award.Created += new FileSystemEventHandler(OnCommandFileCreated);
      // Created here but started only after the cleaner has returned the first element.
      Thread theTh = new Thread(ReportProgress);
      batchFilesUploaded = 0;
      batchErrors = 0;
      batchLastError = string.Empty;
      bool addthis = false;
      FileDetails temp = new FileDetails();
      bool RedundancyError = false;
      bool RemotePathSetted = false;
      Console.WriteLine(StringTable.afot(1499645027));
      try
      {
        // elementErrors holds source entries the cleaner rejected, each printed with its two parts
        // and the container; NextElement raises OnNextElement for batch reporting.
        cleaner st = new cleaner(sourceList);
        st.NextElement += OnNextElement;
        string nextEl = string.Empty;
        string cpath = string.Empty;
        RemotePathSetted = false;
        foreach (var item in st.elementErrors)
        {
          Console.WriteLine(StringTable.afot(1499645014) + item.first + StringTable.afot(1499645003) + item.second + StringTable.afot(1499645370) + container);
        }

        cloudService.connect();
        nextEl = st.threadlessGetNext();
        FileDetails lfile = new FileDetails();
        lfile.loadFlag = false;
        cpath = string.Empty;
        int lol = -1;
        theTh.Start();
        cloudService.addContainer(container);
        // The loop ends when the cleaner returns its end marker or an abort clears keepRunning.
        while ((!nextEl.Equals(StringTable.afot(1499645444))) && (keepRunning == true))
        {
          // Reset for each file; a non-empty value at the end of the pass counts the file as an
          // error.
          cloudService.consoleError = string.Empty;
          lfile = new FileDetails();
          lfile.loadFlag = false;
          lock (pauseLock)
          {
            // The new transfer object keeps a pause requested by a command during the previous
            // file.
            bool pendingPause = currentTransfer.pause;
            currentTransfer = new transferDetails();
            currentTransfer.pause = pendingPause;
          }

          lfile.getFileInfoError = string.Empty;
          bool loadResult = lfile.getLocalFileInfo(nextEl);
          if (loadResult == true)
          {
            lock (counterLock)
            {
              currentFileName = lfile.fileName;
            }

            Console.WriteLine(FormatStatus(StringTable.afot(1499645346), uploadedFiles.ToString(), uploadedBytes.ToString(), currentFileName, StringTable.afot(1499467362)));
            // With specialCopy the decision uses only the local file info (null remote info), and
            // the remote path is computed later, only for files that will be written.
            if (bridge.specialCopy == true)
            {
              if (bridge.ShouldWrite(lfile, null))
              {
                addthis = true;
                RedundancyError = false;
              }
              else
              {
                RedundancyError = true;
                addthis = false;
              }
            }
            else
            {
              try
              {
                // The file must lie under the element being scanned: with currentScanningElement
                // "C:\Data" and file "C:\Data\a.txt", IndexOf gives 0 and the remote path is built
                // relative to it; -1 moves the scanning element to the file's parent folder, logs
                // the case and skips the file.
                lol = nextEl.IndexOf(st.currentScanningElement);
              }
              catch (Exception eloduf)
              {
                nextEl = st.threadlessGetNext();
                Logger.error(StringTable.afot(1499645330) + eloduf.Message);
                continue;
              }

              if (lol != -1)
              {
                cpath = cloudService.generateRemotePath(container, nextEl, st.currentScanningElement);
              }
              else
              {
                st.currentScanningElement = Directory.GetParent(nextEl).FullName;
                Logger.error(StringTable.afot(1499645433) + nextEl + StringTable.afot(1499645233) + st.currentScanningElement);
                nextEl = st.threadlessGetNext();
                continue;
              }

              RemotePathSetted = true;
              try
              {
                // An existing remote file is compared by ShouldWrite, a missing one is always
                // written, and a failure while checking marks the file as an error through
                // consoleError.
                if (cloudService.fileExists(cpath) == true)
                {
                  temp = cloudService.getFileInfo(cpath);
                  if (bridge.ShouldWrite(lfile, temp))
                  {
                    addthis = true;
                    RedundancyError = false;
                  }
                  else
                  {
                    RedundancyError = true;
                    addthis = false;
                  }
                }
                else
                {
                  addthis = true;
                  RedundancyError = false;
                }
              }
              catch (Exception)
              {
                addthis = false;
                RedundancyError = true;
                cloudService.consoleError = StringTable.afot(1499645247);
              }
            }

            if (addthis == true)
            {
              // Only reached on the specialCopy path, where the same containment rule now builds
              // the remote path.
              if (RemotePathSetted == false)
              {
                try
                {
                  lol = nextEl.IndexOf(st.currentScanningElement);
                }
                catch (Exception e)
                {
                  nextEl = st.threadlessGetNext();
                  Logger.error(StringTable.afot(1499645330) + e.Message);
                  continue;
                }

                if (lol != -1)
                {
                  cpath = cloudService.generateRemotePath(container, nextEl, st.currentScanningElement);
                }
                else
                {
                  st.currentScanningElement = Directory.GetParent(nextEl).FullName;
                  Logger.error(StringTable.afot(1499645205) + nextEl + StringTable.afot(1499645233) + st.currentScanningElement);
                  nextEl = st.threadlessGetNext();
                  continue;
                }
              }

              // currentTransfer is filled before Upload so the progress thread and the command
              // handling see the current file.
              currentTransfer.details = lfile;
              currentTransfer.type = cloudService.getCloudServiceName();
              currentTransfer.cloudIstance = cloudService;
              currentTransfer.fileName = lfile.fileName;
              currentTransfer.remotePath = cpath;
              currentTransfer.localPath = nextEl;
              currentTransfer.status = transferDetails.currentStatus.uploading;
              currentTransfer.statusText = Translator.GetTrad(StringTable.afot(1499645293));
              currentTransfer.byteTotal = lfile.size;
              currentTransfer.timeStart = DateTime.Now;
              currentTransfer.fileLenght = lfile.fileSize;
              currentTransfer.tranType = transferDetails.transferType.upload;
              // Built from the account and the remote path with backslashes turned into slashes:
              // account "acc" and remote path "box\d\a.txt" give "/acc/box/d/a.txt".
              currentTransfer.AbsolutePath = ("/" + cloudService.getAccount() + "/" + currentTransfer.remotePath.Replace('\\', '/'));
              currentTransfer.container = container;
              currentFileSize = lfile.fileSize;
              try
              {
                cloudService.Upload(currentTransfer);
              }
              catch (System.IO.IOException ibe)
              {
                // The low 16 bits of the HRESULT are the Win32 error code: 0x80070020 & 0xFFFF
                // gives 32, the sharing violation, and 33 is the lock violation, both raised when
                // another process holds the file.
                var code = Marshal.GetHRForException(ibe) & ((1 << 16) - 1);
                if (code == 32 || code == 33)
                {
                  // Only when the bridge allows VSS for this file is it copied from a shadow copy
                  // and the copy uploaded; the first attempt passes false and a failure retries
                  // with true after printing a notice.
                  if (bridge.ShouldVSS(currentTransfer.details))
                  {
                    try
                    {
                      shadowCopyInProgress = true;
                      try
                      {
                        currentTransfer.localPath = backupVSS.CopyFileWithShadow(nextEl, false, StringTable.afot(1499646488));
                      }
                      catch (Exception)
                      {
                        Console.WriteLine(StringTable.afot(1499645279) + Translator.GetTrad(StringTable.afot(1499645261)));
                        currentTransfer.localPath = backupVSS.CopyFileWithShadow(nextEl, true, StringTable.afot(1499646488));
                      }

                      // Set as soon as a copy exists, even if the upload that follows fails, so
                      // the shadow copies are cleaned at the end.
                      vssSucceded = true;
                      shadowCopyInProgress = false;
                      cloudService.Upload(currentTransfer);
                    }
                    catch (Exception lulz)
                    {
                      shadowCopyInProgress = false;
                      cloudService.consoleError = StringTable.afot(1499645660) + Translator.GetTrad(StringTable.afot(1499645643)) + StringTable.afot(1499646711) + lulz.Message;
                    }
                  }
                  else
                  {
                    // When VSS is not allowed the file counts as an error with the bridge's
                    // translated VSS message.
                    RedundancyError = true;
                    cloudService.consoleError = Translator.GetTrad(bridge.vssError);
                  }
                }
                else if (keepRunning)
                {
                  // Other IO errors are recorded only while keepRunning is true, so an abort that
                  // breaks off an upload is not reported as a file error.
                  cloudService.consoleError = Translator.GetTrad(StringTable.afot(1499645643)) + StringTable.afot(1499646711) + ibe.Message;
                  RedundancyError = true;
                }
              }
              catch (Exception stkek)
              {
                cloudService.consoleError = stkek.Message;
              }
            }

            // An error line and error counts are recorded only while keepRunning is true; a file
            // skipped by the write rule counts only as processed; an uploaded file also adds its
            // size to uploadedBytes and one to the batch and total upload counts.
            if (!cloudService.consoleError.Equals(string.Empty))
            {
              if (keepRunning)
              {
                Console.WriteLine(StringTable.afot(1499645492) + lfile.fullPath + StringTable.afot(1499645370) + cloudService.consoleError);
                lock (counterLock)
                {
                  processedFiles++;
                }

                batchLastError = cloudService.consoleError;
                batchErrors++;
              }
            }
            else
            {
              if (RedundancyError == true)
              {
                lock (counterLock)
                {
                  processedFiles++;
                }
              }
              else
              {
                Console.WriteLine(FormatStatus(StringTable.afot(1499645484), uploadedFiles.ToString(), uploadedBytes.ToString(), currentFileName, StringTable.afot(1499645470)));
                lock (counterLock)
                {
                  processedFiles++;
                  if (addthis == true)
                  {
                    uploadedBytes += lfile.fileSize;
                    batchFilesUploaded++;
                    uploadedFiles++;
                  }
                }
              }
            }
          }
          else
          {
            // A file whose info could not be loaded is printed with getFileInfoError and not
            // counted as processed.
            Console.WriteLine(StringTable.afot(1499645492) + lfile.fullPath + StringTable.afot(1499645370) + lfile.getFileInfoError);
          }

          // A pause set by a command blocks here between files until a resume or abort releases
          // pauseSemaphore.
          if (currentTransfer.pause == true)
          {
            currentTransfer.pauseSemaphore.WaitOne();
            currentTransfer.pause = false;
          }

          // After an abort no further element is fetched, and the loop condition ends the run.
          if (keepRunning == true)
          {
            nextEl = st.threadlessGetNext();
          }
        }
      }
      catch (Exception eccio)
      {
        // An exception escaping the loop, for example from connect or addContainer, stops the
        // progress thread, cleans shadow copies if one was made and exits.
        Console.WriteLine(StringTable.afot(1499646284) + eccio.Message);
        uploadInProgress = false;
        if (vssSucceded == true)
        {
          backupVSS.CleanShadowCopies();
        }

        Thread.Sleep(2000);
        Environment.Exit(0);
        return;
      }

      // Clearing this lets the progress thread leave its loop before the summary is printed.
      uploadInProgress = false;
      if (vssSucceded == true)
      {
        Console.WriteLine(StringTable.afot(1499645279) + Translator.GetTrad(StringTable.afot(1499645453)));
        backupVSS.CleanShadowCopies();
      }

      Console.WriteLine(StringTable.afot(1499645523) + processedFiles.ToString() + StringTable.afot(1499645370) + uploadedFiles.ToString() + StringTable.afot(1499645370) + uploadedBytes.ToString());
      Thread.Sleep(2000);
      Environment.Exit(0);
    }

    /// <summary>
    /// Handles the cleaner's NextElement event: prints one line with the element name, a status
    /// flag, the batch upload and error counts and remoteRoot, then resets the batch counters.
    /// </summary>
    private static void OnNextElement(reportNextElement report)
    {
      if (skipFirstReport == true)
      {
        skipFirstReport = false;
        return;
      }

      // The flag switches to the error value when either the cleaner's report or the upload loop
      // recorded an error in this batch.
      string flag = StringTable.afot(1499466003);
      if (!report.lastError.Equals(string.Empty))
      {
        flag = StringTable.afot(1499645514);
      }

      if (!batchLastError.Equals(string.Empty))
      {
        flag = StringTable.afot(1499645514);
      }

      // Uses the last file of the report, or the current element when no last file is set.
      string saveName = report.lastFile.Equals(string.Empty) ? report.currentElement : report.lastFile;
      Console.WriteLine(StringTable.afot(1499645014) + saveName + StringTable.afot(1499645370) + flag + StringTable.afot(1499645370) + batchFilesUploaded.ToString() + StringTable.afot(1499645370) + batchErrors.ToString() + StringTable.afot(1499645370) + remoteRoot);
      batchFilesUploaded = 0;
      batchErrors = 0;
      batchLastError = string.Empty;
    }

    private static string FormatStatus(string status, string files, string bytes, string fileName, string progress)
    {
      // Joins a fixed prefix, status, file count, byte count, file name and progress with one
      // separator; both the upload loop and ReportProgress print this format.
      return ((StringTable.afot(1499645875)) + status + StringTable.afot(1499645370) + files + StringTable.afot(1499645370) + bytes + StringTable.afot(1499645370) + fileName + StringTable.afot(1499645370) + progress);
    }

    /// <summary>
    /// Runs on theTh: waits one second, then once a second prints a status line and reads command
    /// files until the upload ends or an abort clears keepRunning.
    /// </summary>
    private static void ReportProgress()
    {
      Thread.Sleep(1000);
      while (uploadInProgress == true && keepRunning == true)
      {
        if (shadowCopyInProgress == true)
        {
          Thread.Sleep(2000);
          continue;
        }

        if (currentTransfer.pause == true)
        {
          // While paused, the line shows processedFiles and the raw bytes done for the current
          // file instead of a percentage.
          Console.WriteLine(FormatStatus(StringTable.afot(1499645885), processedFiles.ToString(), uploadedBytes.ToString(), currentFileName, cloudService.currentFileByteDone.ToString()));
        }
        else
        {
          string sumString = string.Empty;
          if (currentFileSize != 0)
          {
            // Multiplying before dividing keeps whole percent: 2500 bytes done of 10000 gives
            // 250000 / 10000 = 25; integer division drops any fraction.
            long sumX = (cloudService.currentFileByteDone * 100) / currentFileSize;
            sumString = sumX.ToString();
          }
          else
          {
            sumString = StringTable.afot(1499467362);
          }

          Console.WriteLine(FormatStatus(StringTable.afot(1499645870), uploadedFiles.ToString(), uploadedBytes.ToString(), currentFileName, sumString));
        }

        lock (pauseLock)
        {
          // Reading command files here as well acts on them within about a second even without a
          // Created event.
          ProcessCommandFiles();
        }

        Thread.Sleep(1000);
      }
    }

    /// <summary>
    /// Called on a watcher thread when a matching file is created; takes the same lock as the
    /// progress thread so both never handle commands at once.
    /// </summary>
    private static void OnCommandFileCreated(object Source, FileSystemEventArgs e)
    {
      lock (pauseLock)
      {
        ProcessCommandFiles();
      }
    }

    /// <summary>
    /// Classifies command files in localDirectory by how their names end, then acts: abort deletes
    /// all three files, marks the transfer aborted, clears keepRunning and wakes a paused loop; the
    /// pause and resume branches still run afterwards with the flags found in the scan.
    /// </summary>
    private static void ProcessCommandFiles()
    {
      var strings = Directory.GetFiles(localDirectory, StringTable.afot(1499645047));
      bool resume = false;
      bool pause = false;
      bool abort = false;
      foreach (var item in strings)
      {
        if (item.EndsWith(StringTable.afot(1499644966)))
        {
          abort = true;
        }

        if (item.EndsWith(StringTable.afot(1499644950)))
        {
          resume = true;
        }

        if (item.EndsWith(StringTable.afot(1499644935)))
        {
          pause = true;
        }
      }

      if (abort)
      {
        DeleteCommandFile(StringTable.afot(1499644966));
        DeleteCommandFile(StringTable.afot(1499644950));
        DeleteCommandFile(StringTable.afot(1499644935));
        Console.WriteLine(StringTable.afot(1499645854));
        currentTransfer.aborted = true;
        keepRunning = false;
        if (currentTransfer.pause)
        {
          currentTransfer.pauseSemaphore.Release();
        }
      }

      if (pause)
      {
        // Pause and resume found together cancel out: both files are deleted and the pause state
        // stays as it was.
        if (resume)
        {
          DeleteCommandFile(StringTable.afot(1499644950));
          DeleteCommandFile(StringTable.afot(1499644935));
        }
        else
        {
          DeleteCommandFile(StringTable.afot(1499644935));
          currentTransfer.pause = true;
        }
      }
      else
      {
        if (resume)
        {
          DeleteCommandFile(StringTable.afot(1499644950));
          // Resume alone wakes the loop waiting at the end of the current file.
          currentTransfer.pauseSemaphore.Release();
        }
      }
    }

    private static void DeleteCommandFile(string fileName)
    {
      try
      {
        // Joins localDirectory, a separator string and the name; File.Delete does not throw for a
        // missing file, and any other exception is ignored.
        File.Delete(localDirectory + StringTable.afot(1499465201) + fileName);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// True when the current Windows identity is in the built-in Administrators role; under UAC a
    /// non-elevated token reports false, which leads the backup actions to relaunch elevated; any
    /// exception gives false.
    /// </summary>
    public static bool IsRunningAsAdministrator()
    {
      try
      {
        WindowsIdentity dd = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(dd);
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

    private void ApplicationExit(object sender, System.Windows.ExitEventArgs e)
    {
      // Enables again the window that the backup actions disabled through UraniumConsole.
      UraniumConsole.EnableWindow();
    }
  }
}
