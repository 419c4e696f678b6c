using Microsoft.Win32;
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using CommonLogic.AbstractClasses;
using CommonLogic.Components;
using System.Threading;
using System.Diagnostics;
using CommonLogic.Const;
using System.Collections.Generic;
using CommonLogic.Objects;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Media;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.IO;
using System.Collections.Concurrent;
using System.Windows.Interop;

namespace App.Reporting
{
    public sealed partial class MainWindow : Window
    {
        private bool refreshTransferList;
        public bool isEnterprise;
        public string username;
        public string password;
        public string startContainer;
        public string cloudEngine;
        private CloudClass currentCloud;

        private List<CloudClass> cloudInstances = new List<CloudClass>();

        private string currentPath = string.Empty;
        public bool shutdownOnClose = true;
        public string translationPath = string.Empty;
        private bool isLoadingContainers;

        private int maxDownloads = 2;
        private int maxUploads = 2;

        static ConcurrentQueue<transferDetails> downloadQueue = new ConcurrentQueue<transferDetails>();
        static ConcurrentQueue<transferDetails> uploadQueue = new ConcurrentQueue<transferDetails>();

        public AdjustableSemaphore downloadSemaphore;
        public AdjustableSemaphore uploadSemaphore;

        private Thread downloadThread;
        private Thread uploadThread;
        private Thread downloadQueueThread;
        private Thread uploadQueueThread;
        private Thread monitorThread;

        public List<int> activeThreadIds = new List<int>();

        public List<transferDetails> activeTransfers = new List<transferDetails>();
        private List<transferDetails> pendingTransfers = new List<transferDetails>();
        public List<transferDetails> transfers = new List<transferDetails>();

        private AutoResetEvent resumeEvent = new AutoResetEvent(false);

        private static MainWindow instance;
        private bool isConnecting;
        public int windowTop;
        public int windowLeft;
        public string dataFolder = string.Empty;
        private bool isQueueing;
        private bool isListingFiles;

        private bool isPaused;
        private bool isStopped;

        private Thickness overlayMargin = new Thickness();

        public int deleteErrors;
        private bool containersLoaded = true;

        private int blurRadius = 15; // Size of the blur effect.
        private int blurDuration = 150; // Duration of the blur animation in milliseconds.

        private static AbortableBackgroundWorker containerWorker = new AbortableBackgroundWorker();
        private static AbortableBackgroundWorker fileListWorker = new AbortableBackgroundWorker();
        private List<string> containerNames = new List<string>();

        public string DeleteLabel { get; set; }
        public string DownloadLabel { get; set; }
        public string DeleteStatusLabel { get; set; }
        public string UploadInProgressLabel { get; set; }
        public string DownloadInProgressLabel { get; set; }
        public string LocalStatusLabel { get; set; }

        public MainWindow(string argument, bool enterprise = false, string dataPath = "")
        {

            if (dataPath == string.Empty)
            {
                this.dataFolder = FolderManager.ProgramDataMainPath;
            }
            else
            {
                this.dataFolder = dataPath;
            }
            InitializeComponent();

            if (enterprise)
            {
                this.isEnterprise = true;
                this.enterpriseMenuItem.Visibility = Visibility.Visible;
                this.networkMenuItem.Visibility = Visibility.Visible;
                this.enterpriseOptionsMenuItem.Visibility = Visibility.Visible;

                this.mainWindow.Icon = new BitmapImage(new Uri("pack://application:,,,/img/small/ico_75.png"));

                Logger.message("Application in enterprise mode started", ServiceEvent.FILE_READY_TO_SEND, String.Empty);

            }
            else
            {
                this.mainWindow.Icon = new BitmapImage(new Uri("pack://application:,,,/img/small/ico_64.png"));

                Logger.message("Application in personal mode started", ServiceEvent.FILE_READY_TO_SEND, string.Empty);
            }
            this.ApplyTranslation();
            this.DisableControls();
            instance = this;
        }

        private void ApplyTranslation()
        {

            this.configMenu.Header = Translator.GetTrad("conf");
            this.newAccountMenuItem.Header = "   " + Translator.GetTrad("new");
            this.changeAccountMenuItem.Header = "   " + Translator.GetTrad("cha");
            this.logoutMenuItem.Header = "   " + Translator.GetTrad("log"); //log out

            this.accountTitle.Text = Translator.GetTrad("cloud_account");
            this.containerColumn.Header = this.Capitalize(Translator.GetTrad("account"));
            this.fileNameColumn.Header = Translator.GetTrad("storage");
            this.fileSizeColumn.Header = Translator.GetTrad("used_space");
            this.fileInfoColumn.Header = Translator.GetTrad("percent");

            this.refreshButton.ToolTip = Translator.GetTrad("refresh_btn"); //refresh space
            this.upButton.ToolTip = Translator.GetTrad("new_folder");
            this.newFolderButton.ToolTip = Translator.GetTrad("insert_name_folder");
            this.deleteButton.ToolTip = Translator.GetTrad("delete"); //remove btn
            this.downloadButton.ToolTip = Translator.GetTrad("download"); //download btn
            this.uploadButton.ToolTip = Translator.GetTrad("upload");

            this.transferNameColumn.Header = Translator.GetTrad("local_filename");
            this.transferSizeColumn.Header = Translator.GetTrad("local_filesize");
            this.transferStatusColumn.Header = Translator.GetTrad("local_status");
            this.transferProgressColumn.Header = string.Empty;
            this.transferRemoteColumn.Header = this.Capitalize(Translator.GetTrad("remote_filename"));
            this.transferRemoteStatusColumn.Header = Translator.GetTrad("remote_status");

            this.completedNameColumn.Header = Translator.GetTrad("local_filename");
            this.completedSizeColumn.Header = Translator.GetTrad("local_filesize");
            this.completedStatusColumn.Header = Translator.GetTrad("local_status");
            this.completedRemoteStatusColumn.Header = Translator.GetTrad("remote_status");

            this.failedNameColumn.Header = Translator.GetTrad("local_filename");
            this.failedSizeColumn.Header = Translator.GetTrad("local_filesize");
            this.failedStatusColumn.Header = Translator.GetTrad("local_status");
            this.failedRemoteStatusColumn.Header = Translator.GetTrad("remote_status");

            this.stopLoadingButton.Content = Translator.GetTrad("stop_btn");
            this.overlayLabel.Content = Translator.GetTrad("loading_list") + "...";

            //transfer status
            this.DeleteLabel = Translator.GetTrad("delete");
            this.DownloadLabel = Translator.GetTrad("download");
            this.DeleteStatusLabel = Translator.GetTrad("delete");

            this.UploadInProgressLabel = Translator.GetTrad("upload_in_progress");
            this.DownloadInProgressLabel = Translator.GetTrad("download_in_progress");
            this.LocalStatusLabel = Translator.GetTrad("local_status");

            this.uploadLimitLabel.Content = Translator.GetTrad("simultaneous_downloads") + ": ";
            this.downloadLimitLabel.Content = Translator.GetTrad("simultaneous_upload") + ": ";

            Binding completedBinding = new Binding();
            completedBinding.ElementName = "dataGridUploadCompleted";
            completedBinding.Path = new PropertyPath("Items.Count");
            completedBinding.StringFormat = this.Capitalize(Translator.GetTrad("remote_filename")) + ": " + "{0}";
            this.completedCountText.SetBinding(TextBlock.TextProperty, completedBinding);

            Binding transferBinding = new Binding();
            transferBinding.ElementName = "dataGridDownloadCompleted";
            transferBinding.Path = new PropertyPath("Items.Count");
            transferBinding.StringFormat = Translator.GetTrad("download") + ": " + "{0}";
            this.transferCountText.SetBinding(TextBlock.TextProperty, transferBinding);

            Binding failedBinding = new Binding();
            failedBinding.ElementName = "dataGridLocalFileCompleted";
            failedBinding.Path = new PropertyPath("Items.Count");
            failedBinding.StringFormat = this.Capitalize(Translator.GetTrad("synchronized")) + ": " + "{0}";
            this.failedCountText.SetBinding(TextBlock.TextProperty, failedBinding);


            this.listingLabel.Content = Translator.GetTrad("total_transfer") + "...";
            this.queueingLabel.Content = Translator.GetTrad("total_transfer") + "...";

            this.networkMenuItem.Header = "   " + Translator.GetTrad("net_conf");
            this.stopAllButton.ToolTip = "pause/play";

            Logger.message("Ui translation successfully loaded", ServiceEvent.FILE_READY_TO_SEND, String.Empty);

        }

