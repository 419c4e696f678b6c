/*
 * Dialog that pushes a new service build to a remote host through the WCF clients passed to its
 * constructor. The Start button runs RunUpdate on a background STA thread. RunUpdate downloads the
 * package, falling back to an embedded resource, and sends its encrypted SHA-512 with a session
 * token to PrepareUpdate. It then uploads the bytes through fileClient, calls ExecuteUpdate and
 * starts the host's update service. Every UI change from the worker goes through
 * Dispatcher.Invoke. The progress bar runs 0–60 for the download and reaches 80 after the upload,
 * then stays indeterminate until 100.
 */
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using Virtualization.HyperV;

namespace DiskSelection.Ui
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Expected byte count of the package, taken from the first field of the checksum file or
        /// from the embedded resource length; it divides the download position when progress is
        /// computed.
        /// </summary>
        private long _totalSize;

        /// <summary>
        /// Share of the 0–100 bar given to the download; the bar is set to this value once a
        /// package is in memory.
        /// </summary>
        private int _SizeDownload = 60;

        /// <summary>
        /// Added to _SizeDownload once the upload is accepted, so the bar then shows 80.
        /// </summary>
        private int _SizePrepare = 20;

        private Thread _updateThread;

        /// <summary>
        /// Written by RunUpdateThread when the worker ends; stays None if Start was never clicked.
        /// </summary>
        public UpdateResult result = UpdateResult.None;

        /// <summary>
        /// Last download progress value; written by the ProgressChanged handler on the worker
        /// thread and read by UpdateProgress on the UI thread.
        /// </summary>
        private double _progress;

        /// <summary>
        /// Holds the whole package in memory; RunUpdate replaces it on each run and closes it after
        /// the upload.
        /// </summary>
        private MemoryStream _serviceData = new MemoryStream();

        public UraniumServiceClientClient serviceClient;

        public ServiceFileStreamClient fileClient;

        public InstanceContext instanceContext;

        public UpdateWindow(UraniumServiceClientClient client, ServiceFileStreamClient fileStreamClient, InstanceContext context)
        {
            InitializeComponent();
            headerText.Text = Translator.GetTrad("84aa289284424f57");
            startButton.Content = Translator.GetTrad("2b9183efa8cde7ba");
            cancelButton.Content = Translator.GetTrad("a43e0d2a32ca0fc5");
            mainWindow.Title = Translator.GetTrad("ccfc5cbaeffcbd54");
            progressBar.Value = 0.0;
            serviceClient = client;
            fileClient = fileStreamClient;
            instanceContext = context;
        }

        /// <summary>
        /// Runs on the worker thread and returns Denied or Failed for the server's refusal codes
        /// and Success otherwise. Any exception is logged and returns Failed. Host and port are
        /// read before the try so the failure log can name the target.
        /// </summary>
        private UpdateResult RunUpdate()
        {
            string text = serviceClient.Endpoint.Address.Uri.Host;
            string text2 = serviceClient.Endpoint.Address.Uri.Port.ToString();
            try
            {
                progressBar.Dispatcher.Invoke(new Action(ResetProgress), new object[0]);
                _serviceData = new MemoryStream();
                WebClient webClient = null;
                // Any failure in this block falls back to the embedded package: download,
                // decryption, a missing '|' field, a non-numeric size or a checksum mismatch.
                try
                {
                    webClient = new WebClient();
                    // The checksum file is expected to decrypt to "size|hash"; array[0] feeds
                    // _totalSize and array[1] is compared at the end of this block.
                    string text3 = webClient.DownloadString("https://updates.example/checksum/UraniumService_" + ServiceVersion.GetSmallServiceVersion() + ".txt");
                    text3 = PelvavioCryptoUtils.AES128_Decrypt(text3, KeyCollector.RequestKey(KeyCollector.KeyType.PELVAVIO_KEY));
                    string[] array = text3.Split(new char[]
                    {
                        '|'
                    });
                    _totalSize = Convert.ToInt64(array[0]);
                    ProgressStream progressStream = new ProgressStream(webClient.OpenRead("https://updates.example/checksum/UraniumService_" + ServiceVersion.GetSmallServiceVersion()));
                    try
                    {
                        progressStream.setMsToWait(100L);
                        progressStream.ProgressChanged += new EventHandler<ProgressChangedEventArgs>(delegate(object sender, ProgressChangedEventArgs e)
                        {
                            ProgressStream progressStream2 = (ProgressStream)sender;
                            double num = 0.0;
                            try
                            {
                                // Integer arithmetic on longs: position 5000 of 10000 bytes gives
                                // 5000*60/10000 = 30. If _totalSize is 0, the division throws and
                                // num stays 0.
                                num = progressStream2.Position * (long)_SizeDownload / _totalSize;
                            }
                            catch
                            {
                            }
                            // Dispatches to the UI only when the value changes, not on every read.
                            if (_progress != num)
                            {
                                _progress = num;
                                progressBar.Dispatcher.Invoke(new Action(UpdateProgress), new object[0]);
                            }
                        });
                        Logger.message("Start getting Service version " + ServiceVersion.GetSmallServiceVersion(), ServiceEvent.None, string.Empty);
                        statusText.Dispatcher.Invoke(new Action(ShowDownloadStatus), new object[0]);
                        // Reads the whole package into _serviceData, raising ProgressChanged as it
                        // goes.
                        progressStream.CopyTo(_serviceData);
                    }
                    finally
                    {
                        progressStream.Dispose();
                    }
                    _serviceData.Seek(0L, SeekOrigin.Begin);
                    string text4 = string.Empty;
                    StreamReader streamReader = new StreamReader(_serviceData);
                    text4 = streamReader.ReadToEnd();
                    // The hash is taken over the text decoded by the StreamReader, not the raw
                    // bytes, and must equal array[1].
                    text4 = HashHelper.EncryptMD5standardPelnorix(text4, false);
                    if (text4 != array[1])
                    {
                        // Thrown inside the inner try, so a mismatch switches to the embedded
                        // package instead of aborting the update.
                        throw new Exception("Downloaded service checksum mismatch");
                    }
                }
                catch
                {
                    _serviceData = new MemoryStream(ServiceInstallerLogic.Properties.Resources.Uranium_Remote_Service);
                    _totalSize = ServiceInstallerLogic.Properties.Resources.Uranium_Remote_Service.Length;
                }
                finally
                {
                    if (webClient != null)
                    {
                        webClient.Dispose();
                    }
                }
                // Whichever source was used, the download share is shown as complete.
                progressBar.Dispatcher.Invoke(new Action(delegate()
                {
                    progressBar.Value = (double)_SizeDownload;
                }), new object[0]);
                _serviceData.Seek(0L, SeekOrigin.Begin);
                // If the entire package, read as ASCII, equals this fixed string, the outer catch
                // turns the update into Failed.
                if (Encoding.ASCII.GetString(_serviceData.ToArray(), 0, _serviceData.ToArray().Length) == "74656e61746e6f43")
                {
                    throw new Exception("The server encryption is different");
                }
                Logger.message("Start calculating and encrypting the server checksum", ServiceEvent.None, string.Empty);
                // The server checks size and checksum against this AES-encrypted SHA-512 of the
                // raw package bytes.
                string data = HashHelper.Sha512(_serviceData.ToArray());
                data = PelvavioCryptoUtils.AES128_Encrypt(data, KeyCollector.RequestKey(KeyCollector.KeyType.PELVAVIO_KEY));
                string text7 = string.Empty;
                // Token handshake: a server-generated string and the outer image data go into
                // CallServiceForToken. The decoded reply is the credential for PrepareUpdate and
                // Upload.
                string text5 = serviceClient.GenerateString();
                string text6 = Encoding.Default.GetString(BinaryProvider.GetOuterImageData());
                text7 = Token.DecodeToken(serviceClient.GetToken(Token.CallServiceForToken(text6, text5)));
                Logger.message("Start sending Service PELVAVIO3 for size and checksum verification", ServiceEvent.None, string.Empty);
                // PrepareUpdate answers with one of two fixed codes. Any other reply is treated as
                // the target directory for Service.exe.
                string text8 = serviceClient.PrepareUpdate(text7, data);
                if (text8 == "59406f1347a7082f")
                {
                    statusText.Dispatcher.Invoke(new Action(delegate()
                    {
                        statusText.Text = Translator.GetTrad("2e8289aa93afde61");
                    }), new object[0]);
                    return UpdateResult.Denied;
                }
                // This code leads to Failed, so RunUpdateThread re-enables Start.
                if (text8 == "52485a51e861f561")
                {
                    statusText.Dispatcher.Invoke(new Action(delegate()
                    {
                        statusText.Text = Translator.GetTrad("31aa058a8caca5ae");
                    }), new object[0]);
                    Logger.alert("No service update required", ServiceEvent.None, string.Empty);
                    return UpdateResult.Failed;
                }
                statusText.Dispatcher.Invoke(new Action(delegate()
                {
                    statusText.Text = Translator.GetTrad("7762c430e0124693");
                }), new object[0]);
                // Upload reads from the stream's position, so it is rewound first. Closing it
                // afterwards is why each run creates a fresh MemoryStream.
                _serviceData.Seek(0L, SeekOrigin.Begin);
                bool flag = fileClient.Upload(Path.Combine(text8, "Service.exe"), text7, _serviceData);
                _serviceData.Close();
                if (!flag)
                {
                    throw new Exception("Size verification refused");
                }
                progressBar.Dispatcher.Invoke(new Action(delegate()
                {
                    // Upload accepted: bar moves to 60 + 20 = 80.
                    progressBar.Value = (double)(_SizeDownload + _SizePrepare);
                }), new object[0]);
                Logger.message("Start file preparation (Unblock + extraction)", ServiceEvent.None, string.Empty);
                // ExecuteUpdate answers with a denial code or a success code. Anything else is an
                // error report that is logged with host and port and returns Failed.
                string text9 = serviceClient.ExecuteUpdate();
                if (text9 == "2a761037feb14ac3")
                {
                    statusText.Dispatcher.Invoke(new Action(delegate()
                    {
                        statusText.Text = Translator.GetTrad("2e8289aa93afde61");
                    }), new object[0]);
                    return UpdateResult.Denied;
                }
                if (text9 != "4974646541657261")
                {
                    Logger.error(string.Concat(new string[]
                    {
                        "Service update failed on ",
                        text,
                        " ",
                        text2,
                        " with error report: ",
                        text9
                    }), ServiceEvent.None, string.Empty);
                    statusText.Dispatcher.Invoke(new Action(delegate()
                    {
                        statusText.Text = Translator.GetTrad("7a826c824b5d1c78");
                    }), new object[0]);
                    return UpdateResult.Failed;
                }
                // No progress is reported while the remote service starts, so the bar turns
                // indeterminate.
                progressBar.Dispatcher.Invoke(new Action(delegate()
                {
                    progressBar.IsIndeterminate = true;
                }), new object[0]);
                statusText.Dispatcher.Invoke(new Action(delegate()
                {
                    statusText.Text = Translator.GetTrad("25c87056f29d5878");
                }), new object[0]);
                ServiceController serviceController = null;
                try
                {
                    // Starts UpdateHostService on the remote machine named by the endpoint host
                    // and waits up to 30 seconds. A timeout is swallowed so the status check below
                    // decides.
                    serviceController = new ServiceController("UpdateHostService", text);
                    serviceController.Start();
                    try
                    {
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                    }
                    // A service that is not running is stopped and logged as an error. Execution
                    // still continues to the Success result.
                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        try
                        {
                            serviceController.Stop();
                        }
                        catch
                        {
                        }
                        Logger.error("The update service takes too long to start", ServiceEvent.None, string.Empty);
                    }
                }
                catch (Exception ex2)
                {
                    // A failure to start the service is only logged. The worker then sleeps 10
                    // seconds and still reports Success.
                    Logger.alert("Can't restart the service after update - Error : " + ex2.Message, ServiceEvent.None, string.Empty);
                    Thread.Sleep(10000);
                }
                finally
                {
                    if (serviceController != null)
                    {
                        serviceController.Dispose();
                    }
                }
                progressBar.Dispatcher.Invoke(new Action(delegate()
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Value = 100.0;
                }), new object[0]);
                statusText.Dispatcher.Invoke(new Action(delegate()
                {
                    statusText.Text = Translator.GetTrad("b2eba9acb2ece1bf");
                }), new object[0]);
            }
            catch (Exception ex3)
            {
                // Reached by WCF faults, the fixed-string check, a refused upload or any other
                // exception after the fallback block.
                Logger.error(string.Concat(new string[]
                {
                    "Service update finished on ",
                    text,
                    " ",
                    text2,
                    " with error report: ",
                    ex3.Message
                }), ServiceEvent.None, string.Empty);
                statusText.Dispatcher.Invoke(new Action(delegate()
                {
                    statusText.Text = Translator.GetTrad("7a826c824b5d1c78");
                }), new object[0]);
                return UpdateResult.Failed;
            }
            return UpdateResult.Success;
        }

        /// <summary>
        /// Disables Start so only one worker runs per click. The thread is a background thread, so
        /// it does not keep the process alive once the foreground threads end.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            cancelButton.Content = Translator.GetTrad("33b178a23387b4a2");
            startButton.IsEnabled = false;
            progressBar.Visibility = Visibility.Visible;
            _updateThread = new Thread(new ThreadStart(RunUpdateThread));
            _updateThread.SetApartmentState(ApartmentState.STA);
            _updateThread.IsBackground = true;
            _updateThread.Start();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only closes the window; a running worker thread is not stopped.
            Close();
        }

        private void ResetProgress()
        {
            progressBar.Value = 0.0;
        }

        private void ShowDownloadStatus()
        {
            statusText.Text = Translator.GetTrad("b8a694b4f2b80892");
        }

        /// <summary>
        /// After the run the bar leaves indeterminate mode. Only Failed re-enables Start with a
        /// retry label; Denied and Success leave it disabled. The cancel button is relabelled and
        /// enabled in every case.
        /// </summary>
        private void RunUpdateThread()
        {
            result = RunUpdate();
            progressBar.Dispatcher.Invoke(new Action(delegate()
            {
                progressBar.IsIndeterminate = false;
            }), new object[0]);
            if (result == UpdateResult.Failed)
            {
                startButton.Dispatcher.Invoke(new Action(delegate()
                {
                    startButton.Content = Translator.GetTrad("4eaa719e20b1c454");
                    startButton.IsEnabled = true;
                }), new object[0]);
            }
            cancelButton.Dispatcher.Invoke(new Action(delegate()
            {
                cancelButton.Content = Translator.GetTrad("f0b48b70befc6fde");
                cancelButton.IsEnabled = true;
            }), new object[0]);
        }

        /// <summary>
        /// Dispatched from the ProgressChanged handler; copies the worker's latest _progress onto
        /// the bar.
        /// </summary>
        private void UpdateProgress()
        {
            progressBar.Value = _progress;
        }
    }
}
