/*
 * Runs a remote service update from a WPF window. The start button launches a background STA
 * thread that runs RunUpdate. RunUpdate downloads a package or falls back to a bundled one, gets a
 * token from the remote service, uploads the package, asks the service to apply it, and then
 * starts the Windows service on the remote host. Progress and status go back to the UI thread
 * through Dispatcher.Invoke. The bar gives 60 points to the download, 20 to the upload and the
 * rest to applying and restarting. One buffer is shared by the download, hashing and upload steps.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;
using Virtualization.HyperV;

namespace App.LogViewer
{
	public partial class UpdateProgressWindow : Window
	{
		/// <summary>
		/// Last value written to the bar by DownloadProgressChanged. The bar is only updated when a
		/// new value differs from it, which keeps cross-thread Invoke calls down.
		/// </summary>
		private double lastProgress;
		private Thread workerThread;
		/// <summary>
		/// Package size in bytes, taken from field 0 of the decrypted manifest or from the bundled
		/// resource. It is the divisor for download progress.
		/// </summary>
		private long expectedLength;
		public UraniumServiceClientClient serviceClient;
		public ServiceFileStreamClient fileStreamClient;
		public InstanceContext instanceContext;
		/// <summary>
		/// Progress points for the download and upload steps. After both succeed the bar sits at
		/// 80, and it reaches 100 only when the run finishes.
		/// </summary>
		private int downloadWeight = 60;
		private int uploadWeight = 20;
		/// <summary>
		/// Holds the whole package in memory, so it can be hashed, checked and then uploaded from
		/// its start.
		/// </summary>
		private MemoryStream downloadBuffer = new MemoryStream();
		/// <summary>
		/// Stays None until the worker thread stores RunUpdate's result here.
		/// </summary>
		public UpdateOutcome outcome = UpdateOutcome.None;

		/// <summary>
		/// Keeps the given clients and context without calling them; the first remote call happens
		/// in RunUpdate.
		/// </summary>
		public UpdateProgressWindow(UraniumServiceClientClient serviceClient, ServiceFileStreamClient fileStreamClient, InstanceContext instanceContext)
		{
			InitializeComponent();
			titleText.Text = Translator.GetTrad(StringTable.GetString(-925866526));
			startButton.Content = Translator.GetTrad(StringTable.GetString(-925866845));
			closeButton.Content = Translator.GetTrad(StringTable.GetString(-925866828));
			rootWindow.Title = Translator.GetTrad(StringTable.GetString(-925862724));
			progressBar.Value = 0d;
			this.serviceClient = serviceClient;
			this.fileStreamClient = fileStreamClient;
			this.instanceContext = instanceContext;
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Runs on the worker thread, so every control access goes through its Dispatcher. Returns
		/// UpToDate, Failed or Success. Any exception that escapes the steps below is logged with
		/// host and port, and the result becomes Failed.
		/// </summary>
		private UpdateOutcome RunUpdate()
		{
			UpdateOutcome result = UpdateOutcome.None;
			// Host and port are read before the try so that both the error logs and the remote
			// ServiceController can use them.
			string host = serviceClient.Endpoint.Address.Uri.Host;
			string port = serviceClient.Endpoint.Address.Uri.Port.ToString();

			try
			{
				progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = 0d; }));

				/*
				 * Download the latest package and check it against its manifest.
				 */
				try
				{
					// Any failure in this block lands in the catch below, which swaps in the
					// bundled package. That covers a network error, failed decryption, a manifest
					// without two '|' fields, or a hash mismatch.
					downloadBuffer = new MemoryStream();
					WebClient webClient = new WebClient();
					string manifest = webClient.DownloadString(StringTable.GetString(-925866819) + ServiceVersion.GetSmallServiceVersion() + StringTable.GetString(-925867005));
					manifest = PelvavioCryptoUtils.AES128_Decrypt(manifest, KeyCollector.RequestKey(KeyCollector.KeyType.Update));
					string[] manifestParts = manifest.Split('|');
					// After decryption, field 0 of the manifest is the package length and field 1
					// is the expected hash of the package text.
					expectedLength = Convert.ToInt64(manifestParts[0]);
					using(ProgressStream progressStream = new ProgressStream(webClient.OpenRead(StringTable.GetString(-925866819) + ServiceVersion.GetSmallServiceVersion())))
					{
						progressStream.setMsToWait(100L);
						// The handler is subscribed before CopyTo, so DownloadProgressChanged
						// moves the bar while the stream is read.
						progressStream.ProgressChanged += DownloadProgressChanged;
						Logger.message(StringTable.GetString(-925866985) + ServiceVersion.GetSmallServiceVersion(), default(ServiceEvent), string.Empty);
						statusText.Dispatcher.Invoke(new Action(() => { statusText.Text = Translator.GetTrad(StringTable.GetString(-925867589)); }));
						progressStream.CopyTo(downloadBuffer);
					}
					downloadBuffer.Seek(0L, SeekOrigin.Begin);
					// The hash is taken over the package read back as text, not over the raw
					// bytes, and it must equal manifest field 1.
					StreamReader reader = new StreamReader(downloadBuffer);
					string downloadHash = reader.ReadToEnd();
					downloadHash = HashHelper.EncryptMD5standardPelnorix(downloadHash, false);
					if(downloadHash != manifestParts[1])
					{
						throw new Exception(StringTable.GetString(-925866934));
					}
				}
				catch
				{
					// Fallback: the package embedded in the installer resources, with its byte
					// count as the expected length.
					downloadBuffer = new MemoryStream(ServiceInstallerLogic.Properties.Resources.Uranium_Remote_Service);
					expectedLength = ServiceInstallerLogic.Properties.Resources.Uranium_Remote_Service.Length;
				}

				progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = downloadWeight; }));
				downloadBuffer.Seek(0L, SeekOrigin.Begin);
				// A package whose ASCII text equals this string-table value aborts the run through
				// the outer catch, giving Failed.
				if(Encoding.ASCII.GetString(downloadBuffer.ToArray()) == StringTable.GetString(-925866895))
				{
					throw new Exception(StringTable.GetString(-925866108));
				}

				/*
				 * Authenticate against the remote service and prepare the update.
				 */
				Logger.message(StringTable.GetString(-925866071), default(ServiceEvent), string.Empty);
				// The SHA-512 of the raw bytes, encrypted with the update key, is what
				// PrepareUpdate receives.
				string packageHash = HashHelper.Sha512(downloadBuffer.ToArray());
				packageHash = PelvavioCryptoUtils.AES128_Encrypt(packageHash, KeyCollector.RequestKey(KeyCollector.KeyType.Update));
				string callerString = serviceClient.GenerateString();
				string keyMaterial = Encoding.Default.GetString(KeyProvider.GetKeyBytes());
				// The token is requested with local key bytes and a string generated by the
				// service. The decoded token is passed to both PrepareUpdate and Upload.
				string token = Token.DecodeToken(serviceClient.GetToken(Token.CallServiceForToken(keyMaterial, callerString)));
				Logger.message(StringTable.GetString(-925866043), default(ServiceEvent), string.Empty);
				// PrepareUpdate answers with either a folder for the upload or one of two sentinel
				// strings. The first sentinel ends the run as UpToDate; the second ends it as
				// Failed with an alert.
				string uploadPath = serviceClient.PrepareUpdate(token, packageHash);
				if(uploadPath == StringTable.GetString(-925866001))
				{
					statusText.Dispatcher.Invoke(new Action(() => { statusText.Text = Translator.GetTrad(StringTable.GetString(-925867560)); }));
					return UpdateOutcome.UpToDate;
				}
				if(uploadPath == StringTable.GetString(-925865990))
				{
					statusText.Dispatcher.Invoke(new Action(() => { statusText.Text = Translator.GetTrad(StringTable.GetString(-925661757)); }));
					Logger.alert(StringTable.GetString(-925866219), default(ServiceEvent), string.Empty);
					return UpdateOutcome.Failed;
				}

				/*
				 * Upload the package.
				 */
				statusText.Dispatcher.Invoke(new Action(() => { statusText.Text = Translator.GetTrad(StringTable.GetString(-925867674)); }));
				downloadBuffer.Seek(0L, SeekOrigin.Begin);
				bool uploaded = fileStreamClient.Upload(Path.Combine(uploadPath, StringTable.GetString(-925866177)), token, downloadBuffer);
				// The buffer is closed as soon as Upload returns, so no later step in this run may
				// read it.
				downloadBuffer.Close();
				if(!uploaded)
				{
					throw new Exception(StringTable.GetString(-925866138));
				}
				// After a successful upload the bar moves to 80, which is 60 + 20.
				progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = downloadWeight + uploadWeight; }));

				/*
				 * Run the update.
				 */
				Logger.message(StringTable.GetString(-925866114), default(ServiceEvent), string.Empty);
				// ExecuteUpdate reports by string. One value means nothing to update, a second
				// means success, and anything else is logged with host and port and gives Failed.
				string updateResult = serviceClient.ExecuteUpdate();
				if(updateResult == StringTable.GetString(-925866334))
				{
					statusText.Dispatcher.Invoke(new Action(() => { statusText.Text = Translator.GetTrad(StringTable.GetString(-925867560)); }));
					return UpdateOutcome.UpToDate;
				}
				if(updateResult != StringTable.GetString(-925754893))
				{
					Logger.error(StringTable.GetString(-925866308) + host + StringTable.GetString(-925735355) + port + StringTable.GetString(-925657896) + updateResult, default(ServiceEvent), string.Empty);
					statusText.Dispatcher.Invoke(new Action(() => { statusText.Text = Translator.GetTrad(StringTable.GetString(-925867652)); }));
					return UpdateOutcome.Failed;
				}

				/*
				 * Restart the remote service.
				 */
				progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = true; }));
				statusText.Dispatcher.Invoke(new Action(() => { statusText.Text = Translator.GetTrad(StringTable.GetString(-925867875)); }));
				try
				{
					// Starts the service, named from the string table, on the remote host and
					// waits up to 30 seconds. A timeout is swallowed so that the status check
					// below decides; if the service is still not running, a stop is attempted and
					// an error is logged.
					ServiceController controller = new ServiceController(StringTable.GetString(-925866277), host);
					controller.Start();
					try
					{
						controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
					}
					catch (System.ServiceProcess.TimeoutException)
					{
					}
					if(controller.Status != ServiceControllerStatus.Running)
					{
						try
						{
							controller.Stop();
						}
						catch
						{
						}
						Logger.error(StringTable.GetString(-925866256), default(ServiceEvent), string.Empty);
					}
				}
				catch(Exception ex)
				{
					// A failure to reach or start the service is logged as an alert and followed
					// by a 10-second pause. None of the restart branches change the outcome, which
					// is still set to Success below.
					Logger.alert(StringTable.GetString(-925866470) + ex.Message, default(ServiceEvent), string.Empty);
					Thread.Sleep(10000);
				}

				progressBar.Dispatcher.Invoke(new Action(() =>
				{
					progressBar.IsIndeterminate = false;
					progressBar.Value = 100d;
				}));
				statusText.Dispatcher.Invoke(new Action(() => { statusText.Text = Translator.GetTrad(StringTable.GetString(-925867841)); }));
				result = UpdateOutcome.Success;
			}
			catch(Exception ex)
			{
				result = UpdateOutcome.Failed;
				Logger.error(StringTable.GetString(-925866406) + host + StringTable.GetString(-925735355) + port + StringTable.GetString(-925657896) + ex.Message, default(ServiceEvent), string.Empty);
				statusText.Dispatcher.Invoke(new Action(() => { statusText.Text = Translator.GetTrad(StringTable.GetString(-925867652)); }));
			}
			return result;
		}

		/// <summary>
		/// Disables Start, shows the bar and runs RunUpdate on a background STA thread so the
		/// window stays responsive. As a background thread, it does not keep the process alive when
		/// the app exits.
		/// </summary>
		private void StartButton_Click(object sender, RoutedEventArgs e)
		{
			closeButton.Content = Translator.GetTrad(StringTable.GetString(-925659139));
			startButton.IsEnabled = false;
			progressBar.Visibility = Visibility.Visible;
			workerThread = new Thread(() =>
			{
				outcome = RunUpdate();
				progressBar.Dispatcher.Invoke(new Action(() => { progressBar.IsIndeterminate = false; }));
				// Only a Failed outcome re-enables Start with a new caption, allowing a retry;
				// UpToDate and Success leave it disabled.
				if(outcome == UpdateOutcome.Failed)
				{
					startButton.Dispatcher.Invoke(new Action(() =>
					{
						startButton.Content = Translator.GetTrad(StringTable.GetString(-925867807));
						startButton.IsEnabled = true;
					}));
				}
				// The close button is relabeled and enabled for every outcome.
				closeButton.Dispatcher.Invoke(new Action(() =>
				{
					closeButton.Content = Translator.GetTrad(StringTable.GetString(-925867785));
					closeButton.IsEnabled = true;
				}));
			});
			workerThread.SetApartmentState(ApartmentState.STA);
			workerThread.IsBackground = true;
			workerThread.Start();
		}

		/// <summary>
		/// Raised by ProgressStream on the worker thread while CopyTo runs.
		/// </summary>
		private void DownloadProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			ProgressStream stream = (ProgressStream)sender;
			double progress = 0d;
			try
			{
				// Scales the bytes read to the 60-point download share: 500 of 1000 bytes gives
				// 500 * 60 / 1000 = 30. A zero expectedLength throws, and the empty catch then
				// leaves progress at 0.
				progress = stream.Position * downloadWeight / expectedLength;
			}
			catch
			{
			}
			if(lastProgress != progress)
			{
				lastProgress = progress;
				progressBar.Dispatcher.Invoke(new Action(() => { progressBar.Value = lastProgress; }));
			}
		}
	}
}
