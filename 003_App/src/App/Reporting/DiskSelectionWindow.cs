using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.ServiceModel;
using Virtualization.HyperV;
using System.Windows.Threading;
using CommonLogic;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using CommonLogic.Objects;
using CommonLogic.Components;
using Const = CommonLogic.Const;

namespace App.Reporting
{
    public sealed partial class DiskSelectionWindow : Window, UraniumServiceClientCallback
    {

        public Boolean Accepted = false;

        public string SelectedPath = string.Empty;
        public string ConnectedHost = string.Empty;

        public int ConnectedPort = -1;

        private string resolvedHost = string.Empty;

        public long BackupSize = 0;

        private string host = string.Empty;
        private int port = 0;

        private string subscriberId = string.Empty;
        private BackupServiceClient serviceProxy = new BackupServiceClient();

        private Thread searchThread;

        private UraniumServiceClientClient serviceClient;
        private SynchronizationContext syncContext;

        private CommonLogic.Components.DiskInfo[] disks;

        public DiskSelectionWindow(long backupSize = 0)
        {
            // Initialize window
            InitializeComponent();
            this.DataContext = this;

            syncContext = SynchronizationContext.Current;

            BackupSize = backupSize;

            ProgressPanel.Visibility = Visibility.Hidden;
            SearchProgressBar.IsIndeterminate = false;

            SelectionWindow.Title = Translator.GetTrad(StringTable.afot(1499629906));
            SearchButton.Content = StringTable.afot(1499465110)+Translator.GetTrad(StringTable.afot(1499637227))+StringTable.afot(1499465110);
            NameColumn.Header = Translator.GetTrad(StringTable.afot(1499642348));
            FreeSpaceColumn.Header = Translator.GetTrad(StringTable.afot(1499629896));
            TotalSpaceColumn.Header = Translator.GetTrad(StringTable.afot(1499630241));
            PathCaptionLabel.Content = Translator.GetTrad(StringTable.afot(1499637395))+StringTable.afot(1499492441);
            SelectButton.Content = Translator.GetTrad(StringTable.afot(1499466003));
            CancelButton.Content = Translator.GetTrad(StringTable.afot(1499651537));
            
            HostCaptionLabel.Content = Translator.GetTrad(StringTable.afot(1499630229))+StringTable.afot(1499492441);
            PortCaptionLabel.Content = Translator.GetTrad(StringTable.afot(1499630324));
            ProgressLabel.Content = Translator.GetTrad(StringTable.afot(1499651785))+StringTable.afot(1499651390);
            PortLabel.Content = Translator.GetTrad(StringTable.afot(1499637490));
            if (BackupSize < 1)
            {
                SizeLabel.Content = Translator.GetTrad(StringTable.afot(1499645643));
            }
            else {
                SizeLabel.Content = FileDetails.GetFriendlySize(BackupSize);
            }          
            
        }
        private void Search_btn_Click(object sender, RoutedEventArgs e)
        {
           StartSearch();
        }
        public void EnableControls()
        {
            HostTextBox.Dispatcher.Invoke(new Action(() => HostTextBox.IsEnabled = true));
            SelectButton.Dispatcher.Invoke(new Action(EnableSelectButton));
            SearchButton.Dispatcher.Invoke(new Action(() => SearchButton.IsEnabled = true));
        }
        public void DisableControls() {
            HostTextBox.Dispatcher.Invoke(new Action(() => HostTextBox.IsEnabled = false));
            SelectButton.Dispatcher.Invoke(new Action(DisableSelectButton));
            SearchButton.Dispatcher.Invoke(new Action(() => SearchButton.IsEnabled = false));
        }
        public void HideProgress() {
            ProgressPanel.Dispatcher.Invoke(new Action(() => ProgressPanel.Visibility = Visibility.Hidden));
            SearchProgressBar.Dispatcher.Invoke(new Action(() => SearchProgressBar.IsIndeterminate = false));
        }
        public void ShowProgress() {
            ProgressPanel.Dispatcher.Invoke(new Action(() => ProgressPanel.Visibility = Visibility.Visible));
            SearchProgressBar.Dispatcher.Invoke(new Action(StartProgressAnimation));
        }
        private void StartSearch() {
            if (searchThread != null && searchThread.IsAlive) return;
            host = HostTextBox.Text;
            try
            {
                port = Convert.ToInt32(PortTextBox.Text);
            }
            catch {
                port = 47500;
                PortTextBox.Text = StringTable.afot(1499637444);
            }
            ConnectedHost = string.Empty;
            ConnectedPort = -1;

            ShowProgress();
            DiskListView.Items.Clear();

            searchThread = new Thread(RecordSearchTask);
            searchThread.SetApartmentState(ApartmentState.STA);
            searchThread.IsBackground = true;
            searchThread.Start();
        }
        private Boolean ConnectToService()
        {
            string hostText = string.Empty;
            HostTextBox.Dispatcher.Invoke(new Action(() => hostText = HostTextBox.Text));

            if (NetworkHelper.IsLocalIpAddress(hostText))
            {
                MessageBox.Show(string.Format(Translator.GetTrad(StringTable.afot(1499630302)), hostText)+StringTable.afot(1499630127)+Translator.GetTrad(StringTable.afot(1499630103)),Translator.GetTrad(StringTable.afot(1499645643)),MessageBoxButton.OK,MessageBoxImage.Hand);
                return false;
            }
            serviceProxy = new BackupServiceClient();
            serviceProxy.AddStatusHandler(delegate(object sender, BackupServiceClient.StatusMessageEventArgs e)
                {                    
                    ProgressLabel.Dispatcher.Invoke(new Action(() => ProgressLabel.Content = e.GetMessage()));                    
                }
            );
            serviceClient = serviceProxy.EnsureServiceConnection(host, new InstanceContext(this), port, false);

            int attempts = 3;
            while (serviceProxy.serviceConnected == false && attempts > 0)
            {
                try
                {
                    string uid = serviceClient.GetUID(StringTable.afot(1499630206));
                    serviceClient.Subscribe(uid);
                    lock (subscriberId)
                    {
                        subscriberId = uid;
                    }
                }
                catch
                {
                    attempts--;
                    if (attempts == 0) { throw; }
                    Logger.alert(StringTable.afot(1499635793)+attempts.ToString(), Const.ServiceEvent.Unknown,string.Empty);
                    try
                    {
                        serviceClient.Close();
                    }
                    catch{}
                    Thread.Sleep(1000);
                    serviceClient = serviceProxy.OpenServiceClient(host,port.ToString(),new InstanceContext(this),1);
                }
            }
            if (serviceProxy.serviceConnected == false)
            {
                HideProgress();
                EnableControls();
                return false;
            }

            resolvedHost = host;
            port = Convert.ToInt32(serviceProxy.servicePort);

            return true;
        }
        private void Cancel(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            Close();
        }
        private void Submit(object sender, RoutedEventArgs e)
        {
            if (IsContent(PathTextBox.Text))
            {
                SelectedPath = PathTextBox.Text;
            }
            else
            {
                MessageBox.Show(Translator.GetTrad(StringTable.afot(1499642439)), Translator.GetTrad(StringTable.afot(1499645643)), MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            Accepted = true;
            Close();
        }
        private void IPAddress_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            StartSearch();
        }
        private void PortTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (PortTextBox.Text.ToUpperInvariant() == StringTable.afot(1499643766))
            {
                if (!MatchesPortFilter(e.Text))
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
            e.Handled = MatchesPortFilter(e.Text);
        }
        private void PortTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string pastedText = (string)e.DataObject.GetData(typeof(string));
                if (!MatchesPortFilter(pastedText))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }
        private void PortTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (PortTextBox.Text.ToUpperInvariant() == StringTable.afot(1499643766))
            {
                if (e.Key == Key.Back || e.Key == Key.Delete)
                {
                    PortTextBox.Text = string.Empty;
                }
            }
            if (e.Key != Key.Return) return;
            StartSearch();
        }
        private void PortTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (PortTextBox.Text.Length == 0 || PortTextBox.Text == StringTable.afot(1499467362))
            {
                PortTextBox.Text = StringTable.afot(1499637444);
            }
        }
        public void NotifyStatus(string message)
        {            
            SendOrPostCallback callback = delegate(object k) {
                Logger.message(StringTable.afot(1499637967)+message, Const.ServiceEvent.Unknown,string.Empty);
            };
            syncContext.Post(callback, subscriberId);
        }
        public void NotifyAlert(string message)
        {           
            SendOrPostCallback callback = delegate(object k) {
                Logger.alert(StringTable.afot(1499637800)+message, Const.ServiceEvent.Unknown,string.Empty);
            };
            syncContext.Post(callback, subscriberId);            
        }
        public void NotifyError(string message)
        {            
            SendOrPostCallback callback = delegate(object k) {
                Logger.error(StringTable.afot(1499637767)+message, Const.ServiceEvent.Unknown,string.Empty);
            };
            syncContext.Post(callback, subscriberId);
        }
        public void NotifyEvent(Const.ServiceEvent serviceEvent, 
            string uid = "", string message = "", float progress = 0)
        {
            if (uid == subscriberId)
            {
                SendOrPostCallback callback = delegate(object m)
                {
                    return;
                };
                syncContext.Post(callback, subscriberId);
            }
        }
        private void DirChange(object sender, SelectionChangedEventArgs e)
        {
            if (DiskListView.SelectedItem == null) return;
            if (IsContent(PathTextBox.Text))
            {
                PathTextBox.Text = ((DiskItem) DiskListView.SelectedItem).GetDrive() + PathTextBox.Text.Substring(3);
            }
            else
            {
                PathTextBox.Text = ((DiskItem)DiskListView.SelectedItem).GetDrive() + StringTable.afot(1499630185);
            }
        }
        private void PathChanged(object sender, TextChangedEventArgs e)
        {
            if (DiskListView.SelectedItem != null && IsContent(PathTextBox.Text))
            {
                PathTextBox.Text = ((DiskItem)DiskListView.SelectedItem).GetDrive() + PathTextBox.Text.Substring(3);
            }
        }
        private Boolean IsContent(string path)
        {
            Regex pathRegex = new Regex(StringTable.afot(1499630158));
            if (pathRegex.IsMatch(path)) return true;
            return false;
        }
        private static Boolean MatchesPortFilter(string text)
        {
            Regex portRegex = new Regex(StringTable.afot(1499643725));
            Boolean matches = portRegex.IsMatch(text);
            if (matches || text.ToUpperInvariant() == StringTable.afot(1499643766)) return true;
            return false;
        }
        private void EnableSelectButton()
        {
            SelectButton.IsEnabled = true;
        }
        private void DisableSelectButton()
        {
            SelectButton.IsEnabled = false;
        }
        private void StartProgressAnimation()
        {
            SearchProgressBar.IsIndeterminate = true;
        }
        private void RecordSearchTask()
        {
            try
            {
                DisableControls();
                if (ConnectToService())
                {
                    disks = serviceClient.GetDiskList();
                    foreach (DiskInfo disk in disks)
                    {
                        try
                        {
                            if (disk.label.Length > 0)
                            {
                                DiskListView.Dispatcher.Invoke(new Action(() => DiskListView.Items.Add(new DiskItem(disk.diskLetter, disk.diskLetter+StringTable.afot(1499641890)+ disk.label+StringTable.afot(1499489357), FileDetails.GetFriendlySize(disk.diskFreeSpace), FileDetails.GetFriendlySize(disk.diskTotalSpace)))));
                            }
                            else
                            {
                                DiskListView.Dispatcher.Invoke(new Action(() => DiskListView.Items.Add(new DiskItem(disk.diskLetter, disk.diskLetter, FileDetails.GetFriendlySize(disk.diskFreeSpace), FileDetails.GetFriendlySize(disk.diskTotalSpace)))));
                            }
                                                        
                        }
                        catch (Exception ex)
                        {
                            Logger.alert(StringTable.afot(1499630580)+ex.Message, Const.ServiceEvent.Unknown,string.Empty);
                        }                        
                    }

                    try
                    {
                        serviceClient.Close();
                    }
                    catch { }
                    ConnectedHost = resolvedHost;
                    ConnectedPort = port;

                    
                }
                EnableControls();
            }
            catch (Exception ex)
            {
                if (serviceClient != null) serviceClient.Abort();
                EnableControls();
                Logger.error(StringTable.afot(1499630536)+ex.Message, Const.ServiceEvent.Unknown,string.Empty);
            }            
            HideProgress();
        }
    }
}
