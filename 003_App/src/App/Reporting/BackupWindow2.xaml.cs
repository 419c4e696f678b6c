using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using System.Xml.Serialization;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;
using CommonLogic.Objects.ClassessUtils;
using Microsoft.Win32;
using ServiceLogic;
using Virtualization.HyperV;
using FSHelper = CommonLogic.Components.FileSystem.FSHelper;

namespace App.Reporting
{
    public sealed partial class BackupWindow2 : Window, INotifyPropertyChanged, UraniumServiceClientCallback
    {
        private string myServer = string.Empty;
        private string user = string.Empty;
        private string password = string.Empty;
        private string domain = string.Empty;
        private bool firstTry = true;
        private int port = -1;
        private string currentServer = string.Empty;
        private string destPath = string.Empty;
        private string remotePath = string.Empty;
        private string localDestination = string.Empty;
        private string remoteDestination = string.Empty;
        public string uniqueID = string.Empty;
        private string serviceUniqueID = string.Empty;
        private string generatedString = string.Empty;
        private HyperVBackupInformation wmh = new HyperVBackupInformation();

        BackupServiceProxy sh = new BackupServiceProxy();
        private SynchronizationContext _syncContext;
        private StringBuilder notificationErrors;
        bool anyErrors = false;
        Thread t;
        private double lastProgress;

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public BackupWindow2()
        {
            DataContext = this;
            _syncContext = SynchronizationContext.Current;
            InitializeComponent();

            label1.Content = Translator.GetTrad(StringTable.afot(1499641876));
            label2.Content = String.Format(Translator.GetTrad(StringTable.afot(1499641974)), StringTable.afot(1499642991));
            buttonSource.Content = Translator.GetTrad(StringTable.afot(1499637140));
            backupPathLabel.Content = Translator.GetTrad(StringTable.afot(1499641926));
            settingsLabel.Content = Translator.GetTrad(StringTable.afot(1499642302));
            snapshotLabel.Content = Translator.GetTrad(StringTable.afot(1499642245));
            nameColumn.Header = Translator.GetTrad(StringTable.afot(1499642348));
            label5.Content = Translator.GetTrad(StringTable.afot(1499642328));
            buttonDestination.Content = Translator.GetTrad(StringTable.afot(1499637140));
            overwriteCheck.Content = Translator.GetTrad(StringTable.afot(1499642138));
            label3.Content = Translator.GetTrad(StringTable.afot(1499637395)) + StringTable.afot(1499492441);
            radioNetwork.Content = Translator.GetTrad(StringTable.afot(1499637435));
            radioLocal.Content = Translator.GetTrad(StringTable.afot(1499637414));
            vmNameLabel.Content = Translator.GetTrad(StringTable.afot(1499642198));
            buttonBackup.Content = Translator.GetTrad(StringTable.afot(1499642205));

            loadedVMs = new ObservableCollection<SelectableDrive>();
            vmListView.ItemsSource = loadedVMs;

            uniqueID = Logger.getUniqueID(StringTable.afot(1499642191));
            Logger.StatusEvent += Logger_StatusEvent;
        }

        private void Logger_StatusEvent(object sender, Logger.StatusEventArgs e)
        {
            if (e.IdString == uniqueID)
            {
                NotifyStatusEvent(e);
            }
        }

        public ObservableCollection<SelectableDrive> _loadedVMs { get; set; }

        public ObservableCollection<SelectableDrive> loadedVMs
        {
            get { return _loadedVMs; }
            set
            {
                _loadedVMs = value;
                OnPropertyChanged(StringTable.afot(1499635961));
            }
        }

