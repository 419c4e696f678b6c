using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CommonLogic.Menu;
using System.ServiceProcess;
using Virtualization.HyperV;
using ServiceInstallerLogic.Properties;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.ServiceModel.Channels;
using System.Security.Cryptography;
using ServiceLogic;
using CommonLogic;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;
using System.Data.Services.Client;
using CommonLogic.Legacy;

namespace App.Reporting
{
    /// <summary>
    /// Lógica de interacción para Flyout_instalationProgress.xaml
    /// </summary>
    public sealed partial class Flyout_instalationProgress : Window
    {
        private double progressValue;

        private int downloadShare;

        private int uploadShare;

        private Thread updateThread;

        private MemoryStream serviceStream;

        private long totalBytes;

        public UraniumServiceClientClient serviceClient;

        public ServiceFileStreamClient fileStreamClient;

        public InstanceContext instanceContext;

        public Flyout_instalationProgress.dsc result = Flyout_instalationProgress.dsc.None;

        public Flyout_instalationProgress(UraniumServiceClientClient client, ServiceFileStreamClient fileClient, InstanceContext context)
        {
            InitializeComponent();
            titleText.Text = Translator.GetTrad("urmasterafterserviceinstalltitle");
            updateButton.Content = Translator.GetTrad("cancel");
            closeButton.Content = Translator.GetTrad("periodicalbackupadd_continue");
            flyout.Title = Translator.GetTrad("UraniumDownload");
            progressBar.Value = 0.0;
            serviceClient = client;
            fileStreamClient = fileClient;
            instanceContext = context;
            serviceStream = new MemoryStream();
            downloadShare = 60;
            uploadShare = 20;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            closeButton.Content = Translator.GetTrad("Updating");
            updateButton.IsEnabled = false;
            progressBar.Visibility = Visibility.Visible;
            updateThread = new Thread(new ThreadStart(this.RunUpdateThread));
            updateThread.SetApartmentState(ApartmentState.STA);
            updateThread.IsBackground = true;
            updateThread.Start();
        }

