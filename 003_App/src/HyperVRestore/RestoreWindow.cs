/*
 * Lets the user load a Hyper-V backup description XML, choose which of its disk files to restore,
 * pick a destination, and then restore the machine either on this computer or on a remote host
 * through a service. Loading the XML fills `information` and the `loadedVMs` list. The destination
 * handlers fill `DestinationBox` and, for the remote case, `machineName`, `fileServerPort` and
 * `destinationDrive`. The start button launches a background STA thread running `doRestore`, which
 * calls `restoreLocal` when `CustomPathRadio` is checked and `restoreRemote` otherwise. Worker
 * code reaches controls only through `Dispatcher.Invoke`. Logger events and service callbacks are
 * filtered by `UniqueId` or `remoteUniqueID` and funnelled into `DoHandle`, whose `wasError` and
 * `bugreport` both restore paths check before reporting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;
using System.ServiceModel;
using Virtualization.HyperV;
using ServiceLogic;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;
using CommonLogic.Objects.ClassessUtils;
namespace HyperVRestore
{
    /// <summary>
    /// Interaction logic for RestoreWindow.xaml
    /// </summary>
    public sealed partial class RestoreWindow : Window, INotifyPropertyChanged, UraniumServiceClientCallback
    {
        #region Attributes & Props

        /// <summary>
        /// Every `Logger` call from this window passes this same event value, so all its log
        /// entries carry `ServiceEvent.Unknown`.
        /// </summary>
        private const ServiceEvent LogEvent = ServiceEvent.Unknown;

        /// <summary>
        /// The constructor captures this as the context of the thread that creates the window. The
        /// service callback methods post their work to it so that it runs on that thread.
        /// </summary>
        private SynchronizationContext mainUIThread;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises `PropertyChanged` for the given property name. Only the `loadedVMs` setter calls
        /// it, so replacing `_loadedVMs` directly notifies no binding.
        /// </summary>
        public void RaisePropertyChanged(String info)
        {
            if (PropertyChanged != null) // Invoke the event only if any Listeners are attached.
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        /// <summary>
        /// Folder holding the chosen backup XML, without a trailing backslash. `getBackupFile`
        /// builds every source file path under it, so a restore needs a backup to be loaded first.
        /// </summary>
        private string selectedVMsBackupPath = string.Empty;
        /// <summary>
        /// Set by `DoHandle` when an `ErrorInformed` event arrives and by upload exceptions in
        /// `restoreRemote`. Both restore paths read it to decide between the success and failure
        /// messages.
        /// </summary>
        private bool wasError = false;
        /// <summary>
        /// Collects translated error texts from `ErrorInformed` events. `Btn_restore_Click` creates
        /// a new builder for each run, and `restoreRemote` clears it after showing it.
        /// </summary>
        private StringBuilder bugreport;
        Thread restoreThread;
        /// <summary>
        /// Random string obtained from the remote service with `GenerateString`. It is combined
        /// with the local key when the access token is requested.
        /// </summary>
        private string connectionToken = string.Empty;
        /// <summary>
        /// Host name taken from a UNC source path in `Btn_credentials_Click`. It is used to
        /// re-authenticate before a restore and is passed to `RemoteAuth` when the window closes.
        /// </summary>
        private string remoteHost = string.Empty;
        private string remoteUser = string.Empty;
        private string remotePass = string.Empty;
        private string remoteDomain = string.Empty;
        /// <summary>
        /// True means no stored credentials are used. False means `Btn_restore_Click` authenticates
        /// again against `remoteHost` with the stored user, password and domain before starting.
        /// </summary>
        private bool remoteToken = true;
        /// <summary>
        /// Remote host chosen in the disk picker. `restoreRemote` connects to it.
        /// </summary>
        private string machineName = string.Empty;
        /// <summary>
        /// Service port from the disk picker, -1 until one is chosen. If the first connection
        /// fails, `restoreRemote` replaces it with the port that `GetServicePortNumber` reports.
        /// </summary>
        private int fileServerPort = -1;
        /// <summary>
        /// Destination folder on the remote host. `restoreRemote` appends a backslash to it if it
        /// lacks one, and keeps the change in this field.
        /// </summary>
        private string destinationDrive = string.Empty;
        /// <summary>
        /// `localPath` and `remotePath` keep the text of `DestinationBox` for each radio mode, so
        /// switching modes brings back the value last entered for the other mode.
        /// </summary>
        private string localPath = String.Empty;
        private string remotePath = String.Empty;
        /// <summary>
        /// Logger id of this window. `HandleStatusEvent` only handles events that carry it, and
        /// `Window_Closing` releases it.
        /// </summary>
        public string UniqueId = string.Empty;
        /// <summary>
        /// Id returned by the remote service's `GetUID`. `NotifyEvent` drops callbacks whose id
        /// differs, so events that come before it is assigned are ignored.
        /// </summary>
        private string remoteUniqueID = string.Empty;
        private BackupServiceClient wcfproxy = new BackupServiceClient();
        /// <summary>
        /// Backup description read from the XML file. Both restore paths write the edited name and
        /// paths into it and remove unselected disks from its `fileList`, so the object changes
        /// with each run.
        /// </summary>
        private HyperVBackupInformation information = new HyperVBackupInformation();
        /// <summary>
        /// Last percentage shown on the progress bar. `NotifyUpload` only updates the UI when the
        /// newly computed value differs from it.
        /// </summary>
        private double progESize = 0;

        /// <summary>
        /// Backing field shared by both collection properties.
        /// </summary>
        private ObservableCollection<SelectableDrive> m_loadedVMs;

        /// <summary>
        /// Accessor without change notification. `loadedVMs` wraps it and adds the
        /// `PropertyChanged` call.
        /// </summary>
        public ObservableCollection<SelectableDrive> _loadedVMs
        {
            get { return m_loadedVMs; }
            set
            {
                this.m_loadedVMs = value;
            }
        }
        /// <summary>
        /// Collection of selectable disk entries shown in `VmListView`. Its setter notifies
        /// bindings.
        /// </summary>
        public ObservableCollection<SelectableDrive> loadedVMs
        {
            get { return _loadedVMs; }
            set
            {
                this._loadedVMs = value;
                this.RaisePropertyChanged("loadedVMs");
            }
        }
        #endregion
        //Constructor
        public RestoreWindow()
        {
            // Setting `DataContext` to the window lets XAML bindings resolve against its public
            // properties, such as `loadedVMs`.
            this.DataContext = this;
            // Captured first, on the creating thread, so the service callbacks later have a
            // context to post to.
            mainUIThread = SynchronizationContext.Current;
            InitializeComponent();
            // All visible captions come from translator keys, so changing the wording means
            // editing the translations, not this code.
            TitleLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000013");
            VersionLabel.Content = String.Format(CommonLogic.Components.Translator.GetTrad("#0000020"), AppConstants.VERSION);
            SelectBackupButton.Content = CommonLogic.Components.Translator.GetTrad("#0000059");
            SourceLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000019");
            VmNameLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000036");
            SettingsPathLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000051");
            SelectColumn.Header = CommonLogic.Components.Translator.GetTrad("#0000029");
            SelectLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000003");
            BrowseButton.Content = CommonLogic.Components.Translator.GetTrad("#0000059");
            OverwriteCheckBox.Content = CommonLogic.Components.Translator.GetTrad("#0000063");
            DestinationLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000023") + ":";
            DefaultPathRadio.Content = CommonLogic.Components.Translator.GetTrad("#0000026");
            CustomPathRadio.Content = CommonLogic.Components.Translator.GetTrad("#0000043");
            SnapshotPathLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000062");
            StartButton.Content = CommonLogic.Components.Translator.GetTrad("#0000023");
            // Assigned through the notifying property and also set as `ItemsSource`. Later code
            // clears and refills this same instance rather than replacing it, so the list view
            // keeps showing it.
            loadedVMs = new ObservableCollection<SelectableDrive>();
            VmListView.ItemsSource = loadedVMs;

            // Registers a logger id for the restore app. Status events from any source then reach
            // `HandleStatusEvent`, which keeps only this id.
            UniqueId = Logger.getUniqueID(Logger.Sources.RestoreApp);
            Logger.StatusEvent += new EventHandler<Logger.StatusEventArgs>(this.HandleStatusEvent);
        }
        #region Logger handling
        /// <summary>
        /// The logger's status event is shared by every source, so only events whose `IdString`
        /// equals this window's id are passed on.
        /// </summary>
        private void HandleStatusEvent(object sender, Logger.StatusEventArgs e)
        {
            if (e.IdString == UniqueId)
            {
                DoHandle(e);
            }
        }
        /// <summary>
        /// Common handler for local logger events and for remote events forwarded by `NotifyEvent`.
        /// It updates the status label, accumulates errors into `bugreport` with `wasError`, or
        /// warns about token failures. Any exception raised while handling is logged and not
        /// propagated.
        /// </summary>
        private void DoHandle(Logger.StatusEventArgs e)
        {
            try
            {
                switch (e.Status)
                {
                    case ServiceEvent.StatusInformed:
                        // Sets the label directly, so this case relies on being called on the
                        // window's thread, as the posted callbacks and the UI-thread logger
                        // handlers are.
                        StatusLabel.Content = CommonLogic.Components.Translator.GetTrad(e.ErrorText);
                        break;
                    case ServiceEvent.ErrorInformed:
                            // Errors are only collected here. They are shown later in one message
                            // when a restore path checks `wasError`.
                            bugreport.AppendLine(CommonLogic.Components.Translator.GetTrad(e.ErrorText));
                        wasError = true;
                        break;
                    case ServiceEvent.WritingFile:
                        // Goes through the label's dispatcher so this case also works when the
                        // event is raised on the restore thread.
                        Dispatcher dispatcher = StatusLabel.Dispatcher;

                            dispatcher.Invoke((Action)delegate
                            {
                                StatusLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000069") + ": " + CommonLogic.Components.Translator.GetTrad(e.ErrorText);
                            });
                        break;
                    case ServiceEvent.GenerateToken:
                            // A token failure is shown both in the status label and in a modal
                            // error box.
                            StatusLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000057");
                            MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#0000057"), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    default:
                        // Any other event type is only logged.
                        Logger.alert("RestoreApp: Evento no manejado: " + e.Status.ToString() + " mensaje:" + e.IdString, LogEvent);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.error("MainWindow.HandleStatusEvent:" + ex.Message, LogEvent);
            }

        }
        #endregion
        #region Service callbacks

        /// <summary>
        /// The remote service calls these callbacks on its own thread. Each one posts to the
        /// captured UI context and only logs the text locally. The `remoteUniqueID` passed to
        /// `Post` is the state argument, and the delegates ignore it.
        /// </summary>
        public void NotifyStatus(string status)
        {
            this.mainUIThread.Post(delegate
            {
                Logger.message("Remote status: " + status, LogEvent);
            }, this.remoteUniqueID);
        }

        public void NotifyAlert(string alert)
        {
            this.mainUIThread.Post(delegate
            {
                Logger.alert("Remote alert: " + alert, LogEvent);
            }, this.remoteUniqueID);
        }

        public void NotifyError(string error)
        {
            this.mainUIThread.Post(delegate
            {
                Logger.error("Remote error: " + error, LogEvent);
            }, this.remoteUniqueID);
        }

        /// <summary>
        /// Only events carrying this window's remote id are handled. They are wrapped into the
        /// logger's event type and posted to the UI context, so `DoHandle` runs on the window's
        /// thread just as it does for local events.
        /// </summary>
        public void NotifyEvent(ServiceEvent serviceEvent, string id = "", string text = "", float progress = 0f)
        {
            if (id == this.remoteUniqueID)
            {
                this.mainUIThread.Post(delegate
                {
                    DoHandle(new Logger.StatusEventArgs(serviceEvent, progress, id, text));
                }, this.remoteUniqueID);
            }
        }
        #endregion
        #region Methods Definition

        /// <summary>
        /// A new thread is created for every restore because a `Thread` can be started only once.
        /// </summary>
        public void CreateWorkerThread()
        {
            restoreThread = new Thread(new ThreadStart(this.doRestore));
        }

        /// <summary>
        /// Called on the UI thread from the start button, so it touches the controls directly.
        /// </summary>
        private void DisableControls()
        {
            StartButton.IsEnabled = false;
            SelectBackupButton.IsEnabled = false;
            VmNameBox.IsEnabled = false;
            SettingsPathBox.IsEnabled = false;
            SnapshotPathBox.IsEnabled = false;
            VmListView.IsEnabled = false;
            CustomPathRadio.IsEnabled = false;
            DefaultPathRadio.IsEnabled = false;
            BrowseButton.IsEnabled = false;
            DestinationBox.IsEnabled = false;
        }

        /// <summary>
        /// Called from the worker thread, so every control is changed through its dispatcher. The
        /// progress bar is also reset to a determinate 0. The status text is replaced only when
        /// non-empty, so `EnableControls(string.Empty)` keeps the current message.
        /// </summary>
        private void EnableControls(string status)
        {
            StartButton.Dispatcher.Invoke((Action)delegate { StartButton.IsEnabled = true; });
            SelectBackupButton.Dispatcher.Invoke((Action)delegate { SelectBackupButton.IsEnabled = true; });
            VmNameBox.Dispatcher.Invoke((Action)delegate { VmNameBox.IsEnabled = true; });
            SettingsPathBox.Dispatcher.Invoke((Action)delegate { SettingsPathBox.IsEnabled = true; });
            SnapshotPathBox.Dispatcher.Invoke((Action)delegate { SnapshotPathBox.IsEnabled = true; });
            VmListView.Dispatcher.Invoke((Action)delegate { VmListView.IsEnabled = true; });
            CustomPathRadio.Dispatcher.Invoke((Action)delegate { CustomPathRadio.IsEnabled = true; });
            DefaultPathRadio.Dispatcher.Invoke((Action)delegate { DefaultPathRadio.IsEnabled = true; });
            BrowseButton.Dispatcher.Invoke((Action)delegate { BrowseButton.IsEnabled = true; });
            DestinationBox.Dispatcher.Invoke((Action)delegate { DestinationBox.IsEnabled = true; });
            BackupProgress.Dispatcher.Invoke((Action)delegate
            {
                BackupProgress.IsIndeterminate = false;
                BackupProgress.Value = 0;
            });
            OverwriteCheckBox.Dispatcher.Invoke((Action)delegate { OverwriteCheckBox.IsEnabled = true; });
            if (status.Length > 0)
            {
                StatusLabel.Dispatcher.Invoke((Action)delegate { StatusLabel.Content = status; });
            }
        }

        /// <summary>
        /// Handler for `ProgressStream.ProgressChanged` during local copies and remote uploads. It
        /// computes the percentage as `Position * 100 / Length`; for example, 512 MB read of a 2048
        /// MB file gives 25. If the computation throws, the exception is swallowed and 0 is used.
        /// </summary>
        private void NotifyUpload(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            Action action = null;
            ProgressStream p = (ProgressStream)sender;
            double progE = 0;
            try
            {
                progE = p.Position * 100 / p.Length;
            }
            catch
            {
                
            }
            // Logging and the blocking `Dispatcher.Invoke` happen only when the percentage
            // changes, which limits UI updates to one per new value rather than one per progress
            // event.
            if (this.progESize != progE)
            {
                Logger.message("Total Size=" + p.Length + "  progressE=" + progE.ToString() + "\n", LogEvent);
                this.progESize = progE;

                Dispatcher dispatcher = this.BackupProgress.Dispatcher;
                if (action == null)
                {
                    // `action` is a local that is always null at this point, so a new lambda is
                    // created for each update. It reads `progESize` when it runs on the UI thread.
                    action = () => BackupProgress.Value = progESize;
                }
                dispatcher.Invoke(action);
            }
        }
        /// <summary>
        /// Reads the chosen backup XML into `information` and fills the editable fields and the
        /// disk list from it. DTD processing is prohibited and no resolver is set, so the reader
        /// processes no DTD and resolves no external resources.
        /// </summary>
        private void Btn_selectBackupFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Multiselect = false;
            dlg.DefaultExt = ".xml";
            System.Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                // Open document
                var fileName = dlg.FileNames;
                string filePath = fileName[0];
                System.IO.Stream stream = null;
                try
                {
                    stream= System.IO.File.Open(filePath, FileMode.Open);
                    var reader = new System.Xml.Serialization.XmlSerializer(typeof(HyperVBackupInformation));
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    // `information` is replaced only after deserialization succeeds. On failure
                    // the previous backup stays loaded and the method returns before touching any
                    // field.
                    this.information = (HyperVBackupInformation)reader.Deserialize(XmlReader.Create(stream, settings));
                    stream.Close();
                    // Keeps the folder part of the path; for example, `D:\Backups\vm.xml` gives
                    // `D:\Backups`. `getBackupFile` builds all source paths from it.
                    this.selectedVMsBackupPath = filePath.Substring(0, filePath.LastIndexOf('\\'));
                    this.SourceBox.Text = filePath;
                }
                catch (Exception ex)
                {
                    if (stream != null)
                        stream.Close();
                    Logger.alert("No se ha podido abrir el fichero XML de la copia seleccionada. El fichero, o bien está corrupto, o está en uso por otro programa. Detalles: " + ex.Message, LogEvent);
                    System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#0000012"));
                    return;
                }
                // The proposed new machine name is the backup's name plus `_restore`; for example,
                // `web01` gives `web01_restore`.
                VmNameBox.Text = this.information.name + "_restore";
                
                SettingsPathBox.Text = this.information.settingsPath;
                this.SnapshotPathBox.Text = this.information.snapshotPath;
                //Limpiamos la lista de Vm's que hemos cargado antes.
                this.loadedVMs.Clear();
                foreach (HyperVElement elem in information.fileList)
                {
                    // Only elements with a non-empty `driveType` become selectable entries.
                    // Elements without one, such as the configuration file, are always restored.
                    if (elem.driveType.Length > 0)
                    {
                        // The label joins the type, two spaces and the full path. `destPath` and
                        // `fileName` are also stored separately, because both restore paths match
                        // entries to `fileList` elements by those two values.
                        SelectableDrive drive = new SelectableDrive(elem.driveType + "  " + elem.destPath + "\\" + elem.fileName, elem.destPath, elem.fileName);
                        this.loadedVMs.Add(drive);

                    }
                }
                this.VmNameBox.IsEnabled = true;
                this.SettingsPathBox.IsEnabled = true;
                this.SnapshotPathBox.IsEnabled = true;
                this.BrowseButton.IsEnabled = true;
                this.DestinationBox.IsEnabled = true;

            }
        }
        /// <summary>
        /// Works out the size of the selected files and shows the disk picker with it. On
        /// acceptance it stores the host, port and folder for `restoreRemote` and returns a display
        /// string; on cancel it returns an empty string.
        /// </summary>
        string selectDestinationFolder()
        {
            long size = -1;
            try
            {
                List<HyperVElement> backupedElements = new List<HyperVElement>();
                List<HyperVElement> maintainedElements = new List<HyperVElement>();

                // This holds the same list object as `information.fileList`, so putting it back
                // afterwards restores the full list.
                maintainedElements = this.information.fileList;

                bool selected = true;
                foreach (HyperVElement elem in this.information.fileList)
                {
                    // An element is treated as selected unless a matching list entry with an
                    // unchecked box is found. Elements without a drive type, or with no matching
                    // entry, always count.
                    selected = true;
                    if (elem.driveType.Length > 0)
                    {
                        foreach (SelectableDrive drive in loadedVMs)
                        {
                            // The first entry with the same file name and folder decides the
                            // outcome, and the search stops there.
                            if (elem.fileName == drive.fileName && elem.destPath == drive.filePath)
                            {
                                if (drive.selectedForBackup)
                                    break;

                                selected = false;
                                break;
                            }

                        }
                    }
                    if (selected)
                    {
                        backupedElements.Add(elem);
                    }
                }

                // `BackupSize` receives the filtered list for the duration of the call only. The
                // backup folder passed to it is taken from `SourceBox` by cutting at the last
                // backslash.
                this.information.fileList = backupedElements;
                size = HyperVClass.BackupSize(this.information, SourceBox.Text.Substring(0, SourceBox.Text.LastIndexOf('\\')));
                this.information.fileList = maintainedElements;

            }
            catch
            {

            }

            // Modal and owned by this window, so execution continues only after the picker closes.
            App.Reporting.DiskSelectionWindow picker = new App.Reporting.DiskSelectionWindow(size);
            picker.Owner = this;
            picker.ShowDialog();

            if (picker.Accepted)
            {

                // These three fields are what `restoreRemote` uses. The returned string is only
                // shown in `DestinationBox`.
                destinationDrive = picker.SelectedPath;
                machineName = picker.ConnectedHost;
                fileServerPort = picker.ConnectedPort;

                // For example, host `hv01` and folder `E:\` give `DstDriver:hv01->E:\`.
                return "DstDriver:" + machineName + "->" + destinationDrive;
            }
            else { return string.Empty; }
        }
        /// <summary>
        /// The start button follows whether the destination text is empty after each key release.
        /// </summary>
        private void DestinationBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (DestinationBox.Text.Length > 0)
            {
                StartButton.IsEnabled = true;
                return;
            }
            StartButton.IsEnabled = false;
        }
        /// <summary>
        /// Switching to a custom local folder saves the current text as the remote choice and shows
        /// the previously saved local path again.
        /// </summary>
        private void Rb_different_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                DestinationBox.IsEnabled = true;
                remotePath = DestinationBox.Text;
                DestinationBox.Text = localPath;
            }
            catch
            {

            }
        }
        /// <summary>
        /// Switching back saves the local text, shows the saved remote choice and opens the disk
        /// picker at once. If the picker is cancelled, the saved remote text stays in the box.
        /// </summary>
        private void Rb_same_Checked(object sender, RoutedEventArgs e)
        {
            DestinationBox.IsEnabled = false;
            localPath = DestinationBox.Text;
            DestinationBox.Text = remotePath;
            string destinationPath = selectDestinationFolder();
            if (destinationPath == string.Empty)
                return;
            DestinationBox.Text = destinationPath;
            StartButton.IsEnabled = true;
        }
        /// <summary>
        /// In custom mode it asks for a local folder, first with `FolderPicker` and then, if that
        /// throws, with the Windows Forms folder dialog. Otherwise it opens the remote disk picker.
        /// An empty result from either one leaves the box unchanged.
        /// </summary>
        private void Btn_browse_Click(object sender, RoutedEventArgs e)
        {
            string destinationPath = string.Empty;
            if (CustomPathRadio.IsChecked == true)
            {
                try
                {
                    FolderPicker picker = new FolderPicker();
                    picker.SetFolderMode(true);
                    picker.SetTitle("Restore");
                    if (picker.ShowPicker() != PickerResult.Ok)
                        return;
                    destinationPath = picker.GetSelectedPath();
                }
                catch (Exception)
                {
                    Logger.alert("Folder picker not available, using the folder browser", LogEvent);
                    System.Windows.Forms.FolderBrowserDialog fbg = new System.Windows.Forms.FolderBrowserDialog();

                    fbg.Description = "Select folder";
                    fbg.ShowDialog();
                    // A cancelled dialog leaves `SelectedPath` empty, which is treated as no
                    // choice.
                    if (fbg.SelectedPath == string.Empty)
                        return;
                    destinationPath = fbg.SelectedPath;
                }
            }
            else
            {
                destinationPath = selectDestinationFolder();
            }
            if (destinationPath == string.Empty)
                return;
            DestinationBox.Text = destinationPath;
            StartButton.IsEnabled = true;
        }
        /// <summary>
        /// Takes the host name from a UNC source path and lets the user enter credentials for it.
        /// For example, `\\nas01\backups\vm.xml` gives `nas01` after dropping the leading two
        /// backslashes and cutting at the next one.
        /// </summary>
        private void Btn_credentials_Click(object sender, RoutedEventArgs e)
        {
            string host = string.Empty;
            int end = 0;
            // `UpdateCredentialsButton` enables this button only for text that starts with two
            // backslashes and is longer than two characters, so `Substring(2)` has input to work
            // on.
            host = SourceBox.Text.Substring(2);
            try
            {
                end = host.IndexOf('\\');
            }
            catch
            {

            }
            // When no further backslash is found, the whole rest of the text is used as the host
            // name.
            if (end > 0)
            {
                host = host.Substring(0, end);
            }
            remoteHost = host;

            App.Reporting.CredentialsWindow dialog = new App.Reporting.CredentialsWindow("Credentials for " + host, SourceBox.Text);
            if (remoteUser != null)
                dialog.SetUserName(remoteUser);
            if (remotePass != null)
                dialog.SetPassword(remotePass);
            if (remoteDomain != null)
                dialog.SetDomain(remoteDomain);
            dialog.SetUseCustomCredentials(remoteToken);
            dialog.ShowDialog();
            if (dialog.IsConfirmed)
            {
                // When `GetUseCustomCredentials` returns false, the entered user, password and
                // domain are stored and tried at once. Otherwise they are cleared and
                // `remoteToken` goes back to true.
                if (!dialog.GetUseCustomCredentials())
                {
                    remoteUser = dialog.GetUserName();
                    remotePass = dialog.GetPassword();
                    remoteDomain = dialog.GetDomain();
                    remoteToken = false;
                    string error = null;
                    error = CommonLogic.Components.NetworkOperations.Authenticate(remoteHost, remoteUser, remotePass, remoteDomain);
                    // `Authenticate` returns null on success and an error text otherwise. On
                    // failure the values stay stored and `remoteToken` stays false, so the start
                    // button will try them again.
                    if (error != null)
                    {
                        System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#AuthFailed") + ": " + error, CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    remoteUser = string.Empty;
                    remotePass = string.Empty;
                    remoteDomain = string.Empty;
                    remoteToken = true;
                }
            }
        }
        private void SourceBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCredentialsButton();
        }
        /// <summary>
        /// Called on every change of the source text.
        /// </summary>
        private void UpdateCredentialsButton()
        {
            if (SourceBox.Text.StartsWith("\\\\") && SourceBox.Text.Length > 2)
            {
                CredentialsButton.IsEnabled = true;
                return;
            }
            CredentialsButton.IsEnabled = false;
        }
        /// <summary>
        /// Checks run in this order before the worker thread starts: a destination must be set,
        /// stored credentials must authenticate, and systems older than Windows 8 must not hold
        /// `.avhd` files in the list. Each failing check shows an error and returns without
        /// starting anything.
        /// </summary>
        private void Btn_restore_Click(object sender, RoutedEventArgs e)
        {
            if (DestinationBox.Text.Length == 0)
            {
                System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#0000007"), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!remoteToken)
            {
                try
                {
                    string tmp = string.Empty;

                    tmp = CommonLogic.Components.NetworkOperations.Authenticate(this.remoteHost, this.remoteUser, this.remotePass, this.remoteDomain);

                    // A non-null result is turned into an exception so that the single catch block
                    // below logs it and stops.
                    if (tmp != null)
                    {
                        throw new Exception(tmp);
                    }
                }
                catch (Exception ex)
                {
                    Logger.error("Machine information error: " + ex.Message, LogEvent);
                    System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#0000007"), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

                // Checks every loaded entry, whether selected or not. `EndsWith("AVHD")` on the
                // upper-cased name matches `disk.avhd` but not `disk.avhdx`.
                if (!MachineInfo.IsWindows8OrGreater(false))
                {
                    foreach (SelectableDrive drive in loadedVMs)
                    {
                        if (drive.fileName.ToUpperInvariant().EndsWith("AVHD"))
                        {
                            System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#0000051"), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);

                            return;

                        }
                    }
                }
                // Usage feedback records which destination mode was used.
                if (CustomPathRadio.IsChecked == true)
                {
                    Feedback.sendFeedback(AppConstants.FEEDBACK_NAME, CommonLogic.Const.FeedbackScreens.BTN_RESTORE_DIFF);
                }
                else
                {
                    Feedback.sendFeedback(AppConstants.FEEDBACK_NAME, CommonLogic.Const.FeedbackScreens.BTN_RESTORE_SAME);
                }
                CreateWorkerThread();
                // STA apartment and background status are set before `Start`. As a background
                // thread it does not keep the process alive once the foreground threads end.
                restoreThread.SetApartmentState(ApartmentState.STA);
                restoreThread.IsBackground = true;
                restoreThread.Start();
                // The worker reads the controls through their dispatchers, and it re-enables them
                // through `EnableControls` or its own calls when it finishes or fails.
                DisableControls();
                wasError = false;
                bugreport = new StringBuilder();
        }
        /// <summary>
        /// Releases the logger id and calls `RemoteAuth` for `remoteHost`, which is empty if no UNC
        /// source was used. Any failure of that call is ignored so closing goes ahead.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Logger.killUniqueID(UniqueId);
            try
            {
                CommonLogic.Components.NetworkOperations.RemoteAuth(this.remoteHost);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Restores the selected machine locally or on the chosen remote host.
        /// </summary>
        private void doRestore()
        {
            // The local or remote choice follows the `CustomPathRadio` state, which is read on the
            // UI thread because this runs on the worker thread.
            bool localRestore = false;
            wasError = false;
            CustomPathRadio.Dispatcher.Invoke((Action)delegate
            {
                if (CustomPathRadio.IsChecked == true)
                    localRestore = true;
            });
            if (localRestore)
                restoreLocal();
            else
                restoreRemote();
        }

        /// <summary>
        /// Returns the subfolder a file goes into under the restored machine's folder. XML files go
        /// in the machine folder itself; other files go in a folder named after the last part of
        /// their `destPath`. For example, `C:\VMs\web01\Disks` gives `Disks\`.
        /// </summary>
        private string getSubFolder(HyperVElement elem)
        {
            if (elem.fileName.ToUpperInvariant().EndsWith(".XML"))
                return string.Empty;
            return elem.destPath.Substring(elem.destPath.LastIndexOf("\\") + 1) + "\\";
        }

        /// <summary>
        /// Builds a file's path inside the backup. For example, backup folder `D:\Backups`,
        /// original name `web01`, type `T` and file `d.vhdx` give `D:\Backups\web01\T\d.vhdx`.
        /// Without a type, the file sits directly under the original name.
        /// </summary>
        private string getBackupFile(HyperVBackupInformation backupInfo, HyperVElement elem)
        {
            if (elem.driveType.Length != 0)
                return selectedVMsBackupPath + "\\" + backupInfo.Originalname + "\\" + elem.driveType + "\\" + elem.fileName;
            return selectedVMsBackupPath + "\\" + backupInfo.Originalname + "\\" + elem.fileName;
        }

        /// <summary>
        /// With no destination, the file goes back under its original folder in a new folder named
        /// after the machine. Otherwise it goes under `destination`, which `restoreLocal` has
        /// already ended with a backslash. The folder is created if missing, even when only the
        /// returned path is needed.
        /// </summary>
        private string prepareDestinationFile(HyperVBackupInformation backupInfo, HyperVElement elem, string destination, string subFolder)
        {
            string folder;
            if (destination.Length == 0)
                folder = elem.originalPath + "\\" + backupInfo.name + "\\" + subFolder;
            else
                folder = destination + backupInfo.name + "\\" + subFolder;
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder + elem.fileName;
        }

        /// <summary>
        /// Runs on the worker thread. It shows the error box without an owner, then re-enables only
        /// the start button through its dispatcher and resets the progress bar and status.
        /// </summary>
        private void abortLocalRestore()
        {
            System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#0000007") + "\n" + CommonLogic.Components.Translator.GetTrad("#CheckBackup"), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
            StartButton.Dispatcher.Invoke((Action)delegate { StartButton.IsEnabled = true; });
            BackupProgress.Dispatcher.Invoke((Action)delegate { BackupProgress.Value = 0; });
            StatusLabel.Dispatcher.Invoke((Action)delegate
            {
                StatusLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000007");
            });
        }

        /// <summary>
        /// Local restore in order: check Hyper-V, prepare the destination, apply the edited names
        /// and the disk selection, load the configuration XML, stop if any target file exists, copy
        /// the disks, rewrite their paths in the XML, save it, and register the machine with
        /// `RestoreFromBackup`.
        /// </summary>
        private void restoreLocal()
        {
            if (!HyperVClass.IsHyperVInstalled())
            {
                System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#HyperVMissing").Replace("{0}", "Hyper-V") + "\n" + CommonLogic.Components.Translator.GetTrad("#CheckBackup"), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                // `Environment.Exit` ends the whole process, so the `return` after it is never
                // reached.
                Environment.Exit(0);
                return;
            }
            HyperVClass hyperV = new HyperVClass();
            hyperV.uniqueID = UniqueId;
            // Reset so that the first progress event of the first file always updates the bar.
            progESize = 0;

            string destination = string.Empty;
            DestinationBox.Dispatcher.Invoke((Action)delegate
            {
                destination = DestinationBox.Text;
            });
            // Ensures a trailing separator for the concatenations in `prepareDestinationFile`; for
            // example, `E:\Restore` becomes `E:\Restore\`. An empty destination stays empty and
            // means restoring to the original folders.
            if (destination.Length > 0 && !destination.EndsWith("\\"))
                destination += "\\";
            try
            {
                if (destination.Length != 0 && !Directory.Exists(destination))
                {
                    try
                    {
                        Directory.CreateDirectory(destination);
                    }
                    catch (Exception ex)
                    {
                        Logger.alert("Could not create folder " + destination + ": " + ex.Message, LogEvent);
                        abortLocalRestore();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.alert("Could not access folder " + destination + ": " + ex.Message, LogEvent);
                abortLocalRestore();
                return;
            }

            string sourceFile = string.Empty;
            string destFile = string.Empty;
            string subFolder = string.Empty;
            string xmlFile = string.Empty;
            // This is the same object as `information`, not a copy. The name and path edits and
            // the removals below therefore change the loaded backup, and a second run starts from
            // the reduced list.
            HyperVBackupInformation backupInfo = this.information;
            VmNameBox.Dispatcher.Invoke((Action)delegate { backupInfo.name = VmNameBox.Text; });
            SnapshotPathBox.Dispatcher.Invoke((Action)delegate { backupInfo.snapshotPath = SnapshotPathBox.Text; });
            SettingsPathBox.Dispatcher.Invoke((Action)delegate { backupInfo.settingsPath = SettingsPathBox.Text; });

            // Unselected elements are collected first and removed afterwards, because removing
            // from `fileList` while enumerating it would throw.
            List<HyperVElement> unselectedElements = new List<HyperVElement>();
            foreach (HyperVElement elem in backupInfo.fileList)
            {
                if (elem.driveType.Length > 0)
                {
                    bool unselected = false;
                    foreach (SelectableDrive drive in loadedVMs)
                    {
                        if (drive.fileName == elem.fileName && drive.filePath == elem.destPath && !drive.selectedForBackup)
                            unselected = true;
                    }
                    if (unselected)
                        unselectedElements.Add(elem);
                }
            }
            foreach (HyperVElement elem in unselectedElements)
            {
                backupInfo.fileList.Remove(elem);
            }
            unselectedElements.Clear();

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            // The configuration file is looked up inside the backup by the last part of its
            // original path. For example, `xmlPath` `C:\VMs\web01\cfg.xml` with original name
            // `web01` gives `D:\Backups\web01\cfg.xml`.
            int lastSlash = 0;
            try
            {
                lastSlash = backupInfo.xmlPath.LastIndexOf('\\');
            }
            catch
            {

            }
            if (lastSlash == -1)
                lastSlash = 0;
            xmlFile = selectedVMsBackupPath + "\\" + backupInfo.Originalname + backupInfo.xmlPath.Substring(lastSlash);
            if (!File.Exists(xmlFile))
            {
                Logger.error("XML file " + xmlFile + " of machine " + backupInfo.name + " not found", LogEvent);
                // `xmlName` starts with the backslash, as in `\cfg.xml`.
                string xmlName = backupInfo.xmlPath.Substring(backupInfo.xmlPath.LastIndexOf('\\'));
                System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#XmlNotFound") + " " + xmlName + ".\n" + CommonLogic.Components.Translator.GetTrad("#CheckBackup"), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                StartButton.Dispatcher.Invoke((Action)delegate { StartButton.IsEnabled = true; });
                BackupProgress.Dispatcher.Invoke((Action)delegate { BackupProgress.Value = 0; });
                StatusLabel.Dispatcher.Invoke((Action)delegate
                {
                    StatusLabel.Content = CommonLogic.Components.Translator.GetTrad("#XmlNotFound") + " " + xmlName + ".";
                });
                return;
            }

            xmlDoc.Load(xmlFile);
            // Checks every target path before any copying, so an existing file stops the run with
            // nothing overwritten. Target folders are still created by `prepareDestinationFile`.
            foreach (HyperVElement elem in backupInfo.fileList)
            {
                subFolder = getSubFolder(elem);
                destFile = prepareDestinationFile(backupInfo, elem, destination, subFolder);
                if (File.Exists(destFile))
                {
                    Logger.alert("Destination file already exists", LogEvent);
                    abortLocalRestore();
                    return;
                }
            }

            // The path rewriting works on the raw XML text, which is parsed again just before
            // saving.
            string xmlText = xmlDoc.InnerXml;
            string xmlDestFile = string.Empty;
            foreach (HyperVElement elem in backupInfo.fileList)
            {
                // The configuration file is not copied. Its target path is remembered, and the
                // rewritten document is saved there after all disks are copied.
                bool isXml = elem.fileName.ToUpperInvariant().EndsWith(".XML");
                subFolder = getSubFolder(elem);
                sourceFile = getBackupFile(backupInfo, elem);
                try
                {
                    destFile = prepareDestinationFile(backupInfo, elem, destination, subFolder);
                    if (!isXml)
                    {
                        Logger.message("Copying file " + elem.fileName, LogEvent);
                        // Reading goes through `ProgressStream` so `NotifyUpload` can drive the
                        // progress bar. The copy uses a wait of 1000 with `setMsToWait`, where the
                        // remote upload uses 300.
                        ProgressStream input = new ProgressStream(Alphaleonis.Win32.Filesystem.File.Open(sourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read));
                        FileStream output = null;
                        try
                        {
                            if (File.Exists(destFile))
                                File.Delete(destFile);
                            output = File.Create(destFile);
                        }
                        catch
                        {
                            input.Close();
                            throw;
                        }
                        try
                        {
                            input.setMsToWait(1000);
                            input.ProgressChanged += new EventHandler<ProgressChangedEventArgs>(NotifyUpload);
                            input.Seek(0, SeekOrigin.Begin);
                            StatusLabel.Dispatcher.Invoke((Action)delegate
                            {
                                StatusLabel.Content = "File: " + elem.fileName;
                            });
                            input.CopyTo(output);
                        }
                        finally
                        {
                            output.Close();
                            input.Close();
                        }
                    }
                    else
                    {
                        xmlDestFile = destFile;
                    }
                    // Each occurrence of the file's original full path in the configuration text
                    // is replaced by its new path, including the XML element itself. For example,
                    // `C:\VMs\web01\Disks\d.vhdx` becomes `E:\Restore\web01_restore\Disks\d.vhdx`.
                    xmlText = xmlText.Replace(elem.originalPath + "\\" + elem.fileName, destFile);
                }
                catch (Exception ex)
                {
                    Logger.alert("Error copying files of " + backupInfo.name + ": " + ex.Message, LogEvent);
                    StartButton.Dispatcher.Invoke((Action)delegate { StartButton.IsEnabled = true; });
                    BackupProgress.Dispatcher.Invoke((Action)delegate { BackupProgress.Value = 0; });
                    StatusLabel.Dispatcher.Invoke((Action)delegate
                    {
                        StatusLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000025") + ": " + ex.Message;
                    });
                    return;
                }
            }

            try
            {
                StatusLabel.Dispatcher.Invoke((Action)delegate
                {
                    StatusLabel.Content = "Saving configuration...";
                });
                // Parsing the rewritten text checks that it is still valid XML before saving. If
                // the list held no XML element, `xmlDestFile` is still empty and the save throws
                // into the catch below.
                xmlDoc.LoadXml(xmlText);
                xmlDoc.Save(xmlDestFile);
            }
            catch (Exception ex)
            {
                Logger.error("Error saving configuration of " + backupInfo.name + ": " + ex.Message, LogEvent);
                StartButton.Dispatcher.Invoke((Action)delegate { StartButton.IsEnabled = true; });
                BackupProgress.Dispatcher.Invoke((Action)delegate { BackupProgress.Value = 0; });
                StatusLabel.Dispatcher.Invoke((Action)delegate
                {
                    StatusLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000025") + ": " + ex.Message;
                });
                return;
            }

            BackupProgress.Dispatcher.Invoke((Action)delegate { BackupProgress.Value = 0; });
            Logger.message("Registering machine", LogEvent);
            StatusLabel.Dispatcher.Invoke((Action)delegate
            {
                StatusLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000069");
            });
            BackupProgress.Dispatcher.Invoke((Action)delegate { BackupProgress.IsIndeterminate = true; });

            // The overwrite choice is read on the UI thread and passed to `RestoreFromBackup`,
            // together with the rewritten document and the destination.
            bool overwrite = false;
            OverwriteCheckBox.Dispatcher.Invoke((Action)delegate
            {
                if (OverwriteCheckBox.IsChecked == true)
                    overwrite = true;
            });
            if (!hyperV.RestoreFromBackup(xmlDoc, backupInfo, destination, overwrite))
            {
                Logger.error("Restore of " + backupInfo.name + " failed", LogEvent);
                StatusLabel.Dispatcher.Invoke((Action)delegate
                {
                    StatusLabel.Content = CommonLogic.Components.Translator.GetTrad("#RestoreFailed");
                });
            }
            else
            {
                StatusLabel.Dispatcher.Invoke((Action)delegate
                {
                    StatusLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000022");
                });
                Logger.message("Machine restored", LogEvent);
            }

            // `wasError` reflects `ErrorInformed` events logged under this window's id during the
            // run, including those from `hyperV`, which was given `UniqueId`. Any such error turns
            // the result into the failure message even when `RestoreFromBackup` returned true.
            if (wasError)
            {
                this.Dispatcher.Invoke((Action)delegate
                {
                    System.Windows.MessageBox.Show(this, CommonLogic.Components.Translator.GetTrad("#RestoreFailed") + ": " + bugreport.ToString().Trim(), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                });
                BackupProgress.Dispatcher.Invoke((Action)delegate
                {
                    BackupProgress.Value = 0;
                });
            }
            else
            {
                BackupProgress.Dispatcher.Invoke((Action)delegate
                {
                    BackupProgress.IsIndeterminate = false;
                    BackupProgress.Value = 100;
                });
                // On success the window closes on the UI thread. The worker then still runs the
                // final progress reset and re-enables the start button.
                this.Dispatcher.Invoke((Action)delegate
                {
                    System.Windows.MessageBox.Show(this, CommonLogic.Components.Translator.GetTrad("#0000022"), CommonLogic.Components.Translator.GetTrad("#0000022"), MessageBoxButton.OK, MessageBoxImage.Information);
                });
                this.Dispatcher.Invoke((Action)delegate
                {
                    Close();
                });
            }

            BackupProgress.Dispatcher.Invoke((Action)delegate
            {
                BackupProgress.IsIndeterminate = false;
                BackupProgress.Value = 0;
            });
            Logger.message("Removing remote temporal files", LogEvent);
            StartButton.Dispatcher.Invoke((Action)delegate
            {
                StartButton.IsEnabled = true;
            });
        }

        /// <summary>
        /// Remote restore in order: connect (finding the port again if needed), get an access
        /// token, register for callbacks, send the restore description, upload the selected disks
        /// and the rewritten configuration, check the connection, start the restore, and report.
        /// Each failure shows an error, closes the open clients and re-enables the controls.
        /// </summary>
        private void restoreRemote()
        {
            bool overwriteAll = false;
            UraniumServiceClientClient service = null;
            BackupProgress.Dispatcher.Invoke((Action)delegate
            {
                BackupProgress.IsIndeterminate = true;
                BackupProgress.Value = 0;
            });
            Logger.message("Connecting to " + machineName, LogEvent);
            try
            {
                // `InstanceContext(this)` makes this window the callback target, so the service's
                // status, alert, error and event notifications arrive in the `Notify` methods
                // above.
                service = wcfproxy.OpenServiceClient(machineName, fileServerPort.ToString(), new InstanceContext(this), 1);
            }
            catch (Exception exc)
            {
                try
                {
                    Logger.message("ERROR 113 ", LogEvent);
                    // The warning goes to the console only when the failed attempt used a non-zero
                    // port.
                    if (fileServerPort != 0)
                    {
                        Console.WriteLine("Warning: " + CommonLogic.Components.Translator.GetTrad("#RemoteWarning"));
                    }
                    ServiceHelper sh = new ServiceHelper();
                    fileServerPort = wcfproxy.GetServicePortNumber(machineName, new InstanceContext(this));
                    // A port of 0 means none was found. The original connection error is thrown
                    // again and reported by the catch below.
                    if (fileServerPort == 0)
                    {
                        throw exc;
                    }
                }
                catch (Exception exc2)
                {
                    Logger.error(CommonLogic.Components.Translator.GetTrad("#0000013") + " " + machineName + ": " + exc2.Message, LogEvent);
                    System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#0000013") + " " + machineName + ": " + exc2.Message, CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                    EnableControls(CommonLogic.Components.Translator.GetTrad("#0000013") + " " + machineName);
                    return;
                }
                // A single retry on the newly found port. If it fails too, the run stops.
                try
                {
                    service = wcfproxy.OpenServiceClient(machineName, fileServerPort.ToString(), new InstanceContext(this), 1);
                }
                catch (Exception exce)
                {
                    Logger.error(CommonLogic.Components.Translator.GetTrad("#0000013") + " " + machineName + ": " + exce.Message, LogEvent);
                    System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#0000013") + " " + machineName + ": " + exce.Message, CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                    EnableControls(CommonLogic.Components.Translator.GetTrad("#0000013") + " " + machineName);
                    return;
                }
            }

            string firstToken = string.Empty;
            // Token request: the service provides a random string, the client combines it with the
            // local key in `CallServiceForToken`, and the service's answer is decoded locally. The
            // decoded token is then passed with every file operation.
            this.connectionToken = service.GenerateString();
            string key = System.Text.Encoding.Default.GetString(EncodingKeyProvider.GetKey());
            firstToken = CommonLogic.Objects.Token.DecodeToken(service.GetToken(CommonLogic.Objects.Token.CallServiceForToken(key, this.connectionToken)));

            // The deny and invalid token values from `ServiceLogic.Variables` end the run before
            // anything is sent.
            if (firstToken == ServiceLogic.Variables.getDenyToken() || firstToken == ServiceLogic.Variables.getInvalidToken())
            {
                Logger.error(CommonLogic.Components.Translator.GetTrad("#0000057"), LogEvent);
                System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("#0000057"), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                try { service.Close(); }
                catch { }
                EnableControls(CommonLogic.Components.Translator.GetTrad("#0000057"));
                return;
            }

            Logger.message("Enviando Halvorsen", LogEvent);

            try
            {
                // `remoteUniqueID` must be assigned before `Subscribe`, because `NotifyEvent`
                // compares every incoming event with it.
                remoteUniqueID = service.GetUID("RestoreApp");
                service.Subscribe(remoteUniqueID);
                // The edited name and paths are copied into `information` on the UI thread, then
                // converted to the remote type and sent with `SetRestore` under the remote id.
                this.VmNameBox.Dispatcher.Invoke((Action)delegate
                {
                    this.information.name = this.VmNameBox.Text;
                });

                this.SnapshotPathBox.Dispatcher.Invoke((Action)delegate
                {
                    this.information.snapshotPath = this.SnapshotPathBox.Text;
                });
                this.SettingsPathBox.Dispatcher.Invoke((Action)delegate
                {
                    this.information.settingsPath = this.SettingsPathBox.Text;
                });
                RemoteHyperVBackupInformation rem = new RemoteHyperVBackupInformation();
                rem = HyperVClass.ConvertToRemoteBackupInfo(this.information);
                service.SetRestore(rem, remoteUniqueID);

            }
            catch (Exception exc)
            {
                Logger.error("ERROR 115" + exc.Message, LogEvent);
                System.Windows.MessageBox.Show(exc.Message, CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                try { service.Close(); }
                catch { }

                EnableControls(exc.Message);
                return;
            }
            // Errors reported by the service through callbacks during setup end the run here.
            // `bugreport` is cleared after it is shown.
            if (wasError)
            {
                this.Dispatcher.Invoke((Action)delegate
                {
                    System.Windows.MessageBox.Show(this, CommonLogic.Components.Translator.GetTrad("#0000025") + ": " + bugreport.ToString().Trim(), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                });
                this.BackupProgress.Dispatcher.Invoke((Action)delegate
                {
                    BackupProgress.Value = 0;
                });
                EnableControls(bugreport.ToString().Trim());
                bugreport.Clear();
                return;
            }

            this.BackupProgress.Dispatcher.Invoke((Action)delegate
            {
                BackupProgress.IsIndeterminate = false;
                BackupProgress.Value = 0;
            });
            Logger.message("Uploading files", LogEvent);

            string remoteFolder = string.Empty;
            ServiceFileStreamClient fileClient = null;
            try
            {
                // Same selection filter as `restoreLocal`: unselected disks are collected, then
                // removed from `information.fileList` itself.
                List<HyperVElement> unselectedElements = new List<HyperVElement>();
                foreach (HyperVElement elem in information.fileList)
                {
                    if (elem.driveType.Length > 0)
                    {
                        bool unselected = false;
                        foreach (SelectableDrive drive in loadedVMs)
                        {
                            if (drive.fileName == elem.fileName && drive.filePath == elem.destPath && !drive.selectedForBackup)
                                unselected = true;
                        }
                        if (unselected)
                            unselectedElements.Add(elem);
                    }
                }
                foreach (HyperVElement elem in unselectedElements)
                {
                    information.fileList.Remove(elem);
                }

                fileClient = wcfproxy.CreateFileStreamClient(machineName, fileServerPort);
                bool uploaded = false;
                string sourceFile = string.Empty;
                string destFile = string.Empty;
                string xmlSource = string.Empty;
                string xmlDest = string.Empty;
                bool exists = false;
                List<DoubleString> replacements = new List<DoubleString>();
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                bool upload = false;

                // `wasError` is checked before each file, so an error from an earlier upload
                // exception or from a remote event stops the loop before the next file.
                foreach (HyperVElement elem in information.fileList)
                {
                    if (wasError)
                    {
                        this.Dispatcher.Invoke((Action)delegate
                        {
                            System.Windows.MessageBox.Show(this, CommonLogic.Components.Translator.GetTrad("#0000025") + ": " + bugreport.ToString().Trim(), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                        BackupProgress.Dispatcher.Invoke((Action)delegate
                        {
                            BackupProgress.Value = 0;
                        });
                        EnableControls(bugreport.ToString().Trim());
                        bugreport.Clear();
                        try { fileClient.Close(); }
                        catch { }
                        try { service.Close(); }
                        catch { }
                        return;
                    }
                    uploaded = false;
                    sourceFile = getBackupFile(information, elem);

                    if (!destinationDrive.EndsWith("\\"))
                        destinationDrive = destinationDrive + '\\';

                    // The remote layout follows the backup's own structure by drive type. For
                    // example, `E:\`, name `web01_restore`, type `T` and file `d.vhdx` give
                    // `E:\web01_restore\T\d.vhdx`. The local restore instead uses `getSubFolder`.
                    if (elem.driveType.Length != 0)
                        destFile = destinationDrive + information.name + "\\" + elem.driveType + "\\" + elem.fileName;
                    else
                        destFile = destinationDrive + information.name + "\\" + elem.fileName;

                    // The machine folder on the remote host, passed later to `StartRestore`.
                    remoteFolder = destinationDrive + information.name;

                    // The configuration file is only remembered here. It is uploaded after the
                    // loop, once all path replacements are known.
                    if (elem.fileName.ToUpperInvariant().EndsWith(".XML"))
                    {
                        xmlSource = sourceFile;
                        xmlDest = destFile;
                    }
                    else
                    {
                        try
                        {
                            // If the target already exists, the user is asked whether to overwrite
                            // it. Answering no skips the upload, but the path replacement below is
                            // still recorded, so the configuration points at the existing remote
                            // file.
                            exists = service.FileExists(firstToken, destFile);
                            upload = false;
                            if (exists)
                            {
                                MessageBoxResult answer = System.Windows.MessageBox.Show(string.Format(CommonLogic.Components.Translator.GetTrad("#OverwriteFile"), elem.fileName), CommonLogic.Components.Translator.GetTrad("#OverwriteTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                                if (answer == MessageBoxResult.Yes)
                                    upload = true;
                                else
                                    Logger.message("File " + elem.fileName + " skipped", LogEvent);
                            }
                            else
                            {
                                upload = true;
                            }
                            if (upload)
                            {
                                ProgressStream input = new ProgressStream(Alphaleonis.Win32.Filesystem.File.Open(sourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read));
                                try
                                {
                                    // The upload stream uses a wait of 300 and the same progress
                                    // handler as the local copy.
                                    input.setMsToWait(300);
                                    input.ProgressChanged += new EventHandler<ProgressChangedEventArgs>(NotifyUpload);
                                    input.Seek(0, SeekOrigin.Begin);
                                    StatusLabel.Dispatcher.Invoke((Action)delegate
                                    {
                                        StatusLabel.Content = "File: " + elem.fileName;
                                    });
                                    uploaded = fileClient.Upload(destFile, firstToken, input);
                                }
                                finally
                                {
                                    input.Dispose();
                                }
                                Logger.message("File " + elem.fileName + " uploaded", LogEvent);
                            }
                            // An attempted upload that reports failure ends the whole run. The
                            // file client and the service are closed.
                            if (upload && !uploaded)
                            {
                                Logger.error("File upload failed", LogEvent);
                                EnableControls(CommonLogic.Components.Translator.GetTrad("#UploadFailed"));
                                try { fileClient.Close(); }
                                catch { }
                                try { service.Close(); }
                                catch { }
                                return;
                            }
                            replacements.Add(new DoubleString(Path.Combine(elem.originalPath, elem.fileName), destFile));
                        }
                        catch (Exception ex)
                        {
                            bugreport.AppendLine(ex.Message);
                            wasError = true;
                            EnableControls(ex.Message);
                            Logger.error("Upload error: " + ex.Message, LogEvent);
                            System.Windows.MessageBox.Show(ex.Message, CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    exists = false;
                }

                // `xmlSource` is empty when no XML element was in the list. In that case `Load`
                // throws and the outer catch ends the run.
                Logger.message("Uploading configuration", LogEvent);
                xmlDoc.Load(xmlSource);
                string xmlText = xmlDoc.InnerXml;
                // Replacements are applied in upload order, each over the whole text.
                foreach (DoubleString pair in replacements)
                {
                    xmlText = xmlText.Replace(pair.first, pair.second);
                }
                xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(xmlText);

                // The rewritten configuration is saved under its original file name in a temporary
                // folder, then uploaded from that file.
                string tempFolder = CommonLogic.Components.FolderManager.GetTempDirectory();
                string tempXml = Path.Combine(tempFolder, xmlSource.Substring(xmlSource.LastIndexOf('\\') + 1));
                xmlDoc.Save(tempXml);
                // The configuration file gets the same overwrite question as the disks.
                exists = service.FileExists(firstToken, xmlDest);
                upload = false;
                if (exists)
                {
                    MessageBoxResult answer = System.Windows.MessageBox.Show(string.Format(CommonLogic.Components.Translator.GetTrad("#OverwriteFile"), xmlSource.Substring(xmlSource.LastIndexOf('\\'))), CommonLogic.Components.Translator.GetTrad("#OverwriteTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Yes)
                        upload = true;
                    else
                        Logger.message("File " + xmlSource.Substring(xmlSource.LastIndexOf('\\')) + " skipped", LogEvent);
                }
                else
                {
                    upload = true;
                }
                if (upload)
                {
                    System.IO.Stream stream = new FileStream(tempXml, FileMode.Open);
                    try
                    {
                        uploaded = fileClient.Upload(xmlDest, firstToken, stream);
                    }
                    finally
                    {
                        stream.Dispose();
                    }
                    Logger.message("File " + xmlSource.Substring(xmlSource.LastIndexOf('\\')) + " uploaded", LogEvent);
                }
                // When the configuration upload is declined, `uploaded` still holds the result of
                // the last disk upload in the loop.
                if (!uploaded)
                {
                    Logger.error("Configuration upload failed", LogEvent);
                    EnableControls(CommonLogic.Components.Translator.GetTrad("#UploadFailed"));
                    try { fileClient.Close(); }
                    catch { }
                    try { service.Close(); }
                    catch { }
                    return;
                }
                // Removing the temporary folder fails if it holds other files, and that error is
                // ignored.
                try
                {
                    File.Delete(tempXml);
                    Directory.Delete(tempFolder);
                }
                catch
                {

                }
                try { fileClient.Close(); }
                catch { }
            }
            catch (Exception ex)
            {
                Logger.error("ERROR:" + ex.Message, LogEvent);
                if (fileClient != null)
                {
                    try { fileClient.Close(); }
                    catch { }
                }
                System.Windows.MessageBox.Show(ex.Message, CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                try { service.Close(); }
                catch { }
                EnableControls(ex.Message);
                return;
            }

            Logger.message("Files uploaded", LogEvent);
            StatusLabel.Dispatcher.Invoke((Action)delegate
            {
                StatusLabel.Content = CommonLogic.Components.Translator.GetTrad("#0000069");
            });
            // The overwrite choice is read and the box disabled in the same UI call, so it cannot
            // change before `StartRestore`.
            OverwriteCheckBox.Dispatcher.Invoke((Action)delegate
            {
                if (OverwriteCheckBox.IsChecked == true)
                    overwriteAll = true;
                OverwriteCheckBox.IsEnabled = false;
            });
            BackupProgress.Dispatcher.Invoke((Action)delegate
            {
                BackupProgress.IsIndeterminate = true;
            });

            // The heartbeat checks that the service channel still works after the uploads. If it
            // fails, a new client is opened on the same port and subscribed again under the same
            // remote id, so callbacks keep matching.
            try
            {
                service.SendBeat("Restore");
            }
            catch
            {
                try
                {
                    try { service.Close(); }
                    catch { }
                    service = wcfproxy.OpenServiceClient(machineName, fileServerPort.ToString(), new InstanceContext(this), 1);
                    service.Subscribe(remoteUniqueID);
                }
                catch (Exception ex)
                {
                    Logger.error("ERROR 116 " + ex.Message, LogEvent);
                    System.Windows.MessageBox.Show(ex.Message, CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                    try { service.Close(); }
                    catch { }
                    EnableControls(ex.Message);
                    BackupProgress.Dispatcher.Invoke((Action)delegate
                    {
                        BackupProgress.IsIndeterminate = false;
                        BackupProgress.Value = 0;
                    });
                    return;
                }
            }

            try
            {
                // The remote service restores the machine from the uploaded files in
                // `remoteFolder`. Errors it reports through callbacks set `wasError` via
                // `DoHandle`.
                service.StartRestore(firstToken, remoteUniqueID, overwriteAll, remoteFolder);
            }
            catch (Exception ex)
            {
                Logger.error("ERROR 116 " + ex.Message, LogEvent);
                System.Windows.MessageBox.Show(ex.Message, CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                try { service.Close(); }
                catch { }
                EnableControls(ex.Message);
                BackupProgress.Dispatcher.Invoke((Action)delegate
                {
                    BackupProgress.IsIndeterminate = false;
                    BackupProgress.Value = 0;
                });
                return;
            }
            // The service is closed before `wasError` is checked, so only error events that
            // arrived before this point affect the result.
            try { service.Close(); }
            catch { }

            // Failure keeps the window open with the error text and re-enables the controls.
            // `EnableControls(string.Empty)` leaves the failure status that was just set.
            if (wasError)
            {
                Logger.error("Error restoring machine:" + bugreport.ToString().Trim(), LogEvent);
                this.Dispatcher.Invoke((Action)delegate
                {
                    System.Windows.MessageBox.Show(this, CommonLogic.Components.Translator.GetTrad("#RestoreFailed") + ": " + bugreport.ToString().Trim(), CommonLogic.Components.Translator.GetTrad("#0000025"), MessageBoxButton.OK, MessageBoxImage.Error);
                });
                bugreport.Clear();
                StatusLabel.Dispatcher.Invoke((Action)delegate
                {
                    StatusLabel.Content = CommonLogic.Components.Translator.GetTrad("#RestoreFailed");
                });
                BackupProgress.Dispatcher.Invoke((Action)delegate
                {
                    BackupProgress.IsIndeterminate = false;
                    BackupProgress.Value = 0;
                });
                EnableControls(string.Empty);
                return;
            }

            // On success the bar is set to 100, the success message is shown, and the window
            // closes on the UI thread.
            Logger.message("DONE!.", LogEvent);
            BackupProgress.Dispatcher.Invoke((Action)delegate
            {
                BackupProgress.IsIndeterminate = false;
                BackupProgress.Value = 100;
            });
            this.Dispatcher.Invoke((Action)delegate
            {
                System.Windows.MessageBox.Show(this, CommonLogic.Components.Translator.GetTrad("#0000022"), CommonLogic.Components.Translator.GetTrad("#0000022"), MessageBoxButton.OK, MessageBoxImage.Information);
            });
            this.Dispatcher.Invoke((Action)delegate
            {
                Close();
            });
        }

#endregion

    }
}
