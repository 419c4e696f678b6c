/*
 * Runs a dialog that collects credentials for a target computer. The user either keeps the
 * existing logon, which disables the fields, or types a domain, user name and password. The Test
 * button starts a background worker that checks these credentials through NetworkOperations when
 * serviceClient is null, or through serviceClient otherwise. Every test is tagged with a Guid, so
 * a result is ignored once the user stops the test, starts a new one or closes the window. Values
 * given through the setters before Loaded are copied into the controls. OK writes the final values
 * back for the caller to read through the getters.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CommonLogic.Components;
using Virtualization.HyperV;

namespace App.RemoteDisks
{
    public sealed partial class CredentialWindow : Window
    {
        /// <summary>
        /// When true, a failed test shows a generic no-response warning instead of the error
        /// message returned by the check.
        /// </summary>
        public bool IsRetry = false;
        /// <summary>
        /// Only OK sets this; closing any other way leaves it false, which lets the caller tell a
        /// confirmation from a cancel.
        /// </summary>
        public bool IsConfirmed = false;
        /// <summary>
        /// Null selects the local network check in the worker and the domain defaulting in OK; when
        /// set, tests call CheckCredentials and OK leaves the stored domain as it was.
        /// </summary>
        public UraniumServiceClientClient serviceClient;

        /// <summary>
        /// True while a test runs, during which the Test button acts as Stop.
        /// </summary>
        private bool _isTesting;
        private string _newDomain;
        private string _newPassword;
        private string _newUsername;
        /// <summary>
        /// True means the existing logon is used and the credential fields are disabled;
        /// UIElementEnabled keeps this flag opposite to the fields' enabled state.
        /// </summary>
        private bool _isLocalLogon;

        public CredentialWindow(string computerName, string target)
        {
            InitializeComponent();
            mainWindow.Title = Translator.GetTrad(misc.STR_attach);
            serverCaptionLabel.Content = Translator.GetTrad(misc.STR_computername);
            domainCaptionLabel.Content = Translator.GetTrad(misc.STR_domain_caption);
            userCaptionLabel.Content = Translator.GetTrad(misc.STR_user_caption);
            RadioButtonHere.Content = Translator.GetTrad(misc.STR_already_existed);
            TextBlockDescriptionAttach.Text = Translator.GetTrad(misc.STR_description_attach);
            LabelUsername.Content = Translator.GetTrad(misc.STR_username) + misc.txt_two_point;
            LabelPassword.Content = Translator.GetTrad(misc.STR_password) + misc.txt_two_point;
            ButtonCancel.Content = Translator.GetTrad(misc.STR_cancel);
            ButtonOk.Content = Translator.GetTrad(misc.STR_ok);
            ButtonAttach.Content = misc.txt_space + Translator.GetTrad(misc.STR_test) + misc.txt_space;
            LabelDomain.Content = Translator.GetTrad(misc.STR_domain) + misc.txt_two_point;

            // An empty name means the local computer: the target label gets a prefix and typed
            // credentials are selected. Loaded reapplies the choice from IsLocalLogon, so a
            // SetLocalLogon call made before the window is shown overrides this.
            if (computerName.Length == 0)
            {
                RadioButtonNotHere.IsChecked = true;
                LabelServer.Content = misc.txt_local_computer;
                targetLabel.Content = misc.txt_target_prefix + target;
                SetLocalLogon(false);
            }
            else
            {
                LabelServer.Content = computerName;
                targetLabel.Content = target;
                SetLocalLogon(true);
            }

            ButtonOk.Focus();
        }

        /// <summary>
        /// Static, so it is shared by all instances of the window; each test replaces it with a new
        /// worker.
        /// </summary>
        private static AbortableBackgroundWorker _bwCredentialTest = new AbortableBackgroundWorker();
        /// <summary>
        /// Identity of the test whose result may still be shown; giving it a fresh Guid makes any
        /// pending completion return without effect.
        /// </summary>
        private Guid _bwCredentialTestUid;

        public string GetUserName()
        {
            return _newUsername;
        }

        public void SetUserName(string value)
        {
            _newUsername = value;
        }

        public string GetPassword()
        {
            return _newPassword;
        }

        public void SetPassword(string value)
        {
            _newPassword = value;
        }

        public string GetDomain()
        {
            return _newDomain;
        }

        public void SetDomain(string value)
        {
            _newDomain = value;
        }

        public bool IsLocalLogon()
        {
            return _isLocalLogon;
        }

        public void SetLocalLogon(bool value)
        {
            _isLocalLogon = value;
        }

        /// <summary>
        /// Exceptions from touching the controls are swallowed, so a failure here leaves the
        /// controls and the flag partly updated.
        /// </summary>
        private void UIElementEnabled(bool value)
        {
            try
            {
                if (value)
                {
                    LabelUsername.IsEnabled = true;
                    TextBoxUsername.IsEnabled = true;
                    LabelPassword.IsEnabled = true;
                    PasswordBoxPassword.IsEnabled = true;
                    ButtonAttach.IsEnabled = true;
                    LabelDomain.IsEnabled = true;
                    TextBoxDomain.IsEnabled = true;
                    SetLocalLogon(false);
                }
                else
                {
                    LabelUsername.IsEnabled = false;
                    TextBoxUsername.IsEnabled = false;
                    LabelPassword.IsEnabled = false;
                    PasswordBoxPassword.IsEnabled = false;
                    ButtonAttach.IsEnabled = false;
                    LabelDomain.IsEnabled = false;
                    TextBoxDomain.IsEnabled = false;
                    SetLocalLogon(true);
                }
            }
            catch
            {
            }
        }

        private void RadioButtonHereChecked(object sender, RoutedEventArgs e)
        {
            UIElementEnabled(false);
        }

        private void RadioButtonNotHereChecked(object sender, RoutedEventArgs e)
        {
            UIElementEnabled(true);
        }

        private void ExitButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AttachButtonClick(object sender, RoutedEventArgs e)
        {
            // A click during a test means Stop: the Guid is replaced first, so even if the worker
            // finishes anyway, its completion handler discards the result.
            if (_isTesting)
            {
                try
                {
                    _bwCredentialTestUid = Guid.NewGuid();
                    _bwCredentialTest.CancelAsync();
                    if (_bwCredentialTest.IsBusy)
                    {
                        _bwCredentialTest.Abort();
                        _bwCredentialTest.Dispose();
                    }
                }
                catch
                {
                }

                _isTesting = false;
                ButtonAttach.Content = misc.txt_space + Translator.GetTrad(misc.STR_test) + misc.txt_space;
                return;
            }

            SetDomain(TextBoxDomain.Text);
            SetUserName(TextBoxUsername.Text);
            SetPassword(PasswordBoxPassword.Password);
            var host = string.Empty;

            try
            {
                // The host is the label text without its first two characters, cut at the first
                // backslash; for example "\\srv\share" gives "srv".
                host = targetLabel.Content.ToString().Substring(2);
                try
                {
                    // With no backslash, IndexOf returns -1 and Substring throws, so the inner
                    // catch keeps the whole remainder as the host.
                    host = host.Substring(0, host.IndexOf('\\'));
                }
                catch
                {
                }
            }
            catch
            {
                // Reached when the label text is shorter than two characters or the content is
                // null; no test is started.
                MessageBox.Show(Translator.GetTrad(misc.STR_did_domain_check_from_target));
                return;
            }

            // Captured by the completion handler below, so it can tell whether it still belongs to
            // the current test.
            var requestId = Guid.NewGuid();
            _bwCredentialTest = new AbortableBackgroundWorker();
            _bwCredentialTest.WorkerSupportsCancellation = true;
            _bwCredentialTest.DoWork += BwCredentialTestDoWork;
            _bwCredentialTest.RunWorkerCompleted += (send, e1) =>
            {
                // Set apart from this request when the test was stopped, the window closed or a
                // newer test started.
                if (requestId != _bwCredentialTestUid)
                {
                    return;
                }

                try
                {
                    // Reading Result throws when the worker failed or was cancelled, which sends
                    // control to the catch, where e1.Error is reported when present.
                    var output = (ConnectResult) e1.Result;
                    if (output.GetError() == null)
                    {
                        MessageBox.Show(Translator.GetTrad(misc.STR_credentials_ok), Translator.GetTrad(misc.STR_information), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    else if (IsRetry)
                    {
                        MessageBox.Show(Translator.GetTrad(misc.STR_vm_dont_respond), Translator.GetTrad(misc.STR_warning), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    else
                    {
                        MessageBox.Show(Translator.GetTrad(misc.STR_cant_connect) + misc.txt_two_point_space + output.GetError().message, Translator.GetTrad(misc.STR_cant_connect), MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                catch
                {
                    if (e1.Error != null)
                    {
                        MessageBox.Show(Translator.GetTrad(misc.STR_cant_connect) + misc.txt_two_point_space + e1.Error.Message, Translator.GetTrad(misc.STR_cant_connect), MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }

                _isTesting = false;
                ButtonAttach.Content = misc.txt_space + Translator.GetTrad(misc.STR_test) + misc.txt_space;
            };
            // Assigned before RunWorkerAsync so that even a very fast completion matches the
            // current Guid.
            _bwCredentialTestUid = requestId;
            _bwCredentialTest.RunWorkerAsync(new ConnectRequest(host, GetDomain(), GetUserName(), GetPassword(), _bwCredentialTestUid));
            _isTesting = true;
            ButtonAttach.Content = misc.txt_space + Translator.GetTrad(misc.STR_stop) + misc.txt_space;
        }

        /// <summary>
        /// Runs on the worker thread and reads only the request object, never the controls. The
        /// result is the local check's error, null for success through serviceClient, or a fixed
        /// rejection error.
        /// </summary>
        private void BwCredentialTestDoWork(object sender, DoWorkEventArgs e)
        {
            var args = (ConnectRequest) e.Argument;
            if (serviceClient == null)
            {
                var nErr = NetworkOperations.TestLocalCredentials(args.GetHost(), args.GetDomain(), args.GetUserName(), args.GetPassword());
                e.Result = new ConnectResult(nErr, args.GetRequestId());
                return;
            }

            if (serviceClient.CheckCredentials(args.GetDomain(), args.GetUserName(), args.GetPassword()))
            {
                e.Result = new ConnectResult(null, args.GetRequestId());
                return;
            }

            // Fixed error code with a translated message, used when serviceClient rejects the
            // credentials.
            e.Result = new ConnectResult(new PinvokeWindowsNetworking.ErrorClass(-111, Translator.GetTrad(misc.STR_forbidden_for_vm)), args.GetRequestId());
        }

        /// <summary>
        /// Setting IsChecked below raises the radio buttons' Checked handlers, which call
        /// UIElementEnabled again with the same value.
        /// </summary>
        private void AttachVmWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (GetUserName() != null)
            {
                TextBoxUsername.Text = GetUserName();
            }

            if (GetDomain() != null)
            {
                TextBoxDomain.Text = GetDomain();
            }

            if (GetPassword() != null)
            {
                PasswordBoxPassword.Password = GetPassword();
            }

            if (IsLocalLogon())
            {
                UIElementEnabled(false);
                RadioButtonNotHere.IsChecked = false;
                RadioButtonHere.IsChecked = true;
            }
            else
            {
                UIElementEnabled(true);
                RadioButtonNotHere.IsChecked = true;
                RadioButtonHere.IsChecked = false;
            }
        }

        private void ActionAttachVmWindowClosing(object sender, CancelEventArgs e)
        {
            // Invalidates a running test so its result does not pop up a message after the window
            // has closed.
            _bwCredentialTestUid = Guid.NewGuid();
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            IsConfirmed = true;
            // An empty user name clears all three values, whatever was typed in the domain and
            // password fields.
            if (TextBoxUsername.Text.Length == 0)
            {
                SetDomain(string.Empty);
                SetUserName(string.Empty);
                SetPassword(string.Empty);
            }
            else
            {
                if (serviceClient == null)
                {
                    if (TextBoxDomain.Text.Length == 0)
                    {
                        // With serviceClient null and an empty domain, the domain is taken from
                        // the target the same way as the test host; for example "\\srv\share"
                        // gives "srv", and a remainder with no backslash is kept whole.
                        SetDomain(targetLabel.Content.ToString().Substring(2));
                        try
                        {
                            SetDomain(GetDomain().Substring(0, GetDomain().IndexOf('\\')));
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        SetDomain(TextBoxDomain.Text);
                    }
                }

                SetUserName(TextBoxUsername.Text);
                SetPassword(PasswordBoxPassword.Password);
            }

            Close();
        }

        /// <summary>
        /// A null error means the credentials were accepted.
        /// </summary>
        private sealed class ConnectResult
        {
            private PinvokeWindowsNetworking.ErrorClass _error;
            private Guid _requestId;

            public ConnectResult(PinvokeWindowsNetworking.ErrorClass error, Guid requestId)
            {
                SetError(error);
                SetRequestId(requestId);
            }

            public PinvokeWindowsNetworking.ErrorClass GetError()
            {
                return _error;
            }

            public void SetError(PinvokeWindowsNetworking.ErrorClass value)
            {
                _error = value;
            }

            public Guid GetRequestId()
            {
                return _requestId;
            }

            public void SetRequestId(Guid value)
            {
                _requestId = value;
            }
        }

        /// <summary>
        /// Copy of the typed values handed to the worker, so the background thread never reads the
        /// WPF controls.
        /// </summary>
        private sealed class ConnectRequest
        {
            private string _host;
            private string _domain;
            private string _userName;
            private string _password;
            private Guid _requestId;

            public ConnectRequest(string host, string domain, string userName, string password, Guid requestId)
            {
                SetHost(host);
                SetDomain(domain);
                SetUserName(userName);
                SetPassword(password);
                SetRequestId(requestId);
            }

            public string GetHost()
            {
                return _host;
            }

            public void SetHost(string value)
            {
                _host = value;
            }

            public string GetDomain()
            {
                return _domain;
            }

            public void SetDomain(string value)
            {
                _domain = value;
            }

            public string GetUserName()
            {
                return _userName;
            }

            public void SetUserName(string value)
            {
                _userName = value;
            }

            public string GetPassword()
            {
                return _password;
            }

            public void SetPassword(string value)
            {
                _password = value;
            }

            public Guid GetRequestId()
            {
                return _requestId;
            }

            public void SetRequestId(Guid value)
            {
                _requestId = value;
            }
        }
    }
}