        /// <summary>
        /// Notify of an status event.
        /// </summary>
        /// <param name="e"></param>
        private void NotifyStatusEvent(Logger.StatusEventArgs e)
        {
            try
            {
                switch (e.Status)
                {
                    case ServiceEvent.SERVICE_STATUS_EVENT:
                        {
                            statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(e.ErrorText); }));
                            break;
                        }
                    case ServiceEvent.SERVICE_ERROR_EVENT:
                        {
                            notificationErrors.AppendLine(Translator.GetTrad(e.ErrorText));
                            anyErrors = true;
                            break;
                        }
                    case ServiceEvent.SERVICE_PROGRESS_EVENT:
                        {
                            statusLabel.Dispatcher.Invoke(new Action(() =>
                                                  {
                                                      statusLabel.Content = Translator.GetTrad(StringTable.afot(1499642111)) + StringTable.afot(1499645233) + Translator.GetTrad(e.ErrorText);
                                                  }));
                            break;
                        }
                    case ServiceEvent.SERVICE_ALERT_EVENT:
                        {
                            statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(StringTable.afot(1499636353)); }));
                            MessageBox.Show(Translator.GetTrad(StringTable.afot(1499636353)),
                                            Translator.GetTrad(StringTable.afot(1499645643)),
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Hand);
                            break;
                        }
                    default:
                        {
                            Logger.alert(StringTable.afot(1499643807) + e.Status.ToString() + StringTable.afot(1499643899) + e.IdString);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Logger.error(StringTable.afot(1499643877) + ex.Message);
            }
        }

        public void NotifyStatus(String ev)
        {
            SendOrPostCallback notifyCallBack = delegate(object state)
            {
                Logger.message(StringTable.afot(1499637967) + ev);
            };
            _syncContext.Post(notifyCallBack, this.serviceUniqueID);
        }

        public void NotifyAlert(String ev)
        {
            SendOrPostCallback notifyCallBack = delegate(Object state)
            {
                Logger.alert(StringTable.afot(1499637800) + ev);
            };

            _syncContext.Post(notifyCallBack, this.serviceUniqueID);
        }

        public void NotifyError(String ev)
        {
            SendOrPostCallback notifyCallBack = delegate(object state)
            {
                Logger.error(StringTable.afot(1499637767) + ev);
            };

            _syncContext.Post(notifyCallBack, this.serviceUniqueID);
        }

        public void NotifyEvent(ServiceEvent ev, string uid = "", string msg = "", float progress = 0f)
        {
            if (uid == this.serviceUniqueID)
            {
                NotifyStatusEvent(new Logger.StatusEventArgs(ev, progress, uid, msg));
            }
        }

        public void CreateWorkerThread()
        {
            t = new Thread(this.RestoreThreadProc);
        }

        private void DisableControls()
        {
            buttonBackup.IsEnabled = false;
            buttonSource.IsEnabled = false;
            vmNameBox.IsEnabled = false;
            settingsBox.IsEnabled = false;
            snapshotBox.IsEnabled = false;
            vmListView.IsEnabled = false;
            radioLocal.IsEnabled = false;
            radioNetwork.IsEnabled = false;
            buttonDestination.IsEnabled = false;
            destinationBox.IsEnabled = false;
        }

        private void ResetControls(string message)
        {
            buttonBackup.Dispatcher.Invoke(new Action(() => { buttonBackup.IsEnabled = true; }));
            buttonSource.Dispatcher.Invoke(new Action(() => { buttonSource.IsEnabled = true; }));
            vmNameBox.Dispatcher.Invoke(new Action(() => { vmNameBox.IsEnabled = true; }));
            settingsBox.Dispatcher.Invoke(new Action(() => { settingsBox.IsEnabled = true; }));
            snapshotBox.Dispatcher.Invoke(new Action(() => { snapshotBox.IsEnabled = true; }));
            vmListView.Dispatcher.Invoke(new Action(() => { vmListView.IsEnabled = true; }));
            radioLocal.Dispatcher.Invoke(new Action(() => { radioLocal.IsEnabled = true; }));
            radioNetwork.Dispatcher.Invoke(new Action(() =>
            {
                radioNetwork.IsEnabled = true;
                if (radioNetwork.IsChecked == false)
                {
                    buttonDestination.IsEnabled = true;
                }
            }));
            destinationBox.Dispatcher.Invoke(new Action(() => { destinationBox.IsEnabled = true; }));
            progressBar.Dispatcher.Invoke(new Action(() =>
            {
                progressBar.IsIndeterminate = false;
                progressBar.Value = 0;
            }));
            overwriteCheck.Dispatcher.Invoke(new Action(() => { overwriteCheck.IsEnabled = true; }));
            if (message.Length > 0)
            {
                statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = message; }));
            }
        }

        private void Stream_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressStream stream = (ProgressStream)sender;
            double percent = 0;
            try
            {
                percent = stream.Position * 100L / stream.Length;
            }
            catch
            {
            }
            if (lastProgress != percent)
            {
                Logger.message(StringTable.afot(1499642558) + stream.Length + StringTable.afot(1499642537) + percent.ToString() + StringTable.afot(1499642520));
                lastProgress = percent;
                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = lastProgress; }));
            }
        }

        #region Restore

        private void RestoreThreadProc()
        {
            bool useRemote = false;
            anyErrors = false;
            radioLocal.Dispatcher.Invoke(new Action(() =>
            {
                if (radioLocal.IsChecked == true)
                {
                    useRemote = true;
                }
            }));

            if (useRemote)
            {
                if (!HyperVClass.IsHyperVInstalled())
                {
                    MessageBox.Show(Translator.GetTrad(StringTable.afot(1499638516)).Replace(StringTable.afot(1499638509), StringTable.afot(1499638491)) + StringTable.afot(1499491936) + Translator.GetTrad(StringTable.afot(1499642702)),
                                    Translator.GetTrad(StringTable.afot(1499645643)),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                    return;
                }

                HyperVClass hyperV = new HyperVClass();
                hyperV.uniqueID = uniqueID;
                lastProgress = 0;
                string destinationPath = string.Empty;
                destinationBox.Dispatcher.Invoke(new Action(() => { destinationPath = destinationBox.Text; }));
                if (destinationPath.Length > 0 && !destinationPath.EndsWith(StringTable.afot(1499465201)))
                {
                    destinationPath += StringTable.afot(1499465201);
                }

                try
                {
                    if (destinationPath.Length != 0 && !Directory.Exists(destinationPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(destinationPath);
                        }
                        catch (Exception te5)
                        {
                            Logger.alert(StringTable.afot(1499640997) + destinationPath + StringTable.afot(1499640989) + te5.Message);
                            MessageBox.Show(Translator.GetTrad(StringTable.afot(1499642439)) + StringTable.afot(1499638469) + Translator.GetTrad(StringTable.afot(1499642702)),
                                            Translator.GetTrad(StringTable.afot(1499645643)),
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Hand);
                            buttonBackup.Dispatcher.Invoke(new Action(() => { buttonBackup.IsEnabled = true; }));
                            progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                            statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(StringTable.afot(1499642439)); }));
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.alert(StringTable.afot(1499640973) + destinationPath + StringTable.afot(1499640989) + ex.Message);
                    MessageBox.Show(Translator.GetTrad(StringTable.afot(1499642439)) + StringTable.afot(1499638469) + Translator.GetTrad(StringTable.afot(1499642702)),
                                    Translator.GetTrad(StringTable.afot(1499645643)),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                    buttonBackup.Dispatcher.Invoke(new Action(() => { buttonBackup.IsEnabled = true; }));
                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                    statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(StringTable.afot(1499642439)); }));
                    return;
                }

                string sourceFile = string.Empty;
                string targetFile = string.Empty;
                string subFolder = string.Empty;
                string xmlFile = string.Empty;
                HyperVBackupInformation info = wmh;
                vmNameBox.Dispatcher.Invoke(new Action(() => { info.name = vmNameBox.Text; }));
                snapshotBox.Dispatcher.Invoke(new Action(() => { info.snapshotPath = snapshotBox.Text; }));
                settingsBox.Dispatcher.Invoke(new Action(() => { info.settingsPath = settingsBox.Text; }));

                List<HyperVElement> toRemove = new List<HyperVElement>();
                foreach (HyperVElement el in info.fileList)
                {
                    if (el.driveType.Length > 0)
                    {
                        bool deselected = false;
                        foreach (SelectableDrive d in loadedVMs)
                        {
                            if (d.fileName == el.fileName && d.filePath == el.destPath && !d.selectedForBackup)
                            {
                                deselected = true;
                            }
                        }
                        if (deselected)
                        {
                            toRemove.Add(el);
                        }
                    }
                }

                foreach (HyperVElement el in toRemove)
                {
                    info.fileList.Remove(el);
                }

                toRemove.Clear();

                XmlDocument xml = new XmlDocument();
                int slashPos = 0;
                try
                {
                    slashPos = info.xmlPath.LastIndexOf('\\');
                }
                catch
                {
                }
                if (slashPos == -1)
                {
                    slashPos = 0;
                }
                xmlFile = destPath + StringTable.afot(1499465201) + info.Originalname + info.xmlPath.Substring(slashPos);
                if (!File.Exists(xmlFile))
                {
                    Logger.error(StringTable.afot(1499641065) + xmlFile + StringTable.afot(1499641024) + info.name + StringTable.afot(1499640884));
                    MessageBox.Show(Translator.GetTrad(StringTable.afot(1499642077)) + StringTable.afot(1499641890) + info.xmlPath.Substring(info.xmlPath.LastIndexOf('\\')) + StringTable.afot(1499640875) + Translator.GetTrad(StringTable.afot(1499642702)),
                                    Translator.GetTrad(StringTable.afot(1499645643)),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                    buttonBackup.Dispatcher.Invoke(new Action(() => { buttonBackup.IsEnabled = true; }));
                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                    statusLabel.Dispatcher.Invoke(new Action(() =>
                    {
                        statusLabel.Content = Translator.GetTrad(StringTable.afot(1499642077)) + StringTable.afot(1499641890) + info.xmlPath.Substring(info.xmlPath.LastIndexOf('\\')) + StringTable.afot(1499489357);
                    }));
                    return;
                }

                xml.Load(xmlFile);
                foreach (HyperVElement el in info.fileList)
                {
                    if (el.fileName.ToUpperInvariant().EndsWith(StringTable.afot(1499636705)))
                    {
                        subFolder = string.Empty;
                    }
                    else
                    {
                        subFolder = el.destPath.Substring(el.destPath.LastIndexOf(StringTable.afot(1499465201)) + 1) + StringTable.afot(1499465201);
                    }
                    if (destinationPath.Length == 0)
                    {
                        string folder = el.originalPath + StringTable.afot(1499465201) + FSHelper.ValidateStringForPath(info.name) + StringTable.afot(1499465201) + subFolder;
                        targetFile = folder + el.fileName;
                        if (!Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }
                    }
                    else
                    {
                        string folder = destinationPath + FSHelper.ValidateStringForPath(info.name) + StringTable.afot(1499465201) + subFolder;
                        targetFile = folder + el.fileName;
                        if (!Directory.Exists(folder))
                        {
                            Directory.CreateDirectory(folder);
                        }
                    }
                    if (File.Exists(targetFile))
                    {
                        Logger.alert(StringTable.afot(1499640849));
                        MessageBox.Show(Translator.GetTrad(StringTable.afot(1499642439)) + StringTable.afot(1499638469) + Translator.GetTrad(StringTable.afot(1499642702)),
                                        Translator.GetTrad(StringTable.afot(1499645643)),
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Hand);
                        buttonBackup.Dispatcher.Invoke(new Action(() => { buttonBackup.IsEnabled = true; }));
                        progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                        statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(StringTable.afot(1499642439)); }));
                        return;
                    }
                }

                string xmlText = xml.InnerXml;
                string savedXmlPath = string.Empty;
                bool isXml = false;
                foreach (HyperVElement el in info.fileList)
                {
                    isXml = false;
                    if (el.fileName.ToUpperInvariant().EndsWith(StringTable.afot(1499636705)))
                    {
                        subFolder = string.Empty;
                        isXml = true;
                    }
                    else
                    {
                        subFolder = el.destPath.Substring(el.destPath.LastIndexOf(StringTable.afot(1499465201)) + 1) + StringTable.afot(1499465201);
                    }
                    if (el.driveType.Length != 0)
                    {
                        sourceFile = destPath + StringTable.afot(1499465201) + info.Originalname + StringTable.afot(1499465201) + el.driveType + StringTable.afot(1499465201) + el.fileName;
                    }
                    else
                    {
                        sourceFile = destPath + StringTable.afot(1499465201) + info.Originalname + StringTable.afot(1499465201) + el.fileName;
                    }
                    try
                    {
                        if (destinationPath.Length == 0)
                        {
                            string folder = el.originalPath + StringTable.afot(1499465201) + FSHelper.ValidateStringForPath(info.name) + StringTable.afot(1499465201) + subFolder;
                            targetFile = folder + el.fileName;
                            if (!Directory.Exists(folder))
                            {
                                Directory.CreateDirectory(folder);
                            }
                        }
                        else
                        {
                            string folder = destinationPath + FSHelper.ValidateStringForPath(info.name) + StringTable.afot(1499465201) + subFolder;
                            targetFile = folder + el.fileName;
                            if (!Directory.Exists(folder))
                            {
                                Directory.CreateDirectory(folder);
                            }
                        }
                        if (!isXml)
                        {
                            Logger.message(StringTable.afot(1499641278) + el.fileName);
                            ProgressStream input = new ProgressStream(Alphaleonis.Win32.Filesystem.File.Open(sourceFile, Alphaleonis.Win32.Filesystem.FileMode.Open, Alphaleonis.Win32.Filesystem.FileAccess.Read));
                            if (File.Exists(targetFile))
                            {
                                File.Delete(targetFile);
                            }
                            FileStream output = File.Create(targetFile);
                            try
                            {
                                input.setMsToWait(1000L);
                                input.ProgressChanged += Stream_ProgressChanged;
                                input.Seek(0L, SeekOrigin.Begin);
                                HyperVElement current = el;
                                statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = StringTable.afot(1499641899) + current.fileName; }));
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
                            savedXmlPath = targetFile;
                        }
                        xmlText = xmlText.Replace(el.originalPath + StringTable.afot(1499465201) + el.fileName, targetFile);
                    }
                    catch (Exception ex)
                    {
                        Logger.alert(StringTable.afot(1499641236) + info.name + StringTable.afot(1499641296) + ex.Message);
                        buttonBackup.Dispatcher.Invoke(new Action(() => { buttonBackup.IsEnabled = true; }));
                        progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                        statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(StringTable.afot(1499645643)) + StringTable.afot(1499646711) + ex.Message; }));
                        return;
                    }
                }

                try
                {
                    statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = StringTable.afot(1499640317); }));
                    xml.LoadXml(xmlText);
                    xml.Save(savedXmlPath);
                }
                catch (Exception ex)
                {
                    Logger.error(StringTable.afot(1499641292) + info.name + StringTable.afot(1499641296) + ex.Message);
                    buttonBackup.Dispatcher.Invoke(new Action(() => { buttonBackup.IsEnabled = true; }));
                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                    statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(StringTable.afot(1499645643)) + StringTable.afot(1499646711) + ex.Message; }));
                    return;
                }

                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                Logger.message(StringTable.afot(1499641088));
                statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(StringTable.afot(1499642111)); }));
                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = true; }));
                bool overwrite = false;
                overwriteCheck.Dispatcher.Invoke(new Action(() =>
                {
                    if (overwriteCheck.IsChecked == true)
                    {
                        overwrite = true;
                    }
                }));
                if (!hyperV.RestoreFromBackup(xml, info, destinationPath, overwrite))
                {
                    Logger.error(StringTable.afot(1499641215) + info.name + StringTable.afot(1499641177));
                    statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(StringTable.afot(1499640301)); }));
                    anyErrors = true;
                }
                else
                {
                    statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(StringTable.afot(1499640113)); }));
                    Logger.message(StringTable.afot(1499641528));
                }

                if (anyErrors)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show(this,
                                        Translator.GetTrad(StringTable.afot(1499640301)) + StringTable.afot(1499646711) + notificationErrors.ToString().Trim(),
                                        Translator.GetTrad(StringTable.afot(1499645643)),
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Hand);
                    }));
                    progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                }
                else
                {
                    progressBar.Dispatcher.Invoke(new Action(() =>
                    {
                        progressBar.IsIndeterminate = false;
                        progressBar.Value = 100;
                    }));
                    Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show(this,
                                        Translator.GetTrad(StringTable.afot(1499640113)),
                                        Translator.GetTrad(StringTable.afot(1499640113)),
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Asterisk);
                    }));
                    Dispatcher.Invoke(new Action(() => { Close(); }));
                }

                progressBar.Dispatcher.Invoke(new Action(() =>
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Value = 0;
                }));
                Logger.message(StringTable.afot(1499641479));
                buttonBackup.Dispatcher.Invoke(new Action(() => { buttonBackup.IsEnabled = true; }));
                return;
            }

            UraniumServiceClientClient serviceProxy = null;
            progressBar.Dispatcher.Invoke(new Action(() =>
            {
                progressBar.IsIndeterminate = true;
                progressBar.Value = 0;
            }));
            Logger.message(StringTable.afot(1499641598) + currentServer);

            // Make a call to the service
            try
            {
                serviceProxy = sh.OpenServiceClient(currentServer, port.ToString(), new InstanceContext(this), 1);
            }
            catch (Exception exc)
            {
                try
                {
                    Logger.message(StringTable.afot(1499641562));
                    if (port != 0)
                        Console.WriteLine(StringTable.afot(1499638225) + Translator.GetTrad(StringTable.afot(1499638055)));
                    new ServiceHelper();
                    port = sh.GetServicePortNumber(currentServer, new InstanceContext(this));
                    if (port == 0)
                        throw exc;
                }
                catch (Exception e)
                {
                    string connectError = Translator.GetTrad(StringTable.afot(1499638108)) + StringTable.afot(1499530205) + currentServer
                                          + StringTable.afot(1499646711) + e.Message;
                    Logger.error(connectError);
                    MessageBox.Show(connectError,
                                    Translator.GetTrad(StringTable.afot(1499645643)), MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                    ResetControls(Translator.GetTrad(StringTable.afot(1499638108)) + StringTable.afot(1499530205) + currentServer);
                    return;
                }
                try
                {
                    serviceProxy = sh.OpenServiceClient(currentServer, port.ToString(), new InstanceContext(this), 1);
                }
                catch (Exception e)
                {
                    string connectError = Translator.GetTrad(StringTable.afot(1499638108)) + StringTable.afot(1499530205) + currentServer
                                          + StringTable.afot(1499646711) + e.Message;
                    Logger.error(connectError);
                    MessageBox.Show(connectError,
                                    Translator.GetTrad(StringTable.afot(1499645643)), MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                    ResetControls(Translator.GetTrad(StringTable.afot(1499638108)) + StringTable.afot(1499530205) + currentServer);
                    return;
                }
            }

            string token = String.Empty;
            generatedString = serviceProxy.GenerateString();

            // Acquire a token from the authentication service
            string key = Encoding.Default.GetString(KeyProvider.aikd());
            token = Token.DecodeToken(serviceProxy.GetToken(Token.CallServiceForToken(key, generatedString)));
            if (token == StringTable.afot(1499636409) || token == StringTable.afot(1499626430))
                throw new Exception(Translator.GetTrad(StringTable.afot(1499636353)));

            Logger.message(StringTable.afot(1499641403));
            try
            {
                serviceUniqueID = serviceProxy.GetUID(StringTable.afot(1499641355));
                serviceProxy.Subscribe(serviceUniqueID);
                vmNameBox.Dispatcher.Invoke(new Action(() => { wmh.name = vmNameBox.Text; }));
                snapshotBox.Dispatcher.Invoke(new Action(() => { wmh.snapshotPath = snapshotBox.Text; }));
                settingsBox.Dispatcher.Invoke(new Action(() => { wmh.settingsPath = settingsBox.Text; }));
                RemoteHyperVBackupInformation wmh2 = new RemoteHyperVBackupInformation();
                wmh2 = HyperVClass.ConvertToRemoteBackupInfo(wmh);
                serviceProxy.SetRestore(wmh2, serviceUniqueID);
            }
            catch (Exception bre)
            {
                Logger.error(StringTable.afot(1499641464) + bre.Message);
                MessageBox.Show(bre.Message,
                                Translator.GetTrad(StringTable.afot(1499645643)), MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                try
                {
                    serviceProxy.Close();
                }
                catch
                { }
                ResetControls(bre.Message);
                return;
            }

            if (anyErrors)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(this,
                                    Translator.GetTrad(StringTable.afot(1499645643)) + StringTable.afot(1499646711) + notificationErrors.ToString().Trim(),
                                    Translator.GetTrad(StringTable.afot(1499645643)),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                }));
                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                ResetControls(notificationErrors.ToString().Trim());
                notificationErrors.Clear();
                return;
            }

            progressBar.Dispatcher.Invoke(new Action(() =>
            {
                progressBar.IsIndeterminate = false;
                progressBar.Value = 0;
            }));
            Logger.message(StringTable.afot(1499641412));

            string remoteFolder = string.Empty;
            try
            {
                List<HyperVElement> toRemove = new List<HyperVElement>();
                foreach (HyperVElement el in wmh.fileList)
                {
                    if (el.driveType.Length > 0)
                    {
                        bool deselected = false;
                        foreach (SelectableDrive d in loadedVMs)
                        {
                            if (d.fileName == el.fileName && d.filePath == el.destPath && !d.selectedForBackup)
                            {
                                deselected = true;
                            }
                        }
                        if (deselected)
                        {
                            toRemove.Add(el);
                        }
                    }
                }
                foreach (HyperVElement el in toRemove)
                {
                    wmh.fileList.Remove(el);
                }

                ServiceFileStreamClient streamClient = sh.CreateFileStreamClient(currentServer, port);
                bool uploaded = false;
                string localFile = string.Empty;
                string remoteFile = string.Empty;
                string xmlLocal = string.Empty;
                string xmlRemote = string.Empty;
                bool exists = false;
                List<DoubleString> replacements = new List<DoubleString>();
                XmlDocument xmlDoc = new XmlDocument();
                bool doUpload = false;

                foreach (HyperVElement el in wmh.fileList)
                {
                    if (anyErrors)
                    {
                        Dispatcher.Invoke(new Action(() =>
                        {
                            MessageBox.Show(this,
                                            Translator.GetTrad(StringTable.afot(1499645643)) + StringTable.afot(1499646711) + notificationErrors.ToString().Trim(),
                                            Translator.GetTrad(StringTable.afot(1499645643)),
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Hand);
                        }));
                        progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                        ResetControls(notificationErrors.ToString().Trim());
                        notificationErrors.Clear();
                        return;
                    }
                    uploaded = false;
                    if (el.driveType.Length != 0)
                    {
                        localFile = destPath + StringTable.afot(1499465201) + el.driveType + StringTable.afot(1499465201) + el.fileName;
                    }
                    else
                    {
                        localFile = destPath + StringTable.afot(1499465201) + el.fileName;
                    }
                    if (!remotePath.EndsWith(StringTable.afot(1499465201)))
                    {
                        remotePath = remotePath + '\\';
                    }
                    if (el.driveType.Length != 0)
                    {
                        remoteFile = remotePath + FSHelper.ValidateStringForPath(wmh.name) + StringTable.afot(1499465201) + el.driveType + StringTable.afot(1499465201) + el.fileName;
                    }
                    else
                    {
                        remoteFile = remotePath + FSHelper.ValidateStringForPath(wmh.name) + StringTable.afot(1499465201) + el.fileName;
                    }
                    remoteFolder = remotePath + FSHelper.ValidateStringForPath(wmh.name);
                    if (el.fileName.ToUpperInvariant().EndsWith(StringTable.afot(1499636705)))
                    {
                        xmlLocal = localFile;
                        xmlRemote = remoteFile;
                    }
                    else
                    {
                        try
                        {
                            exists = serviceProxy.FileExists(token, remoteFile);
                            doUpload = false;
                            if (exists)
                            {
                                MessageBoxResult answer = MessageBox.Show(string.Format(Translator.GetTrad(StringTable.afot(1499641763)), el.fileName),
                                                                          Translator.GetTrad(StringTable.afot(1499641824)),
                                                                          MessageBoxButton.YesNo,
                                                                          MessageBoxImage.Question);
                                if (answer == MessageBoxResult.Yes)
                                {
                                    doUpload = true;
                                }
                                else
                                {
                                    Logger.message(StringTable.afot(1499641837) + el.fileName + StringTable.afot(1499641817));
                                    uploaded = true;
                                }
                            }
                            else
                            {
                                doUpload = true;
                            }
                            if (doUpload)
                            {
                                using (ProgressStream input = new ProgressStream(Alphaleonis.Win32.Filesystem.File.Open(localFile, Alphaleonis.Win32.Filesystem.FileMode.Open, Alphaleonis.Win32.Filesystem.FileAccess.Read)))
                                {
                                    input.setMsToWait(300L);
                                    input.ProgressChanged += Stream_ProgressChanged;
                                    input.Seek(0L, SeekOrigin.Begin);
                                    HyperVElement current = el;
                                    statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = StringTable.afot(1499641899) + current.fileName; }));
                                    uploaded = streamClient.Upload(remoteFile, token, input);
                                }
                                Logger.message(StringTable.afot(1499641837) + el.fileName + StringTable.afot(1499641621));
                            }
                            if (!uploaded)
                            {
                                Logger.error(StringTable.afot(1499641721));
                                ResetControls(Translator.GetTrad(StringTable.afot(1499641669)));
                                return;
                            }
                            replacements.Add(new DoubleString(Path.Combine(el.originalPath, el.fileName), remoteFile));
                        }
                        catch (Exception ex)
                        {
                            notificationErrors.AppendLine(ex.Message);
                            anyErrors = true;
                            ResetControls(ex.Message);
                            Logger.error(StringTable.afot(1499639970) + ex.Message);
                            MessageBox.Show(ex.Message,
                                            Translator.GetTrad(StringTable.afot(1499645643)), MessageBoxButton.OK,
                                            MessageBoxImage.Hand);
                        }
                    }
                }

                Logger.message(StringTable.afot(1499639937));
                xmlDoc.Load(xmlLocal);
                string xmlText = xmlDoc.InnerXml;
                foreach (DoubleString replacement in replacements)
                {
                    xmlText = xmlText.Replace(replacement.first, replacement.second);
                }
                xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlText);
                string tempDir = FolderManager.GetTempDirectory();
                string tempXml = Path.Combine(tempDir, xmlLocal.Substring(xmlLocal.LastIndexOf('\\') + 1));
                xmlDoc.Save(tempXml);

                exists = serviceProxy.FileExists(token, xmlRemote);
                doUpload = false;
                if (exists)
                {
                    MessageBoxResult answer = MessageBox.Show(string.Format(Translator.GetTrad(StringTable.afot(1499641763)), xmlLocal.Substring(xmlLocal.LastIndexOf('\\'))),
                                                              Translator.GetTrad(StringTable.afot(1499641824)),
                                                              MessageBoxButton.YesNo,
                                                              MessageBoxImage.Question);
                    if (answer == MessageBoxResult.Yes)
                    {
                        doUpload = true;
                    }
                    else
                    {
                        Logger.message(StringTable.afot(1499641837) + xmlLocal.Substring(xmlLocal.LastIndexOf('\\')) + StringTable.afot(1499641817));
                    }
                }
                else
                {
                    doUpload = true;
                }
                if (doUpload)
                {
                    using (Stream xmlStream = new FileStream(tempXml, FileMode.Open))
                    {
                        uploaded = streamClient.Upload(xmlRemote, token, xmlStream);
                    }
                    Logger.message(StringTable.afot(1499641837) + xmlLocal.Substring(xmlLocal.LastIndexOf('\\')) + StringTable.afot(1499641621));
                }
                if (!uploaded)
                {
                    Logger.error(StringTable.afot(1499640033));
                    ResetControls(Translator.GetTrad(StringTable.afot(1499641669)));
                    return;
                }
                try
                {
                    File.Delete(tempXml);
                    FSHelper.SafeDeleteDirectory(tempDir, true);
                }
                catch
                {
                }
                try
                {
                    streamClient.Close();
                }
                catch
                {
                }
            }
            catch (Exception e)
            {
                Logger.error(StringTable.afot(1499639857) + e.Message);
                MessageBox.Show(e.Message,
                                Translator.GetTrad(StringTable.afot(1499645643)), MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                try
                {
                    serviceProxy.Close();
                }
                catch
                { }
                ResetControls(e.Message);
                return;
            }

            Logger.message(StringTable.afot(1499639820));
            statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(StringTable.afot(1499642111)); }));
            bool overwriteRemote = false;
            overwriteCheck.Dispatcher.Invoke(new Action(() =>
            {
                if (overwriteCheck.IsChecked == true)
                {
                    overwriteRemote = true;
                }
                overwriteCheck.IsEnabled = false;
            }));
            progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = true; }));

            try
            {
                serviceProxy.SendBeat(StringTable.afot(1499642490));
            }
            catch
            {
                try
                {
                    try
                    {
                        serviceProxy.Close();
                    }
                    catch
                    {
                    }
                    serviceProxy = sh.OpenServiceClient(currentServer, port.ToString(), new InstanceContext(this), 1);
                    serviceProxy.Subscribe(serviceUniqueID);
                }
                catch (Exception e)
                {
                    Logger.error(StringTable.afot(1499639890) + e.Message);
                    MessageBox.Show(e.Message,
                                    Translator.GetTrad(StringTable.afot(1499645643)), MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                    try
                    {
                        serviceProxy.Close();
                    }
                    catch
                    { }
                    ResetControls(e.Message);
                    progressBar.Dispatcher.Invoke(new Action(() =>
                    {
                        progressBar.IsIndeterminate = false;
                        progressBar.Value = 0;
                    }));
                    return;
                }
            }
            try
            {
                serviceProxy.StartRestore(token, serviceUniqueID, overwriteRemote, remoteFolder);
            }
            catch (Exception e)
            {
                Logger.error(StringTable.afot(1499639890) + e.Message);
                MessageBox.Show(e.Message,
                                Translator.GetTrad(StringTable.afot(1499645643)), MessageBoxButton.OK,
                                MessageBoxImage.Hand);
                try
                {
                    serviceProxy.Close();
                }
                catch
                { }
                ResetControls(e.Message);
                progressBar.Dispatcher.Invoke(new Action(() =>
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Value = 0;
                }));
                return;
            }

            try
            {
                serviceProxy.Close();
            }
            catch
            { }
            if (anyErrors)
            {
                Logger.error(StringTable.afot(1499640247) + notificationErrors.ToString().Trim());
                Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show(this,
                                    Translator.GetTrad(StringTable.afot(1499640301)) + StringTable.afot(1499646711) + notificationErrors.ToString().Trim(),
                                    Translator.GetTrad(StringTable.afot(1499645643)),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                }));
                notificationErrors.Clear();
                statusLabel.Dispatcher.Invoke(new Action(() => { statusLabel.Content = Translator.GetTrad(StringTable.afot(1499640301)); }));
                progressBar.Dispatcher.Invoke(new Action(() =>
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Value = 0;
                }));
                ResetControls(string.Empty);
                return;
            }

            Logger.message(StringTable.afot(1499640209));
            progressBar.Dispatcher.Invoke(new Action(() =>
            {
                progressBar.IsIndeterminate = false;
                progressBar.Value = 100;
            }));
            Dispatcher.Invoke(new Action(() =>
            {
                MessageBox.Show(this,
                                Translator.GetTrad(StringTable.afot(1499640113)),
                                Translator.GetTrad(StringTable.afot(1499640113)),
                                MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
            }));
            Dispatcher.Invoke(new Action(() => { Close(); }));
        }

        #endregion

        #region Buttons

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Logger.killUniqueID(uniqueID);
            Logger.StatusEvent -= Logger_StatusEvent;
            try
            {
                NetworkOperations.RemoteAuth(myServer);
            }
            catch
            {
            }
        }

        private void buttonBackup_Click(object sender, RoutedEventArgs e)
        {
            if (this.destinationBox.Text.Length == 0)
            {
                MessageBox.Show(Translator.GetTrad(StringTable.afot(1499642439)), Translator.GetTrad(StringTable.afot(1499645643)),
                                MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (!firstTry)
            {
                try
                {
                    PinvokeWindowsNetworking.ErrorClass loginError = null;
                    loginError = NetworkOperations.Authenticate(myServer, domain, user, password);
                    if (loginError != null)
                    {
                        throw new Exception(Translator.GetTrad(StringTable.afot(1499638569)) + StringTable.afot(1499646711) + loginError.message
                                            + StringTable.afot(1499489372) + loginError.num + StringTable.afot(1499489357));
                    }
                }
                catch (Exception ex)
                {
                    Logger.error(StringTable.afot(1499642797) + ex.Message);
                    MessageBox.Show(Translator.GetTrad(StringTable.afot(1499642439)),
                                    Translator.GetTrad(StringTable.afot(1499645643)),
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Hand);
                    return;
                }
            }

            if (!MachineInfo.IsWindows8OrGreater(false))
            {
                foreach (SelectableDrive sd in loadedVMs)
                {
                    if (sd.fileName.ToUpperInvariant().EndsWith(StringTable.afot(1499642877)))
                    {
                        MessageBox.Show(Translator.GetTrad(StringTable.afot(1499642857)),
                                        Translator.GetTrad(StringTable.afot(1499645643)),
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Hand);
                        return;
                    }
                }
            }
            if (radioLocal.IsChecked == true)
            {
                Feedback.sendFeedback(StringTable.afot(1499638491), StringTable.afot(1499642205), StringTable.afot(1499642646));
            }
            else
            {
                Feedback.sendFeedback(StringTable.afot(1499638491), StringTable.afot(1499642205), StringTable.afot(1499642626));
            }

            CreateWorkerThread();
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            DisableControls();
            anyErrors = false;
            notificationErrors = new StringBuilder();
        }

        private void buttonSource_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Multiselect = false;
            ofd.DefaultExt = StringTable.afot(1499642496);
            string xmlPath;
            bool success;
            Nullable<bool> result = ofd.ShowDialog();
            if (result == true)
            {
                // Copy FileName.
                string[] filePath = ofd.FileNames;
                xmlPath = filePath[0];
                Stream _fileStream;
                success = false;
                try
                {
                    _fileStream = File.Open(xmlPath,
                                            FileMode.Open,
                                            FileAccess.Read);
                    success = true;
                    XmlSerializer serializer = new XmlSerializer(typeof(HyperVBackupInformation));

                    try
                    {
                        wmh = (HyperVBackupInformation)serializer.Deserialize(_fileStream);
                    }
                    finally
                    {
                        _fileStream.Close();
                    }
                    destPath = xmlPath.Substring(0, xmlPath.LastIndexOf('\\'));
                    sourceBox.Text = xmlPath;
                }
                catch (Exception error)
                {
                    Logger.alert(StringTable.afot(1499642510)
                        + success.ToString() + StringTable.afot(1499642423)
                        + error.Message);
                    if (success)
                        MessageBox.Show(Translator.GetTrad(StringTable.afot(1499642429)));
                    else
                        MessageBox.Show(error.Message);
                    return;
                }

                vmNameBox.Text = wmh.name + StringTable.afot(1499642373);
                settingsBox.Text = wmh.settingsPath;
                snapshotBox.Text = wmh.snapshotPath;
                this.loadedVMs.Clear();
                foreach (HyperVElement bla in wmh.fileList)
                {
                    if (bla.driveType.Length > 0)
                    {
                        SelectableDrive driveElement = new SelectableDrive(bla.driveType + StringTable.afot(1499645233) + bla.destPath + StringTable.afot(1499465201) + bla.fileName, bla.destPath, bla.fileName);
                        loadedVMs.Add(driveElement);
                    }
                }
                vmNameBox.IsEnabled = true;
                settingsBox.IsEnabled = true;
                snapshotBox.IsEnabled = true;
                buttonDestination.IsEnabled = true;
                destinationBox.IsEnabled = true;
            }
        }

        //Code to browse to view destination directory
        private void buttonDestination_Click(object sender, RoutedEventArgs e)
        {
            string selected = string.Empty;
            if (radioLocal.IsChecked == true)
            {
                try
                {
                    FolderPicker picker = new FolderPicker();
                    picker.SetFolderMode(true);
                    picker.SetTitle(StringTable.afot(1499642490));
                    FolderDialogResult dialogResult = picker.ShowPicker();
                    if (dialogResult != FolderDialogResult.OK)
                    {
                        return;
                    }
                    selected = picker.GetSelectedPath();
                }
                catch (Exception)
                {
                    Logger.alert(StringTable.afot(1499649255));
                    System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
                    fbd.Description = StringTable.afot(1499642470);
                    fbd.ShowDialog();
                    if (fbd.SelectedPath == string.Empty)
                    {
                        return;
                    }
                    selected = fbd.SelectedPath;
                }
            }
            else
            {
                selected = SelectRemoteDisk();
            }
            if (selected == string.Empty)
                return;
            destinationBox.Text = selected;
            buttonBackup.IsEnabled = true;
        }

        private string SelectRemoteDisk()
        {
            DiskSelectionWindow diskWindow;
            bool keep;
            long size = -1L;
            try
            {
                List<HyperVElement> selectedElements = new List<HyperVElement>();
                List<HyperVElement> allElements = wmh.fileList;
                foreach (HyperVElement el in wmh.fileList)
                {
                    keep = true;
                    if (el.driveType.Length > 0)
                    {
                        foreach (SelectableDrive d in loadedVMs)
                        {
                            if (el.destPath == d.filePath && el.fileName == d.fileName)
                            {
                                if (!d.selectedForBackup)
                                {
                                    keep = false;
                                }
                                break;
                            }
                        }
                    }
                    if (keep)
                    {
                        selectedElements.Add(el);
                    }
                }
                wmh.fileList = selectedElements;
                try
                {
                    size = HyperVClass.BackupSize(wmh, sourceBox.Text.Substring(0, sourceBox.Text.LastIndexOf('\\')));
                }
                finally
                {
                    wmh.fileList = allElements;
                }
            }
            catch
            {
            }
            diskWindow = new DiskSelectionWindow(size);
            diskWindow.Owner = this;
            diskWindow.ShowDialog();
            if (diskWindow.angq)
            {
                remotePath = diskWindow.angr;
                currentServer = diskWindow.angs;
                port = diskWindow.angt;
                return StringTable.afot(1499489372) + currentServer + StringTable.afot(1499648220) + remotePath;
            }
            return string.Empty;
        }

        private void radioLocal_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                destinationBox.IsEnabled = true;
                remoteDestination = destinationBox.Text;
                destinationBox.Text = localDestination;
            }
            catch
            {
            }
        }

        private void radioNetwork_Checked(object sender, RoutedEventArgs e)
        {
            destinationBox.IsEnabled = false;
            localDestination = destinationBox.Text;
            destinationBox.Text = remoteDestination;
            string temp = SelectRemoteDisk();
            if (temp == string.Empty)
                return;
            destinationBox.Text = temp;
            buttonBackup.IsEnabled = true;
        }

        private void destinationBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (destinationBox.Text.Length > 0)
            {
                buttonBackup.IsEnabled = true;
                return;
            }
            buttonBackup.IsEnabled = false;
        }

        private void buttonNetworkInfo_Click(object sender, RoutedEventArgs e)
        {
            string server = string.Empty;
            PinvokeWindowsNetworking.ErrorClass loginError;
            int slashPos = 0;
            server = sourceBox.Text.Substring(2);
            try
            {
                slashPos = server.IndexOf('\\');
            }
            catch
            {
            }
            if (slashPos > 0)
            {
                server = server.Substring(0, slashPos);
            }
            myServer = server;
            CredentialsWindow credentials = new CredentialsWindow(StringTable.afot(1499637834) + server, sourceBox.Text);
            if (domain != null)
            {
                credentials.SetDomain(domain);
            }
            if (user != null)
            {
                credentials.SetUserName(user);
            }
            if (password != null)
            {
                credentials.SetPassword(password);
            }
            credentials.SetUseCustomCredentials(firstTry);
            credentials.ShowDialog();
            if (credentials.IsConfirmed)
            {
                if (!credentials.GetUseCustomCredentials())
                {
                    domain = credentials.GetDomain();
                    user = credentials.GetUserName();
                    password = credentials.GetPassword();
                    firstTry = false;
                    loginError = null;
                    loginError = NetworkOperations.Authenticate(myServer, domain, user, password);
                    if (loginError != null)
                    {
                        MessageBox.Show(Translator.GetTrad(StringTable.afot(1499638569)) + StringTable.afot(1499646711) + loginError.message
                                        + StringTable.afot(1499489372) + loginError.num + StringTable.afot(1499489357),
                                        Translator.GetTrad(StringTable.afot(1499645643)),
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Hand);
                        return;
                    }
                }
                else
                {
                    domain = string.Empty;
                    user = string.Empty;
                    password = string.Empty;
                    firstTry = true;
                }
            }
        }

        private void sourceBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateNetworkInfoButton();
        }

        private void UpdateNetworkInfoButton()
        {
            if (sourceBox.Text.StartsWith(StringTable.afot(1499464991)) && sourceBox.Text.Length > 2)
            {
                buttonNetworkInfo.IsEnabled = true;

                return;
            }
            buttonNetworkInfo.IsEnabled = false;
        }

        #endregion
    }
}
