namespace App.Ui {
    using CommonLogic.AbstractClasses;
    using CommonLogic.Components;
    using CommonLogic.Const;
    using CommonLogic.Objects;
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Imaging;

    public sealed partial class CloudExplorerWindow : Window {
        public bool ShutdownOnClose = true;
        public string LanguageSetting = string.Empty;
        public bool ShowAdvanced;
        public string Username;
        public string Password;
        public string InitialContainer;
        public string CloudEngine;
        public AdjustableSemaphore DownloadSlots;
        public AdjustableSemaphore UploadSlots;
        public List<int> WorkerThreadIds = new List<int>();
        public List<transferDetails> RunningTransfers = new List<transferDetails>();
        public List<transferDetails> CompletedTransfers = new List<transferDetails>();
        public string DataPath = string.Empty;
        public int WindowTop;
        public int WindowLeft;
        public int FailedCount;

        List<CloudClass> cloudSessions = new List<CloudClass>();
        CloudClass cloud;
        string currentRemoteFolder = string.Empty;
        bool suppressSelection;
        int minDownload = 2;
        int minUpload = 2;
        Thread downThread;
        Thread upThread;
        Thread downloadBatchThread;
        Thread uploadBatchThread;
        Thread cmdWorker;
        List<transferDetails> rollbackQueue = new List<transferDetails>();
        AutoResetEvent autoEvent = new AutoResetEvent(false);
        Thickness margMain;
        bool isEventAssocialted;
        bool containersLoadOk = true;
        int blurRadius = 15;
        int blurDuration = 150;
        bool batchRunning;
        bool itemsLoading;
        bool runningTransfersInPauseMode;
        bool finishingTransfersAnyway;
        List<string> containerNames = new List<string>();
        static ConcurrentQueue<transferDetails> downloadTransferQueue = new ConcurrentQueue<transferDetails>();
        static ConcurrentQueue<transferDetails> uploadTransferQueue = new ConcurrentQueue<transferDetails>();
        static AbortableBackgroundWorker BackGroundItems = new AbortableBackgroundWorker();
        static AbortableBackgroundWorker BackGroundJobs = new AbortableBackgroundWorker();

        public CloudExplorerWindow(string startArgument, bool advanced = false, string dataPath = "") {
            if (dataPath == string.Empty) {
                DataPath = FolderManager.ProgramDataMainPath;
            } else {
                DataPath = dataPath;
            }
            InitializeComponent();
            if (advanced) {
                ShowAdvanced = true;
                AdvancedMenuItem.Visibility = Visibility.Visible;
                SettingsMenuItem.Visibility = Visibility.Visible;
                AdvancedToolsMenuItem.Visibility = Visibility.Visible;
                Icon = new BitmapImage(new Uri(StringLookup.yss(-884002771)));
                Logger.message(StringLookup.yss(-884002712), ServiceEvent.INFO, string.Empty);
            } else {
                Icon = new BitmapImage(new Uri(StringLookup.yss(-884001872)));
                Logger.message(StringLookup.yss(-884001806), ServiceEvent.INFO, string.Empty);
            }
            InitMenu();
            DisableControls();
        }

        public string ContainerDeleteHeader { get; set; }

        public string FileDownloadHeader { get; set; }

        public string FileDeleteHeader { get; set; }

        public string ListMenuHeader1 { get; set; }

        public string ListMenuHeader2 { get; set; }

        public string ListMenuHeader3 { get; set; }

        void InitMenu() {
            this.FileMenu.Header = Translator.GetTrad(StringLookup.yss(-884002022));
            this.AccountMenuItem.Header = StringLookup.yss(-884099562) + Translator.GetTrad(StringLookup.yss(-884002034));
            this.ExitMenuItem.Header = StringLookup.yss(-884099562) + Translator.GetTrad(StringLookup.yss(-884001992));
            this.ChangeAccountMenuItem.Header = StringLookup.yss(-884099562) + Translator.GetTrad(StringLookup.yss(-884002003));
            this.ContainerTitle.Text = Translator.GetTrad(StringLookup.yss(-884001977));
            this.ContainerNameColumn.Header = this.CaptalizeString(Translator.GetTrad(StringLookup.yss(-884001924)));
            this.FileSizeColumn.Header = Translator.GetTrad(StringLookup.yss(-884001938));
            this.FileAccessedColumn.Header = Translator.GetTrad(StringLookup.yss(-884002146));
            this.FileModifiedColumn.Header = Translator.GetTrad(StringLookup.yss(-884002124));
            this.RefreshButton.ToolTip = Translator.GetTrad(StringLookup.yss(-884002142));
            this.UpFolderButton.ToolTip = Translator.GetTrad(StringLookup.yss(-884002095));
            this.NewFolderButton.ToolTip = Translator.GetTrad(StringLookup.yss(-884002102));
            this.DeleteFilesButton.ToolTip = Translator.GetTrad(StringLookup.yss(-884002073));
            this.DownloadButton.ToolTip = Translator.GetTrad(StringLookup.yss(-884002283));
            this.UploadButton.ToolTip = Translator.GetTrad(StringLookup.yss(-884002277));
            this.TransferNameColumn.Header = Translator.GetTrad(StringLookup.yss(-884002296));
            this.TransferSizeColumn.Header = Translator.GetTrad(StringLookup.yss(-884002266));
            this.TransferProgressColumn.Header = Translator.GetTrad(StringLookup.yss(-884002212));
            this.TransferBlankColumn.Header = string.Empty;
            this.TransferActionColumn.Header = this.CaptalizeString(Translator.GetTrad(StringLookup.yss(-884002240)));
            this.TransferTypeColumn.Header = Translator.GetTrad(StringLookup.yss(-884002191));
            this.CompletedDownloadsNameColumn.Header = Translator.GetTrad(StringLookup.yss(-884002296));
            this.CompletedDownloadsSizeColumn.Header = Translator.GetTrad(StringLookup.yss(-884002266));
            this.CompletedDownloadsProgressColumn.Header = Translator.GetTrad(StringLookup.yss(-884002212));
            this.CompletedDownloadsTypeColumn.Header = Translator.GetTrad(StringLookup.yss(-884002191));
            this.CompletedUploadsNameColumn.Header = Translator.GetTrad(StringLookup.yss(-884002296));
            this.CompletedUploadsSizeColumn.Header = Translator.GetTrad(StringLookup.yss(-884002266));
            this.CompletedUploadsProgressColumn.Header = Translator.GetTrad(StringLookup.yss(-884002212));
            this.CompletedUploadsTypeColumn.Header = Translator.GetTrad(StringLookup.yss(-884002191));
            this.CancelLoadButton.Content = Translator.GetTrad(StringLookup.yss(-884002206));
            this.LoadingLabel.Content = Translator.GetTrad(StringLookup.yss(-884001392)) + StringLookup.yss(-884001397);
            this.ContainerDeleteHeader = Translator.GetTrad(StringLookup.yss(-884002073));
            this.FileDownloadHeader = Translator.GetTrad(StringLookup.yss(-884002283));
            this.FileDeleteHeader = Translator.GetTrad(StringLookup.yss(-884002073));
            this.ListMenuHeader1 = Translator.GetTrad(StringLookup.yss(-884001348));
            this.ListMenuHeader2 = Translator.GetTrad(StringLookup.yss(-884001366));
            this.ListMenuHeader3 = Translator.GetTrad(StringLookup.yss(-884001320));
            this.UploadSlotsLabel.Content = Translator.GetTrad(StringLookup.yss(-884001293)) + StringLookup.yss(-884004713);
            this.DownloadSlotsLabel.Content = Translator.GetTrad(StringLookup.yss(-884001514)) + StringLookup.yss(-884004713);
            Binding bindingdow = new Binding();
            bindingdow.ElementName = StringLookup.yss(-884001525);
            bindingdow.Path = new PropertyPath(StringLookup.yss(-884001501));
            bindingdow.StringFormat = this.CaptalizeString(Translator.GetTrad(StringLookup.yss(-884002240))) + StringLookup.yss(-884001443);
            this.DownloadedCountText.SetBinding(TextBlock.TextProperty, bindingdow);
            Binding bindingup = new Binding();
            bindingup.ElementName = StringLookup.yss(-884001470);
            bindingup.Path = new PropertyPath(StringLookup.yss(-884001501));
            bindingup.StringFormat = Translator.GetTrad(StringLookup.yss(-884003662)) + StringLookup.yss(-884001443);
            this.TransferCountText.SetBinding(TextBlock.TextProperty, bindingup);
            Binding bindingItms = new Binding();
            bindingItms.ElementName = StringLookup.yss(-884001415);
            bindingItms.Path = new PropertyPath(StringLookup.yss(-884001501));
            bindingItms.StringFormat = this.CaptalizeString(Translator.GetTrad(StringLookup.yss(-884001643))) + StringLookup.yss(-884001443);
            this.CompletedUploadsCountText.SetBinding(TextBlock.TextProperty, bindingItms);
            this.DownloadStatusLabel.Content = Translator.GetTrad(StringLookup.yss(-884001638)) + StringLookup.yss(-884001397);
            this.UploadOverlayLabel.Content = Translator.GetTrad(StringLookup.yss(-884001638)) + StringLookup.yss(-884001397);
            this.SettingsMenuItem.Header = StringLookup.yss(-884099562) + Translator.GetTrad(StringLookup.yss(-884001615));
            this.StopTransfersButton.ToolTip = StringLookup.yss(-884001626);
            Logger.message(StringLookup.yss(-884001623), ServiceEvent.INFO, string.Empty);
        }

