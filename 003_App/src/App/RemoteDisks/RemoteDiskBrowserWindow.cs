/*
 * Lets the user pick a directory on a remote machine's drives and hands the choice back through
 * public fields once the window closes. Connecting runs on a background STA thread:
 * ConnectToService opens and subscribes a duplex service client, then the disk list is fetched and
 * each drive is added to the list view through its dispatcher. The busy overlay and the input
 * controls are switched around that work. The window is also the service's callback object, so the
 * Notify methods post their work to the UI SynchronizationContext captured in the constructor.
 * Port input is filtered to digits, and the special text AUTO is replaced as a whole.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace App.RemoteDisks
{
    /// <summary>
    /// Interaction logic for RemoteDiskBrowserWindow.xaml
    /// </summary>
    public sealed partial class RemoteDiskBrowserWindow : Window, Virtualization.HyperV.UraniumServiceClientCallback
    {
        /// <summary>
        /// The dialog's results: IsConfirmed is set only by the OK path, and SelectedPath only
        /// holds text that passed IsValidPath.
        /// </summary>
        public bool IsConfirmed;
        public string SelectedPath = string.Empty;

        public string ConnectedHost = string.Empty;
        /// <summary>
        /// -1 means no successful connection, since Connect resets both fields before each attempt
        /// and sets them only after the disks are listed.
        /// </summary>
        public int ConnectedPort = -1;
        public long FileSize;
        
        private System.Threading.Thread connectThread;
        private Virtualization.HyperV.UraniumServiceClientClient serviceClient;
        private string validatedHost = string.Empty;
        private int port;
        private string host = string.Empty;

        /// <summary>
        /// Captured in the constructor on the UI thread, so the service callbacks can post work
        /// back to that thread.
        /// </summary>
        private System.Threading.SynchronizationContext uiContext;

        private string clientUid = string.Empty;

        /// <summary>
        /// The last list returned by GetDiskList, filled on the connect thread.
        /// </summary>
        private CommonLogic.Components.DiskInfo[] disks;

        private RemoteBackupManager backupManager = new RemoteBackupManager();

        public RemoteDiskBrowserWindow(long fileSize = 0L)
        {
            InitializeComponent();
            
            DataContext = this;
            
            uiContext = System.Threading.SynchronizationContext.Current;

            FileSize = fileSize;
            BusyBorder.Visibility = Visibility.Hidden;
            BusyProgressBar.IsIndeterminate = false;

            RootWindow.Title = CommonLogic.Components.Translator.GetTrad("3_36_xxCaptureScreenTitle");

            ConnectButton.Content = "[" + CommonLogic.Components.Translator.GetTrad("3_36_xxBrowse") + "]";

            DriveColumn.Header = CommonLogic.Components.Translator.GetTrad("3_36_xxDrive");
            LabelColumn.Header = CommonLogic.Components.Translator.GetTrad("3_36_xxDescription");
            SizeColumn.Header = CommonLogic.Components.Translator.GetTrad("3_36_xxFreeSpace");
            ScanLabel.Content = CommonLogic.Components.Translator.GetTrad("3_36_xxDirectory") + ":";
            OkButton.Content = CommonLogic.Components.Translator.GetTrad("3_36_xxOk");
            CancelButton.Content = CommonLogic.Components.Translator.GetTrad("3_36_xxCancel");
            HostLabel.Content = CommonLogic.Components.Translator.GetTrad("3_36_xxHostname") + ":";
            PortLabel.Content = CommonLogic.Components.Translator.GetTrad("3_36_xxPort");
            BusyLabel.Content = CommonLogic.Components.Translator.GetTrad("3_36_xxConnecting") + "...";
            ProjectNameLabel.Content = CommonLogic.Components.Translator.GetTrad("3_36_xxProjectName");
            // Any size below 1 (zero, the default, or negative) is shown as unknown rather than
            // formatted.
            if(FileSize < 1)
            {
               SizeLabel.Content = CommonLogic.Components.Translator.GetTrad("3_36_xxUnknown");
            }
            else
            {
                SizeLabel.Content = CommonLogic.Objects.FileDetails.GetFriendlySize(FileSize);
            }
        }

        /// <summary>
        /// Called from the connect thread, so each control is changed synchronously through its own
        /// Dispatcher.Invoke.
        /// </summary>
        public void EnableInputs()
        {
            AddressTextBox.Dispatcher.Invoke(new Action(EnableAddress));
            
            OkButton.Dispatcher.Invoke(new Action(() => { OkButton.IsEnabled = true; }));

            ConnectButton.Dispatcher.Invoke(new Action(EnableConnect));
        }

        public void DisableInputs()
        {
            AddressTextBox.Dispatcher.Invoke(new Action(() => { AddressTextBox.IsEnabled = false; }));
            OkButton.Dispatcher.Invoke(new Action(DisableOk));
            
            ConnectButton.Dispatcher.Invoke(new Action(DisableConnect));
        }

        public void HideBusy()
        {
            BusyBorder.Dispatcher.Invoke(new Action(() => { BusyBorder.Visibility = Visibility.Hidden; }));
            BusyProgressBar.Dispatcher.Invoke(new Action(StopProgress));
        }

        public void ShowBusy()
        {
            BusyBorder.Dispatcher.Invoke(new Action(ShowBusyBorder));
            BusyProgressBar.Dispatcher.Invoke(new Action(StartProgress));
        }

        /// <summary>
        /// A second click while a connect thread is still alive is ignored, so only one attempt
        /// runs at a time.
        /// </summary>
        private void Connect()
        {
            if ((connectThread != null) && connectThread.IsAlive) return;
            host = AddressTextBox.Text;
            
            try
            {
                // Text that does not parse falls back to 47500, and the box is rewritten so the
                // user sees the port that was actually used.
                port = Convert.ToInt32(PortTextBox.Text);
            }
            catch
            {
                port = 47500;
                
                PortTextBox.Text = "47500";
            }

            // Cleared before the attempt, so a failed attempt leaves no stale host or port behind.
            ConnectedHost = string.Empty;
            ConnectedPort = -1;
            
            ShowBusy();
            
            DiskListView.Items.Clear();
            
            // host and port are set above on the UI thread before this thread starts, and the
            // thread only reads them.
            connectThread = new System.Threading.Thread(() =>
            {
                try
                {
                    DisableInputs();

                    if (ConnectToService())
                    {
                        disks = serviceClient.GetDiskList();
                        
                        foreach (CommonLogic.Components.DiskInfo disk in disks)
                        {
                            // One bad disk entry is logged and skipped, so the other drives still
                            // appear.
                            try
                            {
                                if (disk.label.Length > 0)
                                {
                                    // A non-empty label is shown in parentheses after the drive
                                    // letter, for example "C (System)". Otherwise only the letter
                                    // is shown.
                                    DiskListView.Dispatcher.Invoke(new Action(() => DiskListView.Items.Add(new DiskListItem(disk.diskLetter, disk.diskLetter + " (" + disk.label + ")", CommonLogic.Objects.FileDetails.GetFriendlySize(disk.diskFreeSpace), CommonLogic.Objects.FileDetails.GetFriendlySize(disk.diskTotalSpace)))));
                                }
                                else
                                {
                                    DiskListView.Dispatcher.Invoke(new Action(() => DiskListView.Items.Add(new DiskListItem(disk.diskLetter, disk.diskLetter, CommonLogic.Objects.FileDetails.GetFriendlySize(disk.diskFreeSpace), CommonLogic.Objects.FileDetails.GetFriendlySize(disk.diskTotalSpace)))));
                                }
                            }
                            catch (Exception e)
                            {
                                CommonLogic.Components.Logger.alert("Error filling List: " + e.Message, CommonLogic.Const.ServiceEvent.Service_Information);
                            }
                        }

                        try
                        {
                            serviceClient.Close();
                        }
                        catch
                        {
                        }

                        // port may already have been replaced by the service's port inside
                        // ConnectToService.
                        ConnectedHost = validatedHost;
                        ConnectedPort = port;
                    }
                    
                    EnableInputs();
                }
                catch (Exception e)
                {
                    if (serviceClient != null) serviceClient.Abort();

                    EnableInputs();
                    
                    CommonLogic.Components.Logger.error("Connection Error: " + e.Message, CommonLogic.Const.ServiceEvent.Service_Information);
                }

                // Runs on both the success path and the failure path, so the overlay is always
                // hidden when the thread ends.
                HideBusy();
            });
            
            // The apartment state must be set before Start. As a background thread it does not
            // keep the process alive on exit.
            connectThread.SetApartmentState(System.Threading.ApartmentState.STA);
            connectThread.IsBackground = true;
            connectThread.Start();
        }

        private bool ConnectToService()
        {
            string address = string.Empty;
            
            // This runs on the connect thread, so the address is read through the text box's
            // dispatcher.
            AddressTextBox.Dispatcher.Invoke(new Action(() => { address = AddressTextBox.Text; }));

            //  
            // Are we trying to connect to localhost?
            //

            if (CommonLogic.Components.NetworkHelper.IsLocalIpAddress(address))
            {
               // A local address is refused with an error box and false. The calling thread then
               // restores the inputs and hides the busy overlay.
               System.Windows.MessageBox.Show(string.Format(CommonLogic.Components.Translator.GetTrad("3_36_xxLocalIP"), address) + "\r\n\r\n" + CommonLogic.Components.Translator.GetTrad("3_36_xxLocalIPPt2"), CommonLogic.Components.Translator.GetTrad("3_36_xxWarning"), MessageBoxButton.OK, MessageBoxImage.Error);
               
               return false;
            }
            
            // Each attempt uses a new manager, and its status messages are shown in BusyLabel
            // through the dispatcher.
            backupManager = new RemoteBackupManager();
            backupManager.AddStatusHandler(new EventHandler<RemoteBackupManager.BackupStatusEventArgs>((object sender, RemoteBackupManager.BackupStatusEventArgs e) => { BusyLabel.Dispatcher.Invoke(new Action(() => { BusyLabel.Content = e.GetMessage(); })); }));
            
            // Passing this window as the InstanceContext makes it the target of the service's
            // Notify callbacks.
            serviceClient = backupManager.EnsureServiceConnection(host, new System.ServiceModel.InstanceContext(this), port, false);

            // Up to three failed attempts are allowed. After failures 1 and 2 the counter drops to
            // 2 and then 1, the thread sleeps one second and the client is reopened with a timeout
            // of 1. After failure 3 the counter reaches 0 and the exception is rethrown to
            // Connect.
            int sleepCounter = 3; // 3 seconds
            if (!backupManager.cxw)
            {
                // The loop keeps going until the manager reports serviceConnected or the attempts
                // run out. A successful Subscribe does not end it by itself.
                while ((!backupManager.serviceConnected) && (sleepCounter > 0))
                {
                    try
                    {
                        //  Get UID from the service
                        string UID = serviceClient.GetUID(string.Empty);

                        serviceClient.Subscribe(UID);
                        
                        lock (clientUid)
                        {
                            // The stored UID is what NotifyEvent compares incoming events against.
                            clientUid = UID;
                        }
                    }
                    catch
                    {
                        sleepCounter--;
                        
                        // The rethrow ends the attempt in Connect's catch block, which aborts the
                        // client and logs the error.
                        if (sleepCounter == 0) throw; // service not installed!

                        CommonLogic.Components.Logger.alert("Trying to connect remote Service for the " + sleepCounter, CommonLogic.Const.ServiceEvent.Service_Information);

                        // Close last service client
                        try
                        {
                            // The failed client is closed before it is replaced. Errors from
                            // closing are ignored.
                            serviceClient.Close();
                        }
                        catch
                        {
                        }

                        // Wait 1 second
                        System.Threading.Thread.Sleep(1000);

                        // Try to connect with 1 second timeout
                        serviceClient = backupManager.OpenServiceClient(host, port.ToString(), new System.ServiceModel.InstanceContext(this), 1);
                    }
                }
            }

            // Service installed?
            if (!backupManager.serviceConnected)
            {
                // The UI is restored here as well as in the caller, and false tells Connect to
                // skip listing disks.
                HideBusy();                         // Hide BUSY indicator
                EnableInputs();                     // Enable all elements
                
                return false;
            }
            
            // Service installed

            validatedHost = host;                   // This host is OK
            // The port the manager actually connected on replaces the one the user typed, and it
            // is later published as ConnectedPort.
            port = Convert.ToInt32(backupManager.servicePort);  // And this port is OK
            
            return true;
        }

        /// <summary>
        /// An invalid path shows an error and keeps the window open, leaving IsConfirmed and
        /// SelectedPath unchanged.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsValidPath(DiskPathTextBox.Text))
            {
                this.SelectedPath = DiskPathTextBox.Text;
            }
            else
            {
                MessageBox.Show(CommonLogic.Components.Translator.GetTrad("3_36_xxInvalidDir"), CommonLogic.Components.Translator.GetTrad("3_36_xxError"), MessageBoxButton.OK, MessageBoxImage.Error);
                
                return; // no close
            }
            
            IsConfirmed = true;
            
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;

            Close();
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            Connect();
        }

        private void AddressTextBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            Connect();
        }

        /// <summary>
        /// Callbacks from the service are posted, not sent, to the UI context, so the service
        /// thread does not wait. The message travels in the callback object's field, and clientUid
        /// is passed only as the state argument, which the callback does not read.
        /// </summary>
        public void NotifyStatus(string message)
        {
            StatusCallback callback = new StatusCallback();
            callback.Status = message;
            System.Threading.SendOrPostCallback handler = new System.Threading.SendOrPostCallback(callback.LogMessage);
            uiContext.Post(handler, clientUid);
        }

        public void NotifyAlert(string message)
        {
            AlertCallback callback = new AlertCallback();
            callback.Alert = message;
            System.Threading.SendOrPostCallback handler = new System.Threading.SendOrPostCallback(callback.ShowAlert);
            uiContext.Post(handler, clientUid);
        }

        public void NotifyError(string message)
        {
            ErrorCallback callback = new ErrorCallback();
            callback.Message = message;
            System.Threading.SendOrPostCallback handler = new System.Threading.SendOrPostCallback(callback.LogError);
            uiContext.Post(handler, clientUid);
        }

        public void NotifyEvent(CommonLogic.Const.ServiceEvent serviceEvent, string uid = "", string message = "", float progress = 0)
        {
            // Events for any other subscriber UID are dropped.
            if (uid != clientUid) return;

            var UIHandler = new System.Threading.SendOrPostCallback((state) =>
            {
            });

            uiContext.Post(UIHandler, clientUid);
        }

        /// <summary>
        /// When a drive is selected and the text begins with a drive root, the first three
        /// characters are replaced by the selected drive's GetDrive() value. Substring(3) is safe
        /// here because IsValidPath guarantees at least "X:\". For "C:\data" the kept part is
        /// "data".
        /// </summary>
        private void DiskPathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if ((DiskListView.SelectedItem != null) && (IsValidPath(DiskPathTextBox.Text)))
            {
                DiskPathTextBox.Text = ((DiskListItem)DiskListView.SelectedItem).GetDrive() + DiskPathTextBox.Text.Substring(3);
            }
        }

        /// <summary>
        /// The drive part of a valid typed path is swapped for the new drive. Otherwise the text is
        /// replaced by the drive value alone.
        /// </summary>
        private void DiskListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DiskListView.SelectedItem == null) return;

            if (IsValidPath(DiskPathTextBox.Text))
            {
                DiskPathTextBox.Text = ((DiskListItem)DiskListView.SelectedItem).GetDrive() + DiskPathTextBox.Text.Substring(3);
                return;
            }

            DiskPathTextBox.Text = ((DiskListItem)DiskListView.SelectedItem).GetDrive() + string.Empty;
        }

        private bool IsValidPath(string path)
        {
            // The pattern is anchored, so the text must start with a drive root such as "X:\",
            // in either letter case. "c:\x" passes, while "data C:\x" does not.
            if (Regex.IsMatch(path, @"^[A-Za-z]:\\"))
            {
                return true;
            }

            return false;
        }

        private void PortTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty port box, or one holding only ".", is reset to 47500 when focus leaves it.
            if ((PortTextBox.Text.Length == 0) || (PortTextBox.Text == "."))
            {
                PortTextBox.Text = "47500";
            }
        }

        private void PortTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // AUTO is treated as a single token: Backspace or Delete clears the whole field
            // instead of one character. The comparison ignores case.
            if (PortTextBox.Text.ToUpperInvariant() == "AUTO")
            {
                if ((e.Key == Key.Back) || (e.Key == Key.Delete))
                {
                    PortTextBox.Text = string.Empty;
                }
            }

            if (e.Key != Key.Return) return;
            Connect();
        }

        private void PortTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (PortTextBox.Text.ToUpperInvariant() == "AUTO")
            {
                // While the box reads AUTO, a digit-only keystroke replaces the whole text and the
                // caret moves to the end. The input is always marked handled so WPF does not also
                // insert it.
                if (!IsInvalidPortInput(e.Text))
                {
                    PortTextBox.Text = e.Text;

                    if (PortTextBox.Text.Length > 0)
                    {
                        PortTextBox.SelectionStart = PortTextBox.Text.Length;
                    }
                }

                e.Handled = true;
                return;
            }

            // Any keystroke containing a non-digit is blocked.
            e.Handled = IsInvalidPortInput(e.Text);
        }

        private void PortTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Only string data made up purely of digits may be pasted. Any other data format is
            // cancelled.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));

                if (IsInvalidPortInput(text))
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
        /// Returns true when the text holds any character outside 0-9 or equals AUTO in any case.
        /// "12" gives false, "1a" gives true, and an empty string gives false.
        /// </summary>
        private static bool IsInvalidPortInput(string text)
        {
            Regex nonDigits = new Regex(@"[^0-9]+");
            
            var validInput = nonDigits.IsMatch(text);
            
            if (validInput || text.ToUpperInvariant() == "AUTO")
            {
                return true;
            }
            
            return false;
        }

        private void EnableAddress()
        {
            AddressTextBox.IsEnabled = true;
        }

        private void EnableConnect()
        {
            ConnectButton.IsEnabled = true;
        }

        private void DisableOk()
        {
            OkButton.IsEnabled = false;
        }

        private void DisableConnect()
        {
            ConnectButton.IsEnabled = false;
        }

        private void StopProgress()
        {
            BusyProgressBar.IsIndeterminate = false;
        }

        private void ShowBusyBorder()
        {
            BusyBorder.Visibility = Visibility.Visible;
        }

        private void StartProgress()
        {
            BusyProgressBar.IsIndeterminate = true;
        }

        /// <summary>
        /// The callback carries its message in this field, because a SendOrPostCallback receives
        /// only the state object.
        /// </summary>
        private sealed class StatusCallback
        {
            public string Status;

            public void LogMessage(object state)
            {
                CommonLogic.Components.Logger.message("NotifyStatus: " + Status, CommonLogic.Const.ServiceEvent.Service_Information);
            }
        }

        private sealed class AlertCallback
        {
            public string Alert;

            public void ShowAlert(object state)
            {
                CommonLogic.Components.Logger.alert("NotifyAlert: " + Alert, CommonLogic.Const.ServiceEvent.Service_Information);
            }
        }

        private sealed class ErrorCallback
        {
            public string Message;

            public void LogError(object state)
            {
                CommonLogic.Components.Logger.error("NotifyError: " + Message, CommonLogic.Const.ServiceEvent.Service_Information);
            }
        }
    }
}
