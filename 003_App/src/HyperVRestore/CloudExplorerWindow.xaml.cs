using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Threading;
using System.IO;
using System.Linq;
using System.Diagnostics;
using CommonLogic;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Data;
using System.Text;
using CommonLogic.AbstractClasses;
using System.Collections;

namespace HyperVRestore 
{ 
public sealed partial class CloudExplorerWindow : Window
{
    public bool shutdownOnClose = true;
    private bool refreshTransferList = false;
    public bool IsPremium = false;
    public string languageParameter = String.Empty;
    public string Username;
    public string Password;
    public string savedContainer;
    public string CloudEngineName;
    private string currentPath = String.Empty;
    private CloudClass currentCloud = null;
    private List<CloudClass> cloudInstances = new List<CloudClass>();
    private bool refreshingContainers = false;
    private int downloadSlotCount = 2;
    private int uploadSlotCount = 2;
    private System.Threading.Thread downloadThread;
    private System.Threading.Thread uploadThread;
    private System.Threading.Thread downloadPrepareThread;
    private System.Threading.Thread uploadPrepareThread;
    private System.Threading.Thread monitorThread;
    public List<int> runningThreadIds = new List<int>();
    public List<transferDetails> activeTransfers = new List<transferDetails>();
    private List<transferDetails> pendingTransfers = new List<transferDetails>();
    public List<transferDetails> completedTransfers = new List<transferDetails>();
    private AutoResetEvent resumeEvent = new AutoResetEvent(false);
    public AdjustableSemaphore DownloadSlots  = null;
    public AdjustableSemaphore UploadSlots = null;
    public string programDataPath = String.Empty;
    private Thickness overlayMargin = new Thickness();
    private bool isConnecting = false;
    private bool containersLoaded = true;
    private int blurRadius = 15;
    private int blurDuration = 150;
    private List<string> loadedContainers = new List<string>(); 
    public int WindowTop;
    public int WindowLeft;

    private static ConcurrentQueue<transferDetails> downloadQueue = new ConcurrentQueue<transferDetails>();
    private static ConcurrentQueue<transferDetails> uploadQueue = new ConcurrentQueue<transferDetails>();

    private static AbortableBackgroundWorker containerWorker = new AbortableBackgroundWorker();
    private static AbortableBackgroundWorker fileListWorker = new AbortableBackgroundWorker();

    private static CloudExplorerWindow instance;
    private bool preparingTransfers = false;
    private bool loadingFiles = false;
    private bool transfersPaused = false;
    private bool transfersAborted = false;
    public int failedCount = 0; 
    private System.Windows.Point mouseDownPosition;

    public string LocalizedDeleteText { get; set; }
    public string LocalizedDownloadText { get; set; }
    public string LocalizedRemoveText { get; set; }
    public string LocalizedOtherTextOne { get; set; }
    public string LocalizedOtherTextTwo { get; set; }
    public string LocalizedOtherTextThree { get; set; }

        public CloudExplorerWindow(string startupArgument,bool premium = false,string dataPath = "")
        {
            if (dataPath == String.Empty)
            {
                programDataPath = FolderManager.ProgramDataMainPath;              
            }
            else
            {
                programDataPath = dataPath;
            }
            this.InitializeComponent();

            if (premium)
            {
                IsPremium = true;
                premiumMenu.Visibility = Visibility.Visible;
                helpMenu.Visibility = Visibility.Visible;
                infoMenu.Visibility = Visibility.Visible;
                mainWindow.Icon = new BitmapImage(new Uri("pack://application:,,,/note.png"));
                Logger.message("Personal License:Full version features enabled", ServiceEvent.Event, String.Empty);
            }
            else
            {
                mainWindow.Icon = new BitmapImage(new Uri("pack://application:,,,/nfr-windows.png"));
                Logger.message("NOT for resale:Full version features enabled", ServiceEvent.Event, String.Empty);

            }

            ApplyTranslations();
            DisableControls();
            instance = this;
        }

        private void ApplyTranslations()
        {
            fileMenu.Header = Translator.GetTrad("translation");
            accountMenu.Header = CommonLogic.Const.stringKeys.STRING_SPACE + Translator.GetTrad("index");
            exitMenuItem.Header = CommonLogic.Const.stringKeys.STRING_SPACE + Translator.GetTrad("homepage");
            loginMenuItem.Header = CommonLogic.Const.stringKeys.STRING_SPACE + Translator.GetTrad("licences");
            containersHeader.Text = Translator.GetTrad("containers");
            containerNameColumn.Header = Capitalize(Translator.GetTrad("name"));
            fileSizeColumn.Header = Translator.GetTrad("type");
            fileDateColumn.Header = Translator.GetTrad("service");
            fileTypeColumn.Header = Translator.GetTrad("account");
            refreshButton.ToolTip = Translator.GetTrad("add_container");
            backButton.ToolTip = Translator.GetTrad("add_folder");
            addFolderButton.ToolTip = Translator.GetTrad("upload");
            deleteButton.ToolTip = Translator.GetTrad("delete");
            feedbackButton.ToolTip = Translator.GetTrad("download");
            uploadButton.ToolTip = Translator.GetTrad("select");
            transferStatusColumn.Header = Translator.GetTrad("name"); 
            transferProgressColumn.Header = Translator.GetTrad("size"); 
            transferDateColumn.Header = Translator.GetTrad("last_modified"); 
            transferIconColumn.Header = String.Empty; 
            transferContainerColumn.Header = Capitalize(Translator.GetTrad("container")); 
            transferFolderColumn.Header = Translator.GetTrad("folder"); 
            completedNameColumn.Header = Translator.GetTrad("name"); 
            completedSizeColumn.Header = Translator.GetTrad("size"); 
            completedDateColumn.Header = Translator.GetTrad("last_modified"); 
            completedFolderColumn.Header = Translator.GetTrad("folder");
            failedNameColumn.Header = Translator.GetTrad("name"); 
            failedSizeColumn.Header = Translator.GetTrad("size"); 
            failedDateColumn.Header = Translator.GetTrad("last_modified"); 
            failedFolderColumn.Header = Translator.GetTrad("folder");
            cancelLoadingButton.Content = Translator.GetTrad("cancel"); 
            loadingLabel.Content = Translator.GetTrad("refreshing") + "...";
            LocalizedDeleteText = Translator.GetTrad("delete");
            LocalizedDownloadText = Translator.GetTrad("download");
            LocalizedRemoveText = Translator.GetTrad("delete");
            LocalizedOtherTextOne = Translator.GetTrad("exclude_selection");
            LocalizedOtherTextTwo = Translator.GetTrad("clear");
            LocalizedOtherTextThree = Translator.GetTrad("upload");
            uploadLabel.Content = Translator.GetTrad("concurrent_connections") + stringKeys.STRING_TWO_POINTS;
            slotsLabel.Content = Translator.GetTrad("concurrent_transfers") + stringKeys.STRING_TWO_POINTS;
            Binding bind = new Binding();
            bind.ElementName = "transferProgressColumn";
            bind.Path = new PropertyPath("ActualWidth");
            bind.StringFormat = Capitalize(Translator.GetTrad("size")) +" {0:0}";
            transferSizeText.SetBinding(TextBlock.TextProperty, bind);
            Binding bind2 = new Binding();
            bind2.ElementName = "completedSizeColumn";
            bind2.Path = new PropertyPath("ActualWidth");
            bind2.StringFormat = Translator.GetTrad("size") + " {0:0}";
            slotsInfoText.SetBinding(TextBlock.TextProperty, bind2);
            Binding bind3 = new Binding();
            bind3.ElementName = "failedSizeColumn";
            bind3.Path = new PropertyPath("ActualWidth");
            bind3.StringFormat = Capitalize(Translator.GetTrad("size")) + " {0:0}";
            failedSizeText.SetBinding(TextBlock.TextProperty, bind3);
            downloadLabel.Content = Translator.GetTrad("refreshing") + "...";
            preparingLabel.Content = Translator.GetTrad("refreshing") + "...";
            helpMenu.Header = CommonLogic.Const.stringKeys.STRING_SPACE + Translator.GetTrad("feedback");
            pauseAllButton.ToolTip = "save_as_file";
            Logger.message("Translations loaded.", ServiceEvent.Event, String.Empty);
        }

        private string Capitalize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            char[] chars = text.ToCharArray();
            chars[0] = char.ToUpper(chars[0]);
            return new string(chars);
        }

        private void OnWebsiteClick(object sender, RoutedEventArgs e)
        {
            Logger.message("Opening the Uranium wiki page.", ServiceEvent.Event, String.Empty);
            CommonLogic.Components.ExternalApp.OpenLink("http://docs.example/wiki.php?page=start");
        }

