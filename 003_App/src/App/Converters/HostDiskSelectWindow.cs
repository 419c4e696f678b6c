/*
 * Shows a window where the user enters a service host and port, connects to the service on a
 * background thread, lists that host's disks with free and total sizes, and picks a source path on
 * one of them. onConnect reads the host and port, and the worker thread calls isIpLocalhost, which
 * rejects local addresses, opens and subscribes the service client with retries, and records the
 * address. Only when that succeeds is GetDiskList called, with its entries added to disksView
 * through the dispatcher. Choosing a disk rewrites the drive part of txtSourcePath, and btnSelect
 * accepts the path only if it matches a letter-colon drive pattern, setting SelectedHost and
 * proceedWithInstall before closing. The callback methods post service notifications to the
 * synchronization context captured in the constructor, and the file also holds a log-level-to-icon
 * converter and a message level enum.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;

using Virtualization.HyperV;

namespace App.Converters
{
    /// <summary>
    /// Binding converter that turns a log level into an icon resource name; it is one-way, so
    /// ConvertBack only returns an empty string.
    /// </summary>
    public sealed class LogLevelToTextConverter : IValueConverter
    {
        ///<summary>
        ///Convert a log level to the name of its icon
        ///</summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // A null or non-enum value makes this cast throw, so it falls through to the catch
                // and yields the same icon as the default level.
                Logger.logType level = (Logger.logType)value;
                // Any level other than the enum's zero value gets the drive icon; the zero value
                // gets the eject icon.
                if (level != default(Logger.logType))
                {
                    return "DebugDriveIcon";
                }
                return "EjectIcon";
            }
            catch
            {
                return "EjectIcon";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.Empty;
        }
    }


    public partial class HostDiskSelectWindow : Window, UraniumServiceClientCallback
    {
        /// <summary>
        /// Set to true only by btnSelect after the path passes the drive pattern, and set to false
        /// by cancel.
        /// </summary>
        public bool proceedWithInstall = false;
        public long homeSize;
        /// <summary>
        /// Holds the accepted source path from txtSourcePath, not a host name.
        /// </summary>
        public string SelectedHost = string.Empty;
        /// <summary>
        /// These stay empty and -1 until a disk list has been fetched; onConnect resets them before
        /// each attempt.
        /// </summary>
        public string ConnectedHost = string.Empty;
        public int ConnectedPort = -1;
        string networkPath = string.Empty;
        /// <summary>
        /// Set from networkPath only after isIpLocalhost has connected, then copied to
        /// ConnectedHost.
        /// </summary>
        string IPAddress = string.Empty;
        /// <summary>
        /// Service UID obtained at subscription, used to filter broadcast events in NotifyEvent.
        /// </summary>
        string activeUser = string.Empty;
        UraniumServiceClientClient client = null;
        int refPortNumber = 0;
        Thread workerThread;
        /// <summary>
        /// Context of the thread that built the window, so service callbacks can post work back to
        /// it.
        /// </summary>
        System.Threading.SynchronizationContext m_SyncContext = null;
        DiskInfo[] disksList = null;
        /// <summary>
        /// Replaced by a fresh connector on each connect attempt in isIpLocalhost.
        /// </summary>
        ServiceConnector r2 = new ServiceConnector();

        public HostDiskSelectWindow(long argHomeSize = 0)
        {
            InitializeComponent();
            //
            // setup context
            //
            DataContext = this;
            // Captured here because later callbacks arrive on the proxy's thread and need this
            // context to post to.
            this.m_SyncContext = System.Threading.SynchronizationContext.Current;
            this.homeSize = argHomeSize;
            //
            // set hidden spinners icon
            //
            this.homeSpinners.Visibility = Visibility.Hidden;
            this.spinningProgress.IsIndeterminate = false;
            //--------------------------------------------------
            //
            // setup strings
            //
            RootWindow.Title = Translator.GetTrad("WizardRestoreHomeTitle");
            btnConnect.Content = "  " + Translator.GetTrad("ChampAfficherListePart") + "  ";
            this.disks.Header = Translator.GetTrad("GlobalAttribDisk");
            this.freeSpace.Header = Translator.GetTrad("GlobalAttribDiskFreeSpace");
            this.totalSpace.Header = Translator.GetTrad("GlobalAttribDiskTotalSpace");
            lblSourcePath.Content = Translator.GetTrad("GlobalAttribDiskSourcePath") + " :";
            btnSelect.Content = Translator.GetTrad("GlobalActionSelectFolder");
            btnCancel.Content = Translator.GetTrad("GlobalActionCancel");
            HostLabel.Content = Translator.GetTrad("GlobalAttribServerIPAddress") + " :";
            PortLabel.Content = Translator.GetTrad(StringDecoder.qva(-551491467));
            lblClientName.Content = Translator.GetTrad(StringDecoder.qva(-551352155)) + StringDecoder.qva(-551352162);
            ConnectionLabel.Content = Translator.GetTrad("GenericUserConnectionTitle");
            // A size below 1, including the default 0, shows the not-found text instead of a
            // formatted size.
            if (this.homeSize < 1)
                SizeLabel.Content = Translator.GetTrad("MessageErrNotFound");
            else
                SizeLabel.Content = FileDetails.GetFriendlySize(this.homeSize);
        }

        /// <summary>
        /// Each control is changed through its Dispatcher.Invoke, so this and the other show/hide
        /// helpers can be called from the worker thread; Invoke waits for the change to finish.
        /// </summary>
        public void EnableInputControls()
        {
            this.HostTextBox.Dispatcher.Invoke((System.Action)(() => { this.HostTextBox.IsEnabled = true; }));
            this.btnSelect.Dispatcher.Invoke((System.Action)(() => { this.btnSelect.IsEnabled = true; }));
            this.btnConnect.Dispatcher.Invoke((System.Action)(() => { this.btnConnect.IsEnabled = true; }));
        }
        public void DisableInputControls()
        {
            this.HostTextBox.Dispatcher.Invoke((System.Action)(() => { this.HostTextBox.IsEnabled = false; }));
            this.btnSelect.Dispatcher.Invoke((System.Action)(() => { this.btnSelect.IsEnabled = false; }));
            this.btnConnect.Dispatcher.Invoke((System.Action)(() => { this.btnConnect.IsEnabled = false; }));
        }
        public void HideProgress()
        {
            this.homeSpinners.Dispatcher.Invoke((System.Action)(() => { this.homeSpinners.Visibility = Visibility.Hidden; }));
            this.spinningProgress.Dispatcher.Invoke((System.Action)(() => { this.spinningProgress.IsIndeterminate = false; }));
        }
        public void ShowProgress()
        {
            this.homeSpinners.Dispatcher.Invoke((System.Action)(() => { this.homeSpinners.Visibility = Visibility.Visible; }));
            this.spinningProgress.Dispatcher.Invoke((System.Action)(() => { this.spinningProgress.IsIndeterminate = true; }));
        }

        /// <summary>
        /// Runs on the UI thread from Enter or the connect button; the network work runs on a
        /// separate STA background thread so the window stays responsive.
        /// </summary>
        private void onConnect()
        {
            this.networkPath = this.HostTextBox.Text;
            try
            {
                // Any parse failure, such as empty text or a number too large for int, falls back
                // to port 47500 and writes it back to the box.
                this.refPortNumber = Convert.ToInt32(this.txtServicePort.Text);
            }
            catch
            {
                this.refPortNumber = 47500;
                this.txtServicePort.Text = "47500";
            }
            // Cleared before the attempt so a failed connection leaves no stale host or port.
            ConnectedHost = string.Empty;
            ConnectedPort = -1;
            this.ShowProgress();
            this.disksView.Items.Clear();
            this.workerThread = new Thread(() => {
                try {
                    this.DisableInputControls();
                    // Returns true only when a remote service connection was made; on false the
                    // disk list stays empty and the controls are re-enabled.
                    if (isIpLocalhost())
                    {
                        disksList = client.GetDiskList();
                        foreach (DiskInfo d in this.disksList)
                        {
                            try
                            {
                                // A null label throws here; the per-disk catch logs it and moves
                                // on to the next disk.
                                if (d.label.Length > 0)
                                {
                                    this.disksView.Dispatcher.Invoke((System.Action)(() => this.disksView.Items.Add(
                                        new DiskListEntry(d.diskLetter, d.diskLetter + " - " + d.label + StringDecoder.qva(-551357836), FileDetails.GetFriendlySize(d.diskFreeSpace), FileDetails.GetFriendlySize(d.diskTotalSpace)))));
                                }
                                else
                                {
                                    this.disksView.Dispatcher.Invoke((System.Action)(() =>  this.disksView.Items.Add( 
                                        new DiskListEntry(d.diskLetter, d.diskLetter, FileDetails.GetFriendlySize(d.diskFreeSpace), FileDetails.GetFriendlySize(d.diskTotalSpace)))));
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.alert(" Unable to access local discs- res : " + e.Message);
                            }
                        }
                        // The client is closed once the list is built, so each connect builds a
                        // new connection.
                        try
                        {
                            client.Close();
                        }
                        catch
                        { }
                        // Host and port are recorded only after the listing, and the port is the
                        // one the connector reported, not the typed one.
                        this.ConnectedHost = this.IPAddress;
                        this.ConnectedPort = this.refPortNumber;
                    }
                    this.EnableInputControls();
                }
                catch (Exception e)
                {
                    try
                    {
                        client.Close();
                    }
                    catch
                    { }
                    this.EnableInputControls();
                    Logger.error("An error occured during the installation  - res: " + e.Message);
                }
                this.HideProgress(); 
            });
            // STA lets the worker show the message box in isIpLocalhost; IsBackground keeps the
            // thread from holding the process open on exit.
            this.workerThread.SetApartmentState(ApartmentState.STA);
            this.workerThread.IsBackground = true;
            this.workerThread.Start();
        }
        /// <summary>
        /// Called on the worker thread, so the host text is read through the dispatcher rather than
        /// directly.
        /// </summary>
        private bool isIpLocalhost()
        {
            string tmpstr = string.Empty;
            this.HostTextBox.Dispatcher.Invoke((System.Action)(() => { tmpstr = this.HostTextBox.Text; }));

            if (NetworkHelper.IsLocalIpAddress(tmpstr) == true)
            {
                System.Windows.MessageBox.Show(string.Format(Translator.GetTrad("MessageErrLocalhost"), tmpstr) + "\r" + Translator.GetTrad("MessageErrRemoteAddressLocalhostError"), Translator.GetTrad("MessageErrNotFound"), MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            r2 = new ServiceConnector();
            r2.AddStatusHandler(new EventHandler<ServiceConnector.ConnectionEventArgs>(r2_RaiseStatus));
            // The window itself is the callback instance, so the service's Notify* calls land on
            // this object.
            this.client = this.r2.EnsureServiceConnection(this.networkPath, new System.ServiceModel.InstanceContext(this), this.refPortNumber, false);
            int tries = 3;
            string temp_uid;
            // When r2.itl is true the subscription loop is skipped and the result depends only on
            // r2.serviceConnected.
            if (this.r2.itl == false)
            {
                // tries drops only when an exception is caught; with 3 tries, failures leave 2,
                // then 1, then 0, and the third failure rethrows to onConnect's catch.
                while (r2.serviceConnected == false && tries > 0)
                {
                    try
                    {
                        temp_uid = this.client.GetUID("UraniumBakWin");
                        this.client.Subscribe(temp_uid);
                        lock (this.activeUser)
                        {
                            this.activeUser = temp_uid;
                        }
                    }
                    catch
                    {
                        tries--;
                        if (tries == 0) throw;
                        Logger.alert("Unable to subscribe to the service, retry #" + tries.ToString());
                        try
                        {
                            client.Close();
                        }
                        catch
                        { }
                        // Waits one second, then reopens the client before the next subscribe
                        // attempt.
                        Thread.Sleep(1000);
                        this.client = this.r2.OpenServiceClient(this.networkPath, this.refPortNumber.ToString(), new System.ServiceModel.InstanceContext(this), 1);
                    }
                }
            }
            if (r2.serviceConnected == false)
            {
                try
                {
                    client.Close();
                }
                catch
                { }
                this.HideProgress();
                this.EnableInputControls();
                return false;
            }
            // networkPath was taken from the box in onConnect; the port is replaced by the value
            // the connector actually used.
            this.IPAddress = this.networkPath;
            this.refPortNumber = Convert.ToInt32(r2.servicePort);
            return true;
        }

        /// <summary>
        /// Shows each connector status message in the client name label, marshalled to the UI
        /// thread.
        /// </summary>
        private void r2_RaiseStatus(object sender, ServiceConnector.ConnectionEventArgs e)
        {
            this.lblClientName.Dispatcher.Invoke((System.Action)(() => { this.lblClientName.Content = e.GetMessage(); }));
        }

        private void HostTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            this.onConnect();
        }

        public void NotifyStatus(string message)
        {
            // The message is captured by the closure; the posted state argument is not read by the
            // callback.
            SendOrPostCallback callback = delegate(object state)
            {
                Logger.message("[notification] " + message);
            };
            //
            // the message is received within the thread of the proxy client and not the main thread (where u can te cost of calling the service)
            // so we have to call the method Notifystatus within the given one (SyncContext that is obtained during the contructor execution)
            // so the operation is actually async
            //
            m_SyncContext.Post(callback, activeUser);
        }
        public void NotifyAlert(string message)
        {
            SendOrPostCallback callback = delegate(object state)
            {
                Logger.alert("[notification] " + message);
            };
            //
            // the message is received within the thread of the proxy client and not the main thread (where u can te cost of calling the service)
            // so we have to call the method Notifystatus within the given one (SyncContext that is obtained during the contructor execution)
            // so the operation is actually async
            //
            m_SyncContext.Post(callback, activeUser);
        }
        /// <summary>
        /// Same pattern as NotifyStatus: the error is logged on the captured context, not on the
        /// proxy thread.
        /// </summary>
        public void NotifyError(string message)
        {
            SendOrPostCallback callback = delegate(object state)
            {
                Logger.error("[notification] " + message);
            };
            m_SyncContext.Post(callback, activeUser);
        }
        /// <summary>
        /// Only events whose strParam equals activeUser are posted; before subscription activeUser
        /// is empty, so an event sent with the default empty strParam also matches.
        /// </summary>
        public void NotifyEvent(ServiceEvent sEvent, string strParam = "", string wParam = "", float lParam = 0.0f)
        {
            //
            // this event broadcasts to all clients
            // We have to filter it
            //
            if (strParam == activeUser)
            {
                SendOrPostCallback callback = delegate(object state) { };
                m_SyncContext.Post(callback, activeUser);
            }
        }
        /// <summary>
        /// Keeps the selected disk's drive at the front of the path: for "C:\data" the first three
        /// characters are dropped, giving GetDrive() plus "data".
        /// </summary>
        private void txtServerIP_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.disksView.SelectedItem != null && isIpAddressValid(this.txtSourcePath.Text))
                txtSourcePath.Text = ((DiskListEntry)this.disksView.SelectedItem).GetDrive() + this.txtSourcePath.Text.Substring(Math.Min(3, this.txtSourcePath.Text.Length));
        }
        private void disksView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When the current path matches the drive pattern its drive part is swapped; otherwise
            // the path becomes the drive plus a backslash.
            if (this.disksView.SelectedItem == null)
                return;
            if (isIpAddressValid(this.txtSourcePath.Text))
                txtSourcePath.Text = ((DiskListEntry)this.disksView.SelectedItem).GetDrive() + this.txtSourcePath.Text.Substring(Math.Min(3, this.txtSourcePath.Text.Length));
            else
                txtSourcePath.Text = ((DiskListEntry)this.disksView.SelectedItem).GetDrive() + @"\";
        }
        /// <summary>
        /// Despite its name, this matches a single word character, a colon and any number of
        /// backslashes at the start, so "D:\backup" and "D:" both pass and "\\server\share" does
        /// not.
        /// </summary>
        private bool isIpAddressValid(string networkPath)
        {
            var pattern = "^(\\w):(\\\\*)";
            Regex reg = new Regex(pattern);
            if (reg.IsMatch(networkPath))
                return true;
            return false;
        }
        private void txtServicePort_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty box, or one holding only the character U+200B, is reset to the default port
            // 47500.
            if (this.txtServicePort.Text.Length == 0 || this.txtServicePort.Text == "" + ((char)0x200b))
            this.txtServicePort.Text = "47500";
        }
        private void dataPast(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                String requestedFormat = (String)e.DataObject.GetData(typeof(String));
                if (checkTextIsOk(requestedFormat))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }
        /// <summary>
        /// Returns true when the text is rejected: it has a character outside letters, digits, '/',
        /// '.' and '-', or is exactly U+200B.
        /// </summary>
        private static bool checkTextIsOk(String text)
        {
            Regex r1 = new Regex("[^a-zA-Z0-9/\\.-]");
            bool isIPandPort = r1.IsMatch(text);
            //
            // don't allow char pressed that don't match with an IP address representation...
            //
            if (isIPandPort == true ||
                text.ToUpperInvariant() == "" + ((char)0x200b)
                )
                return true;
            return false;
        }
        private void txtServicePort_TextPreview(object sender, TextCompositionEventArgs e)
        {

            // While the box holds only U+200B, accepted typed text replaces the whole content with
            // the caret at the end, and the event is always marked handled so the normal insert
            // does not also run.
            if (this.txtServicePort.Text.ToUpperInvariant() == "" + ((char)0x200b))
            {
                if (!checkTextIsOk(e.Text))
                {
                    this.txtServicePort.Text = e.Text;
                    if (txtServicePort.Text.Length > 0) txtServicePort.SelectionStart = this.txtServicePort.Text.Length;
                }
                e.Handled = true;
            }
            else 
                e.Handled = checkTextIsOk(e.Text);
        }
        private void txtServicePort_keydown(object sender, KeyEventArgs e)
        {
            // Backspace or Delete on the U+200B-only content clears the box fully.
            if (this.txtServicePort.Text.ToUpperInvariant() == "" + ((char)0x200b))
            {
                if (e.Key == Key.Back || e.Key == Key.Delete)
                {
                    txtServicePort.Text = string.Empty;
                }
            }
            if (e.Key != Key.Return)
                return;
            this.onConnect();
        }
        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            this.onConnect();
        }
        /// <summary>
        /// On an invalid path an error is shown and the window stays open; a valid one is stored
        /// and the window closes with proceedWithInstall set.
        /// </summary>
        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            if (isIpAddressValid(this.txtSourcePath.Text))
                this.SelectedHost = this.txtSourcePath.Text;
            else
            {
                System.Windows.MessageBox.Show(Translator.GetTrad("MessageErrAccountInvalidPath"), Translator.GetTrad("MessageErrNotFound"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            this.proceedWithInstall = true;
            this.Close();
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.proceedWithInstall = false;
            this.Close();
        }
    }

    /// <summary>
    /// None is zero and the other levels take distinct values counting down from 65535.
    /// </summary>
    internal enum MessageLevel : int
    {
        None = 0,
        Warning = 65535,
        Error = 65534,
        Information = 65533,
        Shield = 65532,
    }
}
