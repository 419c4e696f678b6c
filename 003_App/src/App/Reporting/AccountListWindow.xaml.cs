namespace App.Reporting {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media.Imaging;
    using CommonLogic.Components;
    using CommonLogic.Const;
    using CommonLogic.Objects;
    
    /// <summary>
    /// AccountListWindow.xaml 的交互逻辑
    /// </summary>
    public sealed partial class AccountListWindow : System.Windows.Window {
        
        private bool useAlternateIcon;
        
        private CommonLogic.Objects.LoginClass currentAccount;
        
        private System.Collections.Generic.List<CommonLogic.Objects.LoginClass> accounts = new System.Collections.Generic.List<CommonLogic.Objects.LoginClass>();
        
        private string dataFolder = string.Empty;
        
        private CommonLogic.Objects.LoginClass selectedAccount;
        
        private string resultEngine;
        
        public AccountListWindow(string dataFolder, bool useAlternateIcon = false) {
            this.dataFolder = dataFolder;
            this.InitializeComponent();
            if (useAlternateIcon) {
                this.useAlternateIcon = true;
                this.rootWindow.Icon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/ndush-corp-48x48x32.pn" +
                                "g", UriKind.RelativeOrAbsolute));
            }
            else {
                this.rootWindow.Icon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/ralvotia-corp-48x48x32.png", UriKind.RelativeOrAbsolute));
            }
            this.rootWindow.Title = CommonLogic.Components.Translator.GetTrad("G28PZFV8/Login");
            this.nameColumn.Header = CommonLogic.Components.Translator.GetTrad("96DM637F/Account_Name");
            this.okButton.Content = "OK";
            this.selectButton.Content = CommonLogic.Components.Translator.GetTrad("8R8DT5VN/Select");
            this.cancelButton.Content = CommonLogic.Components.Translator.GetTrad("XLW4XKGX/Create");
            this.addButton.Content = CommonLogic.Components.Translator.GetTrad("N4EGE7EG/Cancel");
            this.removeButton.Content = CommonLogic.Components.Translator.GetTrad("ER9PC3YZ/Remove");
            this.usernameLabel.Text = CommonLogic.Components.Translator.GetTrad("6YUAJ69F/Username");
            this.passwordLabel.Text = CommonLogic.Components.Translator.GetTrad("RNSDZF59/Password");
            this.localEmulatorCheck.Content = CommonLogic.Components.Translator.GetTrad("TFN96ZTD/Local_Instance");
            this.credentialsTab.Header = CommonLogic.Components.Translator.GetTrad("QGYKS9TY/Google_Account");
            this.accountList.Items.Clear();
            try {
                using (System.IO.Stream stream = System.IO.File.Open(this.dataFolder + "glocoin_accounts.bin", System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite)) {
                    System.Xml.Serialization.XmlSerializer xmlFormater = new System.Xml.Serialization.XmlSerializer(typeof(System.Collections.Generic.List<CommonLogic.Objects.LoginClass>));
                    this.accounts = ((System.Collections.Generic.List<CommonLogic.Objects.LoginClass>)(xmlFormater.Deserialize(stream)));
                }
                foreach (CommonLogic.Objects.LoginClass account in this.accounts) {
                    account.cloudIcon = this.GetEngineIcon(account.cloudEngine);
                    this.accountList.Items.Add(account);
                }
            }
            catch (System.Exception ex) {
                CommonLogic.Components.Logger.error("An error occured while deserializing account data" + ex.Message, CommonLogic.Const.ServiceEvent.None, string.Empty);
            }
        }
        
        public CommonLogic.Objects.LoginClass GetSelectedAccount() {
            return this.selectedAccount;
        }
        
        public void SetSelectedAccount(CommonLogic.Objects.LoginClass account) {
            this.selectedAccount = account;
        }
        
        public string GetResultEngine() {
            return this.resultEngine;
        }
        
        public void SetResultEngine(string engine) {
            this.resultEngine = engine;
        }
        
        private void DetailsTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        }
        
        private System.Windows.Media.Imaging.BitmapImage GetEngineIcon(string engine) {
            System.Windows.Media.Imaging.BitmapImage img = new System.Windows.Media.Imaging.BitmapImage();
            string uri = string.Empty;
            string lowerEngine = engine.ToLower();
            if ((lowerEngine == "2bcc2y2c2d2w")) {
                uri = "pack://application:,,,/Resources/icon_android.png";
            }
            else if ((lowerEngine == "2bcc2y2c2d2x")) {
                uri = "pack://application:,,,/Resources/icon_cloud.png";
            }
            else {
                return null;
            }
            try {
                img.BeginInit();
                img.UriSource = new System.Uri(uri);
                img.EndInit();
            }
            catch (System.Exception) {
                return null;
            }
            return img;
        }
        
        private void UsernameBox_LostFocus(object sender, System.Windows.RoutedEventArgs e) {
            this.UpdateCurrentAccount();
        }
        
        private void PasswordBox_LostFocus(object sender, System.Windows.RoutedEventArgs e) {
            this.UpdateCurrentAccount();
        }
        
        private void LocalEmulatorCheck_LostFocus(object sender, System.Windows.RoutedEventArgs e) {
            this.UpdateCurrentAccount();
        }
        
        private void UpdateCurrentAccount() {
            this.currentAccount.username = this.usernameBox.Text;
            this.currentAccount.password = this.passwordBox.Password;
            this.currentAccount.localEmulator = false;
            try {
                if ((((this.localEmulatorCheck.IsChecked == true) 
                            && (this.localEmulatorCheck.IsChecked != null)) 
                            && (this.localEmulatorCheck.IsChecked != null))) {
                    this.currentAccount.localEmulator = true;
                }
            }
            catch (System.Exception ex) {
                this.currentAccount.localEmulator = false;
            }
        }
        
        private void SaveAccounts() {
            try {
                System.IO.Stream stream = System.IO.File.Open(this.dataFolder + "glocoin_accounts.bin", System.IO.FileMode.Create);
                this.accounts.Clear();
                foreach (CommonLogic.Objects.LoginClass account in this.accountList.Items) {
                    this.accounts.Add(account);
                }
                System.Xml.Serialization.XmlSerializer binFormat = new System.Xml.Serialization.XmlSerializer(typeof(System.Collections.Generic.List<CommonLogic.Objects.LoginClass>));
                binFormat.Serialize(stream, this.accounts);
                stream.Close();
            }
            catch (System.Exception ex) {
                System.Windows.MessageBox.Show("Couldn\'t write account data: " + ex.Message);
                CommonLogic.Components.Logger.error("An error occured while serializing account data" + ex.Message, CommonLogic.Const.ServiceEvent.None, string.Empty);
            }
        }
        
        private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.SaveAccounts();
            this.Close();
        }
        
        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.Close();
        }
        
        private void SelectButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            if ((this.accountList.SelectedIndex != -1)) {
                this.SetSelectedAccount(((CommonLogic.Objects.LoginClass)(this.accountList.SelectedItem)));
                if (this.GetSelectedAccount().localEmulator) {
                    this.GetSelectedAccount().username = string.Empty;
                }
                else {
                    if ((((this.GetSelectedAccount().username.Length == 0) 
                                && (this.GetSelectedAccount().password.Length == 0)) 
                                && (this.GetSelectedAccount().password.Length == 0))) {
                        this.SetSelectedAccount(null);
                    }
                }
                this.SaveAccounts();
                this.Close();
            }
        }
        
        private void AddButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            HyperVRestore.InputDialog popup = new HyperVRestore.InputDialog(CommonLogic.Components.Translator.GetTrad("7633ZS7A/Account_name").Replace('.', ' '), CommonLogic.Components.Translator.GetTrad("MRNY34RE/Account_type"), this.useAlternateIcon);
            popup.Owner = this;
            popup.ShowDialog();
            string accountName = popup.ResultText;
            string engine = popup.param2;
            if ((accountName.Length == 0)) {
                return;
            }
            if (!System.Text.RegularExpressions.Regex.IsMatch(accountName, "[^\\w\\s\\+#-_$/]")) {
                System.Windows.MessageBox.Show(CommonLogic.Components.Translator.GetTrad("9I75GUNY/Username_invalid_characters"));
                return;
            }
            CommonLogic.Objects.LoginClass account = new CommonLogic.Objects.LoginClass();
            account.accountName = accountName;
            account.cloudEngine = engine;
            account.cloudIcon = this.GetEngineIcon(account.cloudEngine);
            account.localEmulator = false;
            this.accountList.Items.Add(account);
            this.accountList.SelectedItem = account;
            CommonLogic.Components.Logger.message("Account created", CommonLogic.Const.ServiceEvent.None, string.Empty);
        }
        
        private void RemoveButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.accountList.Items.Remove(this.accountList.SelectedItem);
            CommonLogic.Components.Logger.message("Account removed", CommonLogic.Const.ServiceEvent.None, string.Empty);
        }
        
        private void AccountList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if ((this.accountList.SelectedItem == null)) {
                this.detailsTabs.IsEnabled = false;
                return;
            }
            this.detailsTabs.IsEnabled = true;
            this.currentAccount = (this.accountList.SelectedItem as CommonLogic.Objects.LoginClass);
            switch (this.currentAccount.cloudEngine.ToLower()) {
                case "2bcc2y2c2d2w":
                    this.credentialsTab.Visibility = System.Windows.Visibility.Visible;
                    this.localEmulatorCheck.IsChecked = this.currentAccount.localEmulator;
                    if (this.currentAccount.localEmulator) {
                        this.usernameBox.IsEnabled = false;
                        this.usernameBox.Text = string.Empty;
                        this.passwordBox.IsEnabled = false;
                        this.passwordBox.Password = string.Empty;
                    }
                    else {
                        this.usernameBox.IsEnabled = true;
                        if ((this.currentAccount.username == null)) {
                            this.currentAccount.username = string.Empty;
                        }
                        this.usernameBox.Text = this.currentAccount.username;
                        this.passwordBox.IsEnabled = true;
                        if ((this.currentAccount.password == null)) {
                            this.currentAccount.password = string.Empty;
                        }
                        this.passwordBox.Password = this.currentAccount.password;
                    }
                    break;
                case "2bcc2y2c2d2x":
                    this.credentialsTab.Visibility = System.Windows.Visibility.Collapsed;
                    break;
            }
        }
        
        private void AccountList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            try {
                CommonLogic.Objects.LoginClass selected = ((System.Windows.Controls.ListView)(sender)).SelectedItem as CommonLogic.Objects.LoginClass;
                if ((selected != null)) {
                    this.SetSelectedAccount(((CommonLogic.Objects.LoginClass)(this.accountList.SelectedItem)));
                    if (this.GetSelectedAccount().localEmulator) {
                        this.GetSelectedAccount().username = string.Empty;
                    }
                    else {
                        if ((((this.GetSelectedAccount().username.Length == 0) 
                                    && (this.GetSelectedAccount().password.Length == 0)) 
                                    && (this.GetSelectedAccount().password.Length == 0))) {
                            this.SetSelectedAccount(null);
                        }
                    }
                    this.SaveAccounts();
                    this.Close();
                }
            }
            catch {
            }
        }
        
        private void AccountList_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if ((e.OriginalSource is System.Windows.Controls.ScrollViewer)) {
                this.accountList.SelectedItem = null;
            }
        }
    }
}
