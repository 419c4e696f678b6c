/*
 * Lets the user pick a disk on a remote host and a folder path on that disk. A scan starts from
 * the scan button or from Return in the host or port box. It reads the host and port on the UI
 * thread, then a background STA thread connects through ServiceConnector, may request a UID and
 * subscribe with it, lists the disks, adds one row per disk to listDevices through the dispatcher
 * and closes the client. The window is also the service callback, and its notifications are posted
 * to the UI context captured in the constructor. OK checks the path format and then sets
 * SelectedPath and IsConfirmed before closing.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DiskSelection.Ui
{
    using CommonLogic.Components;
    using CommonLogic.Const;
    using CommonLogic.Objects;
    using System.Threading;
    using Virtualization.HyperV;

    /// <summary>
    /// Interaction logic for the disk selection window
    /// </summary>
    public sealed partial class DiskSelectionWindow : Window, UraniumServiceClientCallback
    {
        #region Public properties

        /// <summary>
        /// Set to true only by btnOK_Click after the path passes its format check; cancel sets it
        /// back to false.
        /// </summary>
        public bool IsConfirmed = false;
        public string SelectedPath = string.Empty;
        /// <summary>
        /// ConnectedHost and ConnectedPort are reset to empty and -1 when each scan starts and are
        /// filled only after a connection succeeds and the disk list has been read.
        /// </summary>
        public string ConnectedHost = string.Empty;
        public int ConnectedPort = -1;
        /// <summary>
        /// Size of the selected file in bytes; values below 1 make the constructor show a
        /// translated caption instead of a size.
        /// </summary>
        public long FileSize = 0;

        #endregion

        #region Private properties

        /// <summary>
        /// Background thread created for each scan; it is replaced on every new scan.
        /// </summary>
        private Thread workerThread;
        UraniumServiceClientClient serviceClient;
        private string lastConnectedHost = string.Empty;
        /// <summary>
        /// Starts as the number typed in the port box, then is overwritten with the port reported
        /// by the connector once a connection succeeds.
        /// </summary>
        private int servicePort = 0;
        private string serviceHost = string.Empty;
        private SynchronizationContext uiContext;
        /// <summary>
        /// UID obtained from the service at subscribe time; NotifyEvent acts only on events
        /// carrying this UID.
        /// </summary>
        private string subscriberUid = string.Empty;
        private DiskInfo[] disks;
        private ServiceConnector connector = new ServiceConnector();

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes a new instance of the DiskSelectionWindow class.
        /// </summary>
        public DiskSelectionWindow(long selectedFileSize=0)
        {
            InitializeComponent();
            this.DataContext = this;

            // Captured here because the constructor runs on the UI thread; the Notify callbacks,
            // which can arrive on other threads, post their work through this context.
            uiContext = SynchronizationContext.Current;
            FileSize = selectedFileSize;

            brdProgress.Visibility = Visibility.Hidden;
            pgbProgress.IsIndeterminate = false;

            Title = Translator.GetTrad("witness_ebackup_title_select_vm_to_attach");
            ScanButton.Content = "  " + Translator.GetTrad("witness_ebackup_detect_vm_btn_update") + "  ";
            colDiskName.Header = Translator.GetTrad("witness_ebackup_label_vm_name");
            colFreeSpace.Header = Translator.GetTrad("witness_ebackup_label_vm_free_space");
            colTotalSpace.Header = Translator.GetTrad("witness_ebackup_label_vm_total_space");
            lapStatus.Content = Translator.GetTrad("witness_ebackup_lap_capture_status") + " :";
            btnOK.Content = Translator.GetTrad("witness_util_ok");
            CancelButton.Content = Translator.GetTrad("witness_util_btn_cancel");

            lapHost.Content = Translator.GetTrad("witness_ebackup_label_hyperv_ip");
            lapSelectedSize.Content = Translator.GetTrad("witness_ebackup_label_selected_file") +" :";
            txtStatus.Content = Translator.GetTrad("witness_ebackup_label_status_waiting") + "...";
            lapPort.Content = Translator.GetTrad("witness_ebackup_label_port");

            // A size of zero or less shows a translated caption in place of a formatted byte
            // count.
            if(FileSize < 1)
                lblSelectedSize.Content = Translator.GetTrad("witness_util_window_title");
            else
                lblSelectedSize.Content = FileDetails.GetFriendlySize(FileSize);
        }


        #endregion

        #region Model



        /// <summary>
        /// Service callback: posts the message to the UI context, where it is logged with a
        /// translated prefix; the posted state is the subscriber UID and the callback does not read
        /// it.
        /// </summary>
        public void NotifyStatus(string msg)
        {

            SendOrPostCallback callback = new SendOrPostCallback((s) =>
            {
                Logger.message(Translator.GetTrad("witness_tmessage_uranium_message") + msg);
            }
            );
            uiContext.Post(callback, subscriberUid);
        }

        public void NotifyAlert(string msg)
        {
            // The lambda captures this local copy of the message, not the parameter.
            string _msg = msg;
            SendOrPostCallback callback = new SendOrPostCallback((s) =>
            {
                Logger.alert(Translator.GetTrad("witness_talert_uranium_alert") + _msg);
            }
            );
            uiContext.Post(callback, subscriberUid);
        }

        /// <summary>
        /// Same pattern as NotifyStatus, but the message is written through the error log.
        /// </summary>
        public void NotifyError(string msg)
        {
            SendOrPostCallback callback = new SendOrPostCallback((s) => {
                Logger.error(Translator.GetTrad("witness_terror_uranium_error") + msg);
            }
            );
            uiContext.Post(callback, subscriberUid);
        }

        /// <summary>
        /// Events whose uid differs from subscriberUid are ignored; matching ones post
        /// calledbySend, whose body is empty.
        /// </summary>
        public void NotifyEvent(ServiceEvent level, string uid = "", string originalmessage = "", float percent = 0)
        {
            if(uid == subscriberUid)
            {
                SendOrPostCallback callback = calledbySend;
                uiContext.Post(callback, subscriberUid);
            }
        }

        private static void calledbySend(object state)
        {
        }

        #endregion
        #region Connect to UraniumService

        private void activateSubscribeFields()
        {
            // Host and port are read here on the UI thread because the worker thread cannot touch
            // these text boxes directly.
            serviceHost = txtServerIP.Text;
            try
            {
                servicePort = Convert.ToInt32(txtServerPort.Text);
            }
            catch
            {
                // A port that does not parse as an integer, for example empty text or "(local)",
                // falls back to 47500 and is written back into the box.
                servicePort = 47500;
                txtServerPort.Text = "47500";
            }

            ConnectedHost = string.Empty;
            ConnectedPort = -1;

            ShowProgress();
            listDevices.Items.Clear();

            // The worker disables the inputs and connects. When the connection succeeds it fetches
            // the disks and fills the list, then re-enables the inputs in both the success and the
            // exception paths. The finally block closes the client and ignores any error from
            // doing so.
            workerThread = new Thread(() =>
            {                
                try
                {
                    DisableInputs();
                    if(connectToUraniumService())
                    {
                        disks = serviceClient.GetDiskList();
                        foreach (DiskInfo d in disks)
                        {
                            try
                            {
                                // Labelled disks are shown as the drive letter plus the label in
                                // brackets, for example "D [Data]" for a disk with letter D and
                                // label Data, while unlabelled ones show the letter alone. Each
                                // row is added with a synchronous Dispatcher.Invoke.
                                if(d.label.Length > 0)
                                    listDevices.Dispatcher.Invoke(new Action(() => { listDevices.Items.Add(new DiskListItem(d.diskLetter, d.diskLetter +" [" + d.label + "]", FileDetails.GetFriendlySize(d.diskFreeSpace), FileDetails.GetFriendlySize(d.diskTotalSpace) )); }));
                                else
                                    listDevices.Dispatcher.Invoke(new Action(() => { listDevices.Items.Add(new DiskListItem(d.diskLetter,d.diskLetter, FileDetails.GetFriendlySize(d.diskFreeSpace), FileDetails.GetFriendlySize(d.diskTotalSpace))); }));
                            }
                            catch(Exception ex1)
                            {
                                // An exception from one disk is logged and that disk is skipped,
                                // so the remaining disks are still listed.
                                Logger.alert("disks tostring " + ex1.Message);
                            }
                        }

                        // Only reached after a successful connection; servicePort now holds the
                        // port taken from the connector.
                        ConnectedHost = lastConnectedHost;
                        ConnectedPort = servicePort;
                    }
                    EnableInputs();

                }
                catch (Exception ex)
                {
                    EnableInputs();
                    Logger.error("DiskSelectionWindow::doIt error :"+ex.Message);
                }
                finally
                {
                    try
                    {
                        serviceClient.Close();
                    }
                    catch { }
                }

                HideProgress();

            });
            // STA is set because connectToUraniumService can show a MessageBox from this thread;
            // IsBackground keeps the thread from holding the process open.
            workerThread.SetApartmentState(ApartmentState.STA);
            workerThread.IsBackground = true;
            workerThread.Start();
        }

        private bool connectToUraniumService()
        {            
            string _host = string.Empty;
            // The host is read again through the dispatcher because this method runs on the worker
            // thread.
            txtServerIP.Dispatcher.Invoke(new Action(() => { _host = txtServerIP.Text; }));

            // A local address is refused with an error box and the scan ends without connecting.
            if (NetworkHelper.IsLocalIpAddress(_host))
            {
                MessageBox.Show(string.Format(Translator.GetTrad("witness_terror_cannot_access_localhost_info"), _host) + "\n" + Translator.GetTrad("witness_terror_cannot_access_localhost_tips"), Translator.GetTrad("witness_util_window_title"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            connector = new ServiceConnector();
            // Connection status updates are written to txtStatus through its dispatcher, so they
            // can come from any thread.
            connector.eac(new EventHandler<ServiceConnector.ConnectionStatusArgs>((a, e) =>
            {
                txtStatus.Dispatcher.Invoke(new Action(() => { txtStatus.Content = e.eao(); }));
            }));
                
            serviceClient = connector.eaj(serviceHost, new System.ServiceModel.InstanceContext(this), servicePort, false);
            
            // Up to three attempts at getting a UID and subscribing. Each failure decrements
            // retry. The third failure is rethrown to the worker's catch, and the earlier ones
            // close the client, wait one second and create a new client through connector.eah.
            int retry = 3;
            if (!connector.dzz)
            {
                while (!connector.dzu && retry > 0)
                {
                    try
                    {
                        string uid = serviceClient.GetUID("CatchVM_Uranium");
                        serviceClient.Subscribe(uid);
                        // The UID is stored under a lock because service callbacks compare against
                        // subscriberUid from other threads.
                        lock (subscriberUid)
                        {
                            subscriberUid = uid;
                        }
                    }
                    catch
                    {
                        retry--;

                        if (retry == 0)
                            throw;

                        Logger.alert("Uranium Service get hyperv port error, retry: " + retry.ToString());
                        try
                        {
                            serviceClient.Close();
                        }
                        catch { }
                        Thread.Sleep(1000);
                        serviceClient = connector.eah(serviceHost, servicePort.ToString(), new System.ServiceModel.InstanceContext(this),1);
                    }
                }
            }
            // On failure the progress bar is hidden and the inputs are re-enabled here. The worker
            // does both again afterwards, and repeating them changes nothing.
            if (!connector.dzu)
            {
                HideProgress();
                EnableInputs();
                return false;
            }
            lastConnectedHost = serviceHost;//saveallparameters
            // The port is taken from the connector and replaces the typed one, so ConnectedPort
            // reports the port the connector gives.
            servicePort = Convert.ToInt32(connector.dzv);
            return true;
        }

        #endregion

        #region Events

        void ServiceAttach_KeyUp(object sender, KeyEventArgs e)
        {
        }

        void txtServerIP_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                activateSubscribeFields();
            }
        }

        private void txtServerPort_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));
                // The paste is cancelled when IsTextAllowed returns true, meaning the text
                // contains a character other than a digit, a letter or '/', or is "(local)".
                // Non-string data is always cancelled.
                if (IsTextAllowed(text)) e.CancelCommand();
            }
            else e.CancelCommand();
        }

        private void txtServerPort_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While the box reads "(local)" in any case, Backspace or Delete clears the whole
            // field instead of one character.
            if (txtServerPort.Text.ToUpperInvariant() == "(LOCAL)")
            {
                if (e.Key == Key.Back || e.Key == Key.Delete)
                    txtServerPort.Text = string.Empty;
            }

            if (e.Key == Key.Return)
            {
                activateSubscribeFields();
            }
        }

        private void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            activateSubscribeFields();
        }

        private void listDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listDevices.SelectedItem == null)
                return;

            // When the path matches the host-name pattern, its first three characters are replaced
            // by the chosen drive; for "abcdef" the result is GetDrive() plus "def". Any other
            // text, such as "D:\\data", which fails the pattern because of ':' and '\\', is
            // replaced by the drive plus "\\EBackup_VHDX".
            if(SelectedPathTextBox.Text.Length >= 3 && isValidUriIP(SelectedPathTextBox.Text))
            {
                SelectedPathTextBox.Text = ((DiskListItem)listDevices.SelectedItem).GetDrive() + SelectedPathTextBox.Text.Substring(3);
            }
            else
            {
                SelectedPathTextBox.Text = ((DiskListItem)listDevices.SelectedItem).GetDrive() + "\\EBackup_VHDX";
            }
        }

        private void SelectedPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same rewrite as in listDevices_SelectionChanged. Assigning Text raises TextChanged
            // again, so this handler runs again on its own output.
            if (listDevices.SelectedItem != null && SelectedPathTextBox.Text.Length >= 3 && isValidUriIP(SelectedPathTextBox.Text))
            {
                SelectedPathTextBox.Text = ((DiskListItem)listDevices.SelectedItem).GetDrive() + SelectedPathTextBox.Text.Substring(3);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The path is accepted if it matches the host-name pattern or starts with a drive
            // letter, colon and backslash, as in "E:\\backup". Otherwise an error is shown and the
            // window stays open.
            if (isValidUriIP(SelectedPathTextBox.Text) || System.Text.RegularExpressions.Regex.IsMatch(SelectedPathTextBox.Text, @"^[A-Za-z]:\\"))
            {
                SelectedPath = SelectedPathTextBox.Text;
            }
            else
            {
                MessageBox.Show(Translator.GetTrad("witness_terror_hyperv_path_wrong_format"),Translator.GetTrad("witness_util_window_title"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            IsConfirmed = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            this.Close();
        }

        #endregion
        #region Private methods

        private bool isValidUriIP(string host)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(host,
                @"^(([a-zA-Z]|[a-zA-Z][a-zA-Z0-9\-]*[a-zA-Z0-9])\.)*([A-Za-z]|[A-Za-z][A-Za-z0-9\-]*[A-Za-z0-9])$"))
            {
                return true;
            }
            return false;
        }

        private void Host_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty port box, or one reading "...", is reset to 47500 when the host box loses
            // focus.
            if (txtServerPort.Text.Length == 0 || txtServerPort.Text == "...")
            {
                txtServerPort.Text = "47500";
            }
        }

        private void Host_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // While the port box reads "(local)", a typed string made only of digits, letters or
            // '/' replaces the whole field and the caret moves to its end. The event is always
            // marked handled so the original keystroke is not inserted.
            if (txtServerPort.Text.ToUpperInvariant() == "(LOCAL)")
            {
                if (!IsTextAllowed(e.Text))
                {
                    txtServerPort.Text = e.Text;
                    if (txtServerPort.Text.Length > 0)
                        txtServerPort.SelectionStart = txtServerPort.Text.Length;
                }
                e.Handled = true;
                return;
            }

            // Marking the event handled blocks input for which IsTextAllowed returns true, so only
            // digits, letters and '/' get through.
            e.Handled = IsTextAllowed(e.Text);
        }

        private static bool IsTextAllowed(string text)
        {
            // The pattern matches any run of characters other than digits, ASCII letters and '/'.
            // "8" makes the method return false, while "8." or "(local)" make it return true.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9A-Za-z/]+"); //regex that matches disallowed text, (local) as exception
            bool isValid = regex.IsMatch(text);
            if (isValid || text.ToUpperInvariant() == "(LOCAL)")
                return true;

            return false;
        }

        #endregion

        /// <summary>
        /// Each control is changed through its dispatcher, so this can be called from the worker
        /// thread. The port box is not toggled.
        /// </summary>
        public void EnableInputs()
        {
            txtServerIP.Dispatcher.Invoke(new Action(() => { txtServerIP.IsEnabled = true; }));
            btnOK.Dispatcher.Invoke(new Action(() => { btnOK.IsEnabled = true; }));
            ScanButton.Dispatcher.Invoke(new Action(() => { ScanButton.IsEnabled = true; }));
        }

        /// <summary>
        /// Mirror of EnableInputs; called by the worker at the start of each scan.
        /// </summary>
        public void DisableInputs()
        {
            txtServerIP.Dispatcher.Invoke(new Action(() => { txtServerIP.IsEnabled = false; }));
            btnOK.Dispatcher.Invoke(new Action(() => { btnOK.IsEnabled = false; }));
            ScanButton.Dispatcher.Invoke(new Action(() => { ScanButton.IsEnabled = false; }));
        }

        public void HideProgress()
        {
            brdProgress.Dispatcher.Invoke(new Action(() => { brdProgress.Visibility = Visibility.Hidden; }));
            pgbProgress.Dispatcher.Invoke(new Action(() => { pgbProgress.IsIndeterminate = false; }));
        }

        /// <summary>
        /// Called on the UI thread at scan start, where Dispatcher.Invoke runs the actions at once.
        /// HideProgress reverses both changes.
        /// </summary>
        public void ShowProgress()
        {
            brdProgress.Dispatcher.Invoke(new Action(() =>
            {
                brdProgress.Visibility = Visibility.Visible;
            }));
            pgbProgress.Dispatcher.Invoke(new Action(() =>
            {
                pgbProgress.IsIndeterminate = true;
            }));
        }
    }
}