        private Flyout_instalationProgress.dsc RunUpdate()
        {
            string[] errorParts;
            string[] failureParts;
            ProgressStream progressStream;
            string downloadedHash;
            StreamReader reader;
            string host = serviceClient.Endpoint.Address.Uri.Host;
            string versionInfo;
            string serviceHash;
            string token;
            string generated;
            string key;
            string updatePath;
            string updateResponse;
            string port = serviceClient.Endpoint.Address.Uri.Port.ToString();
            WebClient webClient;
            char[] separators;
            string[] versionParts;
            bool uploaded;
            try
            {
                progressBar.Dispatcher.Invoke(new Action(() =>
                    {
                        progressBar.Value = (double)0;
                    }), new object[0]);
                try
                {
                    webClient = new WebClient();
                    versionInfo = webClient.DownloadString(StringTable.afot(1499627908) + ServiceVersion.GetSmallServiceVersion() + StringTable.afot(1499627830));
                    versionInfo = PelvavioCryptoUtils.AES128_Decrypt(versionInfo, KeyCollector.RequestKey(KeyCollector.KeyType.ServiceUpdate));
                    System.String versionText = versionInfo;
                    separators = new char[] { '|' };
                    versionParts = versionText.Split(separators);
                    totalBytes = Convert.ToInt64(versionParts[0]);
                    progressStream = new ProgressStream(webClient.OpenRead(StringTable.afot(1499627908) + ServiceVersion.GetSmallServiceVersion()));
                    try
                    {
                        progressStream.setMsToWait(100);
                        progressStream.ProgressChanged += new System.EventHandler<System.ComponentModel.ProgressChangedEventArgs>((object sender, System.ComponentModel.ProgressChangedEventArgs e) =>
                            {
                                ProgressStream stream = (ProgressStream)sender;
                                double value = 0;
                                try
                                {
                                    value = stream.Position * downloadShare / totalBytes;
                                }
                                catch
                                {
                                }
                                if (progressValue != value)
                                {
                                    progressValue = value;
                                    progressBar.Dispatcher.Invoke(new Action(() =>
                                        {
                                            progressBar.Value = progressValue;
                                        }), new object[0]);
                                }
                            });
                        Logger.message(StringTable.afot(1499627810) + ServiceVersion.GetSmallServiceVersion(), ServiceEvent.None, string.Empty);
                        statusText.Dispatcher.Invoke(new Action(() =>
                            {
                                statusText.Text = Translator.GetTrad("master_global_downloadingUraniumFiles");
                            }), new object[0]);
                        progressStream.CopyTo(serviceStream);
                    }
                    finally
                    {
                        ((IDisposable)progressStream).Dispose();
                    }
                    serviceStream.Seek(0, SeekOrigin.Begin);
                    downloadedHash = string.Empty;
                    reader = new StreamReader(serviceStream);
                    downloadedHash = reader.ReadToEnd();
                    downloadedHash = HashHelper.EncryptMD5standardPelnorix(downloadedHash, false);
                    if (downloadedHash != versionParts[1])
                    {
                        throw new Exception(StringTable.afot(1499627897));
                    }
                }
                catch
                {
                    serviceStream = new MemoryStream(ServiceInstallerLogic.Properties.Resources.Uranium_Remote_Service);
                    totalBytes = (long)ServiceInstallerLogic.Properties.Resources.Uranium_Remote_Service.Length;
                }
                progressBar.Dispatcher.Invoke(new Action(() =>
                    {
                        progressBar.Value = (double)downloadShare;
                    }), new object[0]);
                serviceStream.Seek(0, SeekOrigin.Begin);
                if (System.Text.Encoding.ASCII.GetString(serviceStream.ToArray(), 0, serviceStream.ToArray().Length) == StringTable.afot(1499627840))
                {
                    throw new Exception(StringTable.afot(1499627855));
                }
                Logger.message(StringTable.afot(1499628184), ServiceEvent.None, string.Empty);
                serviceHash = HashHelper.Sha512(serviceStream.ToArray());
                serviceHash = PelvavioCryptoUtils.AES128_Encrypt(serviceHash, KeyCollector.RequestKey(KeyCollector.KeyType.ServiceUpdate));
                token = string.Empty;
                generated = serviceClient.GenerateString();
                key = System.Text.Encoding.Default.GetString(KeyProvider.aikd());
                token = Token.DecodeToken(serviceClient.GetToken(Token.CallServiceForToken(key, generated)));
                Logger.message(StringTable.afot(1499628172), ServiceEvent.None, string.Empty);
                updatePath = serviceClient.PrepareUpdate(token, serviceHash);
                if (updatePath == StringTable.afot(1499628250))
                {
                    statusText.Dispatcher.Invoke(new Action(() =>
                        {
                            statusText.Text = Translator.GetTrad("UraniumMasterServerMainteinance");
                        }), new object[0]);
                    return Flyout_instalationProgress.dsc.Maintenance;
                }
                if (updatePath == StringTable.afot(1499628233))
                {
                    statusText.Dispatcher.Invoke(new Action(() =>
                        {
                            statusText.Text = Translator.GetTrad("master_global_alreadyserviceinmaintenceMode");
                        }), new object[0]);
                    Logger.alert(StringTable.afot(1499628092), ServiceEvent.None, string.Empty);
                    return Flyout_instalationProgress.dsc.Failed;
                }
                statusText.Dispatcher.Invoke(new Action(() =>
                    {
                        statusText.Text = Translator.GetTrad("ServerCommunicationEstablished");
                    }), new object[0]);
                serviceStream.Seek(0, SeekOrigin.Begin);
                uploaded = fileStreamClient.Upload(Path.Combine(updatePath, StringTable.afot(1499628042)), token, serviceStream);
                serviceStream.Close();
                if (!uploaded)
                {
                    throw new Exception(StringTable.afot(1499628141));
                }
                progressBar.Dispatcher.Invoke(new Action(() =>
                    {
                        progressBar.Value = (double)(downloadShare + uploadShare);
                    }), new object[0]);
                Logger.message(StringTable.afot(1499628101), ServiceEvent.None, string.Empty);
                updateResponse = serviceClient.ExecuteUpdate();
                if (updateResponse == StringTable.afot(1499628433))
                {
                    statusText.Dispatcher.Invoke(new Action(() =>
                        {
                            statusText.Text = Translator.GetTrad("UraniumMasterServerMainteinance");
                        }), new object[0]);
                    return Flyout_instalationProgress.dsc.Maintenance;
                }
                if (updateResponse != StringTable.afot(1499466003))
                {
                    errorParts = new string[] { StringTable.afot(1499628423), host, StringTable.afot(1499492441), port, StringTable.afot(1499645233), updateResponse };
                    Logger.error(string.Concat(errorParts), ServiceEvent.None, string.Empty);
                    statusText.Dispatcher.Invoke(new Action(() =>
                        {
                            statusText.Text = Translator.GetTrad("ServerConnectionFailed");
                        }), new object[0]);
                    return Flyout_instalationProgress.dsc.Failed;
                }
                progressBar.Dispatcher.Invoke(new Action(() =>
                    {
                        progressBar.IsIndeterminate = true;
                    }), new object[0]);
                statusText.Dispatcher.Invoke(new Action(() =>
                    {
                        statusText.Text = Translator.GetTrad("master_global_serviceconnection");
                    }), new object[0]);
                try
                {
                    ServiceController controller = new ServiceController(StringTable.afot(1499628526), host);
                    controller.Start();
                    try
                    {
                        controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                    }
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        try
                        {
                            controller.Stop();
                        }
                        catch
                        {
                        }
                        Logger.error(StringTable.afot(1499628483), ServiceEvent.None, string.Empty);
                    }
                }
                catch (Exception startError)
                {
                    Logger.alert(StringTable.afot(1499628329) + startError.Message, ServiceEvent.None, string.Empty);
                    Thread.Sleep(10000);
                }
                progressBar.Dispatcher.Invoke(new Action(() =>
                    {
                        progressBar.IsIndeterminate = false;
                        progressBar.Value = (double)100;
                    }), new object[0]);
                statusText.Dispatcher.Invoke(new Action(() =>
                    {
                        statusText.Text = Translator.GetTrad("master_global_upgradeedSuccessfully");
                    }), new object[0]);
                return Flyout_instalationProgress.dsc.Success;
            }
            catch (Exception ex)
            {
                failureParts = new string[] { StringTable.afot(1499628393), host, StringTable.afot(1499492441), port, StringTable.afot(1499645233), ex.Message };
                Logger.error(string.Concat(failureParts), ServiceEvent.None, string.Empty);
                statusText.Dispatcher.Invoke(new Action(() =>
                    {
                        statusText.Text = Translator.GetTrad("ServerConnectionFailed");
                    }), new object[0]);
                return Flyout_instalationProgress.dsc.Failed;
            }
        }

        private void RunUpdateThread()
        {
            result = RunUpdate();
            progressBar.Dispatcher.Invoke(new Action(this.StopIndeterminate), new object[0]);
            if (result == Flyout_instalationProgress.dsc.Failed)
            {
                updateButton.Dispatcher.Invoke(new Action(() =>
                    {
                        updateButton.Content = Translator.GetTrad("Close");
                        updateButton.IsEnabled = true;
                    }), new object[0]);
            }
            closeButton.Dispatcher.Invoke(new Action(this.EnableCloseButton), new object[0]);
        }

        private void StopIndeterminate()
        {
            progressBar.IsIndeterminate = false;
        }

        private void EnableCloseButton()
        {
            closeButton.Content = Translator.GetTrad("OK");
            closeButton.IsEnabled = true;
        }
    }
}
