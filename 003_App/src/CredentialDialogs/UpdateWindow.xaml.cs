using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;
using ServiceInstallerLogic.Properties;
using Virtualization.HyperV;

namespace CredentialDialogs
{
    public sealed partial class UpdateWindow : Window
    {
        public enum UpdateResult
        {
            Updated = 0,
            Failed = 2,
            UpToDate = 3,
            NotStarted = 4
        }

        private double currentProgress;
        private Thread updateThread;
        private long packageLength;
        private readonly Int32 downloadProgressShare = 60;
        private readonly Int32 uploadProgressShare = 20;
        private MemoryStream packageStream = new MemoryStream();
        public UpdateResult updateResult = UpdateResult.NotStarted;
        public UraniumServiceClientClient uraniumClient;
        public ServiceFileStreamClient fileStreamClient;
        public InstanceContext instanceContext;
        public UpdateWindow(UraniumServiceClientClient client, ServiceFileStreamClient streamClient, InstanceContext context)
        {
            InitializeComponent();
            headerText.Text = Translator.GetTrad("GUtqUqO8LFMNMCZTW1ISWRRg4iN2LLX7");
            updateButton.Content = Translator.GetTrad("pSFkAAUVQtaeZvqgpVzHrJSUAdjxasu8");
            closeButton.Content = Translator.GetTrad("XdCiLDsta0YEQs6Datpnh2QtQ2E8gYqx");
            window.Title = Translator.GetTrad("QnA8aqePHZDaXpqTx3Si92U1pmvayOzn");
            progressBar.Value = 0;
            uraniumClient = client;
            fileStreamClient = streamClient;
            instanceContext = context;
        }
        private void CloseButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
        {
            Close();
        }
        private UpdateResult RunUpdate()
        {
            var result = UpdateResult.NotStarted;
            var host = uraniumClient.Endpoint.Address.Uri.Host;
            var port = uraniumClient.Endpoint.Address.Uri.Port.ToString();
            try
            {
                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0; }));
                try
                {
                    var webClient = new WebClient();
                    var checkResponse = webClient.DownloadString("http://www.updates.example/Uranium/check.php?version=" + ServiceVersion.GetSmallServiceVersion() + "&iu=");
                    checkResponse = PelvavioCryptoUtils.AES128_Decrypt(checkResponse, KeyCollector.RequestKey(KeyCollector.KeyType.TransferKey));
                    var checkFields = checkResponse.Split('|');
                    packageLength = Convert.ToInt64(checkFields[0]);
                    using (var downloadStream = new ProgressStream(webClient.OpenRead("http://www.updates.example/Uranium/check.php?version=" + ServiceVersion.GetSmallServiceVersion())))
                    {
                        downloadStream.setMsToWait(100);
                        downloadStream.ProgressChanged += (sender, args) =>
                        {
                            var progressStream = (ProgressStream)sender;
                            var newProgress = 0.0;
                            try { newProgress = (progressStream.Position * downloadProgressShare) / packageLength; }
                            catch
                            {
                                // ignored
                            }

                            if (currentProgress != newProgress)
                            {
                                currentProgress = newProgress;
                                progressBar.Dispatcher.Invoke(new Action(ShowDownloadProgress));
                            }
                        };
                        Logger.message("Downloading Uranium " + ServiceVersion.GetSmallServiceVersion(), ServiceEvent.None);
                        progressText.Dispatcher.Invoke(new Action(() => { progressText.Text = Translator.GetTrad("AP8eaKKqUAKSu5pypAIZg37RIYuk9vqM"); }));
                        downloadStream.CopyTo(packageStream);
                    }
                    packageStream.Seek(0, SeekOrigin.Begin);
                    var packageHash = string.Empty;
                    var packageReader = new StreamReader(packageStream);
                    packageHash = packageReader.ReadToEnd();
                    packageHash = HashHelper.EncryptMD5standardPelnorix(packageHash, false);
                    if (packageHash != checkFields[1]) { throw new Exception("HbOkf1ZS3olJYxpXW9JE3PRUpk5jyccM"); }

                }
                catch
                {
                    packageStream = new MemoryStream(ServiceInstallerLogic.Properties.Resources.Uranium_Remote_Service);
                    packageLength = ServiceInstallerLogic.Properties.Resources.Uranium_Remote_Service.Length;
                }

