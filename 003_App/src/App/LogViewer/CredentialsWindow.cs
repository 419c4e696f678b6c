/*
 * Lets the user choose between the current account and an explicit user name, password and domain
 * for a remote share, test them in the background, and return them through the saved getters. The
 * caller sets the saved values and the locked flag before the window is shown, and the Loaded
 * handler copies them into the controls and radio buttons. The test button starts an
 * AbortableBackgroundWorker that checks locally through NetworkOperations when ServiceClient is
 * null, or through the service otherwise. Each test is tagged with a Guid, so results from a
 * cancelled, replaced or closed-window test are dropped.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using CommonLogic.Components;
using Virtualization.HyperV;

namespace App.LogViewer {
    /// <summary>
    /// Logique d'interaction pour CredentialsWindow.xaml
    /// </summary>
    public sealed partial class CredentialsWindow : Window {
        /// <summary>
        /// Set only by the confirm button; the caller checks it to know whether the saved values
        /// were just written from the form.
        /// </summary>
        public bool OkClicked = false;
        /// <summary>
        /// Read when a test fails, to choose between a fixed denial message and the failure text
        /// carried by the error.
        /// </summary>
        public bool ShowAlternateError = false;
        /// <summary>
        /// Static, so it is shared by every CredentialsWindow; each test start replaces it with a
        /// new worker.
        /// </summary>
        static AbortableBackgroundWorker bw = new AbortableBackgroundWorker();
        /// <summary>
        /// Null selects the local test through NetworkOperations and lets the domain be derived
        /// from the share path on confirm; non-null sends tests to the service.
        /// </summary>
        public UraniumServiceClientClient ServiceClient = null;
        /// <summary>
        /// True while a test runs; it turns the test button into a cancel button.
        /// </summary>
        bool checkingCredentials = false;
        /// <summary>
        /// Identifies the only test whose result may still be shown; it changes on each test start
        /// and when the window closes.
        /// </summary>
        Guid checkingCredentialsGuid = Guid.Empty;
        string userName;
        string password;
        string domain;
        bool fieldsLocked;

        /// <summary>
        /// A null shareUserName throws at the Length check below, since it is read without a guard.
        /// </summary>
        public CredentialsWindow(string shareUserName, string IPAddress)
		{
            this.InitializeComponent();
            // fill texts
            this.Title = Translator.GetTrad("CREDENTIALS_SETTINGS_WIN_TITLE");
            this.HeaderLabel.Content = Translator.GetTrad("CREDENTIALS_PROTECT_SHARE");
            this.DescriptionLabel.Content = Translator.GetTrad("CREDENTIALS_CURRENT_USER_NAME");
            this.TargetLabel.Content = Translator.GetTrad("CREDENTIALS_CURRENT_USER_IP");
            this.radioButtonChangeUserAccount.Content = Translator.GetTrad("CREDENTIALS_CHANGE_USER_ACCOUNT");
            this.HintText.Text = Translator.GetTrad("CLI_CHANGE_USER_MUKE_WARNING_TEXT");
            this.UserNameLabel.Content = Translator.GetTrad("USERNAME") + " :";
            this.PasswordLabel.Content = Translator.GetTrad("PASSWORD") + " :";
            this.buttonClearCredentials.Content = Translator.GetTrad("PROP_LOCAL_SHARE_CLEAR_CREDENTIALS");
            this.OkButton.Content = Translator.GetTrad("CONFIRM");
            this.TestButton.Content = "   " + Translator.GetTrad("PROP_LOCAL_SHARE_TEST_CREDENTIALS") + "   ";
            this.DomainLabel.Content = Translator.GetTrad("PROP_LOCAL_SHARE_ADITIONAL_CREDENTIALS") + " :";
            // set variables
            if (shareUserName.Length == 0)
            {
                // An empty shareUserName means no account is stored yet: the current-account
                // option is selected, the address gets a leading double backslash to form a share
                // path, and the fields start unlocked.
                this.radioButtonCurrentUserAccount.IsChecked = true;
                this.ComputerNameLabel.Content = "???";
                this.SharePathLabel.Content = "\\\\" + IPAddress;
                SetFieldsLocked(false);
            }
            else
            {
                // With a stored account, the name and address are shown exactly as given, and the
                // fields start locked.
                this.ComputerNameLabel.Content = shareUserName;
                this.SharePathLabel.Content = IPAddress;
                SetFieldsLocked(true);
            }
            this.OkButton.Focus();
        }

        /// <summary>
        /// Loaded reads the saved values to prefill the controls, and the confirm and test buttons
        /// write them back; a null value leaves the matching control as the XAML defined it.
        /// </summary>
        public string GetSavedUserName()
        {
            return userName;
        }

        public void SetSavedUserName(string value)
        {
            userName = value;
        }

        public string GetSavedPassword()
        {
            return password;
        }

        public void SetSavedPassword(string value)
        {
            password = value;
        }

        public string GetSavedDomain()
        {
            return domain;
        }

        public void SetSavedDomain(string value)
        {
            domain = value;
        }

        public bool GetFieldsLocked()
        {
            return fieldsLocked;
        }

        /// <summary>
        /// Only records the flag. Loaded turns it into control states and a radio selection, and
        /// setChangeUserControlsStatus keeps it in step afterwards.
        /// </summary>
        public void SetFieldsLocked(bool value)
        {
            fieldsLocked = value;
        }

        /// <summary>
        /// True enables the user-name, password, domain and test controls and clears the locked
        /// flag; false disables them and sets the flag. An exception during the control updates is
        /// swallowed, and in that case the flag update that follows is skipped.
        /// </summary>
        private void setChangeUserControlsStatus(bool change_mode) {
            try {
                if (change_mode) {
                    this.UserNameLabel.IsEnabled = true;
                    this.UserNameTextBox.IsEnabled = true;
                    this.PasswordLabel.IsEnabled = true;
                    this.PasswordBox.IsEnabled = true;
                    this.TestButton.IsEnabled = true;
                    this.DomainLabel.IsEnabled = true;
                    this.textBoxDomain.IsEnabled = true;
                    SetFieldsLocked(false);
                }
                else
                {
                    this.UserNameLabel.IsEnabled = false;
                    this.UserNameTextBox.IsEnabled = false;
                    this.PasswordLabel.IsEnabled = false;
                    this.PasswordBox.IsEnabled = false;
                    this.TestButton.IsEnabled = false;
                    this.DomainLabel.IsEnabled = false;
                    this.textBoxDomain.IsEnabled = false;
                    SetFieldsLocked(true);
                }
            } catch {}
        }

        /// <summary>
        /// Selecting the change-account option disables the credential controls and marks the
        /// fields locked; selecting the current-account option below does the reverse.
        /// </summary>
        private void radioButtonChangeUserAccount_Checked(object sender, RoutedEventArgs e) {
            setChangeUserControlsStatus(false);
        }

        private void radioButtonCurrentUserAccount_Checked(object sender, RoutedEventArgs e) {
            setChangeUserControlsStatus(true);
        }

        /// <summary>
        /// Sets OkClicked before closing so the caller can tell confirmation apart from the clear
        /// button. An empty user name stores empty strings for all three values rather than nulls.
        /// </summary>
        private void buttonSaveCredentialsClick(object sender, RoutedEventArgs e) {
            // on fermera la fenetre et on retournera les valeurs a l'ouvrieur
            OkClicked = true;
            if (this.UserNameTextBox.Text.Length == 0)
            {
                this.SetSavedUserName("");
                this.SetSavedPassword("");
                this.SetSavedDomain("");
            }
            else
            {
                // With no ServiceClient and no typed domain, the domain comes from the share path:
                // the first two characters are dropped and the text is cut at the next backslash,
                // so \\fileserver\data gives fileserver.
                if (this.ServiceClient == null && this.textBoxDomain.Text.Length == 0)
                {
                    this.SetSavedDomain(this.SharePathLabel.Content.ToString().Substring(2));
                    try
                    {
                        // When no backslash follows, IndexOf returns -1, Substring throws, and the
                        // catch keeps the whole remainder, so \\fileserver also gives fileserver.
                        SetSavedDomain(GetSavedDomain().Substring(0, GetSavedDomain().IndexOf('\\')));
                    }
                    catch { }
                }
                else
                {
                    SetSavedDomain(this.textBoxDomain.Text);
                }
                SetSavedUserName(this.UserNameTextBox.Text);
                SetSavedPassword(this.PasswordBox.Password);
            }
            this.Close();
        }

        /// <summary>
        /// Closes without touching OkClicked or the saved values, so the caller sees whatever they
        /// held before.
        /// </summary>
        private void buttonClearCredentialsClick(object sender, RoutedEventArgs e) {
            this.Close();
        }

        /// <summary>
        /// Runs after the caller has had the chance to set the saved values and the locked flag.
        /// The radio buttons are set last, so their Checked handlers apply the same enabled state
        /// again.
        /// </summary>
        private void CredentialsWindow_Loaded(object sender, RoutedEventArgs e) {
            if (GetSavedUserName() != null) {
                this.UserNameTextBox.Text = GetSavedUserName();
            }
            if (GetSavedDomain() != null)
            {
                this.textBoxDomain.Text = GetSavedDomain();
            }
            if (GetSavedPassword() != null)
            {
                this.PasswordBox.Password = GetSavedPassword();
            }
            if (GetFieldsLocked())
            {
                this.setChangeUserControlsStatus(false);
                this.radioButtonCurrentUserAccount.IsChecked = false;
                this.radioButtonChangeUserAccount.IsChecked = true;
            }
            else
            {
                this.setChangeUserControlsStatus(true);
                this.radioButtonCurrentUserAccount.IsChecked = true;
                this.radioButtonChangeUserAccount.IsChecked = false;
            }
        }

        /// <summary>
        /// Replacing the Guid makes any test still running mismatch in RunWorkerCompleted, so no
        /// message box appears after the window has closed.
        /// </summary>
        private void CredentialsWindow_Closing(object sender, CancelEventArgs e) {
            this.checkingCredentialsGuid = Guid.NewGuid();
        }

        /// <summary>
        /// The same button either starts a test or, while one is running, cancels it;
        /// checkingCredentials decides which.
        /// </summary>
        private void buttonTestCredentialsClick(object sender, RoutedEventArgs e) {
            // swich between 'perfom test' and 'abort test' method
            if (this.checkingCredentials) {
                // abort test
                try {
                    // CancelAsync only raises CancellationPending, which the DoWork delegate below
                    // does not read, so a worker that is still busy is then aborted and disposed.
                    // Any failure during this step is ignored.
                    bw.CancelAsync();
                    if (bw.IsBusy) {
                        bw.Abort();
                        bw.Dispose();
                    }
                } catch {}
                // The Guid is left unchanged here. The error branch of RunWorkerCompleted shows a
                // message only when checkingCredentials is true, so it now stays silent.
                this.checkingCredentials = false;
                this.TestButton.Content = "   " + Translator.GetTrad("PROP_LOCAL_SHARE_TEST_CREDENTIALS") + "   ";
                return;
            }
            // perform test
            this.SetSavedDomain(this.textBoxDomain.Text);
            this.SetSavedUserName(this.UserNameTextBox.Text);
            this.SetSavedPassword(this.PasswordBox.Password);
            string myLocPath = string.Empty;
            try
            {
                // This follows the same derivation as the confirm handler: drop two characters,
                // then cut at the next backslash if there is one. The outer catch fires only when
                // the label text is shorter than two characters or missing.
                myLocPath = this.SharePathLabel.Content.ToString().Substring(2);
                try {
                    myLocPath = myLocPath.Substring(0, myLocPath.IndexOf('\\'));
                } catch {}
            }
            catch { // shouldnt fail unless no IP for this remote host
                MessageBox.Show(Translator.GetTrad("UNURANIUM_EXCEPTION_CREDENTIALS_MISSING_IP"));
                return;
            }
            Guid requestGuid = Guid.NewGuid();
            // A new worker replaces the static one for every test, so handlers attached in earlier
            // runs stay on their own workers.
            bw = new AbortableBackgroundWorker();
            bw.WorkerSupportsCancellation = true;
            // DoWork runs off the UI thread and reads only the CredentialRequest and
            // ServiceClient, never a WPF control. Without a ServiceClient the computer name from
            // the path is tested locally. With one, only the domain, user name and password go to
            // the service, and a false answer becomes an error carrying the translated denial
            // text.
            bw.DoWork += delegate(object s, DoWorkEventArgs args) {
                CredentialRequest param = (CredentialRequest)args.Argument;
                if (this.ServiceClient == null) {
                    var err = NetworkOperations.TestLocalCredentials(param.GetComputerName(), param.GetDomain(), param.GetUserName(), param.GetPassword());
                    args.Result = new CredentialResult(err, param.GetRequestId());
                    return;
                }
                else
                {
                    if (this.ServiceClient.CheckCredentials(param.GetDomain(), param.GetUserName(), param.GetPassword()))
                    {
                        args.Result = new CredentialResult(null, param.GetRequestId());
                        return;
                    }
                    else
                    {
                        args.Result = new CredentialResult(new PinvokeWindowsNetworking.ErrorClass(-111, Translator.GetTrad("SHARE_ROLE_CREDENTIAL_DENIED")), param.GetRequestId());
                        return;
                    }
                }
            };
            bw.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args) {
                // note you can't interact with GUI elements created on other threads !
                // which is not the case here because the bw is created in the thread so
                // is capable of interacting with this.* variables
                try {
                    // Reading args.Result throws when DoWork failed or the run was cancelled,
                    // which sends control to the catch below.
                    CredentialResult res = (CredentialResult)args.Result;
                    // A mismatch means the window was closed or a newer test has started.
                    // Returning here also skips resetting the flag and the button, which then
                    // belong to the newer test.
                    if (res.GetRequestId() != this.checkingCredentialsGuid) {
                        // result is too old...
                        return;
                    }
                    else
                    {
                        if (res.GetError() == null)
                        {
                            MessageBox.Show(Translator.GetTrad("SHARE_CREDENTIALS_SUCCESSFUL"), Translator.GetTrad("SHARE_CREDENTIALS_SUCCESSFUL_TITLE"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                        else
                        {
                            // ShowAlternateError, set by the caller, replaces the detailed failure
                            // text with a fixed message.
                            if (ShowAlternateError)
                            {
                                MessageBox.Show(Translator.GetTrad("SHARE_CREDENTIALS_DENIED_BIS"), Translator.GetTrad("SHARE_CREDENTIALS_DENIED_BIS_TITLE"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            }
                            else
                            {
                                MessageBox.Show(Translator.GetTrad("UNURANIUM_CONNEXION_FAILURE") + " : " + res.GetError().message, Translator.GetTrad("UNURANIUM_CONNEXION_FAILURE"), MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                        }
                    }
                } catch {
                    // A worker exception is reported only if the test was not cancelled and is
                    // still the current request; otherwise it is dropped silently.
                    if (args.Error != null && this.checkingCredentials && requestGuid == this.checkingCredentialsGuid)
                    {
                        MessageBox.Show(Translator.GetTrad("UNURANIUM_CONNEXION_FAILURE") + " : " + args.Error.Message, Translator.GetTrad("UNURANIUM_CONNEXION_FAILURE"), MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                // Reached after every outcome that was not stale, including a suppressed
                // exception, so the button always returns to its test label.
                this.checkingCredentials = false;
                this.TestButton.Content = "   " + Translator.GetTrad("PROP_LOCAL_SHARE_TEST_CREDENTIALS") + "   ";
            };

            // start testing credentials
            this.checkingCredentialsGuid = requestGuid;
            // The Guid is stored before the worker starts, and checkingCredentials is set right
            // after. The completion handler cannot run in between, because BackgroundWorker queues
            // it to this same UI thread.
            bw.RunWorkerAsync(new CredentialRequest(myLocPath, GetSavedDomain(), GetSavedUserName(), GetSavedPassword(), checkingCredentialsGuid));
            this.checkingCredentials = true;
            this.TestButton.Content = "   " + Translator.GetTrad("CANCEL") + "   ";
        }
        /// <summary>
        /// Holds the values for one test; it is passed as the worker argument and read back in
        /// DoWork.
        /// </summary>
        private sealed class CredentialRequest
        {
            private String computerName;
            private String domain;
            private String userName;
            private String password;
            private Guid requestId;
            
            public CredentialRequest(String computerName, String domain, String userName, String password, Guid requestId)
            {
                this.SetComputerName(computerName);
                this.SetDomain(domain);
                this.SetUserName(userName);
                this.SetPassword(password);
                this.SetRequestId(requestId);
            }

            public String GetComputerName()
            {
                return computerName;
            }

            public void SetComputerName(String value)
            {
                computerName = value;
            }

            public String GetDomain()
            {
                return domain;
            }

            public void SetDomain(String value)
            {
                domain = value;
            }

            public String GetUserName()
            {
                return userName;
            }

            public void SetUserName(String value)
            {
                userName = value;
            }

            public String GetPassword()
            {
                return password;
            }

            public void SetPassword(String value)
            {
                password = value;
            }

            public Guid GetRequestId()
            {
                return requestId;
            }

            public void SetRequestId(Guid value)
            {
                requestId = value;
            }
        }
        /// <summary>
        /// Holds a worker result: a null error means the credentials were accepted, and the request
        /// Guid is echoed back so stale results can be recognized.
        /// </summary>
        private sealed class CredentialResult
        {
            private PinvokeWindowsNetworking.ErrorClass error;
            private Guid requestId;

            public CredentialResult(PinvokeWindowsNetworking.ErrorClass err, Guid requestId)
            {
                this.SetError(err);
                this.SetRequestId(requestId);
            }

            public PinvokeWindowsNetworking.ErrorClass GetError()
            {
                return error;
            }

            public void SetError(PinvokeWindowsNetworking.ErrorClass value)
            {
                error = value;
            }

            public Guid GetRequestId()
            {
                return requestId;
            }

            public void SetRequestId(Guid value)
            {
                requestId = value;
            }
        }
    }
}