        private void OnEnglishClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("english", languageParameter);
            ApplyTranslations();
        }

        private void OnItalianClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("italian", languageParameter);
            ApplyTranslations();
        }

        private void OnFrenchClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("french", languageParameter);
            ApplyTranslations();
        }

        private void OnSpanishClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("spanish", languageParameter);
            ApplyTranslations();
        }

        private void OnDutchClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("dutch", languageParameter);
            ApplyTranslations();
        }

        private void OnGermanClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("german", languageParameter);
            ApplyTranslations();
        }

        private void OnLanguageOneClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("language_one", languageParameter);
            ApplyTranslations();
        }

        private void OnLanguageTwoClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("language_two", languageParameter);
            ApplyTranslations();
        }

        private void OnLanguageFourClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("language_four", languageParameter);
            ApplyTranslations();
        }

        private void OnLanguageSixClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("language_six", languageParameter);
            ApplyTranslations();
        }

        private void OnLanguageSevenClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("language_seven", languageParameter);
            ApplyTranslations();
        }

        private void OnLanguageNineClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("language_nine", languageParameter);
            ApplyTranslations();
        }

        private void OnLanguageThirteenClick(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("language_thirteen", languageParameter);
            ApplyTranslations();
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            mainWindow.Focus();
            loadingProgress.IsIndeterminate = false;
            DownloadSlots = new AdjustableSemaphore(downloadSlotCount);
            UploadSlots = new AdjustableSemaphore(uploadSlotCount);
            if (Username == null)
            {
                App.Reporting.AccountListWindow selector = new App.Reporting.AccountListWindow(programDataPath, IsPremium);
                selector.Owner = this;
                selector.ShowDialog();
                LoginClass login = selector.GetSelectedAccount();
                if (login == null)
                {
                    return;
                }
                Username = login.username;
                Password = login.password;
                Feedback.sendFeedback("UseFeature", "Login_" + login.cloudEngine);
                DisableControls();
                overlayMargin.Left = mainGrid.ActualWidth / 2 - 125;
                overlayMargin.Top = mainGrid.ActualHeight / 2 - 50;
                loadingPanel.Margin = overlayMargin;
                ShowLoadingOverlay();
                isConnecting = true;
                containersLoaded = true;
                CloudEngineName = login.cloudEngine;
                ConnectToCloud(CloudEngineName, false);
            }
            else
            {
                DisableControls();
                overlayMargin.Left = mainGrid.ActualWidth / 2 - 125;
                overlayMargin.Top = mainGrid.ActualHeight / 2 - 50;
                loadingPanel.Margin = overlayMargin;
                ShowLoadingOverlay();
                isConnecting = true;
                containersLoaded = true;
                if (savedContainer != null)
                {
                    ConnectToCloud(CloudEngineName, true);
                }
                else
                {
                    ConnectToCloud(CloudEngineName, false);
                }
            }
            WindowLeft = Convert.ToInt32(Application.Current.MainWindow.Left);
            WindowTop = Convert.ToInt32(Application.Current.MainWindow.Top);
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (activeTransfers.Count != 0)
            {
                List<transferDetails> list_ = activeTransfers;
                lock(list_)
                {
                    foreach (transferDetails td in activeTransfers)
                    {
                        td.aborted = true;
                        td.pause = false;
                        try
                        {
                            td.pauseSemaphore.Release();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            Logger.message("Main window closed.", ServiceEvent.Event, String.Empty);
            if (shutdownOnClose)
            {
                Application.Current.Shutdown();
            }
        }

        private void OnWindowLocationChanged(object sender, EventArgs e)
        {
            WindowLeft = Convert.ToInt32(Application.Current.MainWindow.Left);
            WindowTop = Convert.ToInt32(Application.Current.MainWindow.Top);
        }

        private void OnLoginClick(object sender, RoutedEventArgs e)
        {
            Logger.message("Opening the account selector.", ServiceEvent.Event, String.Empty);
            App.Reporting.AccountListWindow selector = new App.Reporting.AccountListWindow(programDataPath, IsPremium);
            selector.Owner = this;
            selector.ShowDialog();
            LoginClass login = selector.GetSelectedAccount();
            if (login == null)
            {
                return;
            }
            Username = login.username;
            Password = login.password;
            overlayMargin.Left = mainGrid.ActualWidth / 2 - 125;
            overlayMargin.Top = mainGrid.ActualHeight / 2 - 50;
            loadingPanel.Margin = overlayMargin;
            ShowLoadingOverlay();
            isConnecting = true;
            containersLoaded = true;
            ConnectToCloud(login.cloudEngine, false);
        }

        private void EnableControls()
        {
            addContainerButton.IsEnabled = true;
            containersHeader.IsEnabled = true;
            backButton.IsEnabled = true;
            containerList.IsEnabled = true;
            fileList.IsEnabled = true;
            refreshButton.IsEnabled = true;
            addFolderButton.IsEnabled = true;
            deleteButton.IsEnabled = true;
            feedbackButton.IsEnabled = true;
            uploadButton.IsEnabled = true;
        }

        private void DisableControls()
        {
            addContainerButton.IsEnabled = false;
            containersHeader.IsEnabled = false;
            backButton.IsEnabled = false;
            containerList.IsEnabled = false;
            fileList.IsEnabled = false;
            refreshButton.IsEnabled = false;
            addFolderButton.IsEnabled = false;
            deleteButton.IsEnabled = false;
            feedbackButton.IsEnabled = false;
            uploadButton.IsEnabled = false;
        }

        private void ConnectToCloud(String engineName, bool restoreContainer)
        {
            Logger.message("Connecting to the cloud service", ServiceEvent.Event, String.Empty);
            bool found = false;
            foreach (CloudClass cloud in cloudInstances)
            {
                if (cloud.checkLoginData(engineName.ToLower(), Username, Password))
                {
                    found = true;
                    currentCloud = cloud;
                    break;
                }
            }
            if (!found)
            {
                switch (engineName.ToLower())
                {
                    case "s3":
                        {
                            CloudClass cloud = new LocalCloudProvider(this);
                            cloudInstances.Add(cloud);
                            currentCloud = cloud;
                            break;
                        }
                    case "rackspace":
                        {
                            break;
                        }
                    default:
                        {
                            HideLoadingOverlay();
                            return;
                        }
                }
            }
            try
            {
                if (!found)
                {
                    currentCloud.setLoginParameters(Username, Password);
                }
                currentCloud.connect();
                currentPath = string.Empty;
                remotePathLabel.Content = currentCloud.getRemotePath(currentPath);
                LoadContainers(true);
                fileList.Items.Clear();
            }
            catch (Exception ex)
            {
                statusLabel.Content = Translator.GetTrad("failed_to_connect") + stringKeys.STRING_TWO_POINTS + ex.Message;
                isConnecting = false;
                containerList.Items.Clear();
                fileList.Items.Clear();
                HideLoadingOverlay();
                DisableControls();
                Logger.alert("Connection Cloud failed: " + ex.Message, ServiceEvent.Event, String.Empty);
                return;
            }
            if (restoreContainer && currentCloud.containerExists(savedContainer))
            {
                containerList.SelectedValue = savedContainer;
                LoadFiles(containerList.SelectedValue.ToString(), string.Empty);
            }
            statusLabel.Content = Translator.GetTrad("terminated");
        }

        private void HideLoadingOverlay()
        {
            EnableControls();
            loadingProgress.IsIndeterminate = false;
            DoubleAnimation bla = new DoubleAnimation(blurRadius, 0, new TimeSpan(0, 0, 0, 0, blurDuration));
            overlayBlur.BeginAnimation(BlurEffect.RadiusProperty, bla);
            loadingOverlay.Visibility = Visibility.Hidden;
        }

        private void ShowLoadingOverlay()
        {
            DisableControls();
            loadingProgress.IsIndeterminate = true;
            DoubleAnimation bla = new DoubleAnimation(0, blurRadius, new TimeSpan(0, 0, 0, 0, blurDuration));
            overlayBlur.BeginAnimation(BlurEffect.RadiusProperty, bla);
            loadingOverlay.Visibility = Visibility.Visible;
        }

        private void LoadContainers(bool loadAsync)
        {
            refreshingContainers = true;

            if (loadAsync)
            {
                containerWorker = new AbortableBackgroundWorker();
                containerWorker.WorkerSupportsCancellation = true;
                containerWorker.DoWork += (sender, e) =>
                {
                    loadedContainers.Clear();
                    try
                    {
                        foreach (string containerName in currentCloud.getContainers())
                        {
                            loadedContainers.Add(containerName);
                        }
                    }
                    catch (System.Exception)
                    {   
                        containersLoaded = false; 
                    }
                };
                containerWorker.RunWorkerCompleted += OnContainersLoaded;
                containerWorker.RunWorkerAsync();
            }
            else
            {
                containerList.Items.Clear();
                foreach (string containerName in currentCloud.getContainers())
                {
                    containerList.Items.Add(containerName);
                }

                refreshingContainers = false;
            }
        }

        private void OnContainersLoaded(object sender, RunWorkerCompletedEventArgs e)
        {
            containerList.Items.Clear();

            foreach (string containerName in loadedContainers)
            {
                containerList.Items.Add(containerName);
            }

            refreshingContainers = false;
            HideLoadingOverlay();
            if (!containersLoaded && isConnecting)
            {
                statusLabel.Content = Translator.GetTrad("failed_to_connect");
            }
            isConnecting = false;
        }

        private void OnContainerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!refreshingContainers)
            {
                currentPath = String.Empty;
                LoadFiles(containerList.SelectedValue.ToString(), String.Empty);
                remotePathLabel.Content = currentCloud.getRemotePath(currentPath);
            }
        }

        private void OnFileDoubleClick(object sender, MouseButtonEventArgs e)
        {
            FileDetails details = ((System.Windows.Controls.ListViewItem)sender).Content as FileDetails;
            if (details.size == null)
            {
                LoadFiles(containerList.SelectedValue.ToString(), details.fileName);
            }
        }

        private void OnEmptyAreaDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

            private void LoadFiles(string container, string folder)
            {
                string path = String.Empty;
                if (currentPath.Length == 0)
                {
                    path = folder;
                }
                else
                {
                    path = currentPath + stringKeys.CHAR_BACKSLASH + folder;
                }
                currentPath = path;
                if (currentPath.EndsWith(stringKeys.CHAR_BACKSLASH))
                {
                    currentPath = currentPath.Substring(0, currentPath.Length - 1);
                }
                remotePathLabel.Content = currentCloud.getRemotePath(currentPath);
                if (loadingFiles)
                {
                    fileListWorker.Abort();
                }
                fileListWorker = new AbortableBackgroundWorker();
                fileListWorker.WorkerSupportsCancellation = true;
                fileListWorker.DoWork += LoadFileList;
                fileListWorker.RunWorkerCompleted += (sender, completed) =>
                {
                    bool succeeded = true;
                    try
                    {
                        object result = completed.Result;
                    }
                    catch
                    {
                        succeeded = false;
                    }
                    if (succeeded)
                    {
                        loadingFiles = false;
                        fileLoadingPanel.Visibility = Visibility.Hidden;
                        downloadProgress.IsIndeterminate = false;
                    }
                };
                fileListWorker.RunWorkerAsync(container + '/' + currentPath);
                loadingFiles = true;
                fileLoadingPanel.Visibility = Visibility.Visible;
                downloadProgress.IsIndeterminate = true;
            }

        private void LoadFileList(object sender, DoWorkEventArgs e)
        {
            ImageSource icon = null;

            fileList.Dispatcher.Invoke(new System.Action(
                        () =>
                        {
                            fileList.Items.Clear();
                        }));

            string path = (string)e.Argument;            
            try
            {
                foreach (FileDetails item in currentCloud.getFileList(path, false, true))
                {
                    if (item.size != null && item.size.Length > 0)
                    {
                        string extension = String.Empty;
                        try
                        {
                            extension = item.fileName.Substring(item.fileName.LastIndexOf('.'));
                        }
                        catch (Exception)
                        {
                            extension = ".";
                        }
                        try
                        {
                            if (item.loadFlag)
                            {
                                icon = CommonLogic.Components.IconUtilities.ToImageSource(CommonLogic.Components.iconHelper.IconFromExtensionShell(extension, CommonLogic.Components.iconHelper.SystemIconSize.Large)).Clone();
                                icon.Freeze();
                                this.Dispatcher.Invoke(new System.Action(
                                () =>
                                {
                                    item.flag = icon;
                                }));
                            }
                        } 
                        catch 
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            if (item.loadFlag)
                            {
                                icon = CommonLogic.Components.IconUtilities.ToImageSource(CommonLogic.Components.iconHelper.GetDefaultFolderIcon(CommonLogic.Components.iconHelper.SystemIconSize.Large));
                                icon.Freeze();
                                this.Dispatcher.Invoke(new System.Action(
                                () =>
                                {
                                    item.flag = icon;
                                }));
                            }
                        }
                        catch 
                        {
                        }
                    }                          
                    fileList.Dispatcher.Invoke(new System.Action(
                    () =>
                    {
                        fileList.Items.Add(item);
                    }));
                }
            }
            catch (Exception ex)
            {
                statusLabel.Dispatcher.Invoke(new System.Action(
                                   () =>
                                   {
                                       statusLabel.Content = ex.Message;
                                   }));

                Logger.error(String.Concat("Error:FileList,", ex.Message), ServiceEvent.Event, String.Empty);
            }
            Logger.message("File Loaded: Thread terminated", ServiceEvent.Event, String.Empty);
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            Logger.message("Navigating Path Back", ServiceEvent.Event, String.Empty);
            if (currentPath.Length > 0)
            {
                int separatorIndex = -1;
                try
                {
                    separatorIndex = currentPath.LastIndexOf('/');
                }
                catch (Exception)
                {
                }
                if (separatorIndex != -1)
                {
                    string parent = currentPath.Substring(0, separatorIndex);
                    currentPath = string.Empty;
                    LoadFiles(containerList.SelectedValue.ToString(), parent);
                    return;
                }
                currentPath = string.Empty;
                LoadFiles(containerList.SelectedValue.ToString(), string.Empty);
                return;
            }
            LoadFiles(containerList.SelectedValue.ToString(), currentPath);
        }

        private void OnAddContainerClick(object sender, RoutedEventArgs e)
        {
            InputDialog dialog = new InputDialog(Translator.GetTrad("insert_container_name"), Translator.GetTrad("add"), IsPremium);
            dialog.Owner = this;
            dialog.ShowDialog();

            if (dialog.ResultText.Length > 0)
            {
                try
                {
                    if (currentCloud.addContainer(dialog.ResultText))
                    {
                        LoadContainers(false);
                        return;
                    }
                    MessageBox.Show(Translator.GetTrad("container_name_already_exists"));
                    Logger.error("Give name to container already exists.", ServiceEvent.Event, String.Empty);
                    return;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    Logger.error("Creation container failed, error:" + ex.Message, ServiceEvent.Event, String.Empty);
                    return;
                }
            }
        }

        private void OnDeleteContainerClick(object sender, RoutedEventArgs e)
        {
            DeleteContainer(containerList.SelectedValue.ToString());
        }

        public void DeleteContainer(string containerName)
        {
            if (containerName.Length > 0)
            {
                if (MessageBox.Show(Translator.GetTrad("remove_container?"), Translator.GetTrad("attention"), MessageBoxButton.YesNo,MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    return;
                }
                if (currentCloud.deleteContainer(containerName))
                {
                    LoadContainers(false);
                    fileList.Items.Clear();
                    return;
                }
                Logger.error("Delete Container Failed.", ServiceEvent.Event, String.Empty);
                MessageBox.Show(Translator.GetTrad("delete_container_failed"));
                return;
            }
        }

        private void OnContainerKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete)
            {
                return;
            }
            DeleteContainer(containerList.SelectedValue.ToString());
        }

        private void OnReloadContainersClick(object sender, RoutedEventArgs e)
        {
            LoadContainers(false);
        }
            private void OnAddFolderClick(object sender, RoutedEventArgs e)
            {
                if (containerList.SelectedValue == null)
                {
                    return;
                }
                InputDialog dialog = new InputDialog(Translator.GetTrad("insert_folder_name"), Translator.GetTrad("add"), IsPremium);
                dialog.Owner = this;
                dialog.ShowDialog();

                if (dialog.ResultText.Length == 0)
                {
                    return;
                }

                string folderPath = currentPath;
                if (folderPath.Length > 0)
                {
                    folderPath += stringKeys.CHAR_BACKSLASH;
                }
                try
                {
                    if (currentCloud.addFolder(folderPath + dialog.ResultText))
                    {
                        LoadFiles(containerList.SelectedValue.ToString(), String.Empty);
                    }
                    else
                    {
                        MessageBox.Show(Translator.GetTrad("folder_name_already_exists"));
                    }
                }
                catch (Exception ex)
                {
                    Logger.error("Error creating new folder:" + ex.Message, ServiceEvent.Event, String.Empty);
                    MessageBox.Show(ex.Message);
                }
                Logger.message("Add new folder launched processing terminated",ServiceEvent.Event,String.Empty);
            }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            DeleteSelectedFiles();
        }

        private void DeleteSelectedFiles()
        {
            System.Collections.IList selected = fileList.SelectedItems;
            if (selected == null || selected.Count == 0)
            {
                return;
            }

            if (MessageBox.Show(Translator.GetTrad("do_you_realy_delete_these_files?") + " " + Translator.GetTrad("elements_total") + stringKeys.STRING_TWO_POINTS + selected.Count.ToString(), Translator.GetTrad("attention!"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                return;
            }

            if (loadingFiles)
            {
                fileListWorker.Abort();
            }
            loadingFiles = false;
            fileLoadingPanel.Visibility = Visibility.Hidden;
            downloadProgress.IsIndeterminate = false;
            overlayMargin.Left = mainGrid.ActualWidth / 2 - 125;
            overlayMargin.Top = mainGrid.ActualHeight / 2 - 50;
            loadingPanel.Margin = overlayMargin;
            cancelLoadingButton.IsEnabled = false;
            loadingLabel.Content = Translator.GetTrad("delete") + "...";
            ShowLoadingOverlay();
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += DeleteFilesWork;
            worker.RunWorkerCompleted += (sender, e) =>
            {
                if (failedCount > 0)
                {
                    Logger.alert("Delete Request from GUI: Failed deletion of " + failedCount.ToString(), ServiceEvent.Event, String.Empty);
                    MessageBox.Show(Translator.GetTrad("problem_occurred_while_deleting_files") + stringKeys.STRING_TWO_POINTS + failedCount.ToString(), Translator.GetTrad("error"), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    LoadFiles(containerList.SelectedValue.ToString(), String.Empty);
                }
                HideLoadingOverlay();
                loadingLabel.Content = Translator.GetTrad("refreshing") + "...";
                cancelLoadingButton.IsEnabled = true;
            };
            failedCount = 0;
            worker.RunWorkerAsync(selected);
        }

        private void DeleteFilesWork(object sender, DoWorkEventArgs e)
        {
            System.Collections.IList items = (System.Collections.IList)e.Argument;
            foreach (FileDetails item in items)
            {
                bool isFolder = item.size != null ? false : true;
                string path = string.Empty;
                if (currentPath.Length > 0)
                {
                    path = currentPath + stringKeys.CHAR_BACKSLASH + item.fileName;
                }
                else
                {
                    path = item.fileName;
                }
                if (!currentCloud.delete(path, isFolder))
                {
                    failedCount++;
                }
            }
        }

        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            object selectedItem = new object();
            bool hadSelection = false;
            if (containerList.SelectedValue != null)
            {
                LoadFiles(containerList.SelectedValue.ToString(), string.Empty);
                selectedItem = containerList.SelectedItem;
                hadSelection = true;
            }
            LoadContainers(false);
            if (hadSelection)
            {
                refreshingContainers = true;
                containerList.SelectedItem = selectedItem;
                refreshingContainers = false;
            }
        }

        private void OnDownloadClick(object sender, RoutedEventArgs e)
        {
            DownloadSelected();
        }

        private void DownloadSelected()
        {
            System.Collections.IList selected = fileList.SelectedItems;
            if (selected == null || selected.Count == 0)
            {
                return;
            }
            string localFolder = string.Empty;
            Feedback.sendFeedback("UseFeature", "Upload_UI");
            Logger.message("User wants Upload", ServiceEvent.Event, String.Empty);
            List<FileDetails> picList = new List<FileDetails>();
            try
            {
                foreach (FileDetails item in selected)
                {
                    picList.Add(item);
                }
            }
            catch
            {
            }
            try
            {
                FolderPicker picker = new FolderPicker();
                picker.SetFolderMode(true);
                PickerResult result = picker.ShowPicker();
                if (result != PickerResult.OK)
                {
                    return;
                }
                localFolder = picker.GetSelectedPath();
            }
            catch (Exception)
            {
                Logger.alert("Folder picker not available, using the standard folder browser.", ServiceEvent.Event, String.Empty);
                System.Windows.Forms.FolderBrowserDialog browser = new System.Windows.Forms.FolderBrowserDialog();
                browser.Description = "folder_browser_description";
                browser.ShowDialog();
                if (browser.SelectedPath == string.Empty)
                {
                    return;
                }
                localFolder = browser.SelectedPath;
            }
            preparingPanel.Visibility = Visibility.Visible;
            preparingProgress.IsIndeterminate = true;
            feedbackButton.IsEnabled = false;
            uploadButton.IsEnabled = false;
            preparingTransfers = true;
            dropHintImageLeft.Opacity = 0.5;
            dropHintImageRight.Opacity = 0.5;

            downloadPrepareThread = new System.Threading.Thread(new System.Threading.ThreadStart(
                () =>
                {
                    foreach (FileDetails item in picList)
                    {
                        if (!preparingTransfers)
                        {
                            break;
                        }

                        try
                        {
                            QueueDownload(item, localFolder);
                        }
                        catch (Exception ex)
                        {
                            {
                                statusLabel.Dispatcher.Invoke(new System.Action(
                                    () =>
                                    {
                                        statusLabel.Content = ex.Message;
                                    }));
                            }
                        }
                    }

                    feedbackButton.Dispatcher.Invoke(new System.Action(
                                   () =>
                                   {
                                       dropHintImageLeft.Opacity = 1;
                                       dropHintImageRight.Opacity = 1;
                                       preparingTransfers = false;
                                       feedbackButton.IsEnabled = true;
                                       uploadButton.IsEnabled = true;
                                       preparingPanel.Visibility = Visibility.Hidden;
                                       preparingProgress.IsIndeterminate = false;
                                   }));

                }));
            downloadPrepareThread.SetApartmentState(System.Threading.ApartmentState.STA);
            downloadPrepareThread.IsBackground = true;
            downloadPrepareThread.Start();
        }

        private void QueueDownload(FileDetails file, string localFolder)
        {
            if (!preparingTransfers)
            {
                return;
            }
            if (file.fullPath == string.Empty)
            {
                try
                {
                    file = currentCloud.getFileInfo(containerList.SelectedValue.ToString() + '/' + file.fileName + '/');
                }
                catch (Exception)
                {
                    try
                    {
                        string folderPath = string.Empty;
                        if (currentPath == string.Empty)
                        {
                            folderPath = containerList.SelectedValue.ToString() + '/' + file.fileName + '/';
                        }
                        else
                        {
                            folderPath = containerList.SelectedValue.ToString() + '/' + currentPath + '/' + file.fileName + '/';
                        }
                        foreach (FileDetails child in currentCloud.getFileList(folderPath, true, false))
                        {
                            QueueDownload(child, localFolder + stringKeys.CHAR_BACKSLASH + file.fileName);
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Translator.GetTrad("error"), MessageBoxButton.OK,MessageBoxImage.Information);
                        if (containerList.SelectedValue == null)
                        {
                            return;
                        }
                        LoadFiles(containerList.SelectedValue.ToString(), String.Empty);
                    }
                }
            }
            if (file.size != null && !file.fileName.EndsWith(stringKeys.CHAR_BACKSLASH))
            {
                //this is a file
                string remotePath = file.fullPath;
                //Checking if this element is already in download
                bool active = false;
                try
                {
                    foreach (transferDetails detail in transferList.Items)
                    {
                        if (detail.remotePath == remotePath)
                        {
                            if (detail.status == transferDetails.currentStatus.Downloading || detail.status == transferDetails.currentStatus.Preparing)
                            {
                                active = true;
                            }
                        }
                    }
                }
                catch
                {
                }
                if (active)
                {
                    return;
                }

                transferDetails transfer = new transferDetails();
                {
                    transfer.details = file;
                    transfer.type = currentCloud.getCloudServiceName();
                    transfer.cloudIstance = currentCloud;
                    transfer.fileName = file.fileName;
                    transfer.remotePath = remotePath;
                    transfer.localPath = currentCloud.generateLocalPath(remotePath, localFolder, file.fileName);
                    transfer.status = transferDetails.currentStatus.Preparing;
                    transfer.statusText = Translator.GetTrad("waiting_for_processing");

                    transfer.byteTotal = file.size;
                    transfer.timeStart = DateTime.Now;
                    transfer.fileLenght = file.fileSize;
                    transfer.tranType = transferDetails.transferType.DOWNLOAD;
                    transfer.AbsolutePath = "/" + currentCloud.getAccount() + "/" + transfer.remotePath.Replace('\\', '/');
                    transferList.Dispatcher.Invoke(new System.Action(
                                    () =>
                                    {
                                        transferList.Items.Add(transfer);
                                    }));

                    lock(downloadQueue)
                    {
                        downloadQueue.Enqueue(transfer);
                    }

                    if (transfersAborted == false)
                    {

                        if (downloadThread == null || downloadThread.IsAlive == false)
                        {
                            downloadThread = new Thread(new ThreadStart(RunDownloadQueue));
                            downloadThread.SetApartmentState(ApartmentState.STA);
                            downloadThread.IsBackground = true;

                            if (transfersPaused == false)
                            {
                                toggleImage.Dispatcher.Invoke(new System.Action(
                                () =>
                                {
                                    ShowPauseIcon();
                                }));
                            }

                            downloadThread.Start();
                        }
                    }
                    return;
                }
            }
            foreach (FileDetails child in currentCloud.getFileList(file.fullPath, true, false))
            {
                QueueDownload(child, localFolder + stringKeys.CHAR_BACKSLASH + file.fileName);
            }
        }

            private void QueueUpload(string localPath, string remoteFolder)
            {
                bool alreadyQueued = false;
                FileAttributes attributes = System.IO.File.GetAttributes(localPath);
                if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    //List Files
                    IEnumerator<String> files = Directory.EnumerateFiles(localPath, "*", System.IO.SearchOption.TopDirectoryOnly).GetEnumerator();
                    while (files.MoveNext())
                    {
                        if (remoteFolder.EndsWith(stringKeys.CHAR_BACKSLASH))
                        {
                            QueueUpload(files.Current, remoteFolder + localPath.Substring(localPath.LastIndexOf('\\') + 1));
                        }
                        else
                        {
                            QueueUpload(files.Current, remoteFolder + '/' + localPath.Substring(localPath.LastIndexOf('\\') + 1));
                        }
                    }
                    //List Paths
                    IEnumerable<String> directories = Directory.EnumerateDirectories(localPath);
                    foreach (string directory in directories)
                    {
                        if (remoteFolder.EndsWith(stringKeys.CHAR_BACKSLASH))
                        {
                            QueueUpload(directory, remoteFolder + localPath.Substring(localPath.LastIndexOf('\\') + 1));
                        }
                        else
                        {
                            QueueUpload(directory, remoteFolder + '/' + localPath.Substring(localPath.LastIndexOf('\\') + 1));
                        }
                    }
                    return;
                }
                transferDetails @detail = new transferDetails();
                {
                    FileDetails @fileInfo = new FileDetails();
                    @fileInfo.loadFlag = false;
                    if (!@fileInfo.getLocalFileInfo(localPath))
                    {
                        return;
                    }

                    string remotePath = string.Empty;
                    if (remoteFolder.EndsWith(stringKeys.CHAR_BACKSLASH))
                    {
                        remotePath = remoteFolder + @fileInfo.fileName;
                    }
                    else
                    {
                        remotePath = remoteFolder + '/' + @fileInfo.fileName;
                    }
                    try
                    {
                        foreach (transferDetails queued in transferList.Items)
                        {
                            if (queued.remotePath == remotePath)
                            {
                                if (queued.status == transferDetails.currentStatus.Uploading || queued.status == transferDetails.currentStatus.Preparing)
                                {
                                    alreadyQueued = true;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    if (alreadyQueued)
                    {
                        return;
                    }

                    @detail.details = @fileInfo;
                    @detail.type = currentCloud.getCloudServiceName();
                    @detail.cloudIstance = currentCloud;
                    @detail.fileName = @fileInfo.fileName;
                    @detail.remotePath = remotePath;
                    @detail.localPath = localPath;
                    @detail.status = transferDetails.currentStatus.Preparing;
                    @detail.statusText = Translator.GetTrad("waiting_for_processing");
                    @detail.byteTotal = @fileInfo.size;
                    @detail.timeStart = DateTime.Now;
                    @detail.fileLenght = @fileInfo.fileSize;
                    @detail.tranType = transferDetails.transferType.UPLOAD;
                    @detail.AbsolutePath = "/" + currentCloud.getAccount() + "/" + @detail.remotePath.Replace('\\', '/');
                    @detail.container = remoteFolder.Substring(0, remoteFolder.IndexOf('/'));
                    transferList.Dispatcher.Invoke(new System.Action(
                                    () =>
                                    {
                                        transferList.Items.Add(@detail);
                                    }));

                    uploadQueue.Enqueue(@detail);

                    if (!transfersAborted)
                    {
                        if (uploadThread == null || !uploadThread.IsAlive)
                        {
                            uploadThread = new Thread(() => { RunUploadQueue(); });

                            uploadThread.SetApartmentState(ApartmentState.STA);
                            uploadThread.IsBackground = true;
                            
                            if (!transfersPaused)
                            {
                                toggleImage.Dispatcher.Invoke(new System.Action(
                                    () =>
                                    {
                                        ShowPauseIcon();
                                    }));
                            }  

                            uploadThread.Start();
                        }
                    }
                }
            }

            private transferDetails TakeNextTransfer(bool download)
            {
                transferDetails d = new transferDetails();
                if (pendingTransfers.Count == 0)
                {
                    return DequeueTransfer(download);
                }
                List<transferDetails> list_ = pendingTransfers;
                lock(list_)
                {
                    foreach (transferDetails detail in pendingTransfers)
                    {
                        if (download)
                        {
                            if (detail.tranType != transferDetails.transferType.DOWNLOAD)
                            {
                                continue;
                            }
                            d = detail;
                            pendingTransfers.Remove(detail);
                            return d;
                        }
                        if (detail.tranType == transferDetails.transferType.UPLOAD)
                        {
                            d = detail;
                            pendingTransfers.Remove(detail);
                            return d;
                        }
                    }
                }
                
                return DequeueTransfer(download);
            }

            private transferDetails DequeueTransfer(bool download)
            {
                transferDetails d = new transferDetails();
                if (download)
                {
                    lock (downloadQueue)
                    {
                        if (downloadQueue.TryDequeue(out d))
                        {
                            return d;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    
                }
                else
                {
                    lock (uploadQueue)
                    {
                        if (uploadQueue.TryDequeue(out d))
                        {
                            return d;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }

        private void RunDownloadQueue()
        {
            try
            {
                FileDetails localInfo = new FileDetails();
                bool rememberChoice = false;
                bool overwrite = false;
                transferDetails task = new transferDetails();
                bool running = true;
                task = TakeNextTransfer(true);
                if (task == null)
                {
                    running = false;
                }
                while (running)
                {
                    transferDetails current = task;
                    DownloadSlots.WaitOne();

                    if (transfersPaused == true)
                    {
                        resumeEvent.WaitOne();
                    }

                    if (transfersAborted == true)
                    {
                        List<transferDetails> list_ = pendingTransfers;
                        lock(list_)
                        {
                            pendingTransfers.Add(current);
                        }
    
                        DownloadSlots.Release();
                        break;
                    }
                    try
                    {
                        if (System.IO.File.Exists(current.localPath))
                        {
                            if (!rememberChoice)
                            {
                                if (!localInfo.getLocalFileInfo(current.localPath))
                                {
                                    transferList.Dispatcher.BeginInvoke(new System.Action(
                                      () =>
                                      {
                                          transferList.Items.Remove(current);
                                          transferList.Items.Refresh();
                                      }));
                                    DownloadSlots.Release();
                                    task = TakeNextTransfer(true);
                                    if (task == null)
                                    {
                                        running = false;
                                    }
                                    continue;
                                }
                                App.LogViewer.FileComparisonWindow fileExists = new App.LogViewer.FileComparisonWindow(current.details, localInfo, IsPremium);
                                fileExists.WindowStartupLocation = WindowStartupLocation.Manual;
                                fileExists.Top = WindowTop + 100;
                                fileExists.Left = WindowLeft + 100;
                                fileExists.ShowDialog();
                                if (fileExists.RememberDecision == 1)
                                {
                                    rememberChoice = true;
                                }
                                if (fileExists.RememberDecision == 0)
                                {
                                    rememberChoice = false;
                                }
                                if (fileExists.Decision == 1)
                                {
                                    overwrite = true;
                                }
                                if(fileExists.Decision == 0)
                                {
                                    overwrite = false;
                                    transferList.Dispatcher.BeginInvoke(new System.Action(
                                    () =>
                                    {
                                        transferList.Items.Remove(current);
                                        transferList.Items.Refresh();
                                    }));
                                    DownloadSlots.Release();
                                    task = TakeNextTransfer(true);
                                    if (task == null)
                                    {
                                        running = false;
                                    }
                                    continue;
                                }
                            }
                            else
                            {
                                if (!overwrite)
                                {
                                    transferList.Dispatcher.BeginInvoke(new System.Action(
                                    () =>
                                    {
                                        transferList.Items.Remove(current);
                                        transferList.Items.Refresh();
                                    }));
                                    DownloadSlots.Release();
                                    task = TakeNextTransfer(true);
                                    if (task == null)
                                    {
                                        running = false;
                                    }
                                    continue;
                                }
                            }
                        }
                    }
                    catch (Exception Ex)
                    {
                        Logger.error("Exception on Download Event: " + Ex.Message, ServiceEvent.Event, String.Empty);
                        DownloadSlots.Release();
                        task = TakeNextTransfer(true);
                        if (task == null)
                        {
                            running = false;
                        }
                        continue;
                    }

                    if (monitorThread == null || monitorThread.IsAlive == false)
                    {
                        monitorThread = new Thread(() => { MonitorTransfers(this); });
                        monitorThread.SetApartmentState(ApartmentState.STA);
                        monitorThread.IsBackground = true;
                        monitorThread.Start();
                    }
                    if (current.details.size == null)
                    {
                        transferList.Dispatcher.BeginInvoke(new System.Action(
                                      () =>
                                      {
                                          transferList.Items.Remove(current);
                                          transferList.Items.Refresh();
                                      }));
                        DownloadSlots.Release();
                        task = TakeNextTransfer(true);
                        if (task == null)
                        {
                            running = false;
                        }
                    }
                    else
                    {
                        current.status = transferDetails.currentStatus.Running;
                        current.statusText = Translator.GetTrad("downloading");
                        current.lastProgress = 0;

                        if (refreshTransferList)
                        {
                            transferList.Dispatcher.BeginInvoke(new System.Action(
                            () =>
                            {
                                transferList.Items.Refresh();
                            }));
                        }

                        try
                        {
                            Thread thread = new Thread(new ThreadStart(() => { RunDownload(current); }));
                            thread.SetApartmentState(ApartmentState.STA);
                            thread.IsBackground = false;
                            thread.Start();
                        }
                        catch (Exception Ex)
                        {
                            DownloadSlots.Release();
                            Logger.error("Exception in download thread launch attempt: " + Ex.Message, ServiceEvent.Event, String.Empty);
                            task.status = transferDetails.currentStatus.Failed;
                            task.statusText = Translator.GetTrad("failed");
                            if (refreshTransferList)
                            {
                                transferList.Dispatcher.BeginInvoke(new System.Action(
                                           () =>
                                           {
                                               transferList.Items.Refresh();
                                           }));
                            }
                        }
                        task = TakeNextTransfer(true);
                        if (task == null)
                        {
                            running = false;
                        }
                    }
                }
            }
            catch (Exception Exe)
            {
                Logger.error("Exception in download thread: " + Exe.Message,ServiceEvent.Event,String.Empty);
            }
        }

        private void RunDownload(transferDetails transfer)
        {
            int threadId = NativeMethods.GetCurrentWin32ThreadId();
            lock (runningThreadIds)
            {
                runningThreadIds.Add(NativeMethods.GetCurrentWin32ThreadId());
            }
            if (!transfersPaused)
            {
                toggleImage.Dispatcher.Invoke(new System.Action(
                    () =>
                    {
                        ShowPauseIcon();
                    }));
            }
            try
            {
                lock (activeTransfers)
                {
                    activeTransfers.Add(transfer);
                }
                transfer.cloudIstance.Download(transfer);
                lock (activeTransfers)
                {
                    activeTransfers.Remove(transfer);
                }
            }
            catch (Exception ex)
            {
                Logger.error("Download failed: " + ex.Message, ServiceEvent.Event, String.Empty);
            }
            try
            {
                if (transfer.status == transferDetails.currentStatus.Completed)
                {
                    completedList.Dispatcher.Invoke(new System.Action(
                        () =>
                        {
                            completedList.Items.Add(transfer);
                        }));
                }
                else
                {
                    if (transfer.status != transferDetails.currentStatus.Aborted)
                    {
                        transfer.status = transferDetails.currentStatus.Failed;
                    }
                    failedList.Dispatcher.Invoke(new System.Action(
                        () =>
                        {
                            failedList.Items.Add(transfer);
                        }));
                }
                transferList.Dispatcher.Invoke(new System.Action(
                    () =>
                    {
                        transferList.Items.Remove(transfer);
                    }));
            }
            catch
            {
            }
            try
            {
                DownloadSlots.Release();
            }
            catch
            {
            }
            if (activeTransfers.Count == 0)
            {
                toggleImage.Dispatcher.Invoke(new System.Action(
                    () =>
                    {
                        ShowPlayIcon();
                    }));
            }
            try
            {
                lock (runningThreadIds)
                {
                    runningThreadIds.Remove(threadId);
                }
            }
            catch (Exception ex)
            {
                Logger.error("Unable to unregister the download thread: " + ex.Message, ServiceEvent.Event, String.Empty);
            }
        }

        private void RunUploadQueue()
    {
        try
        {
            FileDetails remoteInfo = new FileDetails();
            bool rememberChoice = false;
            bool overwrite = false;
            transferDetails task = new transferDetails();
            bool running = true;
            task = TakeNextTransfer(false);
            if (task == null)
            {
                running = false;
            }
            while (running)
            {
                transferDetails current = task;
                UploadSlots.WaitOne();

                if (transfersPaused == true)
                {
                    resumeEvent.WaitOne();
                }

                if (transfersAborted == true)
                { 
                    List<transferDetails> list_ = pendingTransfers;
                    lock(list_)
                    {
                        pendingTransfers.Add(current);
                    }
                    
                    UploadSlots.Release();
                    break;
                }
                try
                {
                    if (currentCloud.fileExists(current.remotePath))
                    {
                        if (!rememberChoice)
                        {
                            remoteInfo = currentCloud.getFileInfo(current.remotePath);
                            App.LogViewer.FileComparisonWindow fileExists = new App.LogViewer.FileComparisonWindow(current.details, remoteInfo, IsPremium);
                            fileExists.WindowStartupLocation = WindowStartupLocation.Manual;
                            fileExists.Top = WindowTop + 100;
                            fileExists.Left = WindowLeft + 100;
                            fileExists.ShowDialog();
                            if (fileExists.RememberDecision == 1)
                            {
                                rememberChoice = true;
                            }
                            if (fileExists.RememberDecision == 0)
                            {
                                rememberChoice = false;
                            }
                            if (fileExists.Decision == 1)
                            {
                                overwrite = true;
                            }
                            if (fileExists.Decision == 0)
                            {
                                overwrite = false;
                                transferList.Dispatcher.BeginInvoke(new System.Action(
                                          () =>
                                          {
                                              transferList.Items.Remove(current);
                                              transferList.Items.Refresh();
                                          }));
                                UploadSlots.Release();
                                task = TakeNextTransfer(false);
                                if (task == null)
                                {
                                    running = false;
                                }
                                continue;
                            }
                        }
                        else
                        {
                            if (!overwrite)
                            {
                                transferList.Dispatcher.BeginInvoke(new System.Action(
                                      () =>
                                      {
                                          transferList.Items.Remove(current);
                                          transferList.Items.Refresh();
                                      }));
                                UploadSlots.Release();
                                task = TakeNextTransfer(false);
                                if (task == null)
                                {
                                    running = false;
                                }
                                continue;
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    Logger.error("Exception on Download Event: " + Ex.Message, ServiceEvent.Event, String.Empty);
                    UploadSlots.Release();
                    task = TakeNextTransfer(false);
                    if (task == null)
                    {
                        running = false;
                    }
                    continue;
                }

                if (monitorThread == null || monitorThread.IsAlive == false)
                {
                    monitorThread = new Thread(() => { MonitorTransfers(this); });
                    monitorThread.SetApartmentState(ApartmentState.STA);
                    monitorThread.IsBackground = true;
                    monitorThread.Start();
                }
                current.status = transferDetails.currentStatus.Running;
                current.statusText = Translator.GetTrad("downloading");
                current.lastProgress = 0;

                if (refreshTransferList)
                {
                    transferList.Dispatcher.BeginInvoke(new System.Action(
                               () =>
                               {
                                   transferList.Items.Refresh();
                               }));
                }
                
                try
                {
                    Thread thread = new Thread(new ThreadStart(() => { RunUpload(current); }));
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.IsBackground = false;
                    thread.Start();                    
                }
                catch (Exception Ex)
                {
                    UploadSlots.Release();
                    Logger.error("Exception in upload thread launch attempt: " + Ex.Message, ServiceEvent.Event, String.Empty);
                    task.status = transferDetails.currentStatus.Failed;
                    task.statusText = Translator.GetTrad("failed");
                    if (refreshTransferList)
                    {
                        transferList.Dispatcher.BeginInvoke(new System.Action(
                                   () =>
                                   {
                                       transferList.Items.Refresh();
                                   }));
                    }
                }
                task = TakeNextTransfer(false);
                if (task == null)
                {
                    running = false;
                }
            }
        }
        catch (Exception Exe)
        {
            Logger.error("Exception in upload thread: " + Exe.Message, ServiceEvent.Event, String.Empty);
        }
    }

        private void RunUpload(transferDetails transfer)
        {
            int threadId = NativeMethods.GetCurrentWin32ThreadId();
            lock (runningThreadIds)
            {
                runningThreadIds.Add(NativeMethods.GetCurrentWin32ThreadId());
            }
            if (!transfersPaused)
            {
                toggleImage.Dispatcher.Invoke(new System.Action(
                    () =>
                    {
                        ShowPauseIcon();
                    }));
            }
            try
            {
                lock (activeTransfers)
                {
                    activeTransfers.Add(transfer);
                }
                transfer.cloudIstance.Upload(transfer);
                lock (activeTransfers)
                {
                    activeTransfers.Remove(transfer);
                }
            }
            catch (Exception ex)
            {
                Logger.error("Upload failed: " + ex.Message, ServiceEvent.Event, String.Empty);
            }
            try
            {
                if (transfer.status == transferDetails.currentStatus.Completed)
                {
                    completedList.Dispatcher.Invoke(new System.Action(
                        () =>
                        {
                            completedList.Items.Add(transfer);
                        }));
                }
                else
                {
                    if (transfer.status != transferDetails.currentStatus.Aborted)
                    {
                        transfer.status = transferDetails.currentStatus.Failed;
                    }
                    failedList.Dispatcher.Invoke(new System.Action(
                        () =>
                        {
                            failedList.Items.Add(transfer);
                        }));
                }
                transferList.Dispatcher.Invoke(new System.Action(
                    () =>
                    {
                        transferList.Items.Remove(transfer);
                    }));
            }
            catch
            {
            }
            try
            {
                UploadSlots.Release();
            }
            catch
            {
            }
            if (activeTransfers.Count == 0)
            {
                toggleImage.Dispatcher.Invoke(new System.Action(
                    () =>
                    {
                        ShowPlayIcon();
                    }));
            }
            try
            {
                lock (runningThreadIds)
                {
                    runningThreadIds.Remove(threadId);
                }
            }
            catch (Exception ex)
            {
                Logger.error("Unable to unregister the upload thread: " + ex.Message, ServiceEvent.Event, String.Empty);
            }
        }

        private void MonitorTransfers(CloudExplorerWindow owner)
        {

            bool running = true;
            int cycle = 0;
            while (running)
            {
                System.Threading.Thread.Sleep(300);

                transferList.Dispatcher.BeginInvoke(new System.Action(
                               () =>
                               {
                                   transferList.Items.Refresh();
                               }));

                if (cycle % 7 == 0)
                {

                    List<int> finished = new System.Collections.Generic.List<int>();
                    ProcessThreadCollection procThreads = Process.GetCurrentProcess().Threads;
                    List<int> in_ = runningThreadIds;
                    lock(in_)
                    {
                        foreach (int to_remove in runningThreadIds)
                        {
                            bool found = false;
                            foreach (ProcessThread procThread in procThreads)
                            {
                                if (procThread.Id == to_remove)
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                finished.Add(to_remove);
                            }
                        }

                        foreach (int x in finished)
                        {
                            runningThreadIds.Remove(x);
                        }
                    }
                    

                    if (runningThreadIds.Count == 0)
                    {
                        running = false;
                    }

                }
                cycle++;
                if (cycle > 2000000000)
                {
                    cycle = 0;
                }
            }
            fileList.Dispatcher.BeginInvoke(new System.Action(
                                   () =>
                                   {
                                       try
                                       {
                                           LoadFiles(containerList.SelectedValue.ToString(), String.Empty);
                                       }
                                       catch
                                       {
                                       }
                                   }));
        }

        private string RandomString(int length)
        {
            StringBuilder builder = new StringBuilder();
            Random random = new Random();
            for (int index = 0; index < length; index++)
            {
                char letter = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                builder.Append(letter);
            }
            return builder.ToString();
        }

        private void OnListMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            mouseDownPosition = e.GetPosition(null);
        }

        private static T FindAncestor<T>(DependencyObject element) where T : DependencyObject
        {
            do
            {
                if (element is T)
                {
                    return (T)element;
                }
                element = VisualTreeHelper.GetParent(element);
            } while (element != null);
            return null;
        }

        private void OnFileListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                DeleteSelectedFiles();
            }
        }

        private void OnFileListDragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop, false))
            {

                e.Effects = DragDropEffects.All;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void OnFileListDrop(object sender, System.Windows.DragEventArgs e)
        {
            if (preparingTransfers)
            {
                return;
            }

            preparingPanel.Visibility = Visibility.Visible;
            preparingProgress.IsIndeterminate = true;
            feedbackButton.IsEnabled = false;
            uploadButton.IsEnabled = false;
            preparingTransfers = true;
            dropHintImageLeft.Opacity = 0.5;
            dropHintImageRight.Opacity = 0.5;
            string remoteFolder = containerList.SelectedValue.ToString() + '/' + currentPath;
            string[] droppedPaths = (string[])e.Data.GetData(DataFormats.FileDrop, false);
            if (droppedPaths.Length > 0)
            {
                Logger.message("Drop Request from GUI:Thread launched", ServiceEvent.Event, String.Empty);
                Feedback.sendFeedback("UseFeature", "Drop_UI");
            }
            uploadPrepareThread = new System.Threading.Thread(new System.Threading.ThreadStart(
            () =>
            {
                foreach (string droppedPath in droppedPaths)
                {
                    if (!preparingTransfers)
                    {
                        break;
                    }

                    try
                    {
                        QueueUpload(droppedPath, remoteFolder);
                    }
                    catch (Exception ex)
                    {
                        {
                            statusLabel.Dispatcher.Invoke(new System.Action(
                                () =>
                                {
                                    statusLabel.Content = ex.Message;
                                }));
                        }
                    }
                }

                //Dispatch the ui thread
                feedbackButton.Dispatcher.Invoke(new System.Action(
               () =>
               {
                   dropHintImageLeft.Opacity = 1;
                   dropHintImageRight.Opacity = 1;
                   preparingTransfers = false;
                   feedbackButton.IsEnabled = true;
                   uploadButton.IsEnabled = true;
                   preparingPanel.Visibility = Visibility.Hidden;
                   preparingProgress.IsIndeterminate = false;
               }));

            }));
            uploadPrepareThread.SetApartmentState(ApartmentState.STA);
            uploadPrepareThread.IsBackground = true;
            uploadPrepareThread.Start();
        }

        private void OnUploadClick(object sender, RoutedEventArgs e)
        {
            if (containerList.SelectedValue == null || containerList.SelectedValue.ToString() == string.Empty)
            {
                return;
            }
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                Feedback.sendFeedback("UseFeature", "Drop_UI");
                string[] selectedFiles = dialog.FileNames;
                preparingPanel.Visibility = Visibility.Visible;
                preparingProgress.IsIndeterminate = true;
                feedbackButton.IsEnabled = false;
                uploadButton.IsEnabled = false;
                preparingTransfers = true;
                dropHintImageLeft.Opacity = 0.5;
                dropHintImageRight.Opacity = 0.5;
                string remoteFolder = containerList.SelectedValue.ToString() + '/' + currentPath;
                uploadPrepareThread = new System.Threading.Thread(new System.Threading.ThreadStart(
                () =>
                {
                    foreach (string selectedFile in selectedFiles)
                    {
                        if (!preparingTransfers)
                        {
                            break;
                        }

                        try
                        {
                            QueueUpload(selectedFile, remoteFolder);
                        }
                        catch (Exception ex)
                        {
                            statusLabel.Dispatcher.Invoke(new System.Action(
                                () =>
                                {
                                    statusLabel.Content = ex.Message;
                                }));
                        }
                    }

                    feedbackButton.Dispatcher.Invoke(new System.Action(
                    () =>
                    {
                        dropHintImageLeft.Opacity = 1;
                        dropHintImageRight.Opacity = 1;
                        preparingTransfers = false;
                        feedbackButton.IsEnabled = true;
                        uploadButton.IsEnabled = true;
                        preparingPanel.Visibility = Visibility.Hidden;
                        preparingProgress.IsIndeterminate = false;
                    }));
                }));
                uploadPrepareThread.SetApartmentState(ApartmentState.STA);
                uploadPrepareThread.IsBackground = true;
                uploadPrepareThread.Start();
            }
        }

        private void OnExitClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void OnAboutClick(object sender, RoutedEventArgs e)
        {
            App.RemoteDisks.AboutWindow about = new App.RemoteDisks.AboutWindow(IsPremium);
            about.Owner = this;
            about.ShowDialog();
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (isConnecting)
            {
                overlayMargin.Left = mainGrid.ActualWidth / 2 - 125;
                overlayMargin.Top = mainGrid.ActualHeight / 2 - 50;
                loadingPanel.Margin = overlayMargin;
            }
        }

        private void OnCancelLoadingClick(object sender, RoutedEventArgs e)
        {
            if (isConnecting)
            {
                containerWorker.CancelAsync();
                isConnecting = false;
                if (containerWorker.IsBusy)
                {
                    containerWorker.Abort();
                    containerWorker.Dispose();
                }
                HideLoadingOverlay();
                statusLabel.Content = Translator.GetTrad("failed_to_connect");
                Logger.message("Refreshing containers aborted by user", ServiceEvent.Event, String.Empty);
            }
        }

        private void OnCancelPreparingClick(object sender, RoutedEventArgs e)
        {
            dropHintImageLeft.Opacity = 1;
            dropHintImageRight.Opacity = 1;
            preparingTransfers = false;
            feedbackButton.IsEnabled = true;
            uploadButton.IsEnabled = true;
            preparingPanel.Visibility = Visibility.Hidden;
            preparingProgress.IsIndeterminate = false;
        }

        private void OnCancelFileLoadingClick(object sender, RoutedEventArgs e)
        {
            if (loadingFiles)
            {
                fileListWorker.Abort();
            }
            loadingFiles = false;
            fileLoadingPanel.Visibility = Visibility.Hidden;
            downloadProgress.IsIndeterminate = false;
            Logger.message("Elements refreshing aborted by user", ServiceEvent.Event, String.Empty);
        }

        private void OnIncreaseUploadSlotsClick(object sender, RoutedEventArgs e)
        {
            if (UploadSlots.MaximumCount < 10)
            {
                UploadSlots.MaximumCount = UploadSlots.MaximumCount + 1;
                uploadCountText.Text = UploadSlots.MaximumCount.ToString();
                uploadSlotCount = UploadSlots.MaximumCount;
                Logger.message("Total Connection Works Set to "+ UploadSlots.MaximumCount.ToString(), ServiceEvent.Event, String.Empty);
            }
        }

        private void OnDecreaseUploadSlotsClick(object sender, RoutedEventArgs e)
        {
            if (UploadSlots.MaximumCount > 1)
            {
                UploadSlots.MaximumCount = UploadSlots.MaximumCount - 1;
                uploadCountText.Text = UploadSlots.MaximumCount.ToString();
                uploadSlotCount = UploadSlots.MaximumCount;
                Logger.message("Total Connection Works Set to " + UploadSlots.MaximumCount.ToString(), ServiceEvent.Event, String.Empty);
            }
        }

        private void OnIncreaseDownloadSlotsClick(object sender, RoutedEventArgs e)
        {
            if (DownloadSlots.MaximumCount < 10)
            {
                DownloadSlots.MaximumCount = DownloadSlots.MaximumCount + 1;
                downloadCountText.Text = DownloadSlots.MaximumCount.ToString();
                downloadSlotCount = DownloadSlots.MaximumCount;
                Logger.message("Total Aggregations Set to " + DownloadSlots.MaximumCount.ToString(), ServiceEvent.Event, String.Empty);
            }
        }

        private void OnDecreaseDownloadSlotsClick(object sender, RoutedEventArgs e)
        {
            if (DownloadSlots.MaximumCount > 1)
            {
                DownloadSlots.MaximumCount = DownloadSlots.MaximumCount - 1;
                downloadCountText.Text = DownloadSlots.MaximumCount.ToString();
                downloadSlotCount = DownloadSlots.MaximumCount;
                Logger.message("Total Aggregations Set to " + DownloadSlots.MaximumCount.ToString(), ServiceEvent.Event, String.Empty);
            }
        }

        private void OnDeleteContainerMenuClick(object sender, RoutedEventArgs e)
        {
            DeleteContainer(containerList.SelectedValue.ToString());
        }

        private void OnDownloadMenuClick(object sender, RoutedEventArgs e)
        {
            if (preparingTransfers)
            {
                Logger.alert("Upload is in progress.", ServiceEvent.Event, String.Empty);
                MessageBox.Show(Translator.GetTrad("previous_upload_is_not_finish"), Translator.GetTrad("attention!"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DownloadSelected();
        }

        private void OnDeleteMenuClick(object sender, RoutedEventArgs e)
        {
            DeleteSelectedFiles();
        }

        private void OnRemoveCompletedSelectedClick(object sender, RoutedEventArgs e)
        {
            ArrayList selected = new ArrayList(completedList.SelectedItems);
            foreach (transferDetails detail in selected)
            {
                completedList.Items.Remove(detail);
            }
        }

        private void OnClearCompletedClick(object sender, RoutedEventArgs e)
        {
            completedList.Items.Clear();
        }

        private void OnRetryFailedClick(object sender, RoutedEventArgs e)
        {
            if (preparingTransfers)
            {
                Logger.alert("Upload is in progress.", ServiceEvent.Event, String.Empty);
                MessageBox.Show(Translator.GetTrad("previous_upload_is_not_finish"), Translator.GetTrad("attention!"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            preparingTransfers = true;
            try
            {
                foreach (transferDetails detail in failedList.SelectedItems)
                {
                    if (detail.tranType == transferDetails.transferType.DOWNLOAD)
                    {
                        QueueDownload(detail.details, detail.localPath);
                    }
                    else
                    {
                        QueueUpload(detail.localPath, detail.remotePath);
                    }
                }
                ArrayList selected = new ArrayList(failedList.SelectedItems);
                foreach (transferDetails detail in selected)
                {
                    failedList.Items.Remove(detail);
                }
            }
            finally
            {
                preparingTransfers = false;
            }
        }

        private void OnRemoveFailedSelectedClick(object sender, RoutedEventArgs e)
        {
            ArrayList dl = new ArrayList(failedList.SelectedItems);
            foreach (transferDetails detail in dl)
            {
                failedList.Items.Remove(detail);
            }
        }

        private void OnClearFailedClick(object sender, RoutedEventArgs e)
        {
            failedList.Items.Clear();
        }

        private void OnToggleTransfersClick(object sender, RoutedEventArgs e)
        {
            if (transfersAborted)
            {
                transfersAborted = false;
                transfersPaused = true;
                DownloadSlots = new AdjustableSemaphore(downloadSlotCount);
                UploadSlots = new AdjustableSemaphore(uploadSlotCount);
            }
            if (transfersPaused)
            {
                if (activeTransfers.Count == 0 && pendingTransfers.Count == 0 && downloadQueue.Count == 0 && uploadQueue.Count == 0)
                {
                    return;
                }
                if (activeTransfers.Count != 0)
                {
                    List<transferDetails> list_ = activeTransfers;
                    lock(list_)
                    {
                        foreach (transferDetails td in activeTransfers)
                        {
                            td.pause = false;
                            try
                            {
                                td.pauseSemaphore.Release();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                resumeEvent.Set();
                bool hasDownloads = false;
                bool hasUploads = false;
                List<transferDetails> pending_ = pendingTransfers;
                lock(pending_)
                {
                    foreach (transferDetails td in pendingTransfers)
                    {
                        if (td.tranType == transferDetails.transferType.DOWNLOAD)
                        {
                            hasDownloads = true;
                        }
                        if (td.tranType == transferDetails.transferType.UPLOAD)
                        {
                            hasUploads = true;
                        }
                    }
                }
                if (downloadQueue.Count > 0)
                {
                    if (hasDownloads)
                    {
                        if (downloadThread == null || downloadThread.IsAlive == false)
                        {
                            downloadThread = new Thread(() => { RunDownloadQueue(); });
                            downloadThread.SetApartmentState(ApartmentState.STA);
                            downloadThread.IsBackground = true;
                            downloadThread.Start();
                        }
                    }
                }
                if (uploadQueue.Count > 0)
                {
                    if (hasUploads)
                    {
                        if (uploadThread == null || uploadThread.IsAlive == false)
                        {
                            uploadThread = new Thread(() => { RunUploadQueue(); });
                            uploadThread.SetApartmentState(ApartmentState.STA);
                            uploadThread.IsBackground = true;
                            uploadThread.Start();
                        }
                    }
                }
                ShowPauseIcon();
            }
            else
            {
                if (activeTransfers.Count != 0)
                {
                    List<transferDetails> list_ = activeTransfers;
                    lock(list_)
                    {
                        foreach (transferDetails td in activeTransfers)
                        {
                            td.pause = true;
                        }
                    }
                }
                ShowPlayIcon();
            }
            transfersPaused = !transfersPaused;
            if (transfersPaused)
            {
                Logger.message("Transfers paused by user", ServiceEvent.Event, String.Empty);
                return;
            }
            Logger.message("Transfers resumed by user", ServiceEvent.Event, String.Empty);
        }

        private void ResumeOrPauseTransfers()
        {
            if (transfersPaused)
            {
                transfersAborted = false;
                resumeEvent.Set();
                ShowPlayIcon();

                if (activeTransfers.Count == 0 && pendingTransfers.Count == 0 && downloadQueue.Count == 0 && uploadQueue.Count == 0)
                {
                    return;
                }
                if (activeTransfers.Count != 0)
                {
                    List<transferDetails> list_ = activeTransfers;
                    lock(list_)
                    {
                        foreach (transferDetails td in activeTransfers)
                        {
                            td.pause = false;
                            try{
                            td.pauseSemaphore.Release();
                            }
                            catch
                            { 
                            }
                        }
                    }
                }
                if (downloadThread == null || downloadThread.IsAlive == false)
                {
                    downloadThread = new Thread(new ThreadStart(RunDownloadQueue));
                    downloadThread.SetApartmentState(ApartmentState.STA);
                    downloadThread.IsBackground = true;
                    downloadThread.Start();                    
                }
                if (uploadThread == null || uploadThread.IsAlive == false)
                {
                    uploadThread = new Thread(() => { RunUploadQueue(); });
                    uploadThread.SetApartmentState(ApartmentState.STA);
                    uploadThread.IsBackground = true;
                    uploadThread.Start();
                }
            }
            else
            {
                if (transfersAborted == false)
                {
                    if (activeTransfers.Count == 0 && pendingTransfers.Count == 0 && downloadQueue.Count == 0 && uploadQueue.Count == 0)
                    {
                        return;
                    }
                    ShowPlayIcon();
                    if (activeTransfers.Count != 0)
                    {
                        List<transferDetails> list_ = activeTransfers;
                        lock(list_)
                        {
                            foreach (transferDetails td in activeTransfers)
                            {
                                td.pause = true;
                            }
                        }
                    }
                    if (downloadThread == null || downloadThread.IsAlive == false)
                    {
                        downloadThread = new Thread(() => { RunDownloadQueue(); });
                        downloadThread.SetApartmentState(ApartmentState.STA);
                        downloadThread.IsBackground = true;
                        downloadThread.Start();
                    }
                    if (uploadThread == null || uploadThread.IsAlive == false)
                    {
                        uploadThread = new Thread(() => { RunUploadQueue(); });
                        uploadThread.SetApartmentState(ApartmentState.STA);
                        uploadThread.IsBackground = true;
                        uploadThread.Start();
                    }
                    ShowPauseIcon();
                }
                else
                {
                    if (pendingTransfers.Count != 0 || downloadQueue.Count != 0 || uploadQueue.Count != 0)
                    {
                        transfersPaused = false;
                        transfersAborted = false;
                        if (activeTransfers.Count != 0)
                        {
                            List<transferDetails> list_ = activeTransfers;
                            lock(list_)
                            {
                                foreach (transferDetails td in activeTransfers)
                                {
                                    td.pause = false;
                                    try
                                    {
                                        td.pauseSemaphore.Release();
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        if (downloadThread == null || downloadThread.IsAlive == false)
                        {
                            downloadThread = new Thread(() => { RunDownloadQueue(); });
                            downloadThread.SetApartmentState(ApartmentState.STA);
                            downloadThread.IsBackground = true;
                            downloadThread.Start();
                        }
                        if (uploadThread == null || uploadThread.IsAlive == false)
                        {
                            uploadThread = new Thread(() => { RunUploadQueue(); });
                            uploadThread.SetApartmentState(ApartmentState.STA);
                            uploadThread.IsBackground = true;
                            uploadThread.Start();
                        }
                        ShowPauseIcon();
                    }
                    return;
                }


            }
            transfersPaused = !transfersPaused;
        }

        private void OnAbortAllClick(object sender, RoutedEventArgs e)
        {
            if (activeTransfers.Count == 0 && pendingTransfers.Count == 0 && downloadQueue.Count == 0 && uploadQueue.Count == 0)
            {
                return;
            }
            //Abort all Aggregations
            if (activeTransfers.Count != 0)
            {
                List<transferDetails> list_ = activeTransfers;
                lock(list_)
                {
                    foreach (transferDetails td in activeTransfers)
                    {
                        td.aborted = true;
                        td.pause = false;
                        try{
                            td.pauseSemaphore.Release();
                        }
                        catch
                        { 
                        }
                    }
                }
            }
            transfersAborted = true;
            transfersPaused = false;
            ShowPlayIcon();
            Logger.message("Total Abort Transfers FIRED", ServiceEvent.Event, String.Empty);
        }

        private void ShowPauseIcon()
        {
            BitmapImage bit = new BitmapImage();
            bit.BeginInit();
            bit.UriSource = new Uri("pack://application:,,,/pausa.png");
            bit.EndInit();
            toggleImage.Source = bit;
            toggleTransfersButton.ToolTip = Translator.GetTrad("pause_transfers");
        }

        private void ShowPlayIcon()
        {
            BitmapImage bit = new BitmapImage();
            bit.BeginInit();
            bit.UriSource = new Uri("pack://application:,,,/play.png");
            bit.EndInit();
            toggleImage.Source = bit;
            toggleTransfersButton.ToolTip = "Continue Transfers";
        }
}
}