        string CaptalizeString(string str) {
            if (string.IsNullOrEmpty(str)) {
                return string.Empty;
            } else {
                char[] chars = str.ToCharArray();
                chars[0] = char.ToUpper(chars[0]);
                return new string(chars);
            }
        }

        void SetLanguage(string culture) {
            Translator.setParameters(culture, LanguageSetting);
            InitMenu();
        }

        void LanguageOption1_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884001703));
        }

        void LanguageOption2_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884001713));
        }

        void LanguageOption3_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884001667));
        }

        void LanguageOption4_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884001694));
        }

        void LanguageOption5_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884000880));
        }

        void LanguageOption6_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884000891));
        }

        void LanguageOption7_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884000848));
        }

        void LanguageOption8_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884000858));
        }

        void LanguageOption9_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884000853));
        }

        void LanguageOption10_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884000801));
        }

        void LanguageOption11_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884000822));
        }

        void LanguageOption12_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884000796));
        }

        void LanguageOption13_Click(object sender, RoutedEventArgs e) {
            SetLanguage(StringLookup.yss(-884000789));
        }

        void EnableControls() {
            NewContainerButton.IsEnabled = true;
            ContainerTitle.IsEnabled = true;
            UpFolderButton.IsEnabled = true;
            ContainerList.IsEnabled = true;
            FileList.IsEnabled = true;
            RefreshButton.IsEnabled = true;
            NewFolderButton.IsEnabled = true;
            DeleteFilesButton.IsEnabled = true;
            DownloadButton.IsEnabled = true;
            UploadButton.IsEnabled = true;
        }

        void DisableControls() {
            NewContainerButton.IsEnabled = false;
            ContainerTitle.IsEnabled = false;
            UpFolderButton.IsEnabled = false;
            ContainerList.IsEnabled = false;
            FileList.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            NewFolderButton.IsEnabled = false;
            DeleteFilesButton.IsEnabled = false;
            DownloadButton.IsEnabled = false;
            UploadButton.IsEnabled = false;
        }

        void AzureInit(string cloudEngine, bool openDefault) {
            Logger.message(StringLookup.yss(-884000985), ServiceEvent.INFO, string.Empty);
            bool found = false;
            foreach (CloudClass session in cloudSessions) {
                if (session.checkLoginData(cloudEngine.ToLower(), Username, Password)) {
                    found = true;
                    cloud = session;
                    break;
                }
            }
            if (!found) {
                string engine = cloudEngine.ToLower();
                if (engine == StringLookup.yss(-884000959)) {
                    CloudClass created = new LocalStorageCloud(this);
                    cloudSessions.Add(created);
                    cloud = created;
                } else if (engine != StringLookup.yss(-884000907)) {
                    closeLoading();
                    return;
                }
            }
            try {
                if (!found) {
                    cloud.setLoginParameters(Username, Password);
                }
                cloud.connect();
                currentRemoteFolder = string.Empty;
                RemotePathLabel.Content = cloud.getRemotePath(currentRemoteFolder);
                LoadContainers(true);
                FileList.Items.Clear();
            } catch (Exception ex) {
                StatusLabel.Content = Translator.GetTrad(StringLookup.yss(-884004345)) + StringLookup.yss(-884004713) + ex.Message;
                isEventAssocialted = false;
                ContainerList.Items.Clear();
                FileList.Items.Clear();
                closeLoading();
                DisableControls();
                Logger.alert(StringLookup.yss(-884000898) + ex.Message, ServiceEvent.INFO, string.Empty);
                return;
            }
            if (openDefault && cloud.containerExists(InitialContainer)) {
                ContainerList.SelectedValue = InitialContainer;
                refreshListItem(ContainerList.SelectedValue.ToString(), string.Empty);
            }
            StatusLabel.Content = Translator.GetTrad(StringLookup.yss(-884001125));
        }

        void closeLoading() {
            EnableControls();
            LoadingProgressBar.IsIndeterminate = false;
            DoubleAnimation animation = new DoubleAnimation(blurRadius, 0d, new Duration(new TimeSpan(0, 0, 0, 0, blurDuration)));
            LoadingBlur.BeginAnimation(BlurEffect.RadiusProperty, animation);
            BlurOverlay.Visibility = Visibility.Hidden;
        }

        void openLoading() {
            DisableControls();
            LoadingProgressBar.IsIndeterminate = true;
            DoubleAnimation animation = new DoubleAnimation(0d, blurRadius, new Duration(new TimeSpan(0, 0, 0, 0, blurDuration)));
            LoadingBlur.BeginAnimation(BlurEffect.RadiusProperty, animation);
            BlurOverlay.Visibility = Visibility.Visible;
        }

        void setMarginMain() {
            margMain.Left = gridWindow.ActualWidth / 2 - 125;
            margMain.Top = gridWindow.ActualHeight / 2 - 50;
            wpMain.Margin = margMain;
        }

        void LoadContainers(bool inBackground) {
            suppressSelection = true;
            if (inBackground) {
                BackGroundItems.WorkerSupportsCancellation = true;
                BackGroundItems.DoWork += (sender, e) => {
                    containerNames.Clear();
                    try {
                        foreach (string name in cloud.getContainers()) {
                            containerNames.Add(name);
                        }
                    } catch (Exception) {
                        containersLoadOk = false;
                    }
                };
                BackGroundItems.RunWorkerCompleted += (sender, e) => {
                    ContainerList.Items.Clear();
                    foreach (string name in containerNames) {
                        ContainerList.Items.Add(name);
                    }
                    suppressSelection = false;
                    closeLoading();
                    if (!containersLoadOk && isEventAssocialted) {
                        StatusLabel.Content = Translator.GetTrad(StringLookup.yss(-884004345));
                    }
                    isEventAssocialted = false;
                };
                BackGroundItems.RunWorkerAsync();
                return;
            }
            ContainerList.Items.Clear();
            foreach (string name in cloud.getContainers()) {
                ContainerList.Items.Add(name);
            }
            suppressSelection = false;
        }

        void ContainerList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (!suppressSelection && ContainerList.SelectedValue != null) {
                currentRemoteFolder = string.Empty;
                refreshListItem(ContainerList.SelectedValue.ToString(), string.Empty);
                RemotePathLabel.Content = cloud.getRemotePath(currentRemoteFolder);
            }
        }

        protected void OnItemDoubleClick(object sender, MouseButtonEventArgs e) {
        }

        void FileListItem_DoubleClick(object sender, MouseButtonEventArgs e) {
            FileDetails fi = ((ListViewItem)sender).Content as FileDetails;
            if (fi.size == null) {
                refreshListItem(ContainerList.SelectedValue.ToString(), fi.fileName);
            }
        }

        void refreshListItem(string container, string folder) {
            string tbd = string.Empty;
            if (currentRemoteFolder.Length == 0) {
                tbd = folder;
            } else {
                tbd = currentRemoteFolder + StringLookup.yss(-884101232) + folder;
            }
            currentRemoteFolder = tbd;
            if (currentRemoteFolder.EndsWith(StringLookup.yss(-884101232))) {
                currentRemoteFolder = currentRemoteFolder.Substring(0, currentRemoteFolder.Length - 1);
            }
            RemotePathLabel.Content = cloud.getRemotePath(currentRemoteFolder);
            if (itemsLoading) {
                BackGroundJobs.Abort();
            }
            BackGroundJobs = new AbortableBackgroundWorker();
            BackGroundJobs.WorkerSupportsCancellation = true;
            BackGroundJobs.DoWork += (sender, e) => {
                FileList.Dispatcher.Invoke(new Action(() => { FileList.Items.Clear(); }));
                string remotePath = (string)e.Argument;
                try {
                    foreach (FileDetails fi in cloud.getFileList(remotePath, false, true)) {
                        if (fi.size != null && fi.size.Length > 0) {
                            string ext = string.Empty;
                            try {
                                ext = fi.fileName.Substring(fi.fileName.LastIndexOf('.'));
                            } catch (Exception) {
                                ext = StringLookup.yss(-884001142);
                            }
                            try {
                                if (fi.loadFlag) {
                                    ImageSource icon = IconUtilities.ToImageSource(iconHelper.IconFromExtensionShell(ext, iconHelper.SystemIconSize.Small)).Clone();
                                    icon.Freeze();
                                    this.Dispatcher.Invoke(new Action(() => { fi.flag = icon; }));
                                }
                            } catch {
                            }
                        } else {
                            try {
                                if (fi.loadFlag) {
                                    ImageSource icon = IconUtilities.ToImageSource(iconHelper.GetDefaultFolderIcon(iconHelper.SystemIconSize.Small));
                                    icon.Freeze();
                                    this.Dispatcher.Invoke(new Action(() => { fi.flag = icon; }));
                                }
                            } catch {
                            }
                        }
                        FileList.Dispatcher.Invoke(new Action(() => { FileList.Items.Add(fi); }));
                    }
                } catch (Exception exploadCont) {
                    StatusLabel.Dispatcher.Invoke(new Action(() => { StatusLabel.Content = exploadCont.Message; }));
                    Logger.error(StringLookup.yss(-884001118) + exploadCont.Message, ServiceEvent.INFO, string.Empty);
                }
                Logger.message(StringLookup.yss(-884001074), ServiceEvent.INFO, string.Empty);
            };
            BackGroundJobs.RunWorkerCompleted += loadItemsCompleted;
            BackGroundJobs.RunWorkerAsync(container + '/' + currentRemoteFolder);
            itemsLoading = true;
            DownloadProgressPanel.Visibility = Visibility.Visible;
            DownloadProgressBar.IsIndeterminate = true;
        }

        void loadItemsCompleted(object sender, RunWorkerCompletedEventArgs e) {
            bool formExceptionObj = true;
            try {
                object result = e.Result;
            } catch {
                formExceptionObj = false;
            }
            if (formExceptionObj) {
                itemsLoading = false;
                DownloadProgressPanel.Visibility = Visibility.Hidden;
                DownloadProgressBar.IsIndeterminate = false;
            }
        }

        void lbBackListClick(object sender, RoutedEventArgs e) {
            Logger.message(StringLookup.yss(-884001263), ServiceEvent.INFO, string.Empty);
            if (currentRemoteFolder.Length > 0) {
                int spIndex = -1;
                try {
                    spIndex = currentRemoteFolder.LastIndexOf('/');
                } catch (Exception) {
                }
                if (spIndex != -1) {
                    string parent = currentRemoteFolder.Substring(0, spIndex);
                    currentRemoteFolder = string.Empty;
                    refreshListItem(ContainerList.SelectedValue.ToString(), parent);
                    return;
                }
                currentRemoteFolder = string.Empty;
                refreshListItem(ContainerList.SelectedValue.ToString(), string.Empty);
                return;
            }
            refreshListItem(ContainerList.SelectedValue.ToString(), currentRemoteFolder);
        }

        void NewContainer_Click(object sender, RoutedEventArgs e) {
            NameInputDialog cn = new NameInputDialog(Translator.GetTrad(StringLookup.yss(-884001229)), Translator.GetTrad(StringLookup.yss(-884001174)), ShowAdvanced) { Owner = this };
            cn.ShowDialog();
            if (cn.allb().Length > 0) {
                try {
                    if (cloud.addContainer(cn.allb())) {
                        LoadContainers(false);
                        return;
                    }
                    MessageBox.Show(Translator.GetTrad(StringLookup.yss(-884000384)));
                    Logger.error(StringLookup.yss(-884000300), ServiceEvent.INFO, string.Empty);
                } catch (Exception exn) {
                    MessageBox.Show(exn.Message);
                    Logger.error(StringLookup.yss(-884000265) + exn.Message, ServiceEvent.INFO, string.Empty);
                }
            }
        }

        public void DeleteContainer(string container) {
            if (container.Length > 0 && MessageBox.Show(Translator.GetTrad(StringLookup.yss(-884000484)), Translator.GetTrad(StringLookup.yss(-884000425)), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.No) {
                if (cloud.deleteContainer(container)) {
                    LoadContainers(false);
                    FileList.Items.Clear();
                    return;
                }
                Logger.error(StringLookup.yss(-884000442), ServiceEvent.INFO, string.Empty);
                MessageBox.Show(Translator.GetTrad(StringLookup.yss(-884000389)));
            }
        }

        void ContainerList_KeyUp(object sender, KeyEventArgs e) {
            if (e.Key != Key.Delete) {
                return;
            }
            DeleteContainer(ContainerList.SelectedValue.ToString());
        }

        void DeleteContainerMenu_Click(object sender, RoutedEventArgs e) {
            DeleteContainer(ContainerList.SelectedValue.ToString());
        }

        void lbNewFolderClick(object sender, RoutedEventArgs e) {
            if (ContainerList.SelectedValue == null) {
                return;
            }
            NameInputDialog cn = new NameInputDialog(Translator.GetTrad(StringLookup.yss(-884000627)), Translator.GetTrad(StringLookup.yss(-884002102)), ShowAdvanced) { Owner = this };
            cn.ShowDialog();
            if (cn.allb().Length == 0) {
                return;
            }
            string currDir = currentRemoteFolder;
            if (currDir.Length > 0) {
                currDir = currDir + StringLookup.yss(-884101232);
            }
            try {
                if (cloud.addFolder(currDir + cn.allb())) {
                    refreshListItem(ContainerList.SelectedValue.ToString(), string.Empty);
                } else {
                    MessageBox.Show(Translator.GetTrad(StringLookup.yss(-884000557)));
                }
            } catch (Exception exn) {
                Logger.error(StringLookup.yss(-884000537) + exn.Message, ServiceEvent.INFO, string.Empty);
                MessageBox.Show(exn.Message);
            }
            Logger.message(StringLookup.yss(-884000767), ServiceEvent.INFO, string.Empty);
        }

        void lbDelClick(object sender, RoutedEventArgs e) {
            DelByName();
        }

        void DeleteFilesMenu_Click(object sender, RoutedEventArgs e) {
            DelByName();
        }

        void FileList_KeyUp(object sender, KeyEventArgs e) {
            if (e.Key == Key.Delete) {
                DelByName();
            }
        }

        void DelByName() {
            IList li = FileList.SelectedItems;
            if (li == null || li.Count == 0) {
                return;
            }
            if (MessageBox.Show(Translator.GetTrad(StringLookup.yss(-884000736)) + StringLookup.yss(-884150168) + Translator.GetTrad(StringLookup.yss(-884000693)) + StringLookup.yss(-884004713) + li.Count.ToString(), Translator.GetTrad(StringLookup.yss(-884000658)), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) {
                return;
            }
            if (itemsLoading) {
                BackGroundJobs.Abort();
            }
            itemsLoading = false;
            DownloadProgressPanel.Visibility = Visibility.Hidden;
            DownloadProgressBar.IsIndeterminate = false;
            setMarginMain();
            CancelLoadButton.IsEnabled = false;
            LoadingLabel.Content = Translator.GetTrad(StringLookup.yss(-883999869)) + StringLookup.yss(-884001397);
            openLoading();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (da, ed) => {
                foreach (FileDetails item in (IList)ed.Argument) {
                    bool dir = item.size == null;
                    string fp = string.Empty;
                    if (currentRemoteFolder.Length > 0) {
                        fp = currentRemoteFolder + StringLookup.yss(-884101232) + item.fileName;
                    } else {
                        fp = item.fileName;
                    }
                    if (!cloud.delete(fp, dir)) {
                        FailedCount++;
                    }
                }
            };
            bw.RunWorkerCompleted += (sender2, ee) => {
                if (FailedCount > 0) {
                    Logger.alert(StringLookup.yss(-883999836) + FailedCount.ToString(), ServiceEvent.INFO, string.Empty);
                    MessageBox.Show(Translator.GetTrad(StringLookup.yss(-883999771)) + StringLookup.yss(-884004713) + FailedCount.ToString(), Translator.GetTrad(StringLookup.yss(-884003756)), MessageBoxButton.OK, MessageBoxImage.Error);
                } else {
                    refreshListItem(ContainerList.SelectedValue.ToString(), string.Empty);
                }
                closeLoading();
                LoadingLabel.Content = Translator.GetTrad(StringLookup.yss(-884001392)) + StringLookup.yss(-884001397);
                CancelLoadButton.IsEnabled = true;
            };
            FailedCount = 0;
            bw.RunWorkerAsync(li);
        }

        void Refresh_Click(object sender, RoutedEventArgs e) {
            object sl = new object();
            bool selFlag = false;
            if (ContainerList.SelectedValue != null) {
                refreshListItem(ContainerList.SelectedValue.ToString(), string.Empty);
                sl = ContainerList.SelectedItem;
                selFlag = true;
            }
            LoadContainers(false);
            if (selFlag) {
                suppressSelection = true;
                ContainerList.SelectedItem = sl;
                suppressSelection = false;
            }
        }

        void DownloadButton_Click(object sender, RoutedEventArgs e) {
            DownloadSelected();
        }

        void DownloadMenu_Click(object sender, RoutedEventArgs e) {
            if (batchRunning) {
                Logger.alert(StringLookup.yss(-883999539), ServiceEvent.INFO, string.Empty);
                MessageBox.Show(Translator.GetTrad(StringLookup.yss(-883999693)), Translator.GetTrad(StringLookup.yss(-884000425)), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DownloadSelected();
        }

        void DownloadSelected() {
            IList selected = FileList.SelectedItems;
            if (selected == null || selected.Count == 0) {
                return;
            }
            string targetFold = string.Empty;
            Feedback.sendFeedback(StringLookup.yss(-884004788), StringLookup.yss(-883999950));
            Logger.message(StringLookup.yss(-883999953), ServiceEvent.INFO, string.Empty);
            List<FileDetails> files = new List<FileDetails>();
            try {
                foreach (FileDetails fi in selected) {
                    files.Add(fi);
                }
            } catch {
            }
            try {
                FolderPickerDialog tfolder = new FolderPickerDialog();
                tfolder.SetFolderMode(true);
                if (tfolder.ShowPicker() != PickerResult.Ok) {
                    return;
                }
                targetFold = tfolder.GetSelectedPath();
            } catch (Exception) {
                Logger.alert(StringLookup.yss(-883999928), ServiceEvent.INFO, string.Empty);
                System.Windows.Forms.FolderBrowserDialog fbd12 = new System.Windows.Forms.FolderBrowserDialog();
                fbd12.Description = StringLookup.yss(-884000113);
                fbd12.ShowDialog();
                if (fbd12.SelectedPath == string.Empty) {
                    return;
                }
                targetFold = fbd12.SelectedPath;
            }
            UploadOverlayPanel.Visibility = Visibility.Visible;
            UploadOverlayBar.IsIndeterminate = true;
            DownloadButton.IsEnabled = false;
            UploadButton.IsEnabled = false;
            batchRunning = true;
            DownloadIcon.Opacity = 0.5;
            UploadIcon.Opacity = 0.5;
            downloadBatchThread = new Thread(() => {
                foreach (FileDetails fi in files) {
                    if (!batchRunning) {
                        break;
                    }
                    try {
                        downFile(fi, targetFold);
                    } catch (Exception exdownTp) {
                        StatusLabel.Dispatcher.Invoke(new Action(() => { StatusLabel.Content = exdownTp.Message; }));
                    }
                }
                DownloadButton.Dispatcher.Invoke(new Action(RestoreBatchControls));
            });
            downloadBatchThread.SetApartmentState(ApartmentState.STA);
            downloadBatchThread.IsBackground = true;
            downloadBatchThread.Start();
        }

        void RestoreBatchControls() {
            DownloadIcon.Opacity = 1;
            UploadIcon.Opacity = 1;
            batchRunning = false;
            DownloadButton.IsEnabled = true;
            UploadButton.IsEnabled = true;
            UploadOverlayPanel.Visibility = Visibility.Hidden;
            UploadOverlayBar.IsIndeterminate = false;
        }

        void downFile(FileDetails fi, string localFolder) {
            if (!batchRunning) {
                return;
            }
            if (fi.fullPath == string.Empty) {
                try {
                    fi = cloud.getFileInfo(ContainerList.SelectedValue.ToString() + '/' + fi.fileName + '/');
                } catch (Exception) {
                    try {
                        string folderPath = string.Empty;
                        if (currentRemoteFolder == string.Empty) {
                            folderPath = ContainerList.SelectedValue.ToString() + '/' + fi.fileName + '/';
                        } else {
                            folderPath = ContainerList.SelectedValue.ToString() + '/' + currentRemoteFolder + '/' + fi.fileName + '/';
                        }
                        foreach (FileDetails child in cloud.getFileList(folderPath, true, false)) {
                            downFile(child, localFolder + StringLookup.yss(-884094393) + fi.fileName);
                        }
                        return;
                    } catch (Exception exFolder) {
                        MessageBox.Show(exFolder.Message, Translator.GetTrad(StringLookup.yss(-884003756)), MessageBoxButton.OK, MessageBoxImage.Information);
                        if (ContainerList.SelectedValue == null) {
                            return;
                        }
                        refreshListItem(ContainerList.SelectedValue.ToString(), string.Empty);
                    }
                }
            }
            if (fi.size == null || fi.fileName.EndsWith(StringLookup.yss(-884101232))) {
                foreach (FileDetails child in cloud.getFileList(fi.fullPath, true, false)) {
                    downFile(child, localFolder + StringLookup.yss(-884094393) + fi.fileName);
                }
                return;
            }
            string remotePath = fi.fullPath;
            bool alreadyQueued = false;
            try {
                foreach (transferDetails tD in TransferList.Items) {
                    if (tD.remotePath == remotePath) {
                        if (tD.status == transferDetails.currentStatus.Downloading || tD.status == transferDetails.currentStatus.Queued) {
                            alreadyQueued = true;
                        }
                    }
                }
            } catch {
            }
            if (alreadyQueued) {
                return;
            }
            transferDetails download = new transferDetails();
            download.details = fi;
            download.type = cloud.getCloudServiceName();
            download.cloudIstance = cloud;
            download.fileName = fi.fileName;
            download.remotePath = remotePath;
            download.localPath = cloud.generateLocalPath(remotePath, localFolder, fi.fileName);
            download.status = transferDetails.currentStatus.Queued;
            download.statusText = Translator.GetTrad(StringLookup.yss(-884003662));
            download.byteTotal = fi.size;
            download.timeStart = DateTime.Now;
            download.fileLenght = fi.fileSize;
            download.tranType = transferDetails.transferType.Download;
            download.AbsolutePath = "/" + cloud.getAccount() + "/" + download.remotePath.Replace('\\', '/');
            TransferList.Dispatcher.Invoke(new Action(() => { TransferList.Items.Add(download); }));
            lock (downloadTransferQueue) {
                downloadTransferQueue.Enqueue(download);
            }
            if (!finishingTransfersAnyway) {
                if (downThread == null || !downThread.IsAlive) {
                    downThread = new Thread(startDownloadTransferJobs);
                    downThread.SetApartmentState(ApartmentState.STA);
                    downThread.IsBackground = true;
                    if (!runningTransfersInPauseMode) {
                        TransferToggleIcon.Dispatcher.Invoke(new Action(ShowRunningState));
                    }
                    downThread.Start();
                }
            }
        }

        void UploadItem(string localPath, string remoteFolder) {
            if ((File.GetAttributes(localPath) & FileAttributes.Directory) == FileAttributes.Directory) {
                foreach (string file in Directory.EnumerateFiles(localPath, StringLookup.yss(-884000044), SearchOption.TopDirectoryOnly)) {
                    if (remoteFolder.EndsWith(StringLookup.yss(-884101232))) {
                        UploadItem(file, remoteFolder + localPath.Substring(localPath.LastIndexOf('\\') + 1));
                    } else {
                        UploadItem(file, remoteFolder + '/' + localPath.Substring(localPath.LastIndexOf('\\') + 1));
                    }
                }
                foreach (string folder in Directory.EnumerateDirectories(localPath)) {
                    if (remoteFolder.EndsWith(StringLookup.yss(-884101232))) {
                        UploadItem(folder, remoteFolder + localPath.Substring(localPath.LastIndexOf('\\') + 1));
                    } else {
                        UploadItem(folder, remoteFolder + '/' + localPath.Substring(localPath.LastIndexOf('\\') + 1));
                    }
                }
                return;
            }
            transferDetails upload = new transferDetails();
            FileDetails fi = new FileDetails();
            fi.loadFlag = false;
            if (!fi.getLocalFileInfo(localPath)) {
                return;
            }
            string remotePath = string.Empty;
            if (remoteFolder.EndsWith(StringLookup.yss(-884101232))) {
                remotePath = remoteFolder + fi.fileName;
            } else {
                remotePath = remoteFolder + '/' + fi.fileName;
            }
            bool alreadyQueued = false;
            try {
                foreach (transferDetails tD in TransferList.Items) {
                    if (tD.remotePath == remotePath) {
                        if (tD.status == transferDetails.currentStatus.Uploading || tD.status == transferDetails.currentStatus.Queued) {
                            alreadyQueued = true;
                        }
                    }
                }
            } catch {
            }
            if (alreadyQueued) {
                return;
            }
            upload.details = fi;
            upload.type = cloud.getCloudServiceName();
            upload.cloudIstance = cloud;
            upload.fileName = fi.fileName;
            upload.remotePath = remotePath;
            upload.localPath = localPath;
            upload.status = transferDetails.currentStatus.Queued;
            upload.statusText = Translator.GetTrad(StringLookup.yss(-884003662));
            upload.byteTotal = fi.size;
            upload.timeStart = DateTime.Now;
            upload.fileLenght = fi.fileSize;
            upload.tranType = transferDetails.transferType.Upload;
            upload.AbsolutePath = "/" + cloud.getAccount() + "/" + upload.remotePath.Replace('\\', '/');
            upload.container = remoteFolder.Substring(0, remoteFolder.IndexOf('/'));
            TransferList.Dispatcher.Invoke(new Action(() => { TransferList.Items.Add(upload); }));
            uploadTransferQueue.Enqueue(upload);
            if (!finishingTransfersAnyway) {
                if (upThread == null || !upThread.IsAlive) {
                    upThread = new Thread(startUploadTransferJobs);
                    upThread.SetApartmentState(ApartmentState.STA);
                    upThread.IsBackground = true;
                    if (!runningTransfersInPauseMode) {
                        TransferToggleIcon.Dispatcher.Invoke(new Action(ShowRunningState));
                    }
                    upThread.Start();
                }
            }
        }

        transferDetails getRejectedTransfer(bool download) {
            if (rollbackQueue.Count == 0) {
                return getStandardTransfer(download);
            }
            lock (rollbackQueue) {
                foreach (transferDetails tD in rollbackQueue) {
                    if (download) {
                        if (tD.tranType != transferDetails.transferType.Download) {
                            continue;
                        }
                        rollbackQueue.Remove(tD);
                        return tD;
                    }
                    if (tD.tranType == transferDetails.transferType.Upload) {
                        rollbackQueue.Remove(tD);
                        return tD;
                    }
                }
            }
            return getStandardTransfer(download);
        }

        transferDetails getStandardTransfer(bool download) {
            transferDetails nv = new transferDetails();
            if (download) {
                lock (downloadTransferQueue) {
                    if (downloadTransferQueue.TryDequeue(out nv)) {
                        return nv;
                    }
                    return null;
                }
            } else {
                lock (uploadTransferQueue) {
                    if (uploadTransferQueue.TryDequeue(out nv)) {
                        return nv;
                    }
                    return null;
                }
            }
        }

        void RemoveFromTransferList(transferDetails tD) {
            TransferList.Items.Remove(tD);
            TransferList.Items.Refresh();
        }

        void startDownloadTransferJobs() {
            try {
                FileDetails fi = new FileDetails();
                bool rememberChoice = false;
                bool replaceFiles = false;
                transferDetails tD = getRejectedTransfer(true);
                bool read = tD != null;
                while (read) {
                    transferDetails current = tD;
                    DownloadSlots.WaitOne();
                    if (runningTransfersInPauseMode) {
                        autoEvent.WaitOne();
                    }
                    if (finishingTransfersAnyway) {
                        lock (rollbackQueue) {
                            rollbackQueue.Add(current);
                        }
                        DownloadSlots.Release();
                        return;
                    }
                    try {
                        if (File.Exists(current.localPath)) {
                            if (!rememberChoice) {
                                if (!fi.getLocalFileInfo(current.localPath)) {
                                    TransferList.Dispatcher.BeginInvoke(new Action(() => RemoveFromTransferList(current)));
                                    DownloadSlots.Release();
                                    tD = getRejectedTransfer(true);
                                    read = tD != null;
                                    continue;
                                }
                                FileConflictDialog winNot = new FileConflictDialog(current.details, fi, ShowAdvanced) {
                                    WindowStartupLocation = WindowStartupLocation.Manual,
                                    Top = WindowTop + 100,
                                    Left = WindowLeft + 100
                                };
                                winNot.ShowDialog();
                                if (winNot.alix == 1) {
                                    rememberChoice = true;
                                }
                                if (winNot.alix == 0) {
                                    rememberChoice = false;
                                }
                                if (winNot.aliw == 1) {
                                    replaceFiles = true;
                                }
                                if (winNot.aliw == 0) {
                                    replaceFiles = false;
                                    TransferList.Dispatcher.BeginInvoke(new Action(() => RemoveFromTransferList(current)));
                                    DownloadSlots.Release();
                                    tD = getRejectedTransfer(true);
                                    read = tD != null;
                                    continue;
                                }
                            } else if (!replaceFiles) {
                                TransferList.Dispatcher.BeginInvoke(new Action(() => RemoveFromTransferList(current)));
                                DownloadSlots.Release();
                                tD = getRejectedTransfer(true);
                                read = tD != null;
                                continue;
                            }
                        }
                    } catch (Exception ie_dd) {
                        Logger.error(StringLookup.yss(-884000034) + ie_dd.Message, ServiceEvent.INFO, string.Empty);
                        DownloadSlots.Release();
                        tD = getRejectedTransfer(true);
                        read = tD != null;
                        continue;
                    }
                    if (cmdWorker == null || !cmdWorker.IsAlive) {
                        cmdWorker = new Thread(() => MonitorTransfers(this));
                        cmdWorker.SetApartmentState(ApartmentState.STA);
                        cmdWorker.IsBackground = true;
                        cmdWorker.Start();
                    }
                    if (current.details.size == null) {
                        TransferList.Dispatcher.BeginInvoke(new Action(() => RemoveFromTransferList(current)));
                        DownloadSlots.Release();
                    } else {
                        current.status = transferDetails.currentStatus.Running;
                        current.statusText = Translator.GetTrad(StringLookup.yss(-884001392));
                        current.lastProgress = 0;
                        try {
                            Thread tr2 = new Thread(() => RunDownload(current));
                            tr2.SetApartmentState(ApartmentState.STA);
                            tr2.IsBackground = false;
                            tr2.Start();
                        } catch (Exception exIssDt) {
                            DownloadSlots.Release();
                            Logger.error(StringLookup.yss(-884000250) + exIssDt.Message, ServiceEvent.INFO, string.Empty);
                            current.status = transferDetails.currentStatus.Error;
                            current.statusText = Translator.GetTrad(StringLookup.yss(-884003756));
                        }
                    }
                    tD = getRejectedTransfer(true);
                    read = tD != null;
                }
            } catch (Exception exTrFess) {
                Logger.error(StringLookup.yss(-884000215) + exTrFess.Message, ServiceEvent.INFO, string.Empty);
            }
        }

        void startUploadTransferJobs() {
            try {
                FileDetails fi = new FileDetails();
                bool rememberChoice = false;
                bool replaceFiles = false;
                transferDetails tD = getRejectedTransfer(false);
                bool read = tD != null;
                while (read) {
                    transferDetails current = tD;
                    UploadSlots.WaitOne();
                    if (runningTransfersInPauseMode) {
                        autoEvent.WaitOne();
                    }
                    if (finishingTransfersAnyway) {
                        lock (rollbackQueue) {
                            rollbackQueue.Add(current);
                        }
                        UploadSlots.Release();
                        return;
                    }
                    try {
                        if (cloud.fileExists(current.remotePath)) {
                            if (!rememberChoice) {
                                fi = cloud.getFileInfo(current.remotePath);
                                FileConflictDialog winNot = new FileConflictDialog(current.details, fi, ShowAdvanced) {
                                    WindowStartupLocation = WindowStartupLocation.Manual,
                                    Top = WindowTop + 100,
                                    Left = WindowLeft + 100
                                };
                                winNot.ShowDialog();
                                if (winNot.alix == 1) {
                                    rememberChoice = true;
                                }
                                if (winNot.alix == 0) {
                                    rememberChoice = false;
                                }
                                if (winNot.aliw == 1) {
                                    replaceFiles = true;
                                }
                                if (winNot.aliw == 0) {
                                    replaceFiles = false;
                                    TransferList.Dispatcher.BeginInvoke(new Action(() => RemoveFromTransferList(current)));
                                    UploadSlots.Release();
                                    tD = getRejectedTransfer(false);
                                    read = tD != null;
                                    continue;
                                }
                            } else if (!replaceFiles) {
                                TransferList.Dispatcher.BeginInvoke(new Action(() => RemoveFromTransferList(current)));
                                UploadSlots.Release();
                                tD = getRejectedTransfer(false);
                                read = tD != null;
                                continue;
                            }
                        }
                    } catch (Exception ie_ud) {
                        Logger.error(StringLookup.yss(-884000034) + ie_ud.Message, ServiceEvent.INFO, string.Empty);
                        UploadSlots.Release();
                        tD = getRejectedTransfer(false);
                        read = tD != null;
                        continue;
                    }
                    if (cmdWorker == null || !cmdWorker.IsAlive) {
                        cmdWorker = new Thread(() => MonitorTransfers(this));
                        cmdWorker.SetApartmentState(ApartmentState.STA);
                        cmdWorker.IsBackground = true;
                        cmdWorker.Start();
                    }
                    current.status = transferDetails.currentStatus.Running;
                    current.statusText = Translator.GetTrad(StringLookup.yss(-884001392));
                    current.lastProgress = 0;
                    try {
                        Thread tr2 = new Thread(() => RunUpload(current));
                        tr2.SetApartmentState(ApartmentState.STA);
                        tr2.IsBackground = false;
                        tr2.Start();
                    } catch (Exception exIssDtUp) {
                        UploadSlots.Release();
                        Logger.error(StringLookup.yss(-884000159) + exIssDtUp.Message, ServiceEvent.INFO, string.Empty);
                        current.status = transferDetails.currentStatus.Error;
                        current.statusText = Translator.GetTrad(StringLookup.yss(-884003756));
                    }
                    tD = getRejectedTransfer(false);
                    read = tD != null;
                }
            } catch (Exception exTrFesf) {
                Logger.error(StringLookup.yss(-883999348) + exTrFesf.Message, ServiceEvent.INFO, string.Empty);
            }
        }

        void RunDownload(transferDetails tD) {
            int threadId = NativeMethods.GetCurrentWin32ThreadId();
            lock (WorkerThreadIds) {
                WorkerThreadIds.Add(NativeMethods.GetCurrentWin32ThreadId());
            }
            if (!runningTransfersInPauseMode) {
                TransferToggleIcon.Dispatcher.Invoke(new Action(ShowRunningState));
            }
            try {
                lock (RunningTransfers) {
                    RunningTransfers.Add(tD);
                }
                tD.cloudIstance.Download(tD);
            } catch (Exception exrot) {
                Logger.error(StringLookup.yss(-884002637) + exrot.Message, ServiceEvent.INFO, string.Empty);
            }
            lock (RunningTransfers) {
                RunningTransfers.Remove(tD);
            }
            try {
                if (tD.status == transferDetails.currentStatus.Completed) {
                    CompletedDownloadsList.Dispatcher.Invoke(new Action(() => { CompletedDownloadsList.Items.Add(tD); }));
                } else {
                    if (tD.status != transferDetails.currentStatus.Aborted) {
                        tD.status = transferDetails.currentStatus.Error;
                    }
                    CompletedUploadsList.Dispatcher.Invoke(new Action(() => { CompletedUploadsList.Items.Add(tD); }));
                }
                TransferList.Dispatcher.Invoke(new Action(() => { TransferList.Items.Remove(tD); }));
            } catch {
            }
            try {
                DownloadSlots.Release();
            } catch {
            }
            if (RunningTransfers.Count == 0) {
                TransferToggleIcon.Dispatcher.Invoke(new Action(ShowIdleState));
            }
            try {
                lock (WorkerThreadIds) {
                    WorkerThreadIds.Remove(threadId);
                }
            } catch (Exception ex) {
                Logger.error(StringLookup.yss(-884002601) + ex.Message, ServiceEvent.INFO, string.Empty);
            }
        }

        void RunUpload(transferDetails tD) {
            int threadId = NativeMethods.GetCurrentWin32ThreadId();
            lock (WorkerThreadIds) {
                WorkerThreadIds.Add(NativeMethods.GetCurrentWin32ThreadId());
            }
            if (!runningTransfersInPauseMode) {
                TransferToggleIcon.Dispatcher.Invoke(new Action(ShowRunningState));
            }
            try {
                lock (RunningTransfers) {
                    RunningTransfers.Add(tD);
                }
                tD.cloudIstance.Upload(tD);
            } catch (Exception exrot) {
                Logger.error(StringLookup.yss(-884002586) + exrot.Message, ServiceEvent.INFO, string.Empty);
            }
            lock (RunningTransfers) {
                RunningTransfers.Remove(tD);
            }
            try {
                if (tD.status == transferDetails.currentStatus.Completed) {
                    CompletedDownloadsList.Dispatcher.Invoke(new Action(() => { CompletedDownloadsList.Items.Add(tD); }));
                } else {
                    if (tD.status != transferDetails.currentStatus.Aborted) {
                        tD.status = transferDetails.currentStatus.Error;
                    }
                    CompletedUploadsList.Dispatcher.Invoke(new Action(() => { CompletedUploadsList.Items.Add(tD); }));
                }
                TransferList.Dispatcher.Invoke(new Action(() => { TransferList.Items.Remove(tD); }));
            } catch {
            }
            try {
                UploadSlots.Release();
            } catch {
            }
            if (RunningTransfers.Count == 0) {
                TransferToggleIcon.Dispatcher.Invoke(new Action(ShowIdleState));
            }
            try {
                lock (WorkerThreadIds) {
                    WorkerThreadIds.Remove(threadId);
                }
            } catch (Exception ex) {
                Logger.error(StringLookup.yss(-884002792) + ex.Message, ServiceEvent.INFO, string.Empty);
            }
        }

        void MonitorTransfers(CloudExplorerWindow owner) {
            bool running = true;
            int tick = 0;
            while (running) {
                Thread.Sleep(300);
                TransferList.Dispatcher.BeginInvoke(new Action(() => { TransferList.Items.Refresh(); }));
                if (tick % 7 == 0) {
                    List<int> finished = new List<int>();
                    ProcessThreadCollection threads = Process.GetCurrentProcess().Threads;
                    lock (WorkerThreadIds) {
                        foreach (int id in WorkerThreadIds) {
                            bool alive = false;
                            foreach (ProcessThread pt in threads) {
                                if (pt.Id == id) {
                                    alive = true;
                                    break;
                                }
                            }
                            if (!alive) {
                                finished.Add(id);
                            }
                        }
                        foreach (int id in finished) {
                            WorkerThreadIds.Remove(id);
                        }
                    }
                    if (WorkerThreadIds.Count == 0) {
                        running = false;
                    }
                }
                tick++;
                if (tick > 2000000000) {
                    tick = 0;
                }
            }
            FileList.Dispatcher.BeginInvoke(new Action(() => {
                try {
                    refreshListItem(ContainerList.SelectedValue.ToString(), string.Empty);
                } catch {
                }
            }));
        }

        void lbUploadClick(object sender, RoutedEventArgs e) {
            if (ContainerList.SelectedValue == null || ContainerList.SelectedValue.ToString() == string.Empty) {
                return;
            }
            Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();
            openFileDialog1.Multiselect = true;
            if (openFileDialog1.ShowDialog() == true) {
                Feedback.sendFeedback(StringLookup.yss(-884004788), StringLookup.yss(-883999272));
                string[] titems = openFileDialog1.FileNames;
                UploadOverlayPanel.Visibility = Visibility.Visible;
                UploadOverlayBar.IsIndeterminate = true;
                DownloadButton.IsEnabled = false;
                UploadButton.IsEnabled = false;
                batchRunning = true;
                DownloadIcon.Opacity = 0.5;
                UploadIcon.Opacity = 0.5;
                string fps = ContainerList.SelectedValue.ToString() + '/' + currentRemoteFolder;
                uploadBatchThread = new Thread(() => UploadFiles(titems, fps));
                uploadBatchThread.SetApartmentState(ApartmentState.STA);
                uploadBatchThread.IsBackground = true;
                uploadBatchThread.Start();
            }
        }

        void UploadFiles(string[] titems, string remoteFolder) {
            foreach (string fi in titems) {
                if (!batchRunning) {
                    break;
                }
                try {
                    UploadItem(fi, remoteFolder);
                } catch (Exception exupupth) {
                    StatusLabel.Dispatcher.Invoke(new Action(() => { StatusLabel.Content = exupupth.Message; }));
                }
            }
            DownloadButton.Dispatcher.Invoke(new Action(RestoreBatchControls));
        }

        void Window_Closing(object sender, CancelEventArgs e) {
            if (RunningTransfers.Count != 0) {
                lock (RunningTransfers) {
                    foreach (transferDetails tD in RunningTransfers) {
                        tD.aborted = true;
                        tD.pause = false;
                        try {
                            tD.pauseSemaphore.Release();
                        } catch {
                        }
                    }
                }
            }
            Logger.message(StringLookup.yss(-883999285), ServiceEvent.INFO, string.Empty);
            if (ShutdownOnClose) {
                Application.Current.Shutdown();
            }
        }

        void FileList_PreviewDragOver(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop, false)) {
                e.Effects = DragDropEffects.All;
                return;
            }
            e.Effects = DragDropEffects.None;
        }

        void FileList_Drop(object sender, DragEventArgs e) {
            if (batchRunning || ContainerList.SelectedValue == null) {
                return;
            }
            UploadOverlayPanel.Visibility = Visibility.Visible;
            UploadOverlayBar.IsIndeterminate = true;
            DownloadButton.IsEnabled = false;
            UploadButton.IsEnabled = false;
            batchRunning = true;
            DownloadIcon.Opacity = 0.5;
            UploadIcon.Opacity = 0.5;
            string fps = ContainerList.SelectedValue.ToString() + '/' + currentRemoteFolder;
            string[] titems = (string[])e.Data.GetData(DataFormats.FileDrop, false);
            if (titems.Length != 0) {
                Logger.message(StringLookup.yss(-883999484), ServiceEvent.INFO, string.Empty);
                Feedback.sendFeedback(StringLookup.yss(-884004788), StringLookup.yss(-883999272));
            }
            uploadBatchThread = new Thread(() => UploadFiles(titems, fps));
            uploadBatchThread.SetApartmentState(ApartmentState.STA);
            uploadBatchThread.IsBackground = true;
            uploadBatchThread.Start();
        }

        void Window_Loaded(object sender, RoutedEventArgs e) {
            this.Focus();
            LoadingProgressBar.IsIndeterminate = false;
            DownloadSlots = new AdjustableSemaphore(minDownload);
            UploadSlots = new AdjustableSemaphore(minUpload);
            if (Username == null) {
                LoginWindow wc = new LoginWindow(DataPath, ShowAdvanced) { Owner = this };
                wc.ShowDialog();
                LoginClass ls = wc.ales();
                if (ls == null) {
                    return;
                }
                Username = ls.username;
                Password = ls.password;
                Feedback.sendFeedback(StringLookup.yss(-884004788), StringLookup.yss(-884001595) + ls.cloudEngine);
                DisableControls();
                setMarginMain();
                openLoading();
                isEventAssocialted = true;
                containersLoadOk = true;
                CloudEngine = ls.cloudEngine;
                AzureInit(CloudEngine, false);
            } else {
                DisableControls();
                setMarginMain();
                openLoading();
                isEventAssocialted = true;
                containersLoadOk = true;
                if (InitialContainer != null) {
                    AzureInit(CloudEngine, true);
                } else {
                    AzureInit(CloudEngine, false);
                }
            }
            WindowLeft = Convert.ToInt32(Application.Current.MainWindow.Left);
            WindowTop = Convert.ToInt32(Application.Current.MainWindow.Top);
        }

        void ChangeAccount_Click(object sender, RoutedEventArgs e) {
            Logger.message(StringLookup.yss(-884001000), ServiceEvent.INFO, string.Empty);
            LoginWindow wCre = new LoginWindow(DataPath, ShowAdvanced) { Owner = this };
            wCre.ShowDialog();
            LoginClass stLogObj = wCre.ales();
            if (stLogObj == null) {
                return;
            }
            Username = stLogObj.username;
            Password = stLogObj.password;
            setMarginMain();
            openLoading();
            isEventAssocialted = true;
            containersLoadOk = true;
            AzureInit(stLogObj.cloudEngine, false);
        }

        void LinkMenuItem_Click(object sender, RoutedEventArgs e) {
            Logger.message(StringLookup.yss(-884001545), ServiceEvent.INFO, string.Empty);
            ExternalApp.OpenLink(StringLookup.yss(-884001769));
        }

        void About_Click(object sender, RoutedEventArgs e) {
            new AboutWindow(ShowAdvanced) {
                Owner = this
            }.ShowDialog();
        }

        void CancelLoad_Click(object sender, RoutedEventArgs e) {
            if (isEventAssocialted) {
                BackGroundItems.CancelAsync();
                isEventAssocialted = false;
                if (BackGroundItems.IsBusy) {
                    BackGroundItems.Abort();
                    BackGroundItems.Dispose();
                }
                closeLoading();
                StatusLabel.Content = Translator.GetTrad(StringLookup.yss(-883999444));
                Logger.message(StringLookup.yss(-883999396), ServiceEvent.INFO, string.Empty);
            }
        }

        void menuExit(object sender, RoutedEventArgs e) {
            Application.Current.Shutdown();
        }

        void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
            if (isEventAssocialted) {
                setMarginMain();
            }
        }

        void CancelItemsLoading_Click(object sender, RoutedEventArgs e) {
            if (itemsLoading) {
                BackGroundJobs.Abort();
            }
            itemsLoading = false;
            DownloadProgressPanel.Visibility = Visibility.Hidden;
            DownloadProgressBar.IsIndeterminate = false;
            Logger.message(StringLookup.yss(-883999373), ServiceEvent.INFO, string.Empty);
        }

        void UploadSlotsIncrease_Click(object sender, RoutedEventArgs e) {
            if (UploadSlots.MaximumCount < 10) {
                UploadSlots.MaximumCount = UploadSlots.MaximumCount + 1;
                UploadSlotsText.Text = UploadSlots.MaximumCount.ToString();
                minUpload = UploadSlots.MaximumCount;
                Logger.message(StringLookup.yss(-883999587) + UploadSlots.MaximumCount.ToString(), ServiceEvent.INFO, string.Empty);
            }
        }

        void UploadSlotsDecrease_Click(object sender, RoutedEventArgs e) {
            if (UploadSlots.MaximumCount > 1) {
                UploadSlots.MaximumCount = UploadSlots.MaximumCount - 1;
                UploadSlotsText.Text = UploadSlots.MaximumCount.ToString();
                minUpload = UploadSlots.MaximumCount;
                Logger.message(StringLookup.yss(-883999587) + UploadSlots.MaximumCount.ToString(), ServiceEvent.INFO, string.Empty);
            }
        }

        void DownloadSlotsIncrease_Click(object sender, RoutedEventArgs e) {
            if (DownloadSlots.MaximumCount < 10) {
                DownloadSlots.MaximumCount = DownloadSlots.MaximumCount + 1;
                DownloadSlotsText.Text = DownloadSlots.MaximumCount.ToString();
                minDownload = DownloadSlots.MaximumCount;
                Logger.message(StringLookup.yss(-883999580) + DownloadSlots.MaximumCount.ToString(), ServiceEvent.INFO, string.Empty);
            }
        }

        void DownloadSlotsDecrease_Click(object sender, RoutedEventArgs e) {
            if (DownloadSlots.MaximumCount > 1) {
                DownloadSlots.MaximumCount = DownloadSlots.MaximumCount - 1;
                DownloadSlotsText.Text = DownloadSlots.MaximumCount.ToString();
                minDownload = DownloadSlots.MaximumCount;
                Logger.message(StringLookup.yss(-883999580) + DownloadSlots.MaximumCount.ToString(), ServiceEvent.INFO, string.Empty);
            }
        }

        void RemoveCompletedDownloads_Click(object sender, RoutedEventArgs e) {
            foreach (transferDetails rt in new ArrayList(CompletedDownloadsList.SelectedItems)) {
                CompletedDownloadsList.Items.Remove(rt);
            }
        }

        void ClearCompletedDownloads_Click(object sender, RoutedEventArgs e) {
            CompletedDownloadsList.Items.Clear();
        }

        void RetryMenu_Click(object sender, RoutedEventArgs e) {
            if (batchRunning) {
                Logger.alert(StringLookup.yss(-883999539), ServiceEvent.INFO, string.Empty);
                MessageBox.Show(Translator.GetTrad(StringLookup.yss(-883999693)), Translator.GetTrad(StringLookup.yss(-884000425)), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            batchRunning = true;
            try {
                foreach (transferDetails rt in CompletedUploadsList.SelectedItems) {
                    if (rt.tranType == transferDetails.transferType.Download) {
                        downFile(rt.details, rt.localPath);
                    } else {
                        UploadItem(rt.localPath, rt.remotePath);
                    }
                }
                foreach (transferDetails rt in new ArrayList(CompletedUploadsList.SelectedItems)) {
                    CompletedUploadsList.Items.Remove(rt);
                }
            } finally {
                batchRunning = false;
            }
        }

        void RemoveCompletedUploads_Click(object sender, RoutedEventArgs e) {
            foreach (transferDetails rt in new ArrayList(CompletedUploadsList.SelectedItems)) {
                CompletedUploadsList.Items.Remove(rt);
            }
        }

        void ClearCompletedUploads_Click(object sender, RoutedEventArgs e) {
            CompletedUploadsList.Items.Clear();
        }

        void UploadCancel_Click(object sender, RoutedEventArgs e) {
            RestoreBatchControls();
        }

        void Window_LocationChanged(object sender, EventArgs e) {
            WindowLeft = Convert.ToInt32(Application.Current.MainWindow.Left);
            WindowTop = Convert.ToInt32(Application.Current.MainWindow.Top);
        }

        void TransferToggle_Click(object sender, RoutedEventArgs e) {
            if (finishingTransfersAnyway) {
                finishingTransfersAnyway = false;
                runningTransfersInPauseMode = true;
                DownloadSlots = new AdjustableSemaphore(minDownload);
                UploadSlots = new AdjustableSemaphore(minUpload);
            }
            if (runningTransfersInPauseMode) {
                if (RunningTransfers.Count == 0 && rollbackQueue.Count == 0 && downloadTransferQueue.Count == 0 && uploadTransferQueue.Count == 0) {
                    return;
                }
                if (RunningTransfers.Count != 0) {
                    lock (RunningTransfers) {
                        foreach (transferDetails tD in RunningTransfers) {
                            tD.pause = false;
                            try {
                                tD.pauseSemaphore.Release();
                            } catch {
                            }
                        }
                    }
                }
                autoEvent.Set();
                bool hasDownloads = false;
                bool hasUploads = false;
                lock (rollbackQueue) {
                    foreach (transferDetails tD in rollbackQueue) {
                        if (tD.tranType == transferDetails.transferType.Download) {
                            hasDownloads = true;
                        }
                        if (tD.tranType == transferDetails.transferType.Upload) {
                            hasUploads = true;
                        }
                    }
                }
                if (downloadTransferQueue.Count > 0 && hasDownloads) {
                    if (downThread == null || !downThread.IsAlive) {
                        downThread = new Thread(startDownloadTransferJobs);
                        downThread.SetApartmentState(ApartmentState.STA);
                        downThread.IsBackground = true;
                        downThread.Start();
                    }
                }
                if (uploadTransferQueue.Count > 0 && hasUploads) {
                    if (upThread == null || !upThread.IsAlive) {
                        upThread = new Thread(startUploadTransferJobs);
                        upThread.SetApartmentState(ApartmentState.STA);
                        upThread.IsBackground = true;
                        upThread.Start();
                    }
                }
                ShowRunningState();
            } else {
                if (RunningTransfers.Count != 0) {
                    lock (RunningTransfers) {
                        foreach (transferDetails tD in RunningTransfers) {
                            tD.pause = true;
                        }
                    }
                }
                ShowIdleState();
            }
            runningTransfersInPauseMode = !runningTransfersInPauseMode;
            if (runningTransfersInPauseMode) {
                Logger.message(StringLookup.yss(-883999663), ServiceEvent.INFO, string.Empty);
                return;
            }
            Logger.message(StringLookup.yss(-883999627), ServiceEvent.INFO, string.Empty);
        }

        void StopTransfers_Click(object sender, RoutedEventArgs e) {
            if (RunningTransfers.Count == 0 && rollbackQueue.Count == 0 && downloadTransferQueue.Count == 0 && uploadTransferQueue.Count == 0) {
                return;
            }
            if (RunningTransfers.Count != 0) {
                lock (RunningTransfers) {
                    foreach (transferDetails tD in RunningTransfers) {
                        tD.aborted = true;
                        tD.pause = false;
                        try {
                            tD.pauseSemaphore.Release();
                        } catch {
                        }
                    }
                }
            }
            finishingTransfersAnyway = true;
            runningTransfersInPauseMode = false;
            ShowIdleState();
            Logger.message(StringLookup.yss(-883999638), ServiceEvent.INFO, string.Empty);
        }

        void ShowRunningState() {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(StringLookup.yss(-883998840));
            image.EndInit();
            TransferToggleIcon.Source = image;
            TransferToggleButton.ToolTip = Translator.GetTrad(StringLookup.yss(-883998776));
        }

        void ShowIdleState() {
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(StringLookup.yss(-883998724));
            image.EndInit();
            TransferToggleIcon.Source = image;
            TransferToggleButton.ToolTip = StringLookup.yss(-883998925);
        }
    }
}
