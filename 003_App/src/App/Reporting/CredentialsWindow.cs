namespace App.Reporting {
    
    
    public sealed partial class CredentialsWindow : System.Windows.Window {
        public bool IsConfirmed;
        public bool IsRestricted;
        private bool isWorking;
        private System.Guid requestId;
        public Virtualization.HyperV.UraniumServiceClientClient ServiceClient;
        private static CommonLogic.Components.AbortableBackgroundWorker connectWorker = new CommonLogic.Components.AbortableBackgroundWorker();
        private string userName;
        private string password;
        private string domain;
        private bool useCustomCredentials;
        
        public CredentialsWindow(string machineName, string accountName) {
            this.InitializeComponent();
            this.dialogWindow.Title = CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499630383));
            this.titleLabel.Content = CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499630344));
            this.shareCaptionLabel.Content = CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499630408));
            this.accountCaptionLabel.Content = CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628731));
            this.customCredentialsRadio.Content = CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628718));
            this.descriptionText.Text = CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628785));
            this.userNameLabel.Content = CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628581)) + StringTable.afot(1499492441);
            this.passwordLabel.Content = CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628571)) + StringTable.afot(1499492441);
            this.cancelButton.Content = CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499651537));
            this.okButton.Content = CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628554));
            this.connectButton.Content = StringTable.afot(1499465110) + CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628660)) + StringTable.afot(1499465110);
            this.domainLabel.Content = CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628629)) + StringTable.afot(1499492441);
            if ((machineName.Length == 0)) {
                this.currentUserRadio.IsChecked = true;
                this.pathLabel.Content = StringTable.afot(1499638491);
                this.hostLabel.Content = StringTable.afot(1499464991) + accountName;
                this.SetUseCustomCredentials(false);
            }
            else {
                this.pathLabel.Content = machineName;
                this.hostLabel.Content = accountName;
                this.SetUseCustomCredentials(true);
            }
            this.okButton.Focus();
        }
        
        public string GetUserName() {
            return this.userName;
        }
        
        public void SetUserName(string value) {
            this.userName = value;
        }
        
        public string GetPassword() {
            return this.password;
        }
        
        public void SetPassword(string value) {
            this.password = value;
        }
        
        public string GetDomain() {
            return this.domain;
        }
        
        public void SetDomain(string value) {
            this.domain = value;
        }
        
        public bool GetUseCustomCredentials() {
            return this.useCustomCredentials;
        }
        
        public void SetUseCustomCredentials(bool value) {
            this.useCustomCredentials = value;
        }
        
        private void SetCredentialFieldsEnabled(bool enabled) {
            try {
                if (enabled) {
                    this.userNameLabel.IsEnabled = true;
                    this.userNameTextBox.IsEnabled = true;
                    this.passwordLabel.IsEnabled = true;
                    this.passwordBox.IsEnabled = true;
                    this.connectButton.IsEnabled = true;
                    this.domainLabel.IsEnabled = true;
                    this.domainTextBox.IsEnabled = true;
                    this.SetUseCustomCredentials(false);
                }
                else {
                    this.userNameLabel.IsEnabled = false;
                    this.userNameTextBox.IsEnabled = false;
                    this.passwordLabel.IsEnabled = false;
                    this.passwordBox.IsEnabled = false;
                    this.connectButton.IsEnabled = false;
                    this.domainLabel.IsEnabled = false;
                    this.domainTextBox.IsEnabled = false;
                    this.SetUseCustomCredentials(true);
                }
            }
            catch {
            }
        }
        
        private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.IsConfirmed = true;
            if ((this.userNameTextBox.Text.Length == 0)) {
                this.SetDomain(string.Empty);
                this.SetUserName(string.Empty);
                this.SetPassword(string.Empty);
            }
            else {
                if ((this.ServiceClient == null)) {
                    if ((this.domainTextBox.Text.Length == 0)) {
                        this.SetDomain(this.hostLabel.Content.ToString().Substring(2));
                        try {
                            this.SetDomain(this.GetDomain().Substring(0, this.GetDomain().IndexOf('\\')));
                        }
                        catch {
                        }
                    }
                    else {
                        this.SetDomain(this.domainTextBox.Text);
                    }
                }
                this.SetUserName(this.userNameTextBox.Text);
                this.SetPassword(this.passwordBox.Password);
            }
            this.Close();
        }
        
        private void ConnectButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if (this.isWorking) {
                try {
                    connectWorker.CancelAsync();
                    if (connectWorker.IsBusy) {
                        connectWorker.Abort();
                        connectWorker.Dispose();
                    }
                }
                catch {
                }
                this.isWorking = false;
                this.connectButton.Content = StringTable.afot(1499465110) + CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628660)) + StringTable.afot(1499465110);
            }
            else {
                this.SetDomain(this.domainTextBox.Text);
                this.SetUserName(this.userNameTextBox.Text);
                this.SetPassword(this.passwordBox.Password);
                string accountdomainip = string.Empty;
                try {
                    accountdomainip = this.hostLabel.Content.ToString().Substring(2);
                    try {
                        accountdomainip = accountdomainip.Substring(0, accountdomainip.IndexOf('\\'));
                    }
                    catch {
                    }
                }
                catch {
                    System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499642439)));
                    return;
                }
                connectWorker = new CommonLogic.Components.AbortableBackgroundWorker();
                connectWorker.WorkerSupportsCancellation = true;
                connectWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.ConnectWorker_DoWork);
                connectWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.ConnectWorker_RunWorkerCompleted);
                this.requestId = System.Guid.NewGuid();
                connectWorker.RunWorkerAsync(new ConnectRequest(accountdomainip, this.GetDomain(), this.GetUserName(), this.GetPassword(), this.requestId));
                this.isWorking = true;
                this.connectButton.Content = StringTable.afot(1499465110) + CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628615)) + StringTable.afot(1499465110);
            }
        }
        
        private void ConnectWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            if ((sender != connectWorker) || !this.isWorking) {
                return;
            }
            try {
                ConnectResult result = ((ConnectResult)(e.Result));
                if ((result.GetRequestId() != this.requestId)) {
                    return;
                }
                if ((result.GetError() == null)) {
                    System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628991)), CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628934)), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                }
                else {
                    if (this.IsRestricted) {
                        System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499629052)), CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499641824)), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    }
                    else {
                        System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499645643)) + StringTable.afot(1499646711) + result.GetError().message, CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499645643)), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    }
                }
            }
            catch {
                if ((e.Error != null)) {
                    System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499645643)) + StringTable.afot(1499646711) + e.Error.Message, CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499645643)), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                }
            }
            this.isWorking = false;
            this.connectButton.Content = StringTable.afot(1499465110) + CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499628660)) + StringTable.afot(1499465110);
        }
        
        private void ConnectWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            ConnectRequest potentialmatchingserverdata = ((ConnectRequest)(e.Argument));
            if ((this.ServiceClient == null)) {
                CommonLogic.Components.PinvokeWindowsNetworking.ErrorClass nse_errmsg = CommonLogic.Components.NetworkOperations.TestLocalCredentials(potentialmatchingserverdata.GetHost(), potentialmatchingserverdata.GetDomain(), potentialmatchingserverdata.GetUserName(), potentialmatchingserverdata.GetPassword());
                e.Result = new ConnectResult(nse_errmsg, potentialmatchingserverdata.GetRequestId());
                return;
            }
            if (this.ServiceClient.CheckCredentials(potentialmatchingserverdata.GetDomain(), potentialmatchingserverdata.GetUserName(), potentialmatchingserverdata.GetPassword())) {
                e.Result = new ConnectResult(null, potentialmatchingserverdata.GetRequestId());
                return;
            }
            e.Result = new ConnectResult(new CommonLogic.Components.PinvokeWindowsNetworking.ErrorClass(-111, CommonLogic.Components.Translator.GetTrad(StringTable.afot(1499630733))), potentialmatchingserverdata.GetRequestId());
        }
        
        private void DialogWindow_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            if ((this.GetUserName() != null)) {
                this.userNameTextBox.Text = this.GetUserName();
            }
            if ((this.GetDomain() != null)) {
                this.domainTextBox.Text = this.GetDomain();
            }
            if ((this.GetPassword() != null)) {
                this.passwordBox.Password = this.GetPassword();
            }
            if (this.GetUseCustomCredentials()) {
                this.SetCredentialFieldsEnabled(false);
                this.currentUserRadio.IsChecked = false;
                this.customCredentialsRadio.IsChecked = true;
            }
            else {
                this.SetCredentialFieldsEnabled(true);
                this.currentUserRadio.IsChecked = true;
                this.customCredentialsRadio.IsChecked = false;
            }
        }
        
        private void DialogWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            this.requestId = System.Guid.NewGuid();
        }
        
        private void CustomCredentialsRadio_Checked(object sender, System.Windows.RoutedEventArgs e) {
            this.SetCredentialFieldsEnabled(false);
        }
        
        private void CurrentUserRadio_Checked(object sender, System.Windows.RoutedEventArgs e) {
            this.SetCredentialFieldsEnabled(true);
        }
        
        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.Close();
        }
        
        private sealed class ConnectResult {
            
            private CommonLogic.Components.PinvokeWindowsNetworking.ErrorClass error;
            
            private System.Guid requestId;
            
            public ConnectResult(CommonLogic.Components.PinvokeWindowsNetworking.ErrorClass error, System.Guid requestId) {
                this.SetError(error);
                this.SetRequestId(requestId);
            }
            
            public CommonLogic.Components.PinvokeWindowsNetworking.ErrorClass GetError() {
                return this.error;
            }
            
            public void SetError(CommonLogic.Components.PinvokeWindowsNetworking.ErrorClass value) {
                this.error = value;
            }
            
            public System.Guid GetRequestId() {
                return this.requestId;
            }
            
            public void SetRequestId(System.Guid value) {
                this.requestId = value;
            }
        }
        
        private sealed class ConnectRequest {
            
            private string host;
            
            private string domain;
            
            private string userName;
            
            private string password;
            
            private System.Guid requestId;
            
            public ConnectRequest(string host, string domain, string userName, string password, System.Guid requestId) {
                this.SetHost(host);
                this.SetDomain(domain);
                this.SetUserName(userName);
                this.SetPassword(password);
                this.SetRequestId(requestId);
            }
            
            public string GetHost() {
                return this.host;
            }
            
            public void SetHost(string value) {
                this.host = value;
            }
            
            public string GetDomain() {
                return this.domain;
            }
            
            public void SetDomain(string value) {
                this.domain = value;
            }
            
            public string GetUserName() {
                return this.userName;
            }
            
            public void SetUserName(string value) {
                this.userName = value;
            }
            
            public string GetPassword() {
                return this.password;
            }
            
            public void SetPassword(string value) {
                this.password = value;
            }
            
            public System.Guid GetRequestId() {
                return this.requestId;
            }
            
            public void SetRequestId(System.Guid value) {
                this.requestId = value;
            }
        }
    }
}
