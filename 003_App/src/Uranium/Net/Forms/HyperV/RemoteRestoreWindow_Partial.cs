/*
 * Restores a Hyper-V virtual machine from a backup description: an XML file deserialized into
 * HyperVBackupInformation whose disk entries fill the selectable loadedVMs list. The user picks
 * that file, then a target, either a local folder or a remote service address chosen in
 * browseNetwork. button3_Click validates the input and starts executeCopy on a background STA
 * thread. The local branch copies the files, rewrites their paths in the VM configuration XML and
 * calls HyperVClass.RestoreFromBackup; the remote branch uploads the files through a WCF client
 * and asks the service to restore. Status reaches btnLogger_statusEvent through Logger.StatusEvent
 * (filtered by LoggerUniqueId) or the WCF callback NotifyEvent (filtered by lastInstaceUid);
 * errors set the shared throwsError/errorMessage pair, which executeCopy checks at fixed points.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using System.Xml.Serialization;
using App.Ui;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;
using CommonLogic.Objects.ClassessUtils;
using Microsoft.Win32;
using ServiceLogic;
using Uranium.Net.modalForms;
using Virtualization.HyperV;
using Logger = CommonLogic.Components.Logger;

namespace Uranium.Net.Forms.HyperV {
    /// <summary>
    /// Interaction logic for RemoteRestoreWindow.xaml
    /// </summary>
    public sealed partial class RemoteRestoreWindow : Window, INotifyPropertyChanged, UraniumServiceClientCallback {
        /// <summary>
        /// Credentials and host for the source share. button_user_Click fills them, button3_Click
        /// passes them to NetworkOperations.Authenticate, and RemoteRestoreWindow_Closing passes
        /// _server to NetworkOperations.RemoteAuth. _server is only the host part of a UNC source
        /// path.
        /// </summary>
        private string _user = string.Empty, _passwd = string.Empty, _dom = string.Empty, _server = string.Empty;
        /// <summary>
        /// While anon is true, button3_Click skips authentication. It turns false only after the
        /// user enters credentials in button_user_Click.
        /// </summary>
        private bool anon = true;
        /// <summary>
        /// Remote service endpoint and target folder, set only when the NetworkBrowse dialog in
        /// browseNetwork reports a valid choice. remotePort stays -1 until then and can be replaced
        /// by service.resignService in executeCopy.
        /// </summary>
        private string remoteAddress = string.Empty;
        private int remotePort = -1;
        private string remotePath = string.Empty;
        /// <summary>
        /// Remembered textBox3 contents for the radio button that is not selected, so switching
        /// between local and remote brings back the last text typed for each.
        /// </summary>
        private string localTargetText = string.Empty;
        private string remoteTargetText = string.Empty;
        /// <summary>
        /// Id used to filter the global Logger.StatusEvent. It is taken in the constructor and
        /// released with Logger.killUniqueID when the window closes.
        /// </summary>
        public string LoggerUniqueId = string.Empty;
        /// <summary>
        /// Id handed out by the remote service through client.GetUID. NotifyEvent ignores callbacks
        /// carrying any other id; it stays empty until a remote restore reaches GetUID.
        /// </summary>
        private string lastInstaceUid = string.Empty;
        #region Objects
        /// <summary>
        /// Creates the WCF clients: the control client (GetService), the upload stream client
        /// (GetServiceStream) and the resignService call used after a failed connection.
        /// </summary>
        private ServiceClientFactory service = new ServiceClientFactory();
        /// <summary>
        /// Value returned by client.GenerateString, combined with the embedded key to request a
        /// session token.
        /// </summary>
        private string generatedString = string.Empty;
        /// <summary>
        /// The loaded backup description. button_source_Click replaces it; executeCopy overwrites
        /// its name, settingsPath and snapshotPath and removes unselected disks from fileList, so
        /// these changes remain for any later run in the same window.
        /// </summary>
        private HyperVBackupInformation restore = new HyperVBackupInformation();
        /// <summary>
        /// Folder that holds the chosen backup XML. Source files are resolved as
        /// xmlFolder\Originalname\[driveType\]fileName.
        /// </summary>
        private string xmlFolder = string.Empty;
        #endregion

        #region Help Utils
        /// <summary>
        /// Captured in the constructor, which runs on the UI thread. The Notify* callbacks post
        /// their logging onto it.
        /// </summary>
        private SynchronizationContext _syncCont;
        #endregion
        #region bindings
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged so WPF bindings on DataContext (this window) refresh; the null
        /// check skips raising when there are no listeners.
        /// </summary>
        public void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// One entry per backup file that has a driveType. Each entry's selectedForBackup flag
        /// decides whether that disk is restored, matched back to fileList by fileName plus
        /// destPath.
        /// </summary>
        public ObservableCollection<SelectableDrive> _loadedVMs { get; set; }
        /// <summary>
        /// Setter raises the change notification so bindings follow when the collection instance is
        /// replaced.
        /// </summary>
        public ObservableCollection<SelectableDrive> loadedVMs {
            get { return _loadedVMs; }
            set {
                _loadedVMs = value;
                OnPropertyChanged("loadedVMs");
            }
        }
        #endregion
        /// <summary>
        /// DataContext is set before InitializeComponent so XAML bindings resolve against this
        /// window. The synchronization context must be captured here, on the UI thread, for the
        /// later Post calls to reach it.
        /// </summary>
        public RemoteRestoreWindow() {
            this.DataContext = this;
            _syncCont = SynchronizationContext.Current;
            InitializeComponent();
            // init the strings
            titleLabel.Content = Translator.GetTrad("BackupOrigin");
            // The translated text is a format string; "Hyper-V" fills its {0} slot.
            label_destination.Content = String.Format(Translator.GetTrad("BackupDestination"), "Hyper-V");
            button_source.Content = Translator.GetTrad("changeUser");
            label_name.Content = Translator.GetTrad("NameBackup");
            label_destination_settings.Content = Translator.GetTrad("Path");
            label_destination_snapshot.Content = Translator.GetTrad("Path");
            column_file.Header = Translator.GetTrad("ColumnName");
            label_nfs.Content = Translator.GetTrad("nfsMountPath");
            button_nfs.Content = Translator.GetTrad("changeUser");
            checkBox.Content = Translator.GetTrad("WriteRestore");
            label_client.Content = Translator.GetTrad("clientIp") + ":";
            radio_mount.Content = Translator.GetTrad("nfsMount");
            radio_local.Content = Translator.GetTrad("Network");
            label.Content = Translator.GetTrad("WantedLocation");
            button3.Content = Translator.GetTrad("changeUser");
            // Bind the vm list
            loadedVMs = new ObservableCollection<SelectableDrive>();
            // The list view is also bound in code to the same collection, so Add and Clear calls
            // in button_source_Click show up at once.
            driveListView.ItemsSource = loadedVMs;
            // init the needed values
            LoggerUniqueId = Logger.getUniqueID("RemoteRestore");
            // Subscribes to a static event; RemoteRestoreWindow_Closing removes the handler and
            // releases the id.
            Logger.StatusEvent += Logger_StatusEvent;
        }

        /// <summary>
        /// Logger.StatusEvent is shared by every logger id, so only events raised under this
        /// window's id are handled.
        /// </summary>
        private void Logger_StatusEvent(object sender, Logger.StatusEventArgs e) {
            if (e.IdString == this.LoggerUniqueId) {
                btnLogger_statusEvent(e);
            }
        }

        /// <summary>
        /// Maps a service status to the UI. It can be called from the logger's thread or the WCF
        /// callback thread, hence Dispatcher.Invoke for label updates. Errors are not shown here
        /// but collected in errorMessage with throwsError set; executeCopy reports them at its next
        /// check. Any exception thrown in here is logged and swallowed.
        /// </summary>
        private void btnLogger_statusEvent(Logger.StatusEventArgs e) {
            try {
                switch (e.Status) {
                    case ServiceEvent.warn:
                        label1.Dispatcher.Invoke(new Action(() => {
                            label1.Content = Translator.GetTrad(e.ErrorText);
                        }));
                        break;
                    case ServiceEvent.error:
                        // Several error events in one run accumulate as separate lines, shown
                        // together later after Trim.
                        errorMessage.AppendLine(Translator.GetTrad(e.ErrorText));
                        throwsError = true;
                        break;
                    case ServiceEvent.restoreDone:
                        label1.Dispatcher.Invoke(new Action(() => {
                            label1.Content = Translator.GetTrad("BackupFinished") + " : " + Translator.GetTrad(e.ErrorText);
                        }));
                        break;
                    case ServiceEvent.restoreEnd:
                        label1.Content = Translator.GetTrad("sessionKeyExpired");
                        MessageBox.Show(Translator.GetTrad("sessionKeyExpired"), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        break;
                    default:
                        // Any other status is only logged as an alert with its number and instance
                        // id.
                        Logger.alert("Je n'ai pas de message pour le status numero " + e.Status + " de l'instance " + e.IdString);
                        break;
                }
            } catch (Exception err) {
                Logger.error("[RemoteRestoreWindow->btnLogger_statusEvent] " + err.Message);
            }
        }
        /// <summary>
        /// throwsError and errorMessage are reset in button3_Click before each run;
        /// btnLogger_statusEvent and the upload catch in executeCopy set them.
        /// </summary>
        bool throwsError = false;
        StringBuilder errorMessage;
        System.Threading.Thread thr;
        /// <summary>
        /// Last percentage pushed to the progress bar. Progress callbacks compare against it so the
        /// same value is not logged or dispatched twice.
        /// </summary>
        double oldPercent;
        /// <summary>
        /// Only creates the thread. button3_Click sets the apartment state and background flag
        /// before Start, as SetApartmentState only takes effect on a thread that has not started.
        /// </summary>
        public void CreateWorkerThread() {
            this.thr = new System.Threading.Thread(executeCopy);
        }
        /// <summary>
        /// Runs on the UI thread right after the worker starts, so it sets IsEnabled directly.
        /// unlockButton re-enables the same controls plus checkBox; checkBox is disabled later, in
        /// the remote branch of executeCopy.
        /// </summary>
        private void disableWhileRunning() {
            button3.IsEnabled = false;
            button_source.IsEnabled = false;
            textBox_name.IsEnabled = false;
            textBox_destination_settings.IsEnabled = false;
            textBox_destination_snapshot.IsEnabled = false;
            driveListView.IsEnabled = false;
            radio_local.IsEnabled = false;
            radio_mount.IsEnabled = false;
            button_nfs.IsEnabled = false;
            textBox3.IsEnabled = false;
        }
        /// <summary>
        /// Called from the worker thread, so every control change goes through its Dispatcher. It
        /// also clears the progress bar. An empty message leaves label1 unchanged.
        /// </summary>
        private void unlockButton(string message) {
            button3.Dispatcher.Invoke(new Action(() => { button3.IsEnabled = true; }));
            button_source.Dispatcher.Invoke(new Action(() => { button_source.IsEnabled = true; }));
            textBox_name.Dispatcher.Invoke(new Action(() => { textBox_name.IsEnabled = true; }));
            textBox_destination_settings.Dispatcher.Invoke(new Action(() => { textBox_destination_settings.IsEnabled = true; }));
            textBox_destination_snapshot.Dispatcher.Invoke(new Action(() => { textBox_destination_snapshot.IsEnabled = true; }));
            driveListView.Dispatcher.Invoke(new Action(() => { driveListView.IsEnabled = true; }));
            radio_local.Dispatcher.Invoke(new Action(() => { radio_local.IsEnabled = true; }));
            radio_mount.Dispatcher.Invoke(new Action(() => { radio_mount.IsEnabled = true; }));
            button_nfs.Dispatcher.Invoke(new Action(() => { button_nfs.IsEnabled = true; }));
            textBox3.Dispatcher.Invoke(new Action(() => { textBox3.IsEnabled = true; }));
            progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = false; progressBar.Value = 0; }));
            checkBox.Dispatcher.Invoke(new Action(() => { checkBox.IsEnabled = true; }));
            if (message.Length > 0) {
                label1.Dispatcher.Invoke(new Action(() => { label1.Content = message; }));
            }
        }
        /// <summary>
        /// Stream Position and Length are whole numbers, so the division truncates: 1,500 bytes of
        /// 4,000 gives 150,000 / 4,000 = 37. A zero-length stream throws on the division, the catch
        /// swallows it and percent stays 0. Logging and the progress bar update happen only when
        /// the whole percentage changes.
        /// </summary>
        private void progressBar_ChangeValue(object sender, System.ComponentModel.ProgressChangedEventArgs e) {
            ProgressStream stream = (ProgressStream)sender;
            double percent = 0;
            try {
                percent = (stream.Position * 100) / stream.Length;
            } catch {
            }
            if (oldPercent != percent) {
                Logger.message("[backUp] File: " + stream.Length + " is " + percent.ToString() + "%");
                oldPercent = percent;
                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = oldPercent; }));
            }
        }
        /// <summary>
        /// Detaches from the global logger event and releases the id so no later status reaches a
        /// closed window. Any failure of the NetworkOperations.RemoteAuth call is ignored so
        /// closing cannot fail.
        /// </summary>
        private void RemoteRestoreWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            Logger.StatusEvent -= Logger_StatusEvent;
            Logger.killUniqueID(this.LoggerUniqueId);
            try {
                NetworkOperations.RemoteAuth(this._server);
            } catch {
            }
        }
        /// <summary>
        /// With the local radio checked, a folder picker is shown. If FolderSelectionDialog throws,
        /// the WinForms FolderBrowserDialog is used instead and only an empty SelectedPath counts
        /// as cancel. Otherwise the remote browser is opened. An empty result leaves textBox3 and
        /// button3 as they were.
        /// </summary>
        private void button_nfs_Click(object sender, RoutedEventArgs e) {
            string temp = string.Empty;
            if (radio_local.IsChecked == true) {
                try {
                    FolderSelectionDialog folderDialogResult = new FolderSelectionDialog();
                    folderDialogResult.showNewFolderButton = true;
                    folderDialogResult.initDirectory = "";
                    if (folderDialogResult.showDialog() != FolderDialogResult.OK) {
                        return;
                    }
                    temp = folderDialogResult.directory;
                } catch (Exception) {
                    Logger.alert("You need to install oleacc UI extension, pelase check user guide for install procedure");
                    System.Windows.Forms.FolderBrowserDialog browser = new System.Windows.Forms.FolderBrowserDialog();
                    browser.Description = "Please select the folder destination for files";
                    browser.ShowDialog();
                    if (browser.SelectedPath == string.Empty) {
                        return;
                    }
                    temp = browser.SelectedPath;
                }
            } else {
                temp = browseNetwork();
            }
            if (temp == string.Empty) {
                return;
            }
            this.textBox3.Text = temp;
            button3.IsEnabled = true;
        }
        /// <summary>
        /// Works out the size of the files that would be restored, then opens NetworkBrowse with
        /// it. Non-disk files are always counted; a disk is left out only when its loadedVMs entry
        /// exists and is unselected. restore.fileList is swapped for the filtered list just for
        /// BackupSize and then set back. Any exception leaves the size at -1.
        /// </summary>
        private string browseNetwork() {
            NetworkBrowse browser;
            bool add;
            long size = -1;
            try {
                List<HyperVElement> list = new List<HyperVElement>();
                List<HyperVElement> list2 = new List<HyperVElement>();
                list2 = restore.fileList;
                add = true;
                foreach (HyperVElement item in restore.fileList) {
                    add = true;
                    if (item.driveType.Length > 0) {
                        foreach (SelectableDrive i in loadedVMs) {
                            // The first loadedVMs entry with the same fileName and destPath
                            // decides; an item with no match is kept.
                            if (item.fileName == i.fileName && item.destPath == i.filePath) {
                                if (!i.selectedForBackup) {
                                    add = false;
                                    break;
                                } else {
                                    break;
                                }
                            }
                        }
                    }
                    if (add) {
                        list.Add(item);
                    }
                }
                restore.fileList = list;
                // The base folder is the source file path up to its last backslash, e.g.
                // "D:\bk\vm.xml" gives "D:\bk". A path with no backslash makes Substring throw,
                // which the catch turns into size -1.
                size = HyperVClass.BackupSize(restore, textBox_source.Text.Substring(0, textBox_source.Text.LastIndexOf('\\')));
                restore.fileList = list2;
            } catch {
            }
            browser = new NetworkBrowse(size);
            browser.Owner = this;
            browser.ShowDialog();
            // Only a confirmed dialog changes the remote endpoint; the returned text is what
            // textBox3 displays, e.g. "Remote: host - path".
            if (browser.isValid) {
                this.remotePath = browser.path;
                this.remoteAddress = browser.address;
                this.remotePort = browser.port;
                return "Remote: " + this.remoteAddress + " - " + this.remotePath;
            }
            return string.Empty;
        }
        /// <summary>
        /// Runs the checks in order: a target is filled in, credentials work when not anonymous,
        /// and no .vhdx disk is listed before Windows 8. Then it resets the error state, starts
        /// executeCopy on a background thread and locks the form. Any failed check shows a message
        /// and returns before the thread exists.
        /// </summary>
        private void button3_Click(object sender, RoutedEventArgs e) {
            if (textBox3.Text.Length == 0) {
                MessageBox.Show(Translator.GetTrad("errorDestinationFolder"), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (!anon) {
                try {
                    string response = string.Empty;
                    // Authenticate reports success with null; any returned text is treated as the
                    // error message and ends up in the catch below.
                    response = NetworkOperations.Authenticate(_server, _user, _passwd, _dom);
                    if (response != null) {
                        throw new Exception(response);
                    }
                } catch (Exception err) {
                    Logger.error("[RemoteRestoreWindow] authentication error : " + err.Message);
                    MessageBox.Show(Translator.GetTrad("errorDestinationFolder"), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }
            if (!MachineInfo.IsWindows8OrGreater(false)) {
                // Every listed disk is checked, whether selected or not; one .vhdx name, compared
                // case-insensitively, blocks the whole restore.
                foreach (SelectableDrive drive in loadedVMs) {
                    if (drive.fileName.ToUpperInvariant().EndsWith(".VHDX")) {
                        MessageBox.Show(Translator.GetTrad("vhdxNotSupported"), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                }
            }
            if (radio_local.IsChecked == true) {
                Feedback.sendFeedback("HyperVRestore", "local");
            } else {
                Feedback.sendFeedback("HyperVRestore", "remote");
            }
            // Both are reset before Start because status events raised during the run write into
            // them.
            throwsError = false;
            errorMessage = new StringBuilder();
            CreateWorkerThread();
            // The worker shows message boxes itself; IsBackground lets the process exit without
            // waiting for this thread.
            thr.SetApartmentState(ApartmentState.STA);
            thr.IsBackground = true;
            thr.Start();
            disableWhileRunning();
        }
        /// <summary>
        /// Saves the remote text and puts back the last local text. Any exception here is ignored.
        /// </summary>
        private void radio_local_Checked(object sender, RoutedEventArgs e) {
            try {
                textBox3.IsEnabled = true;
                remoteTargetText = textBox3.Text;
                textBox3.Text = localTargetText;
            } catch {
            }
        }
        /// <summary>
        /// Remote targets can only be chosen through the browser, so manual typing is disabled. The
        /// local text is saved and the previous remote text shown, then the browser opens at once;
        /// cancelling it keeps that previous remote text.
        /// </summary>
        private void radio_mount_Checked(object sender, RoutedEventArgs e) {
            textBox3.IsEnabled = false;
            localTargetText = textBox3.Text;
            textBox3.Text = remoteTargetText;
            string selected = browseNetwork();
            if (selected == string.Empty) {
                return;
            }
            this.textBox3.Text = selected;
            button3.IsEnabled = true;
        }
        /// <summary>
        /// button3 is enabled only while textBox3 holds text.
        /// </summary>
        private void textBox3_KeyUp(object sender, KeyEventArgs e) {
            if (textBox3.Text.Length > 0) {
                button3.IsEnabled = true;
            } else {
                button3.IsEnabled = false;
            }
        }
        /// <summary>
        /// Loads a backup description. DtdProcessing.Prohibit makes the reader reject documents
        /// with a DTD. Any failure while reading shows errorReadingBackup and returns before the
        /// name, path fields and disk list are refreshed.
        /// </summary>
        private void button_source_Click(object sender, RoutedEventArgs e) {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = false;
            dialog.DefaultExt = ".xml";
            if (dialog.ShowDialog() == true) {
                string fileName = dialog.FileNames[0];
                try {
                    using (System.IO.Stream stream = System.IO.File.Open(fileName, System.IO.FileMode.Open)) {
                        XmlSerializer serializer = new XmlSerializer(typeof(HyperVBackupInformation));
                        restore = (HyperVBackupInformation)serializer.Deserialize(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }));
                    }
                    // Folder of the backup file, e.g. "D:\bk\Web01.xml" gives "D:\bk"; all source
                    // files are resolved under it.
                    xmlFolder = fileName.Substring(0, fileName.LastIndexOf('\\'));
                    textBox_source.Text = fileName;
                } catch (Exception err) {
                    Logger.alert("[RemoteRestoreWindow] error reading the backup file : " + err.Message);
                    MessageBox.Show(Translator.GetTrad("errorReadingBackup"));
                    return;
                }
                // The proposed VM name gets a "_restore" suffix, e.g. "Web01" becomes
                // "Web01_restore".
                textBox_name.Text = restore.name + "_restore";
                textBox_destination_settings.Text = restore.settingsPath;
                textBox_destination_snapshot.Text = restore.snapshotPath;
                // Only entries with a driveType become selectable rows. The display text is
                // "driveType : destPath\fileName", while destPath and fileName are kept separately
                // as the match keys used later.
                loadedVMs.Clear();
                foreach (HyperVElement item in restore.fileList) {
                    if (item.driveType.Length > 0) {
                        SelectableDrive drive = new SelectableDrive(item.driveType + " : " + item.destPath + "\\" + item.fileName, item.destPath, item.fileName);
                        loadedVMs.Add(drive);
                    }
                }
                textBox_name.IsEnabled = true;
                textBox_destination_settings.IsEnabled = true;
                textBox_destination_snapshot.IsEnabled = true;
                button_nfs.IsEnabled = true;
                textBox3.IsEnabled = true;
            }
        }
        /// <summary>
        /// Takes the host from a UNC source: "\\srv\share\b.xml" becomes "srv\share\b.xml" after
        /// Substring(2), '\' is found at 3, giving "srv". chargeName enables this button only for
        /// text that starts with "\\" and is longer than two characters. Cancelling the dialog
        /// changes nothing.
        /// </summary>
        private void button_user_Click(object sender, RoutedEventArgs e) {
            string result = string.Empty;
            int index = 0;
            result = textBox_source.Text.Substring(2);
            try {
                index = result.IndexOf('\\');
            } catch {
            }
            if (index > 0)
                result = result.Substring(0, index);
            _server = result;
            AuthenticationDialog login = new AuthenticationDialog(@"\\" + result, textBox_source.Text);
            if (_user != null) {
                login.username = _user;
            }
            if (_passwd != null) {
                login.password = _passwd;
            }
            if (_dom != null) {
                login.target = _dom;
            }
            login.anonymous = anon;
            login.ShowDialog();
            if (login.result) {
                // The credentials are stored and anon cleared before they are checked, so after a
                // rejected attempt they are still kept and button3_Click will try them again.
                if (!login.anonymous) {
                    _user = login.username;
                    _passwd = login.password;
                    _dom = login.target;
                    anon = false;

                    string response = null;
                    response = NetworkOperations.Authenticate(_server, _user, _passwd, _dom);
                    if (response != null) {
                        MessageBox.Show(Translator.GetTrad("wrongCredentials") + "\n" + response, Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                } else {
                    _user = string.Empty;
                    _passwd = string.Empty;
                    _dom = string.Empty;
                    anon = true;
                }
            }
        }
        /// <summary>
        /// Enables the credentials button only for a UNC source path, since button_user_Click
        /// extracts the server from it.
        /// </summary>
        private void chargeName() {
            if (textBox_source.Text.StartsWith(@"\\") && textBox_source.Text.Length > 2) {
                button_user.IsEnabled = true;
            } else {
                button_user.IsEnabled = false;
            }
        }
        private void textBox_TextChanged(object sender, TextChangedEventArgs e) {
            chargeName();
        }
        /// <summary>
        /// NotifyStatus, NotifyAlert and NotifyError are service callbacks that may run off the UI
        /// thread. They post their logging to the captured UI context. The posted state,
        /// lastInstaceUid, is not used by the lambdas.
        /// </summary>
        public void NotifyStatus(string status) {
            SendOrPostCallback ConsoleLogger = (object a) => Logger.message("Status : " + status);
            _syncCont.Post(ConsoleLogger, lastInstaceUid);
        }
        public void NotifyAlert(string alert) {
            SendOrPostCallback ConsoleLogger = (object a) => Logger.alert("Alert : " + alert);
            _syncCont.Post(ConsoleLogger, lastInstaceUid);
        }
        public void NotifyError(string error) {
            SendOrPostCallback ConsoleLogger = (object a) => Logger.error("Error : " + error);
            _syncCont.Post(ConsoleLogger, lastInstaceUid);
        }
        /// <summary>
        /// Only callbacks for this window's remote instance are handled. Before GetUID assigns
        /// lastInstaceUid it is empty, so an event with the default empty iString also passes. The
        /// status is handled on the calling thread, and an empty callback is then posted to the UI
        /// context.
        /// </summary>
        public void NotifyEvent(ServiceEvent status, string iString = "", string errorstring = "", float percent = 0) {
            if (iString == lastInstaceUid) {
                btnLogger_statusEvent(new Logger.StatusEventArgs(status, percent, iString, errorstring));
                SendOrPostCallback callback = (object a) => { };
                _syncCont.Post(callback, lastInstaceUid);
            }
        }

        /// <summary>
        /// Worker-thread body. It reads every UI value through Dispatcher.Invoke. The local branch
        /// copies files, rewrites the VM configuration and restores through HyperVClass; the remote
        /// branch authenticates to the service, uploads the files and starts a server-side restore.
        /// Each failure resets the affected UI parts and returns.
        /// </summary>
        private void executeCopy() {
            bool isLocal = false;
            throwsError = false;
            // The radio state has to be read on the UI thread, so it is copied into a local
            // through Invoke.
            radio_local.Dispatcher.Invoke(new Action(() => {
                if (radio_local.IsChecked == true) {
                    isLocal = true;
                }
            }));
            if (isLocal) {
                // Without Hyper-V installed locally, the whole process exits with code 0 after the
                // message.
                if (!HyperVClass.IsHyperVInstalled()) {
                    MessageBox.Show(Translator.GetTrad("featureNotInstalled").Replace("{0}", "Hyper-V") + " " + Translator.GetTrad("checkUserGuide"), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    Environment.Exit(0);
                    return;
                }
                HyperVClass hyperV = new HyperVClass();
                hyperV.uniqueID = LoggerUniqueId;
                oldPercent = 0;
                string targetPath = string.Empty;
                // A non-empty target gets a trailing backslash, e.g. "E:\VMs" becomes "E:\VMs\".
                // An empty target means each file is restored beside its item.originalPath.
                textBox3.Dispatcher.Invoke(new Action(() => { targetPath = textBox3.Text; }));
                if (targetPath.Length > 0 && !targetPath.EndsWith("\\")) {
                    targetPath = targetPath + "\\";
                }
                try {
                    // Both failure paths reset only button3, the progress bar and the label, not
                    // the full unlockButton set.
                    if (targetPath.Length != 0 && !System.IO.Directory.Exists(targetPath)) {
                        try {
                            System.IO.Directory.CreateDirectory(targetPath);
                        } catch (Exception e) {
                            Logger.alert("[restore] cannot create the folder " + targetPath + " : " + e.Message);
                            MessageBox.Show(Translator.GetTrad("errorDestinationFolder") + "\n\n" + Translator.GetTrad("checkUserGuide"), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                            button3.Dispatcher.Invoke(new Action(() => { button3.IsEnabled = true; }));
                            progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                            label1.Dispatcher.Invoke(new Action(() => { label1.Content = Translator.GetTrad("errorDestinationFolder"); }));
                            return;
                        }
                    }
                } catch (Exception e) {
                    Logger.alert("[restore] cannot check the folder " + targetPath + " : " + e.Message);
                    MessageBox.Show(Translator.GetTrad("errorDestinationFolder") + "\n\n" + Translator.GetTrad("checkUserGuide"), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    button3.Dispatcher.Invoke(new Action(() => { button3.IsEnabled = true; }));
                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                    label1.Dispatcher.Invoke(new Action(() => { label1.Content = Translator.GetTrad("errorDestinationFolder"); }));
                    return;
                }
                string sourceFile = string.Empty;
                string targetFile = string.Empty;
                string subFolder = string.Empty;
                string xmlFile = string.Empty;
                // The edited name and paths are written into restore before its file list is used.
                textBox_name.Dispatcher.Invoke(new Action(() => { this.restore.name = textBox_name.Text; }));
                textBox_destination_snapshot.Dispatcher.Invoke(new Action(() => { this.restore.snapshotPath = textBox_destination_snapshot.Text; }));
                textBox_destination_settings.Dispatcher.Invoke(new Action(() => { this.restore.settingsPath = textBox_destination_settings.Text; }));
                // A disk is dropped when a loadedVMs entry with the same fileName and destPath is
                // unselected. Items are collected first and removed after the loop, because
                // removing from a List during foreach throws. The removal is permanent for this
                // restore object.
                List<HyperVElement> removeList = new List<HyperVElement>();
                foreach (HyperVElement item in restore.fileList) {
                    if (item.driveType.Length > 0) {
                        bool elemFound = false;
                        foreach (SelectableDrive i in this.loadedVMs) {
                            if (i.fileName == item.fileName && i.filePath == item.destPath && !i.selectedForBackup) {
                                elemFound = true;
                            }
                        }
                        if (elemFound) {
                            removeList.Add(item);
                        }
                    }
                }
                foreach (HyperVElement item in removeList) {
                    restore.fileList.Remove(item);
                }
                removeList.Clear();
                XmlDocument doc = new XmlDocument();
                // A null XmlResolver keeps Load from resolving external resources referenced by
                // the document.
                doc.XmlResolver = null;
                // Path of the VM configuration inside the backup: xmlFolder "D:\bk", Originalname
                // "Web01" and xmlPath "C:\VMs\ABC.xml" give "D:\bk\Web01\ABC.xml", since the
                // Substring keeps the leading '\'. Without a backslash, index becomes 0 and the
                // whole xmlPath is appended.
                int index = 0;
                try {
                    index = restore.xmlPath.LastIndexOf('\\');
                } catch {
                }
                if (index == -1) {
                    index = 0;
                }
                xmlFile = xmlFolder + "\\" + restore.Originalname + restore.xmlPath.Substring(index);
                if (!System.IO.File.Exists(xmlFile)) {
                    Logger.error("[restore] configuration file " + xmlFile + " of " + restore.name + " not found");
                    MessageBox.Show(Translator.GetTrad("fileNotFound") + ": " + restore.xmlPath.Substring(restore.xmlPath.LastIndexOf('\\')) + "\n" + Translator.GetTrad("checkUserGuide"), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    button3.Dispatcher.Invoke(new Action(() => { button3.IsEnabled = true; }));
                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                    label1.Dispatcher.Invoke(new Action(() => {
                        label1.Content = Translator.GetTrad("fileNotFound") + ": " + restore.xmlPath.Substring(restore.xmlPath.LastIndexOf('\\'));
                    }));
                    return;
                }
                doc.Load(xmlFile);
                // First pass: every target path is built and checked before anything is copied, so
                // a single existing file aborts the run with nothing written. Folders for each
                // target are created along the way.
                foreach (HyperVElement item in restore.fileList) {
                    // The configuration XML goes straight into the VM folder. Other files go into
                    // a subfolder named after the last part of destPath: "C:\VMs\Web01\Virtual
                    // Hard Disks" gives "Virtual Hard Disks\".
                    if (item.fileName.ToUpperInvariant().EndsWith(".XML")) {
                        subFolder = string.Empty;
                    } else {
                        subFolder = item.destPath.Substring(item.destPath.LastIndexOf("\\") + 1) + "\\";
                    }
                    if (targetPath.Length == 0) {
                        // With targetPath "E:\VMs\" and name "Web01_restore", a disk lands at
                        // "E:\VMs\Web01_restore\Virtual Hard Disks\disk.vhdx". With no target,
                        // originalPath takes the place of targetPath.
                        targetFile = item.originalPath + "\\" + restore.name + "\\" + subFolder + item.fileName;
                        if (!System.IO.Directory.Exists(item.originalPath + "\\" + restore.name + "\\" + subFolder)) {
                            System.IO.Directory.CreateDirectory(item.originalPath + "\\" + restore.name + "\\" + subFolder);
                        }
                    } else {
                        targetFile = targetPath + restore.name + "\\" + subFolder + item.fileName;
                        if (!System.IO.Directory.Exists(targetPath + restore.name + "\\" + subFolder)) {
                            System.IO.Directory.CreateDirectory(targetPath + restore.name + "\\" + subFolder);
                        }
                    }
                    if (System.IO.File.Exists(targetFile)) {
                        Logger.alert("[restore] a file of the machine already exists at the destination");
                        MessageBox.Show(Translator.GetTrad("errorDestinationFolder") + "\n\n" + Translator.GetTrad("checkUserGuide"), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        button3.Dispatcher.Invoke(new Action(() => { button3.IsEnabled = true; }));
                        progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                        label1.Dispatcher.Invoke(new Action(() => { label1.Content = Translator.GetTrad("errorDestinationFolder"); }));
                        return;
                    }
                }
                // The configuration is edited as text: each copied file's original full path is
                // replaced by its new location.
                string contents = doc.InnerXml;
                string xmlTarget = string.Empty;
                foreach (HyperVElement item in restore.fileList) {
                    bool isXml = false;
                    if (item.fileName.ToUpperInvariant().EndsWith(".XML")) {
                        subFolder = string.Empty;
                        isXml = true;
                    } else {
                        subFolder = item.destPath.Substring(item.destPath.LastIndexOf("\\") + 1) + "\\";
                    }
                    // Inside the backup, disks sit under a driveType folder and other files sit
                    // directly under Originalname.
                    if (item.driveType.Length != 0) {
                        sourceFile = xmlFolder + "\\" + restore.Originalname + "\\" + item.driveType + "\\" + item.fileName;
                    } else {
                        sourceFile = xmlFolder + "\\" + restore.Originalname + "\\" + item.fileName;
                    }
                    try {
                        if (targetPath.Length == 0) {
                            targetFile = item.originalPath + "\\" + restore.name + "\\" + subFolder + item.fileName;
                            if (!System.IO.Directory.Exists(item.originalPath + "\\" + restore.name + "\\" + subFolder)) {
                                System.IO.Directory.CreateDirectory(item.originalPath + "\\" + restore.name + "\\" + subFolder);
                            }
                        } else {
                            targetFile = targetPath + restore.name + "\\" + subFolder + item.fileName;
                            if (!System.IO.Directory.Exists(targetPath + restore.name + "\\" + subFolder)) {
                                System.IO.Directory.CreateDirectory(targetPath + restore.name + "\\" + subFolder);
                            }
                        }
                        // The configuration file is not copied here; only its target is
                        // remembered, because it is saved after all path replacements.
                        if (!isXml) {
                            Logger.message("[restore] copying " + item.fileName);
                            ProgressStream stream = new ProgressStream(Alphaleonis.Win32.Filesystem.File.Open(sourceFile, Alphaleonis.Win32.Filesystem.FileMode.Open, Alphaleonis.Win32.Filesystem.FileAccess.Read));
                            System.IO.FileStream target = null;
                            try {
                                // Any existing file is deleted before File.Create. Both streams
                                // are closed in finally, even when the copy throws.
                                if (System.IO.File.Exists(targetFile)) {
                                    System.IO.File.Delete(targetFile);
                                }
                                target = System.IO.File.Create(targetFile);
                                stream.setMsToWait(1000);
                                // Progress callbacks feed progressBar_ChangeValue while CopyTo
                                // runs.
                                stream.ProgressChanged += progressBar_ChangeValue;
                                stream.Seek(0, System.IO.SeekOrigin.Begin);
                                label1.Dispatcher.Invoke(new Action(() => { label1.Content = "Copying : " + item.fileName; }));
                                stream.CopyTo(target);
                            } finally {
                                if (target != null) {
                                    target.Close();
                                }
                                stream.Close();
                            }
                        } else {
                            xmlTarget = targetFile;
                        }
                        // A plain, case-sensitive text replace. Every occurrence of, say,
                        // "C:\VMs\Web01\Virtual Hard Disks\disk.vhdx" becomes the new targetFile.
                        contents = contents.Replace(item.originalPath + "\\" + item.fileName, targetFile);
                    } catch (Exception e) {
                        Logger.alert("[restore] error copying the files of " + restore.name + " : " + e.Message);
                        button3.Dispatcher.Invoke(new Action(() => { button3.IsEnabled = true; }));
                        progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                        label1.Dispatcher.Invoke(new Action(() => { label1.Content = Translator.GetTrad("errorPopupWindow") + "\n" + e.Message; }));
                        return;
                    }
                }
                // If fileList had no .xml entry, xmlTarget is still empty and Save throws, which
                // lands in this catch.
                try {
                    label1.Dispatcher.Invoke(new Action(() => { label1.Content = "Updating the configuration..."; }));
                    doc.LoadXml(contents);
                    doc.Save(xmlTarget);
                } catch (Exception e) {
                    Logger.error("[restore] error writing the configuration of " + restore.name + " : " + e.Message);
                    button3.Dispatcher.Invoke(new Action(() => { button3.IsEnabled = true; }));
                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                    label1.Dispatcher.Invoke(new Action(() => { label1.Content = Translator.GetTrad("errorPopupWindow") + "\n" + e.Message; }));
                    return;
                }
                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                Logger.message("[restore] files copied");
                label1.Dispatcher.Invoke(new Action(() => { label1.Content = Translator.GetTrad("BackupFinished"); }));
                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = true; }));
                // The checkbox decides whether RestoreFromBackup may overwrite. It receives the
                // rewritten document, the trimmed restore and the normalized target.
                bool overwrite = false;
                checkBox.Dispatcher.Invoke(new Action(() => {
                    if (checkBox.IsChecked == true) {
                        overwrite = true;
                    }
                }));
                // The return value only changes the label. The popup and window closing below
                // depend on throwsError, which error events raised during the restore can set.
                if (!hyperV.RestoreFromBackup(doc, restore, targetPath, overwrite)) {
                    Logger.error("[restore] restore of " + restore.name + " failed");
                    label1.Dispatcher.Invoke(new Action(() => { label1.Content = Translator.GetTrad("errorCopying"); }));
                } else {
                    label1.Dispatcher.Invoke(new Action(() => { label1.Content = Translator.GetTrad("RestoreFinished"); }));
                    Logger.message("[Restore] --> SUCCESS");
                }
                if (throwsError == true) {
                    this.Dispatcher.Invoke(new Action(() => {
                        MessageBox.Show(this, Translator.GetTrad("errorCopying") + "\n" + errorMessage.ToString().Trim(), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    }));
                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                } else {
                    // On success the window is closed after the confirmation box.
                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = false; progressBar.Value = 100; }));
                    this.Dispatcher.Invoke(new Action(() => {
                        MessageBox.Show(this, Translator.GetTrad("RestoreFinished"), Translator.GetTrad("RestoreFinished"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }));
                    this.Dispatcher.Invoke(new Action(() => {
                        Close();
                    }));
                }
                // This final reset runs on both outcomes.
                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = false; progressBar.Value = 0; }));
                Logger.message("[RESTORE] FINISHED");
                button3.Dispatcher.Invoke(new Action(() => { button3.IsEnabled = true; }));
                return;
            }

            // Remote branch. The progress bar runs indeterminate while connecting and
            // authenticating.
            bool writeRestore = false;
            UraniumServiceClientClient client = null;
            progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = true; progressBar.Value = 0; }));
            Logger.message("Creating a client for : " + remoteAddress);
            try {
                // If the first connection fails, resignService is asked for a port. A result of 0
                // rethrows the original exception; otherwise one more GetService is tried with the
                // new port. Both failures unlock the form and end the run.
                client = service.GetService(remoteAddress, remotePort.ToString(), new InstanceContext(this), 1);
            } catch (Exception e) {
                try {
                    Logger.message("The credential has probably expired, trying to reaquire!!");
                    if (remotePort != 0)
                        Console.WriteLine("Le potil ne correspond pas" + Translator.GetTrad("givenPortDifferentFromSavedPort"));
                    ServiceHelper helper = new ServiceHelper();
                    remotePort = service.resignService(remoteAddress, new InstanceContext(this));
                    if (remotePort == 0) {
                        throw e;
                    }
                } catch (Exception en) {
                    Logger.error(Translator.GetTrad("errorConnectRemote") + " '" + remoteAddress + "\n" + en.Message);
                    MessageBox.Show(Translator.GetTrad("errorConnectRemote") + " '" + remoteAddress + "\n" + en.Message, Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    unlockButton(Translator.GetTrad("errorConnectRemote") + " '" + remoteAddress);
                    return;
                }
                try {
                    client = service.GetService(remoteAddress, remotePort.ToString(), new InstanceContext(this), 1);
                } catch (Exception en) {
                    Logger.error(Translator.GetTrad("errorConnectRemote") + " '" + remoteAddress + "\n" + en.Message);
                    MessageBox.Show(Translator.GetTrad("errorConnectRemote") + " '" + remoteAddress + "\n" + en.Message, Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    unlockButton(Translator.GetTrad("errorConnectRemote") + " '" + remoteAddress);
                    return;
                }
            }
            // Session token handshake: the service generates a string, which is combined with the
            // embedded key into a token request, and the reply is decoded. The two literal
            // exception names coming back as the token are treated as an expired or unknown key.
            string token = string.Empty;
            try {
                generatedString = client.GenerateString();
                string keyvalue = Encoding.Default.GetString(EmbeddedPayload.GetData());
                token = Token.DecodeToken(client.GetToken(Token.CallServiceForToken(keyvalue, generatedString)));
                if (token == "UnknownKeyException" || token == "ExpiredKeyException") {
                    throw new Exception(Translator.GetTrad("sessionKeyExpired"));
                }
            } catch (Exception e) {
                Logger.error(Translator.GetTrad("errorSessionKey") + "\n" + e.Message);
                MessageBox.Show(Translator.GetTrad("errorSessionKey") + "\n" + e.Message, Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                // The client is closed on every failure path from here on; errors while closing
                // are ignored.
                try {
                    client.Close();
                } catch {
                }
                unlockButton(Translator.GetTrad("errorSessionKey") + "\n" + e.Message);
                return;
            }
            Logger.message("got token");
            try {
                // The id must be stored before Subscribe so NotifyEvent accepts callbacks for it.
                // The edited form values are copied into restore before it is converted and sent
                // with SetRestore.
                lastInstaceUid = client.GetUID("RemoteRestoreWindow");
                client.Subscribe(lastInstaceUid);
                textBox_name.Dispatcher.Invoke(new Action(() => { this.restore.name = textBox_name.Text; }));
                textBox_destination_snapshot.Dispatcher.Invoke(new Action(() => { this.restore.snapshotPath = textBox_destination_snapshot.Text; }));
                textBox_destination_settings.Dispatcher.Invoke(new Action(() => { this.restore.settingsPath = textBox_destination_settings.Text; }));
                RemoteHyperVBackupInformation remoteRestore = new RemoteHyperVBackupInformation();
                remoteRestore = HyperVClass.ConvertToRemoteBackupInfo(this.restore);
                client.SetRestore(remoteRestore, lastInstaceUid);
            } catch (Exception e) {
                Logger.error("trying to set restore :" + e.Message);
                MessageBox.Show(e.Message, Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                try {
                    client.Close();
                } catch {
                }
                unlockButton(e.Message);
                return;
            }
            // Errors reported by callbacks during SetRestore stop the run here, before any upload.
            if (throwsError == true) {
                this.Dispatcher.Invoke(new Action(() => {
                    MessageBox.Show(this, Translator.GetTrad("errorPopupWindow") + "\n" + errorMessage.ToString().Trim(), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                unlockButton(errorMessage.ToString().Trim());
                this.errorMessage.Clear();
                return;
            }
            progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = false; progressBar.Value = 0; }));
            Logger.message("Client - Server side restore is over");

            string restorePath = string.Empty;
            try {
                // The same removal of unselected disks as in the local branch, done again because
                // the remote path skips that code.
                List<HyperVElement> removeList = new List<HyperVElement>();
                foreach (HyperVElement item in restore.fileList) {
                    if (item.driveType.Length > 0) {
                        bool elemFound = false;
                        foreach (SelectableDrive i in this.loadedVMs) {
                            if (i.fileName == item.fileName && i.filePath == item.destPath && !i.selectedForBackup) {
                                elemFound = true;
                            }
                        }
                        if (elemFound) {
                            removeList.Add(item);
                        }
                    }
                }
                foreach (HyperVElement item in removeList) {
                    restore.fileList.Remove(item);
                }

                ServiceFileStreamClient fileStream = service.GetServiceStream(remoteAddress, remotePort);
                bool fileUploaded = false;
                string sourcePath = string.Empty;
                string destPath = string.Empty;
                string xmlSource = string.Empty;
                string xmlDest = string.Empty;
                // Pairs of (original local path, remote destination) applied later to the
                // configuration text.
                List<DoubleString> replace = new List<DoubleString>();
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                bool replaceFile = false;
                // throwsError is checked at the start of every file. An error from a callback or
                // from the catch below therefore stops the loop before the next upload and closes
                // both clients.
                foreach (HyperVElement item in restore.fileList) {
                    if (throwsError == true) {
                        this.Dispatcher.Invoke(new Action(() => {
                            MessageBox.Show(this, Translator.GetTrad("errorPopupWindow") + "\n" + errorMessage.ToString().Trim(), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        }));
                        progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                        unlockButton(errorMessage.ToString().Trim());
                        errorMessage.Clear();
                        try {
                            fileStream.Close();
                        } catch {
                        }
                        try {
                            client.Close();
                        } catch {
                        }
                        return;
                    }
                    fileUploaded = false;
                    if (item.driveType.Length != 0) {
                        sourcePath = this.xmlFolder + "\\" + restore.Originalname + "\\" + item.driveType + "\\" + item.fileName;
                    } else {
                        sourcePath = this.xmlFolder + "\\" + restore.Originalname + "\\" + item.fileName;
                    }
                    // remotePath itself gets the trailing backslash, so it is added at most once.
                    if (!remotePath.EndsWith("\\")) {
                        remotePath = remotePath + '\\';
                    }
                    // The remote layout mirrors the backup: remotePath "V:\r\", name
                    // "Web01_restore", driveType "SCSI" and file "d.vhdx" give
                    // "V:\r\Web01_restore\SCSI\d.vhdx".
                    if (item.driveType.Length != 0) {
                        destPath = remotePath + restore.name + "\\" + item.driveType + "\\" + item.fileName;
                    } else {
                        destPath = remotePath + restore.name + "\\" + item.fileName;
                    }
                    // The same folder for every item; StartRestore receives it later.
                    restorePath = remotePath + restore.name;
                    // The configuration XML is only noted here and uploaded after the paths inside
                    // it are rewritten.
                    if (item.fileName.ToUpperInvariant().EndsWith(".XML")) {
                        xmlSource = sourcePath;
                        xmlDest = destPath;
                    } else {
                        try {
                            // An existing remote file is replaced only if the user agrees.
                            // Declining skips the upload, but the path pair is still added below,
                            // so the configuration points at the file already on the server.
                            bool exists = client.FileExists(token, destPath);
                            replaceFile = false;
                            if (exists) {
                                if (MessageBox.Show(String.Format(Translator.GetTrad("replaceMsg"), item.fileName), Translator.GetTrad("replacMsgTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                                    replaceFile = true;
                                } else {
                                    Logger.message("[restore] file " + item.fileName + " already on server, not overwritten");
                                }
                            } else {
                                replaceFile = true;
                            }
                            if (replaceFile) {
                                ProgressStream stream = new ProgressStream(Alphaleonis.Win32.Filesystem.File.Open(sourcePath, Alphaleonis.Win32.Filesystem.FileMode.Open, Alphaleonis.Win32.Filesystem.FileAccess.Read));
                                try {
                                    stream.setMsToWait(300);
                                    stream.ProgressChanged += progressBar_ChangeValue;
                                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                                    label1.Dispatcher.Invoke(new Action(() => { label1.Content = "Copying : " + item.fileName; }));
                                    fileUploaded = fileStream.Upload(destPath, token, stream);
                                } finally {
                                    stream.Dispose();
                                }
                                Logger.message("[restore] file " + item.fileName + " uploaded");
                            }
                            // A refused upload ends the run at once, closing both clients.
                            if (replaceFile && !fileUploaded) {
                                Logger.error("[restore] file not uploaded");
                                unlockButton(Translator.GetTrad("errorUpload"));
                                try {
                                    fileStream.Close();
                                } catch {
                                }
                                try {
                                    client.Close();
                                } catch {
                                }
                                return;
                            }
                            replace.Add(new DoubleString(System.IO.Path.Combine(item.originalPath, item.fileName), destPath));
                        } catch (Exception err) {
                            errorMessage.AppendLine(err.Message);
                            throwsError = true;
                            unlockButton(err.Message);
                            Logger.error("some exception here:(" + err.Message);
                            MessageBox.Show(err.Message, Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                }
                // If no .xml item was listed, xmlSource is empty and Load throws into the outer
                // catch.
                Logger.message("[restore] copying xml file");
                doc.Load(xmlSource);
                string contents = doc.InnerXml;
                // Keys come from Path.Combine, e.g. "C:\VMs\Web01\Virtual Hard Disks" and "d.vhdx"
                // give "C:\VMs\Web01\Virtual Hard Disks\d.vhdx", replaced by the remote
                // destination.
                foreach (DoubleString item in replace) {
                    contents = contents.Replace(item.first, item.second);
                }
                // Reparsing into a fresh document, again with no resolver, checks that the edited
                // text is still well-formed XML.
                doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(contents);
                // The rewritten configuration is saved locally under its original file name so it
                // can be uploaded as a file stream.
                string uploadPath = FolderManager.GetTempDirectory();
                string localXML = System.IO.Path.Combine(uploadPath, xmlSource.Substring(xmlSource.LastIndexOf('\\') + 1));
                doc.Save(localXML);
                bool xmlExists = client.FileExists(token, xmlDest);
                replaceFile = false;
                if (xmlExists) {
                    if (MessageBox.Show(String.Format(Translator.GetTrad("replaceMsg"), xmlSource.Substring(xmlSource.LastIndexOf('\\'))), Translator.GetTrad("replacMsgTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                        replaceFile = true;
                    } else {
                        Logger.message("[restore] file " + xmlSource.Substring(xmlSource.LastIndexOf('\\')) + " already on server, not overwritten");
                    }
                } else {
                    replaceFile = true;
                }
                // The XML follows the same replace prompt as the disks.
                if (replaceFile) {
                    using (System.IO.FileStream origin = new System.IO.FileStream(localXML, System.IO.FileMode.Open)) {
                        fileUploaded = fileStream.Upload(xmlDest, token, origin);
                    }
                    Logger.message("[restore] file " + xmlSource.Substring(xmlSource.LastIndexOf('\\')) + " uploaded");
                }
                // A failed configuration upload ends the run without starting the remote restore.
                if (!fileUploaded) {
                    Logger.error("[restore] xml file not uploaded");
                    unlockButton(Translator.GetTrad("errorUpload"));
                    return;
                }
                // Removes the temporary copy and its folder; failures here are ignored.
                try {
                    System.IO.File.Delete(localXML);
                    System.IO.Directory.Delete(uploadPath);
                } catch {
                }
                try {
                    fileStream.Close();
                } catch {
                }
            } catch (Exception e) {
                Logger.error("[restore] Error Restore" + e.Message);
                MessageBox.Show(e.Message, Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                try {
                    client.Close();
                } catch {
                }
                unlockButton(e.Message);
                return;
            }

            Logger.message("[restore] Subscribing to remote instance");
            label1.Dispatcher.Invoke(new Action(() => { label1.Content = Translator.GetTrad("BackupFinished"); }));
            // The overwrite choice is read on the UI thread and the checkbox locked; unlockButton
            // re-enables it.
            checkBox.Dispatcher.Invoke(new Action(() => {
                if (checkBox.IsChecked == true) {
                    writeRestore = true;
                }
                checkBox.IsEnabled = false;
            }));
            progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = true; }));
            try {
                // SendBeat tests whether the control connection is still open. If it fails, a new
                // client is created and subscribed with the same lastInstaceUid, so callbacks keep
                // reaching NotifyEvent.
                client.SendBeat("");
            } catch {
                try {
                    try {
                        client.Close();
                    } catch {
                    }
                    client = service.GetService(remoteAddress, remotePort.ToString(), new InstanceContext(this), 1);
                    client.Subscribe(lastInstaceUid);
                } catch (Exception e) {
                    Logger.error("[restore] error while subscribing to remote service : " + e.Message);
                    MessageBox.Show(e.Message, Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    try {
                        client.Close();
                    } catch {
                    }
                    unlockButton(e.Message);
                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = false; progressBar.Value = 0; }));
                    return;
                }
            }
            try {
                // Starts the restore on the server with the token, instance id, overwrite flag and
                // remote VM folder.
                client.StartRestore(token, lastInstaceUid, writeRestore, restorePath);
            } catch (Exception e) {
                Logger.error("[restore] error while subscribing to remote service : " + e.Message);
                MessageBox.Show(e.Message, Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                try {
                    client.Close();
                } catch {
                }
                unlockButton(e.Message);
                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = false; progressBar.Value = 0; }));
                return;
            }
            try {
                client.Close();
            } catch {
            }
            // Errors reported through callbacks while the restore ran are shown together, the list
            // is cleared and the form is unlocked.
            if (throwsError == true) {
                Logger.error("[Restore] error restoring files " + errorMessage.ToString().Trim());
                this.Dispatcher.Invoke(new Action(() => {
                    MessageBox.Show(this, Translator.GetTrad("errorCopying") + "\n" + errorMessage.ToString().Trim(), Translator.GetTrad("errorPopupWindow"), MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
                errorMessage.Clear();
                label1.Dispatcher.Invoke(new Action(() => { label1.Content = Translator.GetTrad("errorCopying"); }));
                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = false; progressBar.Value = 0; }));
                this.unlockButton(string.Empty);
                return;
            }
            // Success fills the progress bar, confirms and closes the window.
            Logger.message("[Restore] --> SUCCESS");
            progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = false; progressBar.Value = 100; }));
            this.Dispatcher.Invoke(new Action(() => {
                MessageBox.Show(this, Translator.GetTrad("RestoreFinished"), Translator.GetTrad("RestoreFinished"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }));
            this.Dispatcher.Invoke(new Action(() => {
                Close();
            }));
        }
    }
}