                progressBar.Dispatcher.Invoke(new Action(ShowDownloadComplete));
                packageStream.Seek(0L, SeekOrigin.Begin);
                if (global::System.Text.Encoding.ASCII.GetString(packageStream.ToArray(), 0, packageStream.ToArray().Length) == "<html>")
                {
                    throw new Exception("NAF48jLikUpXBbS0tqKCxCfEbviMlgZG");
                }
                Logger.message("Recibiendo paquete del servicio.", ServiceEvent.None);
                var packageSignature = HashHelper.Sha512(packageStream.ToArray());
                packageSignature = PelvavioCryptoUtils.AES128_Encrypt(packageSignature, KeyCollector.RequestKey(KeyCollector.KeyType.TransferKey));
                var token = string.Empty;
                var generatedString = uraniumClient.GenerateString();
                var hardwareId = global::System.Text.Encoding.Default.GetString(KeyProvider.GetDiskSerial());
                token = Token.DecodeToken(uraniumClient.GetToken(Token.CallServiceForToken(hardwareId, generatedString)));
                Logger.message("Solicitud de acceso correcta.", ServiceEvent.None);
                var prepareResult = uraniumClient.PrepareUpdate(token, packageSignature);
                switch (prepareResult)
                {
                    case "ALREADY_UPDATED":
                        progressText.Dispatcher.Invoke(new Action(ShowAlreadyUpdated));
                        result = UpdateResult.UpToDate;
                        break;
                    case "SERVICE_NOT_INSTALLED":
                        progressText.Dispatcher.Invoke(new Action(ShowServiceNotInstalled));
                        Logger.alert("El servicio no está instalado en el sistema.", ServiceEvent.None);
                        result = UpdateResult.Failed;
                        break;
                    default:
                        progressText.Dispatcher.Invoke(new Action(ShowUploading));
                        packageStream.Seek(0L, SeekOrigin.Begin);
                        var uploaded = fileStreamClient.Upload(global::System.IO.Path.Combine(prepareResult, "update.raw"), token, packageStream);
                        packageStream.Close();
                        if (!uploaded)
                        {
                            throw new Exception("Error uploading temporal file.");
                        }
                        progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = downloadProgressShare + uploadProgressShare; }));
                        Logger.message("Paquete actualizado correctamente.", ServiceEvent.None);
                        var executeResult = uraniumClient.ExecuteUpdate();
                        switch (executeResult)
                        {
                            case "OK":
                                progressText.Dispatcher.Invoke(new Action(ShowUpdateApplied));
                                result = UpdateResult.UpToDate;
                                break;
                            case "ERROR_OPENING_UPDATE":
                                progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = true; }));
                                progressText.Dispatcher.Invoke(new Action(ShowStartingService));
                                try
                                {
                                    var serviceController = new ServiceController("UraniumService", host);
                                    serviceController.Start();
                                    try
                                    {
                                        serviceController.WaitForStatus(ServiceControllerStatus.Running, new global::System.TimeSpan(0, 0, 30));
                                    }
                                    catch (global::System.ServiceProcess.TimeoutException)
                                    {
                                    }
                                    if (serviceController.Status != ServiceControllerStatus.Running)
                                    {
                                        try
                                        {
                                            serviceController.Stop();
                                        }
                                        catch { }

                                        Logger.error("No se ha podido iniciar el servicio después de actualizarlo.", ServiceEvent.None);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.alert("Error de estado del servicio: " + ex.Message, ServiceEvent.None);
                                    Thread.Sleep(10000);
                                }

                                progressBar.Dispatcher.Invoke(new Action(() =>
                                {
                                    progressBar.IsIndeterminate = false;
                                    progressBar.Value = 100;
                                }));
                                progressText.Dispatcher.Invoke(new Action(ShowUpdateCompleted));
                                result = UpdateResult.Updated;
                                break;
                            default:
                            {
                                Logger.error("No se ha podido actualizar el servicio " + host + " de " + port + ": " + executeResult, ServiceEvent.None);
                                progressText.Dispatcher.Invoke(new Action(ShowUpdateFailed));
                                result = UpdateResult.Failed;
                            }
                                break;
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                result = UpdateResult.Failed;
                Logger.error("Error actualizando el servicio " + host + " de " + port + ": " + ex.Message, ServiceEvent.None);
                progressText.Dispatcher.Invoke(new Action(() => { progressText.Text = Translator.GetTrad("yjnTihJAgYtTw5DP9Kixx1Lxvpga5Pyf"); }));
            }

            return result;
        }

        private void UpdateButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
        {
            closeButton.Content = Translator.GetTrad("KvXTdENMXytHcGAgFgKYu81my7iyqyh8");
            updateButton.IsEnabled = false;
            progressBar.Visibility = Visibility.Visible;
            updateThread = new Thread(UpdateThreadProc);
            updateThread.SetApartmentState(ApartmentState.STA);
            updateThread.IsBackground = true;
            updateThread.Start();
        }

        private void ShowDownloadComplete() { progressBar.Value = downloadProgressShare; }

        private void ShowAlreadyUpdated() { progressText.Text = Translator.GetTrad("mQYEelwVzPgyaycgOGxJ9sDa8dhB49hP"); }

        private void ShowServiceNotInstalled() { progressText.Text = Translator.GetTrad("BpQY53eQVh7nHYPKUVw3JyJJxcsWZXbu"); }

        private void ShowUploading() { progressText.Text = Translator.GetTrad("AfAo1aBoIRROk7VAFfUwf9gsj0CkMZC0"); }

        private void ShowUpdateApplied() { progressText.Text = Translator.GetTrad("mQYEelwVzPgyaycgOGxJ9sDa8dhB49hP"); }

        private void ShowUpdateFailed() { progressText.Text = Translator.GetTrad("yjnTihJAgYtTw5DP9Kixx1Lxvpga5Pyf"); }

        private void ShowStartingService() { progressText.Text = Translator.GetTrad("qm2pzsVGSbTg6xXBwCmuAypUSDWz3P92"); }
        private void ShowUpdateCompleted() { progressText.Text = Translator.GetTrad("hpjHStqtq1JaA8KdKndcQCDjlXdUWzH5"); }

        private void UpdateThreadProc()
        {
            updateResult = RunUpdate();
            progressBar.Dispatcher.Invoke(new Action(StopIndeterminate));
            if (updateResult == UpdateResult.Failed) { updateButton.Dispatcher.Invoke(new Action(EnableRetryButton)); }

            closeButton.Dispatcher.Invoke(new Action(() =>
            {
                closeButton.Content = Translator.GetTrad("wqmwGUF8IcXFrNsBPaHKOYRuFBE34b96");
                closeButton.IsEnabled = true;
            }));
        }
        private void StopIndeterminate() { progressBar.IsIndeterminate = false; }
        private void EnableRetryButton()
        {
            updateButton.Content = Translator.GetTrad("rgWMudp1ItEXrhSaYaKqyJLb3rAMTYxO");
            updateButton.IsEnabled = true;
        }
        private void ShowDownloadProgress() { progressBar.Value = currentProgress; }
    }
}