        //metodo per mettere a maiuscolo la prima lettera
        private string Capitalize(string text)
        {
            if (String.IsNullOrEmpty(text))
                return string.Empty;
            char[] letters = text.ToCharArray();
            letters[0] = Char.ToUpper(letters[0]);
            return new string(letters);
        }

        private void HelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Logger.message("Asking for help to the developer", ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            ExternalApp.OpenLink("http://cloud-manager.example/add-your-cloud/");
        }

        private void EnglishMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("en-US", this.translationPath);
            this.ApplyTranslation();
        }

        private void ItalianMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("it-IT", this.translationPath);
            this.ApplyTranslation();
        }

        private void FrenchMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("fr-FR", this.translationPath);
            this.ApplyTranslation();
        }

        private void GermanMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("de-DE", this.translationPath);
            this.ApplyTranslation();
        }

        private void RussianMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("ru-RU", this.translationPath);
            this.ApplyTranslation();
        }

        private void RomanianMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters("ro-RO", this.translationPath);
            this.ApplyTranslation();
        }

        private void Language1MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters(StringTable.afot(1499651994), this.translationPath);
            this.ApplyTranslation();
        }

        private void Language2MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters(StringTable.afot(1499651972), this.translationPath);
            this.ApplyTranslation();
        }

        private void Language5MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters(StringTable.afot(1499652077), this.translationPath);
            this.ApplyTranslation();
        }

        private void Language6MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters(StringTable.afot(1499652062), this.translationPath);
            this.ApplyTranslation();
        }

        private void Language8MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters(StringTable.afot(1499651903), this.translationPath);
            this.ApplyTranslation();
        }

        private void Language12MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters(StringTable.afot(1499651961), this.translationPath);
            this.ApplyTranslation();
        }

        private void Language13MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Translator.setParameters(StringTable.afot(1499651944), this.translationPath);
            this.ApplyTranslation();
        }

        //faccio partire l'applicazione
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.mainWindow.Focus();
            this.overlayProgress.IsIndeterminate = false;


            this.downloadSemaphore = new AdjustableSemaphore(this.maxDownloads);
            this.uploadSemaphore = new AdjustableSemaphore(this.maxUploads);


            if (this.username == null)
            {
                AccountListWindow accounts = new AccountListWindow(this.dataFolder, this.isEnterprise);
                accounts.Owner = this;
                accounts.ShowDialog();
                LoginClass login = accounts.GetSelectedAccount();
                if (login == null)
                {
                    return;
                }
                this.username = login.username;
                this.password = login.password;
                this.DisableControls();

                this.overlayMargin.Left = this.mainGrid.ActualWidth / 2 - 125;
                this.overlayMargin.Top = this.mainGrid.ActualHeight / 2 - 50;

                this.overlayPanel.Margin = this.overlayMargin;

                //faccio partire la barra di progresso centrale
                this.ShowOverlay();
                this.isConnecting = true;
                this.containersLoaded = true;

                this.cloudEngine = login.cloudEngine;
                this.LoadCloudPlugin(this.cloudEngine, false);

            }
            else
            {
                this.DisableControls();

                this.overlayMargin.Left = this.mainGrid.ActualWidth / 2 - 125;
                this.overlayMargin.Top = this.mainGrid.ActualHeight / 2 - 50;

                this.overlayPanel.Margin = this.overlayMargin;

                //faccio partire la barra di progresso centrale
                this.ShowOverlay();
                this.isConnecting = true;
                this.containersLoaded = true;

                if (this.startContainer != null)
                {
                    this.LoadCloudPlugin(this.cloudEngine, true);
                }
                else
                {
                    this.LoadCloudPlugin(this.cloudEngine, false);
                }
            }

            this.windowLeft = Convert.ToInt32(Application.Current.MainWindow.Left);
            this.windowTop = Convert.ToInt32(Application.Current.MainWindow.Top);

        }

        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            this.windowLeft = Convert.ToInt32(Application.Current.MainWindow.Left);
            this.windowTop = Convert.ToInt32(Application.Current.MainWindow.Top);
        }

        private void LogoutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Logger.message(StringTable.afot(1499651925), ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            AccountListWindow accounts = new AccountListWindow(this.dataFolder, this.isEnterprise);
            accounts.Owner = this;
            accounts.ShowDialog();
            LoginClass login = accounts.GetSelectedAccount();
            if (login == null)
            {
                return;
            }
            this.username = login.username;
            this.password = login.password;

            this.overlayMargin.Left = this.mainGrid.ActualWidth / 2 - 125;
            this.overlayMargin.Top = this.mainGrid.ActualHeight / 2 - 50;
            this.overlayPanel.Margin = this.overlayMargin;

            this.ShowOverlay();
            this.isConnecting = true;
            this.containersLoaded = true;
            this.LoadCloudPlugin(login.cloudEngine, false);
        }


        //metodo per caricare il plugin
        private void LoadCloudPlugin(string engine, bool selectContainer)
        {
            Logger.message("Loading cloud plugin", ServiceEvent.FILE_READY_TO_SEND, String.Empty);

            bool found = false;

            foreach (CloudClass cloud in cloudInstances)
            {
                if (cloud.checkLoginData(engine.ToLower(), username, password))
                {
                    found = true;
                    currentCloud = cloud;
                    break;
                }
            }
            if (!found)
            {
                switch (engine.ToLower())
                {
                    case "symform":
                        CloudClass service = new CloudStorageService(this);
                        cloudInstances.Add(service);
                        currentCloud = service;
                        break;
                    case "dropbox":
                        break;
                    default:
                        this.HideOverlay();
                        return;
                }
            }
            try
            {
                if (!found)
                {
                    currentCloud.setLoginParameters(username, password);
                }
                currentCloud.connect();

                this.currentPath = string.Empty;
                this.pathLabel.Content = currentCloud.getRemotePath(this.currentPath);
                this.LoadContainers(true);

                this.fileList.Items.Clear();

            }
            catch (Exception ex)
            {
                this.statusLabel.Content = Translator.GetTrad("login_error") + ": " + ex.Message;
                this.isConnecting = false;
                this.containerList.Items.Clear();
                this.fileList.Items.Clear();
                this.HideOverlay();
                this.DisableControls();
                Logger.alert(
                    "Error during loading plugin. Stacktrace: " + ex.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);


                return;
            }

            if ((selectContainer) && (currentCloud.containerExists(this.startContainer)))
            {
                containerList.SelectedValue = this.startContainer;
                this.LoadFileList(containerList.SelectedValue.ToString(), string.Empty);
            }
            this.statusLabel.Content = Translator.GetTrad("ready");
        }

        //nascondo l'overlay
        private void HideOverlay()
        {
            this.EnableControls();
            this.overlayProgress.IsIndeterminate = false;
            double from = this.blurRadius;
            double to = 0;
            DoubleAnimation animation = new DoubleAnimation(from, to, new TimeSpan(0, 0, 0, 0, this.blurDuration));
            this.contentBlur.BeginAnimation(BlurEffect.RadiusProperty, animation);

            this.overlayCanvas.Visibility = Visibility.Hidden;
        }

        private void EnableControls()
        {
            this.addContainerButton.IsEnabled = true;
            this.accountTitle.IsEnabled = true;
            this.upButton.IsEnabled = true;
            this.containerList.IsEnabled = true;
            this.fileList.IsEnabled = true;
            this.refreshButton.IsEnabled = true;
            this.newFolderButton.IsEnabled = true;
            this.deleteButton.IsEnabled = true;
            this.downloadButton.IsEnabled = true;
            this.uploadButton.IsEnabled = true;
        }

        private void DisableControls()
        {
            this.addContainerButton.IsEnabled = false;
            this.accountTitle.IsEnabled = false;
            this.upButton.IsEnabled = false;
            this.containerList.IsEnabled = false;
            this.fileList.IsEnabled = false;
            this.refreshButton.IsEnabled = false;
            this.newFolderButton.IsEnabled = false;
            this.deleteButton.IsEnabled = false;
            this.downloadButton.IsEnabled = false;
            this.uploadButton.IsEnabled = false;
        }


        //visualizzo overlay
        private void ShowOverlay()
        {
            this.DisableControls();
            this.overlayProgress.IsIndeterminate = true;
            double from = 0;
            double to = this.blurRadius;
            DoubleAnimation animation = new DoubleAnimation(from, to, new TimeSpan(0, 0, 0, 0, this.blurDuration));
            this.contentBlur.BeginAnimation(BlurEffect.RadiusProperty, animation);

            this.overlayCanvas.Visibility = Visibility.Visible;

        }


        private void LoadContainers(bool inBackground)
        {
            this.isLoadingContainers = true;
            if (inBackground)
            {
                containerWorker.WorkerSupportsCancellation = true;
                containerWorker.DoWork += (sender, args) =>
                {
                    this.containerNames.Clear();
                    try
                    {
                        foreach (string name in this.currentCloud.getContainers())
                        {
                            this.containerNames.Add(name);
                        }
                    }
                    catch (Exception)
                    {
                        this.containersLoaded = false;
                    }
                };

                //aggiorno la lista dopo elaborazione container
                containerWorker.RunWorkerCompleted += (sender, args) =>
                {
                    containerList.Items.Clear();
                    foreach (string name in this.containerNames)
                    {
                        containerList.Items.Add(name);
                    }

                    this.isLoadingContainers = false;
                    this.HideOverlay();
                    if (!this.containersLoaded && this.isConnecting == true)
                    {
                        this.statusLabel.Content = Translator.GetTrad("login_error");
                    }

                    this.isConnecting = false;

                };

                containerWorker.RunWorkerAsync();
            }
            else
            {
                containerList.Items.Clear();
                foreach (string name in this.currentCloud.getContainers())
                {
                    containerList.Items.Add(name);
                }
                this.isLoadingContainers = false;
            }

        }

        private void ContainerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!this.isLoadingContainers && this.containerList.SelectedValue != null)
            {
                this.currentPath = string.Empty;
                this.LoadFileList(containerList.SelectedValue.ToString(), string.Empty);
                this.pathLabel.Content = this.currentCloud.getRemotePath(this.currentPath);
            }
        }


        //apro la cartella (doppio click su file)
        private void FileItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            FileDetails details = (((ListViewItem)sender).Content as FileDetails);
            if (details.size == null)
            {
                this.LoadFileList(containerList.SelectedValue.ToString(), details.fileName);
            }
        }

        private void TransferItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
        }

        private void LoadFileList(string container, string folder)
        {
            string path = string.Empty;
            if (this.currentPath.Length == 0)
            {
                path = folder;
            }
            else
            {
                path = this.currentPath + '/' + folder;
            }
            this.currentPath = path;

            if (this.currentPath.EndsWith("/"))
            {
                this.currentPath = this.currentPath.Substring(0, this.currentPath.Length - 1);
            }

            this.pathLabel.Content = this.currentCloud.getRemotePath(this.currentPath);

            if (this.isListingFiles)
            {
                fileListWorker.Abort();
            }

            fileListWorker = new AbortableBackgroundWorker();
            fileListWorker.WorkerSupportsCancellation = true;
            fileListWorker.DoWork += (sender, args) =>
            {
                //aggiorno la lista nel thread
                this.fileList.Dispatcher.Invoke(new Action(() =>
                {
                    this.fileList.Items.Clear();
                }));
                try
                {
                    foreach (FileDetails k in this.currentCloud.getFileList((string)args.Argument, false, true))
                    {
                        if (k.size != null && k.size.Length > 0)
                        {
                            string extension = string.Empty;
                            try
                            {
                                extension = k.fileName.Substring(k.fileName.LastIndexOf('.'));
                            }
                            catch (Exception)
                            {
                                extension = "non_file";
                            }
                            try
                            {
                                if (k.loadFlag)
                                {
                                    var hbitmap = iconHelper.IconFromExtensionShell(extension, iconHelper.SystemIconSize.Large);
                                    ImageSource ImageIcon = IconUtilities.ToImageSource(hbitmap);
                                    ImageIcon = ImageIcon.Clone();
                                    ImageIcon.Freeze();
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        k.flag = ImageIcon;
                                    }));
                                }
                            }
                            catch
                            {
                            }

                        }
                        else
                        {
                            //caricamento directory
                            try
                            {
                                if (k.loadFlag)
                                {
                                    var hbitmap2 = iconHelper.GetDefaultFolderIcon(iconHelper.SystemIconSize.Large);
                                    ImageSource ImageIcon2 = IconUtilities.ToImageSource(hbitmap2);
                                    ImageIcon2.Freeze();
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        k.flag = ImageIcon2;
                                    }));
                                }
                            }
                            catch
                            {

                            }
                        }
                        //aggiorno la lista nel thread
                        this.fileList.Dispatcher.Invoke(new Action(() =>
                        {
                            this.fileList.Items.Add(k);
                        }));



                    }
                }
                catch (Exception ex)
                {
                    this.statusLabel.Dispatcher.Invoke(new Action(() =>
                    {
                        this.statusLabel.Content = ex.Message;
                    }));
                    Logger.error("cannot update ui during listener of file list loading. stacktrace: " + ex.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);
                }
                Logger.message("Thread for loading of file list terminated", ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            };


            fileListWorker.RunWorkerCompleted += this.FileListWorker_Completed;
            fileListWorker.RunWorkerAsync(container + '/' + this.currentPath);
            this.isListingFiles = true;

            this.listingPanel.Visibility = Visibility.Visible;
            this.listingProgress.IsIndeterminate = true;
        }

        private void FileListWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            bool completed = true;
            try
            {
                object result = e.Result; //controllo che il thread sia stato killato

            }
            catch
            {
                completed = false;
            }


            if (completed)
            {
                this.isListingFiles = false;

                this.listingPanel.Visibility = Visibility.Collapsed;
                this.listingProgress.IsIndeterminate = false;
            }
        }

        private void AddContainerButton_Click(object sender, RoutedEventArgs e)
        {
            //chiedo nome container
            TextInputDialog dialog = new TextInputDialog(Translator.GetTrad("new_container_name"), Translator.GetTrad("insert_name_container"), this.isEnterprise);
            dialog.Owner = this;
            dialog.ShowDialog();

            if (dialog.GetEnteredValue().Length > 0)
            {
                try
                {
                    if (this.currentCloud.addContainer(dialog.GetEnteredValue()))
                    {
                        this.LoadContainers(false);
                    }
                    else
                    {
                        MessageBox.Show(Translator.GetTrad("error_container_creation"));
                        Logger.error("unknown error during container creation", ServiceEvent.FILE_READY_TO_SEND, String.Empty);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    Logger.error("Error during container creation. Stacktrace: " + ex.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);
                }
            }
        }

        private void DeleteContainerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (containerList.SelectedValue == null)
            {
                return;
            }
            this.DeleteContainer(containerList.SelectedValue.ToString());
        }

        public void DeleteContainer(string container)
        {
            if (container.Length > 0)
            {

                MessageBoxResult answer = MessageBox.Show(Translator.GetTrad("delete_confirm_message"), Translator.GetTrad("warning"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (answer == MessageBoxResult.No)
                {
                    return;
                }
                if (this.currentCloud.deleteContainer(container))
                {
                    this.LoadContainers(false);
                    fileList.Items.Clear();
                }
                else
                {
                    Logger.error("Delete error. Unknow cause", ServiceEvent.FILE_READY_TO_SEND, String.Empty);
                    MessageBox.Show(Translator.GetTrad("delete_fail"));
                }
            }
        }

        private void ContainerList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete && containerList.SelectedValue != null)
            {
                this.DeleteContainer(containerList.SelectedValue.ToString());
            }
        }

        private void UpButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.message(StringTable.afot(1499650130), ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            if (this.currentPath.Length > 0)
            {
                int index = this.currentPath.LastIndexOf('/');
                if (index != -1)
                {
                    string parent = this.currentPath.Substring(0, index);
                    this.currentPath = string.Empty;
                    this.LoadFileList(containerList.SelectedValue.ToString(), parent);
                    return;
                }
                this.currentPath = string.Empty;
                this.LoadFileList(containerList.SelectedValue.ToString(), string.Empty);
                return;
            }
            this.LoadFileList(containerList.SelectedValue.ToString(), this.currentPath);
        }

        private void NewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (containerList.SelectedValue == null)
            {
                return;
            }
            //chiedo nome cartella
            TextInputDialog dialog = new TextInputDialog(Translator.GetTrad("new_folder_name"), Translator.GetTrad("insert_name_folder"), this.isEnterprise);
            dialog.Owner = this;
            dialog.ShowDialog();

            if (dialog.GetEnteredValue().Length == 0)
            {
                return;
            }
            string parentPath = this.currentPath;

            if (parentPath.Length > 0)
            {
                parentPath += '/';
            }

            try
            {
                if (this.currentCloud.addFolder(parentPath + dialog.GetEnteredValue()))
                {
                    this.LoadFileList(containerList.SelectedValue.ToString(), string.Empty);
                }
                else
                {
                    MessageBox.Show(Translator.GetTrad("error_folder_creation"));
                }
            }
            catch (Exception ex)
            {
                Logger.error("Error during folder creation. Stacktrace: " + ex.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);
                MessageBox.Show(ex.Message);
            }
            Logger.message("New destination cloud folder created", ServiceEvent.FILE_READY_TO_SEND, String.Empty);
        }

        //elimino file
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            this.DeleteSelectedFiles();

        }
        private void DeleteSelectedFiles()
        {
            var selected = this.fileList.SelectedItems;
            if (selected == null || selected.Count == 0)
            {
                return;
            }

            string[] message = new string[5] { Translator.GetTrad("confirm_message_one"), "\r\n", Translator.GetTrad("confirm_message_two"), ": ", selected.Count.ToString() };
            MessageBoxResult answer = MessageBox.Show(string.Concat(message), Translator.GetTrad("confirm_message_delete"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer == MessageBoxResult.No)
            {
                return;
            }

            if (this.isListingFiles)
            {
                fileListWorker.Abort();
            }
            this.isListingFiles = false;

            this.listingPanel.Visibility = Visibility.Collapsed;
            this.listingProgress.IsIndeterminate = false;

            //calcolo il margine
            this.overlayMargin.Left = this.mainGrid.ActualWidth / 2 - 125;
            this.overlayMargin.Top = this.mainGrid.ActualHeight / 2 - 50;

            this.overlayPanel.Margin = this.overlayMargin;
            //disabilito il bottone
            this.stopLoadingButton.IsEnabled = false;


            this.overlayLabel.Content = Translator.GetTrad("deleting") + "...";

            //faccio partire la barra di progresso centrale
            this.ShowOverlay();

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += this.DeleteWorker_DoWork;

            worker.RunWorkerCompleted += (sender, args) =>
            {
                if (this.deleteErrors > 0)
                {
                    Logger.alert("ERROR in " + deleteErrors.ToString(), ServiceEvent.FILE_READY_TO_SEND, String.Empty);
                    MessageBox.Show(Translator.GetTrad("error_deleting_file") + ": " + deleteErrors.ToString(), Translator.GetTrad("error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    //aggiorno la lista
                    this.LoadFileList(containerList.SelectedValue.ToString(), string.Empty);
                }

                this.HideOverlay();
                this.overlayLabel.Content = Translator.GetTrad("loading_list") + "...";

                this.stopLoadingButton.IsEnabled = true;
            };
            this.deleteErrors = 0;
            worker.RunWorkerAsync(selected);
        }

        private void DeleteWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            IList items = (IList)e.Argument;

            string path;
            foreach (FileDetails details in items)
            {
                bool isFolder;
                if (details.size != null)
                {
                    isFolder = false;
                }
                else
                {
                    isFolder = true;
                }

                path = string.Empty;
                if (this.currentPath.Length > 0)
                {
                    path = this.currentPath + '/' + details.fileName;
                }
                else
                {
                    path = details.fileName;
                }

                //elimino il file/directory
                if (!this.currentCloud.delete(path, isFolder))
                {
                    this.deleteErrors++;
                }
            }
        }


        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            object selectedItem = new object();
            bool hasSelection = false;

            if (containerList.SelectedValue != null)
            {

                this.LoadFileList(containerList.SelectedValue.ToString(), string.Empty);
                selectedItem = containerList.SelectedItem;
                hasSelection = true;
            }

            this.LoadContainers(false);
            if (hasSelection)
            {
                this.isLoadingContainers = true;
                containerList.SelectedItem = selectedItem;
                this.isLoadingContainers = false;
            }
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            this.DownloadSelectedFiles();
        }

        private void DownloadMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (this.isQueueing)
            {
                Logger.alert("retry transfer already running", ServiceEvent.FILE_READY_TO_SEND, String.Empty);
                MessageBox.Show(Translator.GetTrad("warning_retry_already_running"), Translator.GetTrad("warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            this.DownloadSelectedFiles();
        }

        private void DownloadSelectedFiles()
        {
            var selected = this.fileList.SelectedItems;
            if (selected == null || selected.Count == 0)
            {
                return;
            }

            string targetFolder = string.Empty;

            Feedback.sendFeedback("Upload file", "User select local file to upload", "zip");
            Logger.message("Creating local archive", ServiceEvent.FILE_READY_TO_SEND, String.Empty);

            //copio in lista
            List<FileDetails> files = new List<FileDetails>();
            try
            {
                foreach (FileDetails details in selected)
                {
                    files.Add(details);
                }
            }
            catch
            {
            }

            try
            {
                FolderPicker picker = new FolderPicker();

                picker.SetFolderMode(true);
                FolderDialogResult result = picker.ShowPicker();

                if (result != FolderDialogResult.RESULT_OK)
                {
                    return;
                }
                targetFolder = picker.GetSelectedPath();
            }
            catch (Exception)
            {
                Logger.alert("could not open new modern save dialog", ServiceEvent.FILE_READY_TO_SEND, String.Empty);
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.Description = "chose_folder";
                dialog.ShowDialog();

                if (dialog.SelectedPath == string.Empty)
                {
                    return;
                }
                targetFolder = dialog.SelectedPath;
            }

            this.queueingPanel.Visibility = Visibility.Visible;
            this.queueingProgress.IsIndeterminate = true;

            this.downloadButton.IsEnabled = false;
            this.uploadButton.IsEnabled = false;

            this.isQueueing = true;
            this.downloadImage.Opacity = 0.5;
            this.uploadImage.Opacity = 0.5;


            //faccio partire seconda barra di progresso
            this.downloadQueueThread = new System.Threading.Thread(() =>
            {
                foreach (FileDetails file in files)
                {
                    if (!this.isQueueing)
                    {
                        break;
                    }

                    try
                    {
                        this.QueueDownload(file, targetFolder);
                    }
                    catch (Exception ex)
                    {
                        this.statusLabel.Dispatcher.Invoke(new Action(() =>
                        {
                            this.statusLabel.Content = ex.Message;
                        }));
                    }
                }

                this.downloadButton.Dispatcher.Invoke(new Action(() =>
                {
                    this.downloadImage.Opacity = 1;
                    this.uploadImage.Opacity = 1;
                    this.isQueueing = false;
                    this.downloadButton.IsEnabled = true;
                    this.uploadButton.IsEnabled = true;
                    this.queueingPanel.Visibility = Visibility.Collapsed;
                    this.queueingProgress.IsIndeterminate = false;
                }));
            });
            this.downloadQueueThread.SetApartmentState(ApartmentState.STA);
            this.downloadQueueThread.IsBackground = true;
            this.downloadQueueThread.Start();

        }

        private void QueueDownload(FileDetails file, string targetFolder)
        {
            if (!this.isQueueing)
            {
                return;
            }

            if (file.fullPath == string.Empty)
            {
                //download singolo file
                try
                {
                    file = this.currentCloud.getFileInfo(this.containerList.SelectedValue.ToString() + "/" + file.fileName + "/");
                }
                catch (Exception)
                {
                    //download della cartella
                    try
                    {
                        string folderPath = string.Empty;
                        if (this.currentPath == string.Empty)
                        {
                            folderPath = this.containerList.SelectedValue.ToString() + "/" + file.fileName + "/";
                        }
                        else
                        {
                            folderPath = this.containerList.SelectedValue.ToString() + "/" + this.currentPath + "/" + file.fileName + "/";
                        }

                        foreach (FileDetails child in this.currentCloud.getFileList(folderPath, true, false))
                        {
                            this.QueueDownload(child, targetFolder + "\\" + file.fileName);
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Translator.GetTrad("error"), MessageBoxButton.OK, MessageBoxImage.Information);
                        if (containerList.SelectedValue == null)
                        {
                            return;
                        }
                        this.LoadFileList(containerList.SelectedValue.ToString(), string.Empty);
                    }
                }
            }

            //directory: scarico gli elementi in ricorsione
            if (file.size == null || file.fileName.EndsWith("/"))
            {
                foreach (FileDetails child in this.currentCloud.getFileList(file.fullPath, true, false))
                {
                    this.QueueDownload(child, targetFolder + "\\" + file.fileName);
                }
                return;
            }

            //download del singolo file
            string remotePath = file.fullPath;

            bool alreadyQueued = false;
            try
            {
                foreach (transferDetails existing in this.dataGridDownloadCompleted.Items)
                {
                    if (existing.remotePath == remotePath)
                    {
                        if ((existing.status == transferDetails.currentStatus.downloading) || (existing.status == transferDetails.currentStatus.wait))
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
            transferDetails transfer = new transferDetails();
            transfer.details = file;
            transfer.type = this.currentCloud.getCloudServiceName();
            transfer.cloudIstance = this.currentCloud;
            transfer.fileName = file.fileName;
            transfer.remotePath = remotePath;
            transfer.localPath = this.currentCloud.generateLocalPath(remotePath, targetFolder, file.fileName);
            transfer.status = transferDetails.currentStatus.wait;
            transfer.statusText = Translator.GetTrad("download");
            transfer.byteTotal = file.size;
            transfer.timeStart = DateTime.Now;
            transfer.fileLenght = file.fileSize;
            transfer.tranType = transferDetails.transferType.download;
            transfer.AbsolutePath = '/' + this.currentCloud.getAccount() + '/' + transfer.remotePath.Replace('\\', '/');

            this.dataGridDownloadCompleted.Dispatcher.Invoke(new Action(() =>
            {
                this.dataGridDownloadCompleted.Items.Add(transfer);
            }));

            lock (downloadQueue)
            {
                downloadQueue.Enqueue(transfer);
            }
            if (!this.isStopped)
            {
                if (downloadThread == null || !downloadThread.IsAlive)
                {
                    this.downloadThread = new Thread(() =>
                    {
                        ProcessDownloads();
                    });
                    downloadThread.SetApartmentState(ApartmentState.STA);
                    downloadThread.IsBackground = true;
                    if (!this.isPaused)
                    {
                        this.pauseImage.Dispatcher.Invoke(new Action(() =>
                        {
                            this.ShowPlayImage();
                        }));
                    }
                    downloadThread.Start();
                }
            }
        }


        private void QueueUpload(string localPath, string remoteFolder)
        {
            System.IO.FileAttributes attributes = File.GetAttributes(localPath);
            if ((attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
            {
                //ricorsione files
                foreach (string filePath in System.IO.Directory.EnumerateFiles(localPath, "*", System.IO.SearchOption.TopDirectoryOnly))
                {
                    if (remoteFolder.EndsWith("/"))
                    {
                        QueueUpload(filePath, remoteFolder + localPath.Substring(localPath.LastIndexOf('\\') + 1));
                    }
                    else
                    {
                        QueueUpload(filePath, remoteFolder + '/' + localPath.Substring(localPath.LastIndexOf('\\') + 1));
                    }
                }

                //ricorsione directory
                IEnumerable<string> directories = System.IO.Directory.EnumerateDirectories(localPath);
                foreach (string directory in directories)
                {
                    if (remoteFolder.EndsWith("/"))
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
            transferDetails transfer = new transferDetails();

            FileDetails details = new FileDetails();
            details.loadFlag = false;
            if (!details.getLocalFileInfo(localPath))
            {
                return;
            }

            string remotePath;
            remotePath = string.Empty;
            if (remoteFolder.EndsWith("/"))
            {
                remotePath = remoteFolder + details.fileName;
            }
            else
            {
                remotePath = remoteFolder + '/' + details.fileName;
            }


            bool alreadyQueued = false;
            try
            {
                foreach (transferDetails existing in this.dataGridDownloadCompleted.Items)
                {
                    if (existing.remotePath == remotePath)
                    {
                        if ((existing.status == transferDetails.currentStatus.uploading) || (existing.status == transferDetails.currentStatus.wait))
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
            transfer.details = details;
            transfer.type = this.currentCloud.getCloudServiceName();
            transfer.cloudIstance = this.currentCloud;
            transfer.fileName = details.fileName;
            transfer.remotePath = remotePath;
            transfer.localPath = localPath;


            transfer.status = transferDetails.currentStatus.wait;
            transfer.statusText = Translator.GetTrad("download");
            transfer.byteTotal = details.size;
            transfer.timeStart = System.DateTime.Now;
            transfer.fileLenght = details.fileSize;
            transfer.tranType = transferDetails.transferType.upload;



            transfer.AbsolutePath = '/' + this.currentCloud.getAccount() + '/' + transfer.remotePath.Replace('\\', '/');
            transfer.container = remoteFolder.Substring(0, remoteFolder.IndexOf('/'));

            this.dataGridDownloadCompleted.Dispatcher.Invoke(new Action(() =>
            {
                this.dataGridDownloadCompleted.Items.Add(transfer);
            }));
            uploadQueue.Enqueue(transfer);
            if (!this.isStopped)
            {
                if (uploadThread == null || !uploadThread.IsAlive)
                {

                    this.uploadThread = new Thread(() =>
                    {
                        ProcessUploads();
                    });
                    uploadThread.SetApartmentState(ApartmentState.STA);
                    uploadThread.IsBackground = true;
                    if (!this.isPaused)
                    {
                        this.pauseImage.Dispatcher.Invoke(new Action(() =>
                        {
                            this.ShowPlayImage();
                        }));
                    }
                    uploadThread.Start();
                }
            }
        }


        //ricevo un nuovo task da fare (prima quelli sospesi)
        private transferDetails GetNextTransfer(bool download)
        {
            transferDetails next = new transferDetails();

            if (this.pendingTransfers.Count == 0)
            {
                return this.DequeueTransfer(download);
            }


            lock (this.pendingTransfers)
            {
                foreach (transferDetails pending in this.pendingTransfers)
                {
                    if (download)
                    {
                        if (pending.tranType != transferDetails.transferType.download)
                        {
                            continue;
                        }
                        next = pending;
                        this.pendingTransfers.Remove(pending);
                        return next;
                    }
                    else
                    {
                        if (pending.tranType != transferDetails.transferType.upload)
                        {

                            continue;
                        }
                        next = pending;
                        this.pendingTransfers.Remove(pending);
                        return next;
                    }

                }
            }

            return this.DequeueTransfer(download);
        }

        private transferDetails DequeueTransfer(bool download)
        {
            transferDetails next = new transferDetails();
            if (download)
            {
                lock (downloadQueue)
                {
                    if (downloadQueue.TryDequeue(out next))
                    {
                        return next;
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
                    if (uploadQueue.TryDequeue(out next))
                    {
                        return next;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }


        private void ProcessDownloads()
        {
            try
            {
                bool rememberChoice = false;
                bool overwrite = false;
                transferDetails next = new transferDetails();
                FileDetails localInfo = new FileDetails();
                next = this.GetNextTransfer(true);

                while (next != null)
                {

                    transferDetails transfer = next;

                    this.downloadSemaphore.WaitOne();

                    //controllo pausa
                    if (isPaused)
                    {
                        this.resumeEvent.WaitOne();
                    }

                    if (isStopped)
                    {
                        lock (this.pendingTransfers)
                        {
                            this.pendingTransfers.Add(transfer);
                        }

                        this.downloadSemaphore.Release();
                        break;
                    }
                    try
                    {
                        if (File.Exists(transfer.localPath))
                        {
                            if (!rememberChoice)
                            {
                                if (!localInfo.getLocalFileInfo(transfer.localPath))
                                {

                                    this.dataGridDownloadCompleted.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        this.dataGridDownloadCompleted.Items.Remove(transfer);
                                        this.dataGridDownloadCompleted.Items.Refresh();
                                    }));

                                    this.downloadSemaphore.Release();
                                    next = this.GetNextTransfer(true);
                                    if (next == null)
                                    {
                                        break;
                                    }
                                    continue;
                                }

                                FileDetailsDialog dialog = new FileDetailsDialog(transfer.details, localInfo, this.isEnterprise);
                                dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                                dialog.Top = this.windowTop + 100;
                                dialog.Left = this.windowLeft + 100;
                                dialog.ShowDialog();
                                if (dialog.anvi == 1)
                                {
                                    rememberChoice = true;
                                }

                                if (dialog.anvi == 0)
                                {
                                    rememberChoice = false;
                                }

                                if (dialog.ResultCode == 1)
                                {
                                    overwrite = true;
                                }

                                if (dialog.ResultCode == 0)
                                {
                                    overwrite = false;
                                    //rimuovo dalla lista il trasferimento
                                    this.dataGridDownloadCompleted.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        this.dataGridDownloadCompleted.Items.Remove(transfer);
                                        this.dataGridDownloadCompleted.Items.Refresh();
                                    }));

                                    this.downloadSemaphore.Release();
                                    next = this.GetNextTransfer(true);
                                    if (next == null)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                            }
                            else if (overwrite == false)
                            {
                                //rimuovo dalla lista il trasferimento
                                this.dataGridDownloadCompleted.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    this.dataGridDownloadCompleted.Items.Remove(transfer);
                                    this.dataGridDownloadCompleted.Items.Refresh();
                                }));

                                this.downloadSemaphore.Release();
                                next = this.GetNextTransfer(true);
                                if (next == null)
                                {
                                    break;
                                }
                                continue;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.error("Error during upload, Stacktrace:" + e.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);

                        this.downloadSemaphore.Release();
                        next = this.GetNextTransfer(true);
                        if (next == null)
                        {
                            break;
                        }
                        continue;
                    }

                    if (this.monitorThread == null || !this.monitorThread.IsAlive)
                    {
                        this.monitorThread = new Thread(() =>
                        {
                            MonitorTransfers(this);

                        });
                        monitorThread.SetApartmentState(ApartmentState.STA);
                        monitorThread.IsBackground = true;
                        monitorThread.Start();
                    }

                    if (transfer.details.size == null)
                    {
                        this.dataGridDownloadCompleted.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.dataGridDownloadCompleted.Items.Remove(transfer);
                            this.dataGridDownloadCompleted.Items.Refresh();
                        }));
                        this.downloadSemaphore.Release();
                        next = this.GetNextTransfer(true);
                        if (next == null)
                        {
                            break;
                        }
                        continue;
                    }


                    transfer.status = transferDetails.currentStatus.in_progress;
                    transfer.statusText = Translator.GetTrad("loading_list");
                    transfer.lastProgress = 0;
                    if (this.refreshTransferList)
                    {
                        this.dataGridDownloadCompleted.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.dataGridDownloadCompleted.Items.Refresh();
                        }));
                    }

                    try
                    {
                        Thread worker = new Thread(() =>
                        {
                            this.RunDownload(transfer);
                        });
                        worker.SetApartmentState(ApartmentState.STA);
                        worker.IsBackground = false;
                        worker.Start();
                    }
                    catch (Exception e)
                    {
                        this.downloadSemaphore.Release();
                        Logger.error("Error during Upload-upload, Stacktrace:" + e.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);

                        transfer.status = transferDetails.currentStatus.error;
                        transfer.statusText = Translator.GetTrad("error");
                        if (this.refreshTransferList)
                        {
                            this.dataGridDownloadCompleted.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                this.dataGridDownloadCompleted.Items.Refresh();
                            }));
                        }
                    }
                    next = this.GetNextTransfer(true);


                    if (next == null)
                    {
                        break;
                    }
                }

            }
            catch (Exception e)
            {
                Logger.error("Stopping upload worker, Stacktrace:" + e.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            }
        }


        private void ProcessUploads()
        {

            try
            {
                bool rememberChoice = false;
                bool overwrite = false;
                transferDetails next = new transferDetails();
                FileDetails remoteInfo = new FileDetails();
                next = this.GetNextTransfer(false);

                while (next != null)
                {

                    transferDetails transfer = next;

                    this.uploadSemaphore.WaitOne();

                    //controllo pausa
                    if (isPaused)
                    {
                        this.resumeEvent.WaitOne();
                    }

                    if (isStopped)
                    {
                        lock (this.pendingTransfers)
                        {
                            this.pendingTransfers.Add(transfer);
                        }

                        this.uploadSemaphore.Release();
                        break;
                    }

                    try
                    {
                        if (this.currentCloud.fileExists(transfer.remotePath))
                        {
                            if (!rememberChoice)
                            {
                                remoteInfo = this.currentCloud.getFileInfo(transfer.remotePath);
                                FileDetailsDialog dialog = new FileDetailsDialog(transfer.details, remoteInfo, this.isEnterprise);
                                dialog.WindowStartupLocation = WindowStartupLocation.Manual;
                                dialog.Top = this.windowTop + 100;
                                dialog.Left = this.windowLeft + 100;
                                dialog.ShowDialog();
                                if (dialog.anvi == 1)
                                {
                                    rememberChoice = true;
                                }

                                if (dialog.anvi == 0)
                                {
                                    rememberChoice = false;
                                }

                                if (dialog.ResultCode == 1)
                                {
                                    overwrite = true;
                                }

                                if (dialog.ResultCode == 0)
                                {
                                    overwrite = false;
                                    //rimuovo dalla lista il trasferimento
                                    this.dataGridDownloadCompleted.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        this.dataGridDownloadCompleted.Items.Remove(transfer);
                                        this.dataGridDownloadCompleted.Items.Refresh();
                                    }));

                                    this.uploadSemaphore.Release();
                                    next = this.GetNextTransfer(false);
                                    if (next == null)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                            }
                            else if (overwrite == false)
                            {
                                //rimuovo dalla lista il trasferimento
                                this.dataGridDownloadCompleted.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    this.dataGridDownloadCompleted.Items.Remove(transfer);
                                    this.dataGridDownloadCompleted.Items.Refresh();
                                }));

                                this.uploadSemaphore.Release();
                                next = this.GetNextTransfer(false);
                                if (next == null)
                                {
                                    break;
                                }
                                continue;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.error("Error during upload, Stacktrace:" + e.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);

                        this.uploadSemaphore.Release();
                        next = this.GetNextTransfer(false);
                        if (next == null)
                        {
                            break;
                        }
                        continue;
                    }

                    //faccio partire il worker di monitoraggio
                    if (this.monitorThread == null || !this.monitorThread.IsAlive)
                    {
                        this.monitorThread = new Thread(() =>
                        {
                            MonitorTransfers(this);

                        });
                        monitorThread.SetApartmentState(ApartmentState.STA);
                        monitorThread.IsBackground = true;
                        monitorThread.Start();
                    }

                    transfer.status = transferDetails.currentStatus.in_progress;
                    transfer.statusText = Translator.GetTrad("loading_list");
                    transfer.lastProgress = 0;
                    if (this.refreshTransferList)
                    {
                        this.dataGridDownloadCompleted.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.dataGridDownloadCompleted.Items.Refresh();
                        }));
                    }

                    try
                    {
                        Thread worker = new Thread(() =>
                        {
                            this.RunUpload(transfer);
                        });
                        worker.SetApartmentState(ApartmentState.STA);
                        worker.IsBackground = false;
                        worker.Start();
                    }
                    catch (Exception e)
                    {
                        this.uploadSemaphore.Release();
                        Logger.error("Error during thread download start, Stacktrace:" + e.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);

                        transfer.status = transferDetails.currentStatus.error;
                        transfer.statusText = Translator.GetTrad("error");
                        if (this.refreshTransferList)
                        {
                            this.dataGridDownloadCompleted.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                this.dataGridDownloadCompleted.Items.Refresh();
                            }));
                        }
                    }

                    next = this.GetNextTransfer(false);


                    if (next == null)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.error("Error during download-file, Stacktrace:" + e.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            }
        }

        private void RunDownload(transferDetails transfer)
        {
            int threadId = NativeMethods.GetCurrentWin32ThreadId();
            lock (this.activeThreadIds)
            {
                this.activeThreadIds.Add(NativeMethods.GetCurrentWin32ThreadId());
            }
            if (!this.isPaused)
            {
                this.pauseImage.Dispatcher.Invoke(new Action(() =>
                {
                    this.ShowPlayImage();
                }));
            }

            try
            {
                lock (this.activeTransfers)
                {
                    this.activeTransfers.Add(transfer);
                }
                transfer.cloudIstance.Download(transfer);
                lock (this.activeTransfers)
                {
                    this.activeTransfers.Remove(transfer);
                }
            }
            catch (Exception ex)
            {
                Logger.error(StringTable.afot(1499644454) + ex.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            }

            try
            {
                if (transfer.status == transferDetails.currentStatus.completed)
                {
                    this.dataGridUploadCompleted.Dispatcher.Invoke(new Action(() =>
                    {
                        this.dataGridUploadCompleted.Items.Add(transfer);
                    }));
                }
                else
                {
                    if (transfer.status != transferDetails.currentStatus.canceled)
                    {
                        transfer.status = transferDetails.currentStatus.error;
                    }
                    this.dataGridLocalFileCompleted.Dispatcher.Invoke(new Action(() =>
                    {
                        this.dataGridLocalFileCompleted.Items.Add(transfer);
                    }));
                }
                this.dataGridDownloadCompleted.Dispatcher.Invoke(new Action(() =>
                {
                    this.dataGridDownloadCompleted.Items.Remove(transfer);
                }));
            }
            catch
            {
            }

            try
            {
                this.downloadSemaphore.Release();
            }
            catch
            {
            }

            if (this.activeTransfers.Count == 0)
            {
                this.pauseImage.Dispatcher.Invoke(new Action(() =>
                {
                    this.ShowPauseImage();
                }));
            }

            try
            {
                lock (this.activeThreadIds)
                {
                    this.activeThreadIds.Remove(threadId);
                }
            }
            catch (Exception ex)
            {
                Logger.error(StringTable.afot(1499644418) + ex.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            }
        }

        private void RunUpload(transferDetails transfer)
        {
            int threadId = NativeMethods.GetCurrentWin32ThreadId();
            lock (this.activeThreadIds)
            {
                this.activeThreadIds.Add(NativeMethods.GetCurrentWin32ThreadId());
            }
            if (!this.isPaused)
            {
                this.pauseImage.Dispatcher.Invoke(new Action(() =>
                {
                    this.ShowPlayImage();
                }));
            }

            try
            {
                lock (this.activeTransfers)
                {
                    this.activeTransfers.Add(transfer);
                }
                transfer.cloudIstance.Upload(transfer);
                lock (this.activeTransfers)
                {
                    this.activeTransfers.Remove(transfer);
                }
            }
            catch (Exception ex)
            {
                Logger.error(StringTable.afot(1499644525) + ex.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            }

            try
            {
                if (transfer.status == transferDetails.currentStatus.completed)
                {
                    this.dataGridUploadCompleted.Dispatcher.Invoke(new Action(() =>
                    {
                        this.dataGridUploadCompleted.Items.Add(transfer);
                    }));
                }
                else
                {
                    if (transfer.status != transferDetails.currentStatus.canceled)
                    {
                        transfer.status = transferDetails.currentStatus.error;
                    }
                    this.dataGridLocalFileCompleted.Dispatcher.Invoke(new Action(() =>
                    {
                        this.dataGridLocalFileCompleted.Items.Add(transfer);
                    }));
                }
                this.dataGridDownloadCompleted.Dispatcher.Invoke(new Action(() =>
                {
                    this.dataGridDownloadCompleted.Items.Remove(transfer);
                }));
            }
            catch
            {
            }

            try
            {
                this.uploadSemaphore.Release();
            }
            catch
            {
            }

            if (this.activeTransfers.Count == 0)
            {
                this.pauseImage.Dispatcher.Invoke(new Action(() =>
                {
                    this.ShowPauseImage();
                }));
            }

            try
            {
                lock (this.activeThreadIds)
                {
                    this.activeThreadIds.Remove(threadId);
                }
            }
            catch (Exception ex)
            {
                Logger.error(StringTable.afot(1499644491) + ex.Message, ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            }
        }


        //worker per monitorare i trasferimenti
        private void MonitorTransfers(MainWindow owner)
        {
            int cycle;
            bool running = true;
            cycle = 0;
            while (running)
            {
                Thread.Sleep(300);

                //refresh ui
                this.dataGridDownloadCompleted.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.dataGridDownloadCompleted.Items.Refresh();
                }));


                if (cycle % 7 == 0)
                {
                    List<int> finished = new List<int>();

                    ProcessThreadCollection processThreads = Process.GetCurrentProcess().Threads;
                    lock (this.activeThreadIds)
                    {
                        foreach (int threadId in this.activeThreadIds)
                        {
                            bool alive = false;
                            foreach (ProcessThread processThread in processThreads)
                            {

                                if (processThread.Id == threadId)
                                {
                                    alive = true;
                                    break;
                                }
                            }
                            if (!alive)
                            {
                                finished.Add(threadId);
                            }
                        }

                        foreach (int threadId in finished)
                        {
                            this.activeThreadIds.Remove(threadId);
                        }
                    }


                    //se non ci sono più thread lancio un refresh del container in oggetto
                    if (this.activeThreadIds.Count == 0)
                    {
                        running = false;
                    }
                }

                cycle++;
                if (cycle > 2000000000)
                {
                    cycle = 0; //reset
                }
            }
            this.fileList.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    this.LoadFileList(containerList.SelectedValue.ToString(), string.Empty);
                }
                catch
                {
                }

            }));
        }

        //upload di un file o directory
        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            if (containerList.SelectedValue == null || containerList.SelectedValue.ToString() == string.Empty)
            {
                return;
            }

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Multiselect = true;
            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                Feedback.sendFeedback("Upload file", "User select local file to upload", "open");
                string[] selectedFiles = dlg.FileNames;

                this.queueingPanel.Visibility = Visibility.Visible;
                this.queueingProgress.IsIndeterminate = true;

                this.downloadButton.IsEnabled = false;
                this.uploadButton.IsEnabled = false;


                this.isQueueing = true;
                this.downloadImage.Opacity = 0.5;
                this.uploadImage.Opacity = 0.5;

                string remoteFolder = containerList.SelectedValue.ToString() + '/' + this.currentPath;

                //faccio partire seconda barra di progresso
                this.uploadQueueThread = new System.Threading.Thread(() =>
                {
                    foreach (string localPath in selectedFiles)
                    {
                        if (!this.isQueueing)
                        {
                            break;
                        }

                        try
                        {
                            this.QueueUpload(localPath, remoteFolder);
                        }
                        catch (Exception ex)
                        {
                            this.statusLabel.Dispatcher.Invoke(new Action(() =>
                            {
                                this.statusLabel.Content = ex.Message;
                            }));
                        }
                    }

                    this.downloadButton.Dispatcher.Invoke(new Action(() =>
                    {
                        this.downloadImage.Opacity = 1;
                        this.uploadImage.Opacity = 1;
                        this.isQueueing = false;
                        this.downloadButton.IsEnabled = true;
                        this.uploadButton.IsEnabled = true;
                        this.queueingPanel.Visibility = Visibility.Collapsed;
                        this.queueingProgress.IsIndeterminate = false;
                    }));
                });
                this.uploadQueueThread.SetApartmentState(ApartmentState.STA);
                this.uploadQueueThread.IsBackground = true;
                this.uploadQueueThread.Start();
            }
        }

        //definisco prima di fermare l'applicazione
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (activeTransfers.Count != 0)
            {
                lock (this.activeTransfers)
                {
                    foreach (transferDetails transfer in this.activeTransfers)
                    {
                        transfer.aborted = true;
                        transfer.pause = false;

                        try
                        {
                            transfer.pauseSemaphore.Release();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            Logger.message("Closing main UI application", ServiceEvent.FILE_READY_TO_SEND, String.Empty);

            //chiudo il tutto
            if (this.shutdownOnClose)
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        private void ChangeAccountMenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow about = new AboutWindow(this.isEnterprise);
            about.Owner = this;
            about.ShowDialog();
        }

        private void MainWindow_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            if (isConnecting)
            {
                this.overlayMargin.Left = this.mainGrid.ActualWidth / 2 - 125;
                this.overlayMargin.Top = this.mainGrid.ActualHeight / 2 - 50;
                this.overlayPanel.Margin = this.overlayMargin;
            }
        }

        private void StopLoadingButton_Click(object sender, RoutedEventArgs e)
        {
            if (isConnecting == true)
            {
                //faccio occultare overlay
                containerWorker.CancelAsync();
                this.isConnecting = false;

                if (containerWorker.IsBusy)
                {
                    containerWorker.Abort();
                    containerWorker.Dispose();
                }


                this.HideOverlay();
                this.statusLabel.Content = Translator.GetTrad("warning_operation_fail");
                Logger.message("User close login waitin panel, initial operation aborted", ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            }
        }

        private void StopListingButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.isListingFiles)
            {
                fileListWorker.Abort();
            }
            this.isListingFiles = false;

            this.listingPanel.Visibility = Visibility.Collapsed;
            this.listingProgress.IsIndeterminate = false;

            Logger.message("Close waiting wheel from down-right", ServiceEvent.FILE_READY_TO_SEND, String.Empty);
        }

        private void StopQueueingButton_Click(object sender, RoutedEventArgs e)
        {
            this.downloadImage.Opacity = 1;
            this.uploadImage.Opacity = 1;
            this.isQueueing = false;
            this.downloadButton.IsEnabled = true;
            this.uploadButton.IsEnabled = true;
            this.queueingPanel.Visibility = Visibility.Collapsed;
            this.queueingProgress.IsIndeterminate = false;
        }

        private void IncreaseUploadsButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.uploadSemaphore.MaximumCount < 10)
            {
                this.uploadSemaphore.MaximumCount = this.uploadSemaphore.MaximumCount + 1;
                this.uploadLimitText.Text = this.uploadSemaphore.MaximumCount.ToString();
                this.maxUploads = this.uploadSemaphore.MaximumCount;
                Logger.message("increment simultaneous download to " + this.uploadSemaphore.MaximumCount.ToString(), ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            }
        }

        private void DecreaseUploadsButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.uploadSemaphore.MaximumCount > 1)
            {
                this.uploadSemaphore.MaximumCount = this.uploadSemaphore.MaximumCount - 1;
                this.uploadLimitText.Text = this.uploadSemaphore.MaximumCount.ToString();
                this.maxUploads = this.uploadSemaphore.MaximumCount;


                Logger.message("increment simultaneous download to " + this.uploadSemaphore.MaximumCount.ToString(), ServiceEvent.FILE_READY_TO_SEND, String.Empty);
            }
        }

        private void IncreaseDownloadsButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.downloadSemaphore.MaximumCount < 10)
            {
                this.downloadSemaphore.MaximumCount = this.downloadSemaphore.MaximumCount + 1;
                this.downloadLimitText.Text = this.downloadSemaphore.MaximumCount.ToString();
                this.maxDownloads = this.downloadSemaphore.MaximumCount;
                Logger.message("increment simultaneous upload to " + this.downloadSemaphore.MaximumCount.ToString(), ServiceEvent.FILE_READY_TO_SEND, String.Empty);

            }
        }

        private void DecreaseDownloadsButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.downloadSemaphore.MaximumCount > 1)
            {
                this.downloadSemaphore.MaximumCount = this.downloadSemaphore.MaximumCount - 1;
                this.downloadLimitText.Text = this.downloadSemaphore.MaximumCount.ToString();
                this.maxDownloads = this.downloadSemaphore.MaximumCount;
                Logger.message("increment simultaneous upload to " + this.downloadSemaphore.MaximumCount.ToString(), ServiceEvent.FILE_READY_TO_SEND, String.Empty);

            }
        }
        private void ClearCompletedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.dataGridUploadCompleted.Items.Clear();
        }

        private void RemoveCompletedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ArrayList selected = new ArrayList(dataGridUploadCompleted.SelectedItems);

            foreach (transferDetails transfer in selected)
            {
                dataGridUploadCompleted.Items.Remove(transfer);
            }
        }

        private void RemoveFailedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ArrayList selected = new ArrayList(dataGridLocalFileCompleted.SelectedItems);

            foreach (transferDetails transfer in selected)
            {
                dataGridLocalFileCompleted.Items.Remove(transfer);
            }
        }

        private void ClearFailedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.dataGridLocalFileCompleted.Items.Clear();
        }

        private void RetryFailedMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (this.isQueueing)
            {
                Logger.alert("retry transfer already running", ServiceEvent.FILE_READY_TO_SEND, String.Empty);
                MessageBox.Show(Translator.GetTrad("warning_retry_already_running"), Translator.GetTrad("warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            this.isQueueing = true;

            try
            {
                foreach (transferDetails transfer in dataGridLocalFileCompleted.SelectedItems)
                {
                    //riprovo il download
                    if (transfer.tranType == transferDetails.transferType.download)
                    {
                        this.QueueDownload(transfer.details, transfer.localPath);
                    }
                    else //riprovo l'upload
                    {
                        this.QueueUpload(transfer.localPath, transfer.remotePath);

                    }
                }

                //quando ho finito tolgo i trasferimenti dalla lista
                ArrayList selected = new ArrayList(dataGridLocalFileCompleted.SelectedItems);

                foreach (transferDetails transfer in selected)
                {
                    dataGridLocalFileCompleted.Items.Remove(transfer);
                }
            }
            finally
            {
                this.isQueueing = false;
            }
        }

        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.isStopped)
            {
                this.isStopped = false;
                this.isPaused = true;
                this.downloadSemaphore = new AdjustableSemaphore(this.maxDownloads);
                this.uploadSemaphore = new AdjustableSemaphore(this.maxUploads);
            }

            if (this.isPaused)
            {
                //controllo se devo ricominciare
                if (this.activeTransfers.Count == 0 && this.pendingTransfers.Count == 0 && downloadQueue.Count == 0 && uploadQueue.Count == 0)
                {
                    return;
                }

                if (this.activeTransfers.Count != 0)
                {
                    lock (this.activeTransfers)
                    {
                        foreach (transferDetails transfer in this.activeTransfers)
                        {
                            //riabilito le barre di avanzamento
                            transfer.pause = false;

                            try
                            {
                                transfer.pauseSemaphore.Release();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                this.resumeEvent.Set();

                bool hasDownloads = false;
                bool hasUploads = false;
                lock (this.pendingTransfers)
                {
                    foreach (transferDetails transfer in this.pendingTransfers)
                    {
                        if (transfer.tranType == transferDetails.transferType.download)
                        {
                            hasDownloads = true;
                        }
                        if (transfer.tranType == transferDetails.transferType.upload)
                        {
                            hasUploads = true;
                        }
                    }
                }

                //lancio i consumatori se non ce li ho già
                if (downloadQueue.Count > 0 && hasDownloads)
                {
                    if (this.downloadThread == null || !this.downloadThread.IsAlive)
                    {
                        this.downloadThread = new Thread(() =>
                        {
                            this.ProcessDownloads();
                        });
                        downloadThread.SetApartmentState(ApartmentState.STA);
                        downloadThread.IsBackground = true;
                        downloadThread.Start();
                    }
                }

                if (uploadQueue.Count > 0 && hasUploads)
                {
                    if (this.uploadThread == null || !this.uploadThread.IsAlive)
                    {
                        this.uploadThread = new Thread(() =>
                        {
                            this.ProcessUploads();
                        });
                        uploadThread.SetApartmentState(ApartmentState.STA);
                        uploadThread.IsBackground = true;
                        uploadThread.Start();
                    }
                }
                this.ShowPlayImage();
            }
            else
            {
                //blocco gli handle
                if (this.activeTransfers.Count != 0)
                {
                    lock (this.activeTransfers)
                    {
                        foreach (transferDetails transfer in this.activeTransfers)
                        {
                            //blocco le barre di avanzamento
                            transfer.pause = true;
                        }
                    }
                }
                this.ShowPauseImage();
            }
            this.isPaused = !this.isPaused;
            if (this.isPaused)
            {
                Logger.message(StringTable.afot(1499649946), ServiceEvent.FILE_READY_TO_SEND, String.Empty);
                return;
            }
            Logger.message(StringTable.afot(1499650038), ServiceEvent.FILE_READY_TO_SEND, String.Empty);
        }

        private void StopAllButton_Click(object sender, RoutedEventArgs e)
        {
            //controllo se ci siano trasferimenti in corso e prima li termino
            if (this.activeTransfers.Count == 0 && this.pendingTransfers.Count == 0 && downloadQueue.Count == 0 && uploadQueue.Count == 0)
            {
                return;
            }

            if (this.activeTransfers.Count != 0)
            {
                lock (this.activeTransfers)
                {
                    foreach (transferDetails transfer in this.activeTransfers)
                    {
                        transfer.aborted = true;

                        transfer.pause = false;


                        try
                        {
                            transfer.pauseSemaphore.Release();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            this.isStopped = true;
            this.isPaused = false;

            this.ShowPauseImage();
            Logger.message("All transfers aborted", ServiceEvent.FILE_READY_TO_SEND, String.Empty);
        }

        //imposto immagine play
        private void ShowPlayImage()
        {
            BitmapImage originalImage = new BitmapImage();
            originalImage.BeginInit();
            originalImage.UriSource = new Uri("pack://application:,,,/img/play.png");
            originalImage.EndInit();
            pauseImage.Source = originalImage;

            this.pauseButton.ToolTip = Translator.GetTrad("play");
        }


        //imposto immagine pausa
        private void ShowPauseImage()
        {
            BitmapImage originalImage = new BitmapImage();
            originalImage.BeginInit();
            originalImage.UriSource = new Uri("pack://application:,,,/img/pause.png");
            originalImage.EndInit();
            pauseImage.Source = originalImage;

            this.pauseButton.ToolTip = "pause";
        }
    }
}
