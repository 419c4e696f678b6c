#region

using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using CommonLogic.Components;
using CommonLogic.Objects;
using ServiceInstallerLogic.Properties;
using Virtualization.HyperV;

#endregion

namespace App.RemoteDisks {
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public sealed partial class UpdateWindow : Window {
        private double lastValue;
        private Thread myThread;
        private long serviceBytes;
        private MemoryStream ServiceStream = new MemoryStream();
        public UraniumServiceClientClient serviceClient;
        public ServiceFileStreamClient fileClient;
        public InstanceContext callback;

        public enum UpdateResult {
            FAIL = 2,
            OK = 0,
            RESTART = 1,
            UPTODATE = 3,
            NONE = 4
        }

        private int imgMaxWidth = 60;
        private int imgWidth = 20;

        public UpdateResult result = UpdateResult.NONE;

        public UpdateWindow(UraniumServiceClientClient i_remoteServiceConnection, ServiceFileStreamClient i_remoteFileConnection, InstanceContext instanceCallback) {
            InitializeComponent();
            messageText.Text = Translator.GetTrad(ResourceStrings.vrc(1400830610));
            cancelButton.Content = Translator.GetTrad(ResourceStrings.vrc(1400830572));
            btnReinstall.Content = Translator.GetTrad(ResourceStrings.vrc(1400830547));
            UrUpdate.Title = Translator.GetTrad(ResourceStrings.vrc(1400826432));
            progressBar.Value = 0;
            serviceClient = i_remoteServiceConnection;
            fileClient = i_remoteFileConnection;
            callback = instanceCallback;
        }

        private UpdateResult updateService() {
            var hostname = serviceClient.Endpoint.Address.Uri.Host;
            var port = serviceClient.Endpoint.Address.Uri.Port.ToString();

            try {
                progressBar.Dispatcher.Invoke(new Action(() => progressBar.Value = 0));

				string hash;
				string [] serviceHashDecrypted;

				try
				{
					ServiceStream = new MemoryStream();

					var wc = new WebClient();

					var encryptedHash = wc.DownloadString(ResourceStrings.vrc(1400830565) + ServiceVersion.GetSmallServiceVersion() + ResourceStrings.vrc(1400829363));
					encryptedHash = PelvavioCryptoUtils.AES128_Decrypt(encryptedHash, KeyCollector.RequestKey(KeyCollector.KeyType.Normal));

					serviceHashDecrypted = encryptedHash.Split('|');

					serviceBytes = Convert.ToInt64(serviceHashDecrypted[0]);

					using (var wp = new ProgressStream(wc.OpenRead(ResourceStrings.vrc(1400830565) + ServiceVersion.GetSmallServiceVersion())))
					{
						wp.setMsToWait(100);

						wp.ProgressChanged += (a, b) => {
							var downloadProgress = 0.0;

							try {
								downloadProgress = wp.Position * imgMaxWidth / serviceBytes;
							}
							catch {
							}

							if (lastValue != downloadProgress)
							{
								lastValue = downloadProgress;
								progressBar.Dispatcher.Invoke(new Action(() => progressBar.Value = lastValue));
							}
						};

						Logger.message(ResourceStrings.vrc(1400829391) + ServiceVersion.GetSmallServiceVersion(), CommonLogic.Const.ServiceEvent.Open);

						statusText.Dispatcher.Invoke(new Action(() => statusText.Text = Translator.GetTrad(ResourceStrings.vrc(1400829819))));

						wp.CopyTo(ServiceStream);
					}

					ServiceStream.Seek(0, SeekOrigin.Begin);

					var hashValue = string.Empty;

					var sr = new StreamReader(ServiceStream);

					hashValue = sr.ReadToEnd();

					hashValue = HashHelper.EncryptMD5standardAlberto(hashValue);

					if (hashValue != serviceHashDecrypted[1])
						throw new Exception(ResourceStrings.vrc(1400829194));
				}
				catch
				{
					ServiceStream = new MemoryStream(ServiceInstallerLogic.Properties.Resources.Uranium_Remote_Service);
					serviceBytes = ServiceInstallerLogic.Properties.Resources.Uranium_Remote_Service.Length;
				}

				progressBar.Dispatcher.Invoke(new Action(() => progressBar.Value = imgMaxWidth));
				
				ServiceStream.Seek(0, SeekOrigin.Begin);

					if (Encoding.ASCII.GetString(ServiceStream.ToArray(), 0, ServiceStream.ToArray().Length) == ResourceStrings.vrc(1400829217)) {
						
						throw new Exception(ResourceStrings.vrc(1400829244));
						
					}

					Logger.message(ResourceStrings.vrc(1400829289), CommonLogic.Const.ServiceEvent.Open);

					hash = HashHelper.Sha512(ServiceStream.ToArray());
					hash = PelvavioCryptoUtils.AES128_Encrypt(hash, KeyCollector.RequestKey(KeyCollector.KeyType.Normal));

					var tokenStream2 = string.Empty;

					var r = serviceClient.GenerateString();
					var k = Encoding.Default.GetString(KeyBytesProvider.dtb());
					tokenStream2 = Token.DecodeToken(serviceClient.GetToken(Token.CallServiceForToken(k, r)));

					Logger.message(ResourceStrings.vrc(1400829309), CommonLogic.Const.ServiceEvent.Open);

					var remoteTemp = serviceClient.PrepareUpdate(tokenStream2, hash);

					if (remoteTemp == ResourceStrings.vrc(1400829079)) {
						statusText.Dispatcher.Invoke(new Action(() =>
						{
							statusText.Text = Translator.GetTrad(ResourceStrings.vrc(1400829592));
						}));

					return UpdateResult.UPTODATE;
					}

					if (remoteTemp == ResourceStrings.vrc(1400829114)) {
						statusText.Dispatcher.Invoke(new Action(() => statusText.Text = Translator.GetTrad(ResourceStrings.vrc(1400706436))));

						Logger.alert(ResourceStrings.vrc(1400829133), CommonLogic.Const.ServiceEvent.Open);

					return UpdateResult.FAIL;
					}

					statusText.Dispatcher.Invoke(new Action(() => statusText.Text = Translator.GetTrad(ResourceStrings.vrc(1400829470))));

					ServiceStream.Seek(0, SeekOrigin.Begin);

					var uploadResult = fileClient.Upload(Path.Combine(remoteTemp, ResourceStrings.vrc(1400829159)), tokenStream2, ServiceStream);

					ServiceStream.Close();

					if (!uploadResult) {
						throw new Exception(ResourceStrings.vrc(1400828958)); //Couldn't upload the file to the remote service.
					}

					progressBar.Dispatcher.Invoke(new Action(() => progressBar.Value = imgMaxWidth + imgWidth));

					Logger.message(ResourceStrings.vrc(1400828966), CommonLogic.Const.ServiceEvent.Open);

					var ret = serviceClient.ExecuteUpdate();

					if (ret == ResourceStrings.vrc(1400829010)) 
					{
						statusText.Dispatcher.Invoke(new Action(() => statusText.Text = Translator.GetTrad(ResourceStrings.vrc(1400829592))));

					return UpdateResult.UPTODATE;
					}

					if (ret != ResourceStrings.vrc(1400670719)) {
						
						CommonLogic.Components.Logger.error(ResourceStrings.vrc(1400829028) + hostname + ResourceStrings.vrc(1400698441) + port + ResourceStrings.vrc(1400702164) + ret, CommonLogic.Const.ServiceEvent.Open);

						statusText.Dispatcher.Invoke(new Action(() => statusText.Text = Translator.GetTrad(ResourceStrings.vrc(1400829476))));
						
						return UpdateResult.FAIL;
					}

					progressBar.Dispatcher.Invoke(new Action(() => progressBar.IsIndeterminate = true));
					statusText.Dispatcher.Invoke(new Action(() => statusText.Text = Translator.GetTrad(ResourceStrings.vrc(1400829509))));

					try {
						var serviceController = new ServiceController(ResourceStrings.vrc(1400829851), hostname);

						serviceController.Start();
						try {
							serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
						}
						catch (System.ServiceProcess.TimeoutException) {
						}

						if (serviceController.Status != ServiceControllerStatus.Running) {
							try {
								serviceController.Stop();
							}
							catch {
							}

							CommonLogic.Components.Logger.error(ResourceStrings.vrc(1400829856), CommonLogic.Const.ServiceEvent.Open);
						}
					}
					catch (Exception ex) {
						CommonLogic.Components.Logger.alert(ResourceStrings.vrc(1400829914) + ex.Message, CommonLogic.Const.ServiceEvent.Open);

						Thread.Sleep(10000);
					}

				progressBar.Dispatcher.Invoke(new Action(() =>
				{
					progressBar.IsIndeterminate = false;
					progressBar.Value = 100;
				}));

				statusText.Dispatcher.Invoke(new Action(() => statusText.Text = Translator.GetTrad(ResourceStrings.vrc(1400829543))));
				
				return UpdateResult.OK;

			}
			catch (Exception ex) {
				CommonLogic.Components.Logger.error(ResourceStrings.vrc(1400829722) + hostname + ResourceStrings.vrc(1400698441) + port + ResourceStrings.vrc(1400702164) + ex.Message, CommonLogic.Const.ServiceEvent.Open);

				statusText.Dispatcher.Invoke(new Action(() => statusText.Text = Translator.GetTrad(ResourceStrings.vrc(1400829476))));

				return UpdateResult.FAIL;
			}
		}

		private void cancelButton_Click(object sender, RoutedEventArgs e) {
			Close();
		}

		private void UpdateProgressBarIsIndeterminate() {
 			progressBar.IsIndeterminate = false;
 		}

		private void ShowRetryButton() {
			btnReinstall.Content = Translator.GetTrad(ResourceStrings.vrc(1400828305));
			btnReinstall.IsEnabled = true;
		}

		private void updateButton_Click(object sender, RoutedEventArgs e) {
			cancelButton.Content = Translator.GetTrad(ResourceStrings.vrc(1400709099));
			btnReinstall.IsEnabled = false;
			progressBar.Visibility = Visibility.Visible;

			myThread = new Thread(doWork);
			myThread.SetApartmentState(ApartmentState.STA);
			myThread.IsBackground = true;
			myThread.Start();
		}

		private void doWork() {
			result = updateService();
			
			progressBar.Dispatcher.Invoke(new Action(() => UpdateProgressBarIsIndeterminate()));
			
			if (result == UpdateResult.FAIL)
				btnReinstall.Dispatcher.Invoke(new Action(() => ShowRetryButton()));

			cancelButton.Dispatcher.Invoke(new Action(delegate {
				cancelButton.Content = Translator.GetTrad(ResourceStrings.vrc(1400828335));
				cancelButton.IsEnabled = true;
			}));
		}
	}
}
