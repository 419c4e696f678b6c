/*
 * Connects the application to a remote backup service over WCF net.tcp and reports progress
 * through one status event handler. ConnectToService resolves a port, opens the channel and can
 * ask for and check credentials. The port is either given by the caller, looked up by
 * ServiceHelper, or found by FindServicePortFromDiscovery probing discovered endpoints. If that
 * attempt fails, it validates the host, asks for install credentials, installs the service
 * remotely and reconnects with retries. EnsureServiceConnection wraps ConnectToService with a
 * version check that can run an update dialog and reconnect. The servicePort, serviceConnected and
 * credentialsFailed fields are written along these paths, and UseConsole switches user messages
 * between the console and message boxes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.ServiceModel;
using System.ServiceModel.Channels;
using App.LogViewer;

public sealed class BackupServiceClient
{
    /// <summary>
    /// Event data carrying one line of status text that ConnectToService sends to the registered
    /// handler.
    /// </summary>
    public sealed class StatusMessageEventArgs : EventArgs
    {
        private string message;

        /// <summary>
        /// Private, so code outside this class must supply a message when creating one.
        /// </summary>
        private StatusMessageEventArgs()
        {
        }

        public StatusMessageEventArgs(string message)
        {
            SetMessage(message);
        }

        public string GetMessage()
        {
            return message;
        }

        public void SetMessage(string message)
        {
            this.message = message;
        }
    }

    /// <summary>
    /// When true, errors and notices go to the console instead of message boxes and dialogs; the
    /// credentials windows in ConnectToService are still shown either way.
    /// </summary>
    public bool UseConsole;

    /// <summary>
    /// Set true after a channel opens and false when a connection attempt fails; the post-install
    /// path reads it to decide whether the retry loop is needed.
    /// </summary>
    public bool serviceConnected;

    /// <summary>
    /// When true, credential windows are placed by hand 10 pixels below and right of
    /// windowTop/windowLeft, e.g. 200/300 gives Top 210 and Left 310.
    /// </summary>
    public bool useManualWindowPosition;

    public int windowTop;

    public int windowLeft;

    /// <summary>
    /// Holds the status handler; ConnectToService invokes it without a null check.
    /// </summary>
    private EventHandler<BackupServiceClient.StatusMessageEventArgs> statusHandler;

    /// <summary>
    /// Set true when the credentials dialog is cancelled or the service rejects the credentials;
    /// only the constructor sets it to false.
    /// </summary>
    public bool credentialsFailed;

    /// <summary>
    /// The port last used or resolved, kept as text; it can also hold the non-numeric results of
    /// port lookup that ConnectToService tests for.
    /// </summary>
    public string servicePort = string.Empty;

    /// <summary>
    /// Passed by reference to ServiceHelper.GetServicePort, and iterated by
    /// FindServicePortFromDiscovery, which probes the port of each entry's first listen URI.
    /// </summary>
    private List<System.ServiceModel.Discovery.EndpointDiscoveryMetadata> discoveredEndpoints = new List<System.ServiceModel.Discovery.EndpointDiscoveryMetadata>();

    public BackupServiceClient()
    {
        credentialsFailed = false;
    }

    /// <summary>
    /// Registers the handler only while none is registered; a second call is ignored, so replacing
    /// a handler needs RemoveStatusHandler first.
    /// </summary>
    public void AddStatusHandler(EventHandler<BackupServiceClient.StatusMessageEventArgs> handler)
    {
        if (statusHandler == null)
        {
            AddStatusHandlerCore(handler);
        }
    }

    public void RemoveStatusHandler(EventHandler<BackupServiceClient.StatusMessageEventArgs> handler)
    {
        RemoveStatusHandlerCore(handler);
    }

    /// <summary>
    /// Lock-free add: combines the handler with the delegate just read and publishes it with
    /// CompareExchange only if the field still holds that value. If another thread changed it in
    /// between, the loop retries with the newer value, so no concurrent add or remove is lost.
    /// </summary>
    private void AddStatusHandlerCore(EventHandler<BackupServiceClient.StatusMessageEventArgs> handler)
    {
        EventHandler<BackupServiceClient.StatusMessageEventArgs> eventHandler = statusHandler;
        EventHandler<BackupServiceClient.StatusMessageEventArgs> eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler<BackupServiceClient.StatusMessageEventArgs> value = (EventHandler<BackupServiceClient.StatusMessageEventArgs>)Delegate.Combine(eventHandler2, handler);
            eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<BackupServiceClient.StatusMessageEventArgs>>(ref statusHandler, value, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    /// <summary>
    /// Same compare-and-swap loop as AddStatusHandlerCore but using Delegate.Remove; removing a
    /// handler that is not registered leaves the delegate unchanged.
    /// </summary>
    private void RemoveStatusHandlerCore(EventHandler<BackupServiceClient.StatusMessageEventArgs> handler)
    {
        EventHandler<BackupServiceClient.StatusMessageEventArgs> eventHandler = statusHandler;
        EventHandler<BackupServiceClient.StatusMessageEventArgs> eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler<BackupServiceClient.StatusMessageEventArgs> value = (EventHandler<BackupServiceClient.StatusMessageEventArgs>)Delegate.Remove(eventHandler2, handler);
            eventHandler = System.Threading.Interlocked.CompareExchange<EventHandler<BackupServiceClient.StatusMessageEventArgs>>(ref statusHandler, value, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    /// <summary>
    /// Builds, but does not open, a streamed client for the file-transfer endpoint (path suffix
    /// _fs) on the given host and port.
    /// </summary>
    public Virtualization.HyperV.ServiceFileStreamClient CreateFileStreamClient(string host, int port)
    {
        TcpTransportBindingElement tcpTransportBindingElement = new TcpTransportBindingElement();
        tcpTransportBindingElement.TransferMode = TransferMode.Streamed;
        // Streamed transfer with an unlimited message size lets a file of any length pass without
        // being buffered whole.
        tcpTransportBindingElement.MaxReceivedMessageSize = long.MaxValue;
        MtomMessageEncodingBindingElement mtomMessageEncodingBindingElement = new MtomMessageEncodingBindingElement();
        // 131072 bytes is 128 KiB, the largest buffer the MTOM encoder may use.
        mtomMessageEncodingBindingElement.MaxBufferSize = 131072;
        // The encoding element comes before the transport element because a WCF custom binding
        // requires the transport to be last.
        BindingElement[] bindings = new BindingElement[]
        {
            mtomMessageEncodingBindingElement,
            tcpTransportBindingElement
        };
        CustomBinding binding = new CustomBinding(bindings);
        binding.CloseTimeout = new TimeSpan(0, 1, 0);
        // 48-hour send and receive timeouts leave room for very long transfers, while closing may
        // take at most one minute.
        binding.ReceiveTimeout = new TimeSpan(48, 0, 0);
        binding.SendTimeout = new TimeSpan(48, 0, 0);
        EndpointAddress remoteAddress = new EndpointAddress(string.Concat(new string[]
        {
            "net.tcp://",
            host,
            ":",
            port.ToString(),
            "/UraniumService_fs"
        }));
        Virtualization.HyperV.ServiceFileStreamClient serviceFileStreamClient = new Virtualization.HyperV.ServiceFileStreamClient(binding, remoteAddress);
        return serviceFileStreamClient;
    }

    /// <summary>
    /// Opens a control channel with an unsecured NetTcpBinding, using the caller's minutes for the
    /// receive, send and close timeouts (5 gives 00:05:00 each). servicePort and serviceConnected
    /// change only after Open succeeds, so a failed Open throws to the caller and leaves them
    /// untouched.
    /// </summary>
    public Virtualization.HyperV.UraniumServiceClientClient OpenServiceClient(string host, string port, InstanceContext instanceContext, int timeoutMinutes)
    {
        Virtualization.HyperV.UraniumServiceClientClient uraniumServiceClientClient = null;
        NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
        binding.ReceiveTimeout = new TimeSpan(0, timeoutMinutes, 0);
        binding.SendTimeout = new TimeSpan(0, timeoutMinutes, 0);
        binding.CloseTimeout = new TimeSpan(0, timeoutMinutes, 0);
        EndpointAddress remoteAddress = new EndpointAddress(string.Concat(new string[]
        {
            "net.tcp://",
            host,
            ":",
            port,
            "/UraniumService"
        }));
        uraniumServiceClientClient = new Virtualization.HyperV.UraniumServiceClientClient(instanceContext, binding, remoteAddress);
        // The endpoint address is rebuilt from a Uri with an empty header array, replacing the
        // address given to the constructor.
        uraniumServiceClientClient.Endpoint.Address = new EndpointAddress(new Uri(string.Concat(new string[]
        {
            "net.tcp://",
            host,
            ":",
            port,
            "/UraniumService"
        })), new AddressHeader[0]);
        uraniumServiceClientClient.Endpoint.ListenUriMode = System.ServiceModel.Description.ListenUriMode.Unique;
        uraniumServiceClientClient.Endpoint.Name = "Endpoint";
        uraniumServiceClientClient.Open();
        this.servicePort = port;
        this.serviceConnected = true;
        return uraniumServiceClientClient;
    }

    /// <summary>
    /// Returns a user-facing mismatch message, or an empty string when no update is needed, so
    /// callers test for empty. Any failure, including the version call itself, returns the
    /// exception message followed by a newline.
    /// </summary>
    public string CheckServiceVersion(Virtualization.HyperV.UraniumServiceClientClient client, string host)
    {
        try
        {
            string serviceVersion = client.GetServiceVersion();
            CommonLogic.Components.ServiceVersion.NeedToUpdate needToUpdate = CommonLogic.Components.ServiceVersion.VerifyServiceCapability(CommonLogic.Components.ServiceVersion.Type.UraniumService, serviceVersion);
            if (needToUpdate == CommonLogic.Components.ServiceVersion.NeedToUpdate.Service)
            {
                return string.Format(CommonLogic.Components.Translator.GetTrad("UraniumServiceNeedToBeUpdated"), host);
            }
            if (needToUpdate == CommonLogic.Components.ServiceVersion.NeedToUpdate.Client)
            {
                return CommonLogic.Components.Translator.GetTrad("UraniumServiceIncompatibleVersion");
            }
        }
        catch (Exception ex)
        {
            return ex.Message + "\n";
        }
        return string.Empty;
    }

    /// <summary>
    /// Connects through ConnectToService, then compares versions. If the service needs an update,
    /// console mode prints a notice and returns the client, while GUI mode runs the update dialog
    /// and reconnects. If the client needs an update, it only reports this and still returns the
    /// client. Any exception during the check aborts the channel, clears serviceConnected and
    /// returns null.
    /// </summary>
    public Virtualization.HyperV.UraniumServiceClientClient EnsureServiceConnection(string host, InstanceContext instanceContext, int port, bool skipCredentialCheck)
    {
        Virtualization.HyperV.UraniumServiceClientClient uraniumServiceClientClient = null;
        uraniumServiceClientClient = this.ConnectToService(host, instanceContext, port, skipCredentialCheck);
        if (uraniumServiceClientClient == null)
        {
            return null;
        }
        try
        {
            string serviceVersion = uraniumServiceClientClient.GetServiceVersion();
            CommonLogic.Components.ServiceVersion.NeedToUpdate needToUpdate = CommonLogic.Components.ServiceVersion.VerifyServiceCapability(CommonLogic.Components.ServiceVersion.Type.UraniumService, serviceVersion);
            if (needToUpdate == CommonLogic.Components.ServiceVersion.NeedToUpdate.Service)
            {
                if (this.UseConsole)
                {
                    Console.WriteLine(string.Format(CommonLogic.Components.Translator.GetTrad("UraniumServiceNeedToBeUpdated"), host));
                }
                else
                {
                    // The file-stream client uses the port the control channel actually connected
                    // to, read from its endpoint URI, because the port argument may be 0.
                    Virtualization.HyperV.ServiceFileStreamClient serviceFileStreamClient = this.CreateFileStreamClient(host, uraniumServiceClientClient.Endpoint.Address.Uri.Port);
                    HyperVRestore.UpdateWindow updateWindow = new HyperVRestore.UpdateWindow(uraniumServiceClientClient, serviceFileStreamClient, instanceContext);
                    updateWindow.ShowDialog();
                    // The old client is dropped here, so when the update does not report Done the
                    // method returns null.
                    uraniumServiceClientClient = null;
                    if (updateWindow.UpdateRetVal == HyperVRestore.UpdateResult.Done)
                    {
                        long startTicks = DateTime.Now.Ticks;
                        // Retries about once a second until a client is obtained or one minute has
                        // passed since startTicks; skipCredentialCheck is true, so credentials are
                        // not asked again.
                        while (uraniumServiceClientClient == null && startTicks > DateTime.Now.AddMinutes(-1.0).Ticks)
                        {
                            try
                            {
                                uraniumServiceClientClient = this.ConnectToService(host, instanceContext, port, true);
                            }
                            catch
                            {
                                this.serviceConnected = false;
                                uraniumServiceClientClient = null;
                            }
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
            if (needToUpdate == CommonLogic.Components.ServiceVersion.NeedToUpdate.Client)
            {
                if (this.UseConsole)
                {
                    Console.WriteLine(CommonLogic.Components.Translator.GetTrad("UraniumServiceIncompatibleVersion"));
                }
                else
                {
                    MessageBox.Show(CommonLogic.Components.Translator.GetTrad("UraniumServiceIncompatibleVersion"));
                }
            }
        }
        catch
        {
            if (uraniumServiceClientClient != null)
            {
                uraniumServiceClientClient.Abort();
            }
            this.serviceConnected = false;
            return null;
        }
        return uraniumServiceClientClient;
    }

    /// <summary>
    /// Resolves the port as an integer in the same two-step order as ConnectToService. Text that is
    /// not a number yields 0: "8080" gives 8080, while the value returned when no probed endpoint
    /// answers gives 0 through the swallowed FormatException.
    /// </summary>
    public int GetServicePortNumber(string host, InstanceContext instanceContext)
    {
        ServiceLogic.ServiceHelper serviceHelper = new ServiceLogic.ServiceHelper();
        string text = serviceHelper.GetServicePort(host, ref this.discoveredEndpoints);
        if (text == "NotFound")
        {
            text = this.FindServicePortFromDiscovery(host, instanceContext);
        }
        int result = 0;
        try
        {
            result = Convert.ToInt32(text);
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// Returns an opened client or null. It resolves the port, connects and optionally checks
    /// credentials. If that try fails for any reason, it identifies the host, installs the service
    /// with fresh credentials and reconnects with retries. Failures are shown to the user and end
    /// in null rather than an exception.
    /// </summary>
    public Virtualization.HyperV.UraniumServiceClientClient ConnectToService(string host, InstanceContext instanceContext, int port, bool skipCredentialCheck)
    {
        Virtualization.HyperV.UraniumServiceClientClient uraniumServiceClientClient = null;
        ServiceLogic.ServiceHelper serviceHelper = new ServiceLogic.ServiceHelper();
        // A status handler must be registered before this runs, because the delegate is invoked
        // without a null check.
        this.statusHandler(null, new BackupServiceClient.StatusMessageEventArgs(CommonLogic.Components.Translator.GetTrad("RemoteConnectionTryingService")));
        // Port 0 means look the port up: first through ServiceHelper, then, if it answers
        // NotFound, by probing the discovered endpoints.
        if (port == 0)
        {
            this.servicePort = serviceHelper.GetServicePort(host, ref this.discoveredEndpoints);
            if (this.servicePort == "NotFound")
            {
                this.servicePort = this.FindServicePortFromDiscovery(host, instanceContext);
            }
        }
        else
        {
            this.servicePort = port.ToString();
        }
        try
        {
            // This is the value FindServicePortFromDiscovery returns when no endpoint passes
            // CheckIP; throwing here sends control to the catch block, which takes the install
            // path.
            if (this.servicePort == "devug")
            {
                throw new Exception();
            }
            try
            {
                // Only checks that the port text is numeric and discards the parsed value; if it
                // is not, the text itself is shown as the error and null is returned without
                // trying to install.
                Convert.ToInt32(this.servicePort);
            }
            catch
            {
                CommonLogic.Components.Logger.message("AntSCdNotFoundin", CommonLogic.Const.ServiceEvent.System, string.Empty);
                if (this.UseConsole)
                {
                    Console.WriteLine(this.servicePort);
                }
                else
                {
                    MessageBox.Show(this.servicePort, CommonLogic.Components.Translator.GetTrad("UraniumErrorHeader"), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                return null;
            }
            this.statusHandler(null, new BackupServiceClient.StatusMessageEventArgs(CommonLogic.Components.Translator.GetTrad("RemoteConnectionAlreadyInstalledService") + "\n" + host + ":" + this.servicePort));
            CommonLogic.Components.Logger.message("Tryingtoconnect" + host + ":" + this.servicePort, CommonLogic.Const.ServiceEvent.System, string.Empty);
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress remoteAddress = new EndpointAddress(string.Concat(new string[]
            {
                "net.tcp://",
                host,
                ":",
                this.servicePort,
                "/UraniumService"
            }));
            uraniumServiceClientClient = new Virtualization.HyperV.UraniumServiceClientClient(instanceContext, binding, remoteAddress);
            uraniumServiceClientClient.Endpoint.Address = new EndpointAddress(new Uri(string.Concat(new string[]
            {
                "net.tcp://",
                host,
                ":",
                this.servicePort,
                "/UraniumService"
            })), new AddressHeader[0]);
            uraniumServiceClientClient.Endpoint.ListenUriMode = System.ServiceModel.Description.ListenUriMode.Unique;
            uraniumServiceClientClient.Endpoint.Name = "Endpoint";
            uraniumServiceClientClient.Open();
            // Unless skipped, the credentials dialog runs against the open channel. Cancelling, or
            // a false result from CheckCredentials, closes the channel, sets credentialsFailed and
            // returns null.
            if (!skipCredentialCheck)
            {
                string domain = string.Empty;
                string userName = string.Empty;
                string password = string.Empty;
                CredentialsWindow credentialsWindow = new CredentialsWindow(string.Empty, host);
                credentialsWindow.ServiceClient = uraniumServiceClientClient;
                credentialsWindow.SetFieldsLocked(false);
                if (this.useManualWindowPosition)
                {
                    credentialsWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                    credentialsWindow.Top = (double)(this.windowTop + 10);
                    credentialsWindow.Left = (double)(this.windowLeft + 10);
                }
                credentialsWindow.ShowDialog();
                if (credentialsWindow.OkClicked)
                {
                    domain = credentialsWindow.GetSavedDomain();
                    userName = credentialsWindow.GetSavedUserName();
                    password = credentialsWindow.GetSavedPassword();
                }
                else
                {
                    uraniumServiceClientClient.Close();
                    this.credentialsFailed = true;
                    return null;
                }
                // CheckCredentials gets an empty domain instead of null.
                if (domain == null)
                {
                    domain = string.Empty;
                }
                if (!uraniumServiceClientClient.CheckCredentials(domain, userName, password))
                {
                    uraniumServiceClientClient.Close();
                    this.credentialsFailed = true;
                    if (this.UseConsole)
                    {
                        Console.WriteLine(CommonLogic.Components.Translator.GetTrad("RemoteConnectionUnableToAuthenticate"));
                    }
                    else
                    {
                        MessageBox.Show(CommonLogic.Components.Translator.GetTrad("RemoteConnectionUnableToAuthenticate"), CommonLogic.Components.Translator.GetTrad("UraniumErrorHeader"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    return null;
                }
            }
            this.serviceConnected = true;
            CommonLogic.Components.Logger.message("AntConnected", CommonLogic.Const.ServiceEvent.System, string.Empty);
        }
        catch (Exception ex)
        {
            // Any exception from the try block lands here and starts the install path: the
            // deliberate throw, a refused connection, or an exception from CheckCredentials. A
            // plain false from CheckCredentials does not, since it returns earlier.
            this.serviceConnected = false;
            // The inner exception is appended to the log line only when one exists.
            if (ex.InnerException == null)
            {
                CommonLogic.Components.Logger.message("ConnectionError" + host + ":" + this.servicePort + " - Error : " + ex.Message, CommonLogic.Const.ServiceEvent.System, string.Empty);
            }
            else
            {
                CommonLogic.Components.Logger.message(string.Concat(new object[]
                {
                    "ConnectionError",
                    host,
                    ":",
                    this.servicePort,
                    " - Error : ",
                    ex.Message,
                    " Inner Exception : ",
                    ex.InnerException
                }), CommonLogic.Const.ServiceEvent.System, string.Empty);
            }
            try
            {
                // ValidateAddress must succeed before installation is offered; if it throws, its
                // message is shown and null is returned.
                this.statusHandler(null, new BackupServiceClient.StatusMessageEventArgs(CommonLogic.Components.Translator.GetTrad("RemoteConnectionIdentifySystem")));
                serviceHelper.ValidateAddress(host);
            }
            catch (Exception ex2)
            {
                if (this.UseConsole)
                {
                    Console.WriteLine(ex2.Message);
                }
                else
                {
                    MessageBox.Show(ex2.Message, CommonLogic.Components.Translator.GetTrad("UraniumErrorHeader"), MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                return null;
            }
            string domain2 = string.Empty;
            string userName2 = string.Empty;
            string password2 = string.Empty;
            bool installed = false;
            // A second credentials window, with ShowAlternateError set, collects the account used
            // to install the service on the host; cancelling returns null.
            CredentialsWindow installCredentialsWindow = new CredentialsWindow(string.Empty, host);
            installCredentialsWindow.ShowAlternateError = true;
            installCredentialsWindow.SetFieldsLocked(false);
            if (this.useManualWindowPosition)
            {
                installCredentialsWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                installCredentialsWindow.Top = (double)(this.windowTop + 10);
                installCredentialsWindow.Left = (double)(this.windowLeft + 10);
            }
            installCredentialsWindow.ShowDialog();
            if (installCredentialsWindow.OkClicked)
            {
                domain2 = installCredentialsWindow.GetSavedDomain();
                userName2 = installCredentialsWindow.GetSavedUserName();
                password2 = installCredentialsWindow.GetSavedPassword();
            }
            else
            {
                return null;
            }
            CommonLogic.Components.Logger.message("AntServiceInstalling" + host, CommonLogic.Const.ServiceEvent.System, string.Empty);
            this.statusHandler(null, new BackupServiceClient.StatusMessageEventArgs(CommonLogic.Components.Translator.GetTrad("RemoteConnectionTryingInstallService") + "\n" + host + "..."));
            try
            {
                // Native files are extracted to a temporary directory the helper installs from,
                // and are removed after both success and failure; the caller's port, possibly 0,
                // goes to InstallService.
                NativeFileExtractor.ExtractNativeFiles();
                serviceHelper.localServiceFiles = NativeFileExtractor.tempDirectory;
                serviceHelper.InstallService(domain2, userName2, password2, port);
                installed = true;
                NativeFileExtractor.CleanupNativeFiles();
                try
                {
                    // Errors while disconnecting from the remote host are ignored, since the
                    // installation has already finished.
                    CommonLogic.Components.PinvokeWindowsNetworking.disconnectRemote(host);
                }
                catch
                {
                }
            }
            catch (Exception ex3)
            {
                try
                {
                    NativeFileExtractor.CleanupNativeFiles();
                }
                catch
                {
                }
                // An install failure shows the helper's formatted error text, and in GUI mode a
                // window offering the link from GenerateInstallerLink.
                if (this.UseConsole)
                {
                    Console.WriteLine(serviceHelper.DisplayInstallError(ex3.Message));
                }
                else
                {
                    App.RemoteDisks.LinkPromptWindow noticeWindow = new App.RemoteDisks.LinkPromptWindow(App.RemoteDisks.LinkPromptWindow.LinkAction.OpenLink);
                    noticeWindow.Message = serviceHelper.DisplayInstallError(ex3.Message);
                    noticeWindow.LinkUrl = serviceHelper.GenerateInstallerLink();
                    noticeWindow.ShowDialog();
                }
                return null;
            }
            // Reached only after InstallService returned, because the failure branch above always
            // returns.
            if (installed)
            {
                try
                {
                    // The port is looked up again after installation, in the same two-step order
                    // as before.
                    string foundPort = serviceHelper.GetServicePort(host, ref this.discoveredEndpoints);
                    if (foundPort == "NotFound")
                    {
                        foundPort = this.FindServicePortFromDiscovery(host, instanceContext);
                    }
                    // If probing still finds no endpoint, one connection attempt is made on the
                    // port already held in servicePort; if it fails, the user is told, an alert is
                    // logged and null is returned.
                    if (foundPort == "devug")
                    {
                        try
                        {
                            this.statusHandler(null, new BackupServiceClient.StatusMessageEventArgs(CommonLogic.Components.Translator.GetTrad("RemoteConnectionAlreadyInstalledService") + "\n" + host + ":" + this.servicePort));
                            CommonLogic.Components.Logger.message("Tryingtoconnect" + host + ":" + foundPort, CommonLogic.Const.ServiceEvent.System, string.Empty);
                            NetTcpBinding binding2 = new NetTcpBinding(SecurityMode.None);
                            EndpointAddress remoteAddress2 = new EndpointAddress(string.Concat(new string[]
                            {
                                "net.tcp://",
                                host,
                                ":",
                                this.servicePort,
                                "/UraniumService"
                            }));
                            uraniumServiceClientClient = new Virtualization.HyperV.UraniumServiceClientClient(instanceContext, binding2, remoteAddress2);
                            uraniumServiceClientClient.Endpoint.Address = new EndpointAddress(new Uri(string.Concat(new string[]
                            {
                                "net.tcp://",
                                host,
                                ":",
                                this.servicePort,
                                "/UraniumService"
                            })), new AddressHeader[0]);
                            uraniumServiceClientClient.Endpoint.ListenUriMode = System.ServiceModel.Description.ListenUriMode.Unique;
                            uraniumServiceClientClient.Endpoint.Name = "Endpoint";
                            uraniumServiceClientClient.Open();
                            this.serviceConnected = true;
                        }
                        catch
                        {
                            if (this.UseConsole)
                            {
                                Console.WriteLine(string.Format(CommonLogic.Components.Translator.GetTrad("RemoteConnectionUnableToConnectToInstalledService"), host) + Environment.NewLine + CommonLogic.Components.Translator.GetTrad("CheckYouHavePermission"));
                            }
                            else
                            {
                                App.RemoteDisks.LinkPromptWindow noticeWindow2 = new App.RemoteDisks.LinkPromptWindow(App.RemoteDisks.LinkPromptWindow.LinkAction.OpenLink);
                                noticeWindow2.Message = string.Format(CommonLogic.Components.Translator.GetTrad("RemoteConnectionUnableToConnectToInstalledService"), host + Environment.NewLine + CommonLogic.Components.Translator.GetTrad("CheckYouHavePermission"));
                                noticeWindow2.LinkUrl = serviceHelper.GenerateInstallerLink();
                                noticeWindow2.ShowDialog();
                            }
                            CommonLogic.Components.Logger.alert("AntCouldntconnectServiceafterInstall" + host, CommonLogic.Const.ServiceEvent.System, string.Empty);
                            return null;
                        }
                    }
                    else
                    {
                        // Otherwise the found port becomes the current port.
                        this.servicePort = foundPort;
                    }
                    // serviceConnected is false here unless the single attempt above succeeded,
                    // because the outer catch cleared it.
                    if (!this.serviceConnected)
                    {
                        this.statusHandler(null, new BackupServiceClient.StatusMessageEventArgs(CommonLogic.Components.Translator.GetTrad("RemoteConnectionAlreadyInstalledService") + "\n" + host + ":" + this.servicePort));
                        CommonLogic.Components.Logger.message("Tryingtoconnect" + host + ":" + foundPort, CommonLogic.Const.ServiceEvent.System, string.Empty);
                        // Up to 10 attempts with 900 ms pauses give the newly installed service
                        // about 8.1 seconds (9 pauses) to start listening. Each failed client is
                        // aborted, and the tenth failure is rethrown to the catch below, which
                        // reports it and returns null.
                        int num = 10;
                        NetTcpBinding binding3 = new NetTcpBinding(SecurityMode.None);
                        EndpointAddress remoteAddress3 = new EndpointAddress(string.Concat(new string[]
                        {
                            "net.tcp://",
                            host,
                            ":",
                            foundPort,
                            "/UraniumService"
                        }));
                        while (num > 0)
                        {
                            try
                            {
                                uraniumServiceClientClient = new Virtualization.HyperV.UraniumServiceClientClient(instanceContext, binding3, remoteAddress3);
                                uraniumServiceClientClient.Endpoint.Address = new EndpointAddress(new Uri(string.Concat(new string[]
                                {
                                    "net.tcp://",
                                    host,
                                    ":",
                                    foundPort,
                                    "/UraniumService"
                                })), new AddressHeader[0]);
                                uraniumServiceClientClient.Endpoint.ListenUriMode = System.ServiceModel.Description.ListenUriMode.Unique;
                                uraniumServiceClientClient.Endpoint.Name = "Endpoint";
                                uraniumServiceClientClient.Open();
                                this.serviceConnected = true;
                                num = 0;
                            }
                            catch (Exception ex4)
                            {
                                if (uraniumServiceClientClient != null)
                                {
                                    uraniumServiceClientClient.Abort();
                                }
                                num--;
                                if (num < 1)
                                {
                                    throw ex4;
                                }
                                Thread.Sleep(900);
                            }
                        }
                    }
                    CommonLogic.Components.Logger.message("AntConnected", CommonLogic.Const.ServiceEvent.System, string.Empty);
                }
                catch (Exception ex5)
                {
                    if (this.UseConsole)
                    {
                        Console.WriteLine(CommonLogic.Components.Translator.GetTrad("RemoteConnectionUnableToConnectService") + "\n" + host);
                    }
                    else
                    {
                        MessageBox.Show(CommonLogic.Components.Translator.GetTrad("RemoteConnectionUnableToConnectService") + "\n" + host);
                    }
                    CommonLogic.Components.Logger.alert("AntErrorIdentifyingService" + ex5.Message, CommonLogic.Const.ServiceEvent.System, string.Empty);
                    return null;
                }
            }
        }
        return uraniumServiceClientClient;
    }

    /// <summary>
    /// Probes each discovered endpoint on the given host at the port of its first listen URI, using
    /// one-minute timeouts. It returns the port of the last endpoint whose CheckIP(host) is true;
    /// with no match or an empty list it returns the value ConnectToService tests for before
    /// throwing.
    /// </summary>
    private string FindServicePortFromDiscovery(string host, InstanceContext instanceContext)
    {
        CommonLogic.Components.Logger.message("AntNoDiscoverableServiceFoundTryingPrivateRange", CommonLogic.Const.ServiceEvent.System, string.Empty);
        Virtualization.HyperV.UraniumServiceClientClient uraniumServiceClientClient = null;
        NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
        binding.ReceiveTimeout = new TimeSpan(0, 1, 0);
        binding.SendTimeout = new TimeSpan(0, 1, 0);
        binding.CloseTimeout = new TimeSpan(0, 1, 0);
        string result = "devug";
        foreach (System.ServiceModel.Discovery.EndpointDiscoveryMetadata current in this.discoveredEndpoints)
        {
            try
            {
                EndpointAddress remoteAddress = new EndpointAddress(string.Concat(new object[]
                {
                    "net.tcp://",
                    host,
                    ":",
                    current.ListenUris[0].Port,
                    "/UraniumService"
                }));
                uraniumServiceClientClient = new Virtualization.HyperV.UraniumServiceClientClient(instanceContext, binding, remoteAddress);
                uraniumServiceClientClient.Endpoint.Address = new EndpointAddress(new Uri(string.Concat(new object[]
                {
                    "net.tcp://",
                    host,
                    ":",
                    current.ListenUris[0].Port,
                    "/UraniumService"
                })), new AddressHeader[0]);
                uraniumServiceClientClient.Endpoint.ListenUriMode = System.ServiceModel.Description.ListenUriMode.Unique;
                uraniumServiceClientClient.Endpoint.Name = "Endpoint";
                uraniumServiceClientClient.Open();
                if (uraniumServiceClientClient.CheckIP(host))
                {
                    result = current.ListenUris[0].Port.ToString();
                }
                // Close errors are swallowed so a successful probe still moves on to the next
                // endpoint.
                try
                {
                    uraniumServiceClientClient.Close();
                }
                catch
                {
                }
            }
            catch
            {
                // Errors from the probe and from closing are both swallowed, so one unreachable
                // endpoint does not stop the scan.
                try
                {
                    uraniumServiceClientClient.Close();
                }
                catch
                {
                }
            }
        }
        return result;
    }
}
