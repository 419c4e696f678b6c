/*
 * Runs an application update from a window: a click on the start button spawns a background STA
 * thread that downloads a package, uploads it through the file-stream client into a path the
 * service returns, asks the service to install it, and restarts a Windows service on the service's
 * host. UpdatePelvavioDrive does all of this on the worker thread and reaches the controls only
 * through Dispatcher.Invoke. The progress bar goes 0 to 60 during download (driven by PC), 80
 * after upload, and 100 after the restart attempt. The outcome is stored in UpdateRetVal, and the
 * buttons are reset when the thread ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using System.ServiceModel;
using System.ComponentModel;
using System.ServiceProcess;
using Virtualization.HyperV;

namespace HyperVRestore
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    public sealed partial class UpdateWindow : Window
    {
        /// <summary>
        /// Progress share of the download phase; PC scales bytes read into 0..coef, and coef +
        /// coef2 (80) marks a finished upload.
        /// </summary>
        private int coef = 60;
        private int coef2 = 20;
        /// <summary>
        /// Holds the downloaded package; it is replaced on each download and by the fallback bytes
        /// when that download fails.
        /// </summary>
        private MemoryStream UpdatePhastStream = new MemoryStream();
        private Thread DownloadThread;
        private double mbcomplete = 0;
        /// <summary>
        /// Expected download size from the check_version reply; PC divides by it.
        /// </summary>
        private long totalbytes;
        public UraniumServiceClientClient serviceClient;
        public ServiceFileStreamClient fileStreamClient;
        public InstanceContext callbackInstance;

        /// <summary>
        /// Stays Unset until the worker thread started in button2_Click stores the result of
        /// UpdatePelvavioDrive.
        /// </summary>
        public UpdateResult UpdateRetVal = UpdateResult.Unset;

        public UpdateWindow(UraniumServiceClientClient serviceClient, ServiceFileStreamClient fileStreamClient, InstanceContext callback)
        {
            InitializeComponent();
            lblInfoText.Text = Translator.GetTrad("Info");
            btnOK.Content = Translator.GetTrad("OK");
            btnCancel.Content = Translator.GetTrad("Cancel");
            uc_header.Title = Translator.GetTrad("Update-application");
            
            this.progain.Value = 0;
            this.serviceClient = serviceClient;
            this.fileStreamClient = fileStreamClient;
            this.callbackInstance = callback;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private UpdateResult UpdatePelvavioDrive()
        {
            string IP = serviceClient.Endpoint.Address.Uri.Host;
            int Port = serviceClient.Endpoint.Address.Uri.Port;
            // Host holds the port number as text and is used only in the log messages below.
            string Host = Port.ToString();

            try
            {
                this.progain.Dispatcher.Invoke((Action)(() => { this.progain.Value = 0; }));
                try
                {
                    WebClient wc = new WebClient();
                    // The reply is AES-decrypted, then split on '|': field 0 is the byte count and
                    // field 1 is compared with the hash of the download.
                    string servicestring = wc.DownloadString(WebSettings.UpdateServer + "/api/v" + ServiceVersion.GetSmallServiceVersion() + "/check_version");
                    servicestring = PelvavioCryptoUtils.AES128_Decrypt(servicestring, KeyCollector.RequestKey(KeyCollector.KeyType.AESWCF_Verfication));

                    string[] infos = servicestring.Split('|');
                    this.totalbytes = Convert.ToInt64(infos[0]);

                    using (ProgressStream pgs = new ProgressStream(wc.OpenRead(WebSettings.UpdateServer + "/api/v" + ServiceVersion.GetSmallServiceVersion())))
                    {
                        pgs.setMsToWait(100);
                        pgs.ProgressChanged += (PC);

                        Logger.message("Téléchargement de la version " + ServiceVersion.GetSmallServiceVersion(), ServiceEvent.MessageBox);

                        this.txtBlockServiceConnection.Dispatcher.Invoke((Action)(() => { this.txtBlockServiceConnection.Text = Translator.GetTrad("Téléchargement-..."); }));
                        this.UpdatePhastStream = new MemoryStream();
                        pgs.CopyTo(UpdatePhastStream);
                    }

                    // verification du fichier
                    UpdatePhastStream.Seek(0, SeekOrigin.Begin);
                    string serviceMD5 = string.Empty; ;
                    StreamReader strrdr = new StreamReader(UpdatePhastStream);
                    serviceMD5 = strrdr.ReadToEnd();
                    serviceMD5 = HashHelper.EncryptMD5standardAlberto(serviceMD5);
                    // The hash is taken over the package read back as text through StreamReader,
                    // and a mismatch throws into the catch below.
                    if (serviceMD5 != infos[1])
                    {
                        throw new Exception("verif MD5 pas bonne !!!!");
                    }
                }
                catch
                {
                    // Any failure in the block above, whether network, decryption, parsing or hash
                    // mismatch, replaces the package with the bytes from
                    // EncodingKeyProvider.utf(), and totalbytes is set to their length.
                    this.UpdatePhastStream = new MemoryStream(EncodingKeyProvider.utf());
                    this.totalbytes = EncodingKeyProvider.utf().Length;
                }
                this.progain.Dispatcher.Invoke((Action)(() => { this.progain.Value = coef; }));
                this.UpdatePhastStream.Seek(0, SeekOrigin.Begin);
                // If the whole package decodes as the ASCII text "NO UPDATE", the exception is
                // caught by the outer handler and the method returns Failed.
                if (Encoding.ASCII.GetString(this.UpdatePhastStream.ToArray(), 0, this.UpdatePhastStream.ToArray().Length) == "NO UPDATE")
                {
                    throw new Exception("Client à jour");
                }
                Logger.message("Analyse de la requette", ServiceEvent.MessageBox);

                // Despite the variable name, this is a Sha512 digest of the package bytes, then
                // AES-encrypted with the same key type used for the check_version reply.
                string MD5VersionCheck = HashHelper.Sha512(this.UpdatePhastStream.ToArray());
                MD5VersionCheck = PelvavioCryptoUtils.AES128_Encrypt(MD5VersionCheck, KeyCollector.RequestKey(KeyCollector.KeyType.AESWCF_Verfication));

                string newonlykey = string.Empty;
                string shortkey = serviceClient.GenerateString();
                string auth = Encoding.Default.GetString(EncodingKeyProvider.ute());
                // A one-time key is obtained in three steps: a string generated by the service, a
                // token request built from it and from the ute() bytes, then decoding of the
                // returned token; this key authorises both PrepareUpdate and Upload.
                newonlykey = Token.DecodeToken(serviceClient.GetToken(Token.CallServiceForToken(auth, shortkey)));
                Logger.message("on passe en UpdateSignUpdate pour recup le path", ServiceEvent.MessageBox);

                // on update le service !
                string ret = serviceClient.PrepareUpdate(newonlykey, MD5VersionCheck);

                // PrepareUpdate returns either a status word or, otherwise, a directory on the
                // service side where NewVersion.exe is written.
                if (ret == "DATAFAILED")
                {
                    this.txtBlockServiceConnection.Dispatcher.Invoke((Action)(() => { this.txtBlockServiceConnection.Text = Translator.GetTrad("Vous-n'avez-pas-les-droits"); }));
                    return UpdateResult.AccessDenied;
                }
                else if (ret == "OUTOFDATE")
                {
                    this.txtBlockServiceConnection.Dispatcher.Invoke((Action)(() => { this.txtBlockServiceConnection.Text = Translator.GetTrad("Reconnectez-vous"); }));
                    Logger.alert("vous n'avez plus les droits pour update reconnectez-vous svp !", ServiceEvent.MessageBox);
                    return UpdateResult.Failed;
                }
                else
                {
                    this.txtBlockServiceConnection.Dispatcher.Invoke((Action)(() => { this.txtBlockServiceConnection.Text = Translator.GetTrad("Téléchargement-du-flux-de-mise-à-jour"); }));
                    this.UpdatePhastStream.Seek(0, SeekOrigin.Begin);
                    // The rewind above is needed because ToArray leaves Position at the end of the
                    // download, and Upload would otherwise send nothing.
                    bool retVal = this.fileStreamClient.Upload(Path.Combine(ret, "NewVersion.exe"), newonlykey, this.UpdatePhastStream);
                    UpdatePhastStream.Close();
                    if (!retVal)
                    {
                        throw new Exception("Upload probleme");
                    }
                    this.progain.Dispatcher.Invoke((Action)(() => { this.progain.Value = coef + coef2; }));
                    Logger.message("update copiée, demande d'install au service", ServiceEvent.MessageBox);

                    // "UPDATITY_FAILD" means access denied, "OVERUPDITY" means success, and any
                    // other reply is logged as server error text.
                    string BatchPath = this.serviceClient.ExecuteUpdate();

                    if (BatchPath == "UPDATITY_FAILD")
                    {
                        txtBlockServiceConnection.Dispatcher.Invoke((Action)(() => { txtBlockServiceConnection.Text = Translator.GetTrad("Vous-n'avez-pas-les-droits"); }));
                        return UpdateResult.AccessDenied;
                    }
                    else if (BatchPath != "OVERUPDITY")
                    {
                        string log = "The server " + IP + " has fired an exception on port [" + Host + "]: " + BatchPath;
                        Logger.error(log, ServiceEvent.MessageBox);
                        this.txtBlockServiceConnection.Dispatcher.Invoke((Action)(() => { this.txtBlockServiceConnection.Text = Translator.GetTrad("Le-server-a-renvoyé-une-erreure..."); }));
                        return UpdateResult.Failed;
                    }
                    else
                    {
                        this.progain.Dispatcher.Invoke((Action)(() => { this.progain.IsIndeterminate = true; }));

                        this.txtBlockServiceConnection.Dispatcher.Invoke((Action)(() => { this.txtBlockServiceConnection.Text = Translator.GetTrad("Redémarrage-automatique-de-l'application..."); }));

                        try
                        {
                            // The service is started on the machine named by the endpoint host, so
                            // this needs the rights to control services on that host.
                            ServiceController sc = new ServiceController("PelvavioDriveService", IP);
                            sc.Start();
                            try
                            {
                                // A timeout is swallowed here; the status check below decides
                                // whether the start worked.
                                sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                            }
                            catch (System.ServiceProcess.TimeoutException)
                            {
                            }
                            // If the service is still not running after 30 seconds, it is stopped
                            // and an error is logged, yet the method still returns Done.
                            if (sc.Status != ServiceControllerStatus.Running)
                            {
                                try
                                {
                                    sc.Stop();
                                }
                                catch { }
                                Logger.error("unable to start the new PelvavioDriveService on register", ServiceEvent.MessageBox);
                            }
                        }
                        catch (Exception except)
                        {
                            Logger.alert("Exception e\n" + except.Message, ServiceEvent.MessageBox);
                        }

                        this.progain.Dispatcher.Invoke((Action)(() => { this.progain.IsIndeterminate = false; this.progain.Value = 100; }));

                        this.txtBlockServiceConnection.Dispatcher.Invoke((Action)(() => { this.txtBlockServiceConnection.Text = Translator.GetTrad("Saucissage+moutarde-effectués"); }));
                        return UpdateResult.Done;
                    }
                }
            }
            catch (Exception e)
            {
                // Reached by every exception not handled inside, including "NO UPDATE", upload
                // failure and service call errors; all of them end in Failed.
                string log = "The client " + IP + " has fired an exception on port [" + Host + "]: " + e.Message;
                Logger.error(log, ServiceEvent.MessageBox);
                this.txtBlockServiceConnection.Dispatcher.Invoke((Action)(() => { this.txtBlockServiceConnection.Text = Translator.GetTrad("Le-server-a-renvoyé-une-erreure..."); }));
            }
            return UpdateResult.Failed;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            this.btnCancel.Content = Translator.GetTrad("Patientez-...");
            this.btnOK.IsEnabled = false;
            this.progain.Visibility = System.Windows.Visibility.Visible;
            // Each click starts a new thread; OK is disabled first, so only a Failed result allows
            // another try, while AccessDenied leaves it disabled.
            DownloadThread = new Thread(new ThreadStart(delegate
            {
                this.UpdateRetVal = UpdatePelvavioDrive();

                this.progain.Dispatcher.Invoke((Action)(() => { this.progain.IsIndeterminate = false; }));

                // Only Failed re-enables OK with a download label; Done and AccessDenied leave it
                // disabled, and Cancel always becomes a close button.
                if (this.UpdateRetVal == UpdateResult.Failed)
                {
                    this.btnOK.Dispatcher.Invoke((Action)(() =>
                    {
                        this.btnOK.Content = Translator.GetTrad("Télécharger-la-mise-à-jour");
                        this.btnOK.IsEnabled = true;
                    }));
                }

                // update Cancel btn
                this.btnCancel.Dispatcher.Invoke((Action)(() =>
                {
                    this.btnCancel.Content = Translator.GetTrad("Fermer");
                    this.btnCancel.IsEnabled = true;
                }));
            }));

            // The thread is STA and background, so a window close does not wait for it and it does
            // not keep the process alive.
            DownloadThread.SetApartmentState(ApartmentState.STA);
            DownloadThread.IsBackground = true;
            DownloadThread.Start();
        }

        void PC(object sender, ProgressChangedEventArgs e)
        {
            ProgressStream Stream = (ProgressStream)sender;
            double mbl = 0;
            try
            {
                // All operands are integers, so the value moves in whole steps from 0 to 60: with
                // 5,000,000 of 10,000,000 bytes read, 300,000,000 / 10,000,000 gives 30. A zero
                // totalbytes throws, and the exception is caught, leaving 0.
                mbl = Stream.Position * this.coef / this.totalbytes;
            }
            catch { }
            // The bar is updated only when the whole-step value changes, which keeps dispatcher
            // calls to about one per step.
            if (this.mbcomplete != mbl)
            {
                this.mbcomplete = mbl; 
                this.progain.Dispatcher.Invoke((Action)(() => { this.progain.Value = this.mbcomplete; }));
            }
        }
    }
}
