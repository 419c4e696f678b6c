using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;

namespace App.Ui
{
	public sealed partial class ServiceUpdateWindow : Window
	{
		private int downloadShare = 60;

		private int uploadShare = 20;

		private double lastProgress;
		private Thread updateThread;
		private MemoryStream packageStream = new MemoryStream();
		private long packageLength;

		public ServiceUpdateWindow(UraniumServiceClientClient serviceClient, ServiceFileStreamClient fileClient, InstanceContext context)
		{
			this.InitializeComponent();
			this.MessageText.Text = Translator.GetTrad(StringLookup.yss(-883986530));
			this.UpdateButton.Content = Translator.GetTrad(StringLookup.yss(-883986593));
			this.CloseButton.Content = Translator.GetTrad(StringLookup.yss(-883986624));
			this.MainWindow.Title = Translator.GetTrad(StringLookup.yss(-884007801));
			this.UpdateProgress.Value = 0.0;
			this.ServiceClient = serviceClient;
			this.FileClient = fileClient;
			this.ServiceContext = context;
		}
		public UpdateResult Outcome = UpdateResult.NotStarted;
		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			base.Close();
		}
		public UraniumServiceClientClient ServiceClient;
		public ServiceFileStreamClient FileClient;
		public InstanceContext ServiceContext;
		private UpdateResult RunUpdate()
		{
			UpdateResult result;
			string host = this.ServiceClient.Endpoint.Address.Uri.Host;
			string port = this.ServiceClient.Endpoint.Address.Uri.Port.ToString();
			try
			{
				this.UpdateProgress.Dispatcher.Invoke(new Action(delegate
				{
					this.UpdateProgress.Value = 0.0;
				}), new object[0]);
				try
				{
					WebClient webClient = new WebClient();
					string[] packageInfo = PelvavioCryptoUtils.AES128_Decrypt(webClient.DownloadString(StringLookup.yss(-883986615) + ServiceVersion.GetSmallServiceVersion() + StringLookup.yss(-883986753)), KeyCollector.RequestKey(KeyCollector.KeyType.Updater)).Split(new char[]
					{
						'|'
					});
					this.packageLength = Convert.ToInt64(packageInfo[0]);
					using (ProgressStream progressStream = new ProgressStream(webClient.OpenRead(StringLookup.yss(-883986615) + ServiceVersion.GetSmallServiceVersion())))
					{
						progressStream.setMsToWait(100L);
						progressStream.ProgressChanged += new EventHandler<ProgressChangedEventArgs>(this.OnDownloadProgress);
						Logger.message(StringLookup.yss(-883986781) + ServiceVersion.GetSmallServiceVersion(), ServiceEvent.NullBackground_1, string.Empty);
						this.StatusText.Dispatcher.Invoke(new Action(delegate
						{
							this.StatusText.Text = Translator.GetTrad(StringLookup.yss(-883986313));
						}), new object[0]);
						progressStream.CopyTo(this.packageStream);
					}
					this.packageStream.Seek(0L, SeekOrigin.Begin);
					if (HashHelper.EncryptMD5standardPelnorix(new StreamReader(this.packageStream).ReadToEnd(), false) != packageInfo[1])
					{
						throw new Exception(StringLookup.yss(-883986714));
					}
				}
				catch
				{
					this.packageStream = new MemoryStream(EmbeddedPayload.ghh());
					this.packageLength = EmbeddedPayload.ghh().Length;
				}
				this.UpdateProgress.Dispatcher.Invoke(new Action(delegate
				{
					this.UpdateProgress.Value = (double)this.downloadShare;
				}), new object[0]);
				this.packageStream.Seek(0L, SeekOrigin.Begin);
				if (Encoding.ASCII.GetString(this.packageStream.ToArray(), 0, this.packageStream.ToArray().Length) == StringLookup.yss(-883986931))
				{
					throw new Exception(StringLookup.yss(-883986896));
				}
				Logger.message(StringLookup.yss(-883986875), ServiceEvent.NullBackground_1, string.Empty);
				string packageHash = HashHelper.Sha512(this.packageStream.ToArray());
				packageHash = PelvavioCryptoUtils.AES128_Encrypt(packageHash, KeyCollector.RequestKey(KeyCollector.KeyType.Updater));
				string token = string.Empty;
				string seed = this.ServiceClient.GenerateString();
				string serviceKey = Encoding.Default.GetString(EmbeddedPayload.ghg());
				token = Token.DecodeToken(this.ServiceClient.GetToken(Token.CallServiceForToken(serviceKey, seed)));
				Logger.message(StringLookup.yss(-883986831), ServiceEvent.NullBackground_1, string.Empty);
				string uploadFolder = this.ServiceClient.PrepareUpdate(token, packageHash);
				if (uploadFolder == StringLookup.yss(-883986021))
				{
					this.StatusText.Dispatcher.Invoke(new Action(delegate
					{
						this.StatusText.Text = Translator.GetTrad(StringLookup.yss(-883985516));
					}), new object[0]);
					result = UpdateResult.AlreadyUpdated;
				}
				else
				{
					if (uploadFolder == StringLookup.yss(-883985994))
					{
						this.StatusText.Dispatcher.Invoke(new Action(delegate
						{
							this.StatusText.Text = Translator.GetTrad(StringLookup.yss(-884010502));
						}), new object[0]);
						Logger.alert(StringLookup.yss(-883986015), ServiceEvent.NullBackground_1, string.Empty);
						result = UpdateResult.Failed;
					}
					else
					{
						this.StatusText.Dispatcher.Invoke(new Action(this.ShowUploadingStatus), new object[0]);
						this.packageStream.Seek(0L, SeekOrigin.Begin);
						bool uploaded = this.FileClient.Upload(Path.Combine(uploadFolder, StringLookup.yss(-883985973)), token, this.packageStream);
						this.packageStream.Close();
						if (!uploaded)
						{
							throw new Exception(StringLookup.yss(-883986158));
						}
						this.UpdateProgress.Dispatcher.Invoke(new Action(this.SetUploadedProgress), new object[0]);
						Logger.message(StringLookup.yss(-883986166), ServiceEvent.NullBackground_1, string.Empty);
						string executeResult = this.ServiceClient.ExecuteUpdate();
						if (executeResult == StringLookup.yss(-883986082))
						{
							this.StatusText.Dispatcher.Invoke(new Action(this.ShowUpToDateStatus), new object[0]);
							result = UpdateResult.AlreadyUpdated;
						}
						else
						{
							if (executeResult != StringLookup.yss(-884094534))
							{
								Logger.error(StringLookup.yss(-883986104) + host + StringLookup.yss(-884112930) + port + StringLookup.yss(-884003490) + executeResult, ServiceEvent.NullBackground_1, string.Empty);
								this.StatusText.Dispatcher.Invoke(new Action(this.ShowUpdateFailedStatus), new object[0]);
								result = UpdateResult.Failed;
							}
							else
							{
								this.UpdateProgress.Dispatcher.Invoke(new Action(this.SetProgressIndeterminate), new object[0]);
								this.StatusText.Dispatcher.Invoke(new Action(this.ShowStartingServiceStatus), new object[0]);
								try
								{
									ServiceController serviceController = new ServiceController(StringLookup.yss(-883986281), host);
									serviceController.Start();
									try
									{
										serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
									}
									catch (System.ServiceProcess.TimeoutException)
									{
									}
									if (serviceController.Status != ServiceControllerStatus.Running)
									{
										try
										{
											serviceController.Stop();
										}
										catch
										{
										}
										Logger.error(StringLookup.yss(-883986292), ServiceEvent.NullBackground_1, string.Empty);
									}
								}
								catch (Exception ex)
								{
									Logger.alert(StringLookup.yss(-883986218) + ex.Message, ServiceEvent.NullBackground_1, string.Empty);
								}
								this.UpdateProgress.Dispatcher.Invoke(new Action(delegate
								{
									this.UpdateProgress.IsIndeterminate = false;
									this.UpdateProgress.Value = 100.0;
								}), new object[0]);
								this.StatusText.Dispatcher.Invoke(new Action(delegate
								{
									this.StatusText.Text = Translator.GetTrad(StringLookup.yss(-883985571));
								}), new object[0]);
								result = UpdateResult.Success;
							}
						}
					}
				}
			}
			catch (Exception ex2)
			{
				result = UpdateResult.Failed;
				Logger.error(StringLookup.yss(-883986410) + host + StringLookup.yss(-884112930) + port + StringLookup.yss(-884003490) + ex2.Message, ServiceEvent.NullBackground_1, string.Empty);
				this.StatusText.Dispatcher.Invoke(new Action(this.ShowErrorStatus), new object[0]);
			}
			return result;
		}
		private void UpdateButton_Click(object sender, RoutedEventArgs e)
		{
			this.CloseButton.Content = Translator.GetTrad(StringLookup.yss(-884002206));
			this.UpdateButton.IsEnabled = false;
			this.UpdateProgress.Visibility = Visibility.Visible;
			this.updateThread = new Thread(new ThreadStart(delegate
			{
				this.Outcome = this.RunUpdate();
				this.UpdateProgress.Dispatcher.Invoke(new Action(delegate
				{
					this.UpdateProgress.IsIndeterminate = false;
				}), new object[0]);
				if (this.Outcome == UpdateResult.Failed)
				{
					this.UpdateButton.Dispatcher.Invoke(new Action(delegate
					{
						this.UpdateButton.Content = Translator.GetTrad(StringLookup.yss(-884001366));
						this.UpdateButton.IsEnabled = true;
					}), new object[0]);
				}
				this.CloseButton.Dispatcher.Invoke(new Action(delegate
				{
					this.CloseButton.Content = Translator.GetTrad(StringLookup.yss(-884001992));
					this.CloseButton.IsEnabled = true;
				}), new object[0]);
			}));
			this.updateThread.SetApartmentState(ApartmentState.STA);
			this.updateThread.IsBackground = true;
			this.updateThread.Start();
		}
		private void OnDownloadProgress(object sender, ProgressChangedEventArgs e)
		{
			ProgressStream progressStream = (ProgressStream)sender;
			double num = 0.0;
			try
			{
				num = progressStream.Position * this.downloadShare / this.packageLength;
			}
			catch
			{
			}
			if (this.lastProgress != num)
			{
				this.lastProgress = num;
				this.UpdateProgress.Dispatcher.Invoke(new Action(delegate
				{
					this.UpdateProgress.Value = this.lastProgress;
				}), new object[0]);
			}
		}
		private void ShowUploadingStatus()
		{
			this.StatusText.Text = Translator.GetTrad(StringLookup.yss(-883999101));
		}
		private void SetUploadedProgress()
		{
			this.UpdateProgress.Value = (double)(this.downloadShare + this.uploadShare);
		}
		private void ShowUpToDateStatus()
		{
			this.StatusText.Text = Translator.GetTrad(StringLookup.yss(-883985516));
		}
		private void ShowUpdateFailedStatus()
		{
			this.StatusText.Text = Translator.GetTrad(StringLookup.yss(-883985646));
		}
		private void SetProgressIndeterminate()
		{
			this.UpdateProgress.IsIndeterminate = true;
		}
		private void ShowStartingServiceStatus()
		{
			this.StatusText.Text = Translator.GetTrad(StringLookup.yss(-883985613));
		}
		private void ShowErrorStatus()
		{
			this.StatusText.Text = Translator.GetTrad(StringLookup.yss(-883985646));
		}
	}
}
