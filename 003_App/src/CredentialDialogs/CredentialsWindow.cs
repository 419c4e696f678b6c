/*
 * Runs a WPF credentials dialog where the user either keeps existing credentials or enters a user
 * name, domain and password, and can test them on a background worker before confirming. The file
 * also holds a radio-button user control with bindable link, note and icon properties, and a
 * notice-kind enum. The caller sets the domain, user name and password values before the window
 * loads, and the constructor sets existing mode from the target; OnLoaded copies these into the
 * fields and picks the matching radio. OnTestClick packs the fields into a CredentialRequest,
 * OnTestWork checks it either locally or through ServiceClient, and OnTestCompleted shows the
 * outcome only if its request id still matches currentRequestId. OnOkClick writes the final values
 * back and sets Confirmed, so the caller can read them after Close.
 */
using CommonLogic.Components;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Virtualization.HyperV;

namespace CredentialDialogs
{
    /// <summary>
    /// Logique d'interaction pour CredentialsWindow.xaml
    /// </summary>
    public sealed partial class CredentialsWindow : Window
    {
        /// <summary>
        /// Set to true only by OnOkClick and stays false when the window is closed any other way,
        /// so the caller can tell whether the Get values were committed.
        /// </summary>
        public bool Confirmed = false;
        /// <summary>
        /// When true, a failed test shows a fixed exclamation message without the error text
        /// instead of the error dialog; it does not change what OK stores.
        /// </summary>
        public bool IsWarningOnly = false;
        /// <summary>
        /// True from the start of a test until it completes or is cancelled; while true, the Test
        /// button acts as a stop button.
        /// </summary>
        bool isTesting = false;
        /// <summary>
        /// Id of the latest test request, and OnTestCompleted ignores results carrying any other
        /// id. It starts as the empty Guid and is replaced each time a test starts and when the
        /// window closes.
        /// </summary>
        private Guid currentRequestId = new Guid();

        /// <summary>
        /// When null, tests run locally against the host parsed from the source label, and OK may
        /// derive a user name from that label; when set, tests go through CheckCredentials and OK
        /// always takes the user name box.
        /// </summary>
        public UraniumServiceClientClient ServiceClient = null;

        /// <summary>
        /// An empty target means there are no existing credentials to offer, so the custom radio is
        /// checked and existing mode is off; otherwise target and source are shown as given and
        /// existing mode is on. Only the mode flag is set here; OnLoaded enables or disables the
        /// fields later.
        /// </summary>
        public CredentialsWindow(string target, string source)
        {
            InitializeComponent();
            Title = (Translator.GetTrad(StringDecoder.nzz(-1486888243)));
            TitleLabel.Content = (Translator.GetTrad(StringDecoder.nzz(-1486888222)));
            SubtitleLabel.Content = (Translator.GetTrad(StringDecoder.nzz(-1486888414)));
            PasswordHeaderLabel.Content = (Translator.GetTrad(StringDecoder.nzz(-1486888367)));
            UseExistingRadio.Content = (Translator.GetTrad(StringDecoder.nzz(-1486888372)));
            InfoText.Text = (Translator.GetTrad(StringDecoder.nzz(-1486888341)));

            DomainLabel.Content = (Translator.GetTrad(StringDecoder.nzz(-1486887481)) + StringDecoder.nzz(-1487017387));
            PasswordLabel.Content = (Translator.GetTrad(StringDecoder.nzz(-1486887439)) + StringDecoder.nzz(-1487017387));
            CancelButton.Content = (Translator.GetTrad(StringDecoder.nzz(-1487141907)));
            OkButton.Content = (Translator.GetTrad(StringDecoder.nzz(-1486887456)));

            TestButton.Content = (StringDecoder.nzz(-1487038866) + Translator.GetTrad(StringDecoder.nzz(-1486887658)) + StringDecoder.nzz(-1487038866));
            UserNameLabel.Content = (Translator.GetTrad(StringDecoder.nzz(-1486887625)) + StringDecoder.nzz(-1487017387));
            if (target.Length == 0)
            {
                UseCustomRadio.IsChecked = true;
                TargetLabel.Content = StringDecoder.nzz(-1487135133);
                // OnTestClick and OnOkClick parse this label's text by dropping its first two
                // characters and cutting at the first backslash, so whatever is written here must
                // keep that layout.
                SourceLabel.Content = StringDecoder.nzz(-1487038185) + source;
                SetExistingMode(false);
            }
            else
            {
                TargetLabel.Content = target;
                SourceLabel.Content = source;
                SetExistingMode(true);
            }
            OkButton.Focus();
        }

        /// <summary>
        /// Static, so every window instance shares it; OnTestClick replaces it with a new worker
        /// for each test, and OnTestCompleted compares the sender against it.
        /// </summary>
        private static AbortableBackgroundWorker testWorker = new AbortableBackgroundWorker();

        /// <summary>
        /// The caller sets these values before showing the window to prefill the fields and reads
        /// them after it closes; OnOkClick overwrites them.
        /// </summary>
        private string domain;
        public string GetDomain()
        {
            return domain;
        }
        public void SetDomain(string value)
        {
            domain = value;
        }

        private string password;
        public string GetPassword()
        {
            return password;
        }
        public void SetPassword(string value)
        {
            password = value;
        }

        private string userName;
        public string GetUserName()
        {
            return userName;
        }
        public void SetUserName(string value)
        {
            userName = value;
        }

        /// <summary>
        /// Decides which radio OnLoaded checks; EnableCustomFields keeps it equal to whether the
        /// custom fields are disabled.
        /// </summary>
        private bool existingMode;
        public bool IsExistingMode()
        {
            return existingMode;
        }
        public void SetExistingMode(bool value)
        {
            existingMode = value;
        }


        /// <summary>
        /// Enables or disables all the custom-credential controls together, including the Test
        /// button, and sets existing mode to the opposite of enable, so the flag follows the last
        /// call. Any exception is swallowed, which leaves the controls after the failing one
        /// unchanged.
        /// </summary>
        private void EnableCustomFields(bool enable)
        {
            try
            {
                if (enable)
                {
                    DomainLabel.IsEnabled = true;
                    DomainBox.IsEnabled = true;
                    PasswordLabel.IsEnabled = true;
                    PasswordInput.IsEnabled = true;
                    TestButton.IsEnabled = true;
                    UserNameLabel.IsEnabled = true;
                    UserNameBox.IsEnabled = true;
                    SetExistingMode(false);
                }
                else
                {
                    DomainLabel.IsEnabled = false;
                    DomainBox.IsEnabled = false;
                    PasswordLabel.IsEnabled = false;
                    PasswordInput.IsEnabled = false;
                    TestButton.IsEnabled = false;
                    UserNameLabel.IsEnabled = false;
                    UserNameBox.IsEnabled = false;
                    SetExistingMode(true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Confirmed stays false here; OnClosing still renews the request id, so the result of a
        /// running test is ignored.
        /// </summary>
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Snapshot of the fields, taken on the UI thread and passed as the worker argument so that
        /// OnTestWork never reads WPF controls. The id ties the eventual result to this request.
        /// </summary>
        private sealed class CredentialRequest
        {
            string host;
            public string GetHost()
            {
                return host;
            }
            public void SetHost(string value)
            {
                host = value;
            }

            string userName;
            public string GetUserName()
            {
                return userName;
            }
            public void SetUserName(string value)
            {
                userName = value;
            }

            string domain;
            public string GetDomain()
            {
                return domain;
            }
            public void SetDomain(string value)
            {
                domain = value;
            }

            string password;
            public string GetPassword()
            {
                return password;
            }
            public void SetPassword(string value)
            {
                password = value;
            }

            Guid requestId;
            public Guid GetRequestId()
            {
                return requestId;
            }
            public void SetRequestId(Guid value)
            {
                requestId = value;
            }

            public CredentialRequest(string host, string userName, string domain, string password, Guid id)
            {
                SetHost(host);
                SetUserName(userName);
                SetDomain(domain);
                SetPassword(password);
                SetRequestId(id);
            }
        }

        /// <summary>
        /// Toggles between two actions: while a test runs, a click cancels it and restores the
        /// button label; otherwise it reads the fields, derives the host and starts a new worker.
        /// </summary>
        private void OnTestClick(object sender, RoutedEventArgs e)
        {
            if (isTesting == true)
            {
                try
                {
                    // OnTestWork does not poll CancellationPending, so a worker that is still busy
                    // is also aborted and disposed.
                    testWorker.CancelAsync();
                    if (testWorker.IsBusy)
                    {
                        testWorker.Abort();
                        testWorker.Dispose();
                    }
                }
                catch
                {
                }
                // Reset at once rather than on completion, so the next click starts a new test.
                isTesting = false;
                TestButton.Content = (StringDecoder.nzz(-1487038866) + Translator.GetTrad(StringDecoder.nzz(-1486887658)) + StringDecoder.nzz(-1487038866));
                return;
            }
            SetUserName(UserNameBox.Text);
            SetDomain(DomainBox.Text);
            SetPassword(PasswordInput.Password);

            string host = string.Empty;
            try
            {
                // The host is the label text minus its first two characters, cut at the first
                // backslash: a text of "\\srv\share" gives "srv\share" and then "srv". With no
                // backslash, IndexOf returns -1, Substring throws, and the inner catch keeps the
                // whole remainder.
                host = SourceLabel.Content.ToString().Substring(2);
                try
                {
                    host = host.Substring(0, host.IndexOf('\\'));
                }
                catch
                {
                }
            }
            catch
            {
                // Reached when the content is null or its text is shorter than two characters; no
                // worker is started.
                MessageBox.Show(Translator.GetTrad(StringDecoder.nzz(-1486883451)));
                return;
            }

            // Each test gets a fresh worker wired to the same handlers, and the static field then
            // points to it for the sender check in OnTestCompleted.
            testWorker = new AbortableBackgroundWorker();
            testWorker.WorkerSupportsCancellation = true;
            testWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(OnTestWork);
            testWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(OnTestCompleted);
            // A new id is issued before starting, so any result still arriving from an earlier
            // worker fails the id check in OnTestCompleted.
            currentRequestId = Guid.NewGuid();
            testWorker.RunWorkerAsync(new CredentialRequest(host, GetUserName(), GetDomain(), GetPassword(), currentRequestId));
            isTesting = true;
            TestButton.Content = (StringDecoder.nzz(-1487038866) + Translator.GetTrad(StringDecoder.nzz(-1486887643)) + StringDecoder.nzz(-1487038866));
        }


        /// <summary>
        /// Runs on the UI thread after the worker finishes. A result from an earlier test, or one
        /// that finishes after the window began closing, is dropped by the id check without
        /// resetting isTesting or the button. If the worker threw, reading e.Result throws, and the
        /// catch shows e.Error only when the sender is still the current worker.
        /// </summary>
        private void OnTestCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            try
            {
                var result = (CredentialResult)e.Result;
                if (result.GetRequestId() != currentRequestId)
                {
                    return;
                }
                // A null error means success for both the local and the service check.
                if (result.GetError() == null)
                {
                    System.Windows.MessageBox.Show(Translator.GetTrad(StringDecoder.nzz(-1486887587)), Translator.GetTrad(StringDecoder.nzz(-1486887580)), System.Windows.MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    if (IsWarningOnly)
                    {
                        MessageBox.Show(Translator.GetTrad(StringDecoder.nzz(-1486887778)), Translator.GetTrad(StringDecoder.nzz(-1486882644)), System.Windows.MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    else
                    {
                        MessageBox.Show(Translator.GetTrad(StringDecoder.nzz(-1487140242)) + StringDecoder.nzz(-1487136948) + result.GetError().message, Translator.GetTrad(StringDecoder.nzz(-1487140242)), System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
            catch
            {
                if (e.Error != null)
                {
                    if (sender != testWorker)
                    {
                        return;
                    }
                    MessageBox.Show(Translator.GetTrad(StringDecoder.nzz(-1487140242)) + StringDecoder.nzz(-1487136948) + e.Error.Message, Translator.GetTrad(StringDecoder.nzz(-1487140242)), System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            // Reached after success, after failure or after a handled worker exception, but not
            // when the id check returned early.
            isTesting = false;
            TestButton.Content = (StringDecoder.nzz(-1487038866) + Translator.GetTrad(StringDecoder.nzz(-1486887658)) + StringDecoder.nzz(-1487038866));
        }

        /// <summary>
        /// Worker output: a null error means the credentials passed, and the id is copied unchanged
        /// from the request.
        /// </summary>
        private sealed class CredentialResult
        {
            PinvokeWindowsNetworking.ErrorClass error;
            public PinvokeWindowsNetworking.ErrorClass GetError()
            {
                return error;
            }
            public void SetError(PinvokeWindowsNetworking.ErrorClass value)
            {
                error = value;
            }

            Guid requestId;
            public Guid GetRequestId()
            {
                return requestId;
            }
            public void SetRequestId(Guid value)
            {
                requestId = value;
            }

            public CredentialResult(PinvokeWindowsNetworking.ErrorClass error, Guid id)
            {
                SetError(error);
                SetRequestId(id);
            }
        }

        /// <summary>
        /// Runs on the worker thread and reads only the request snapshot and ServiceClient. Without
        /// a service client, the host goes to TestLocalCredentials. With one, the host is unused,
        /// and a false CheckCredentials becomes an ErrorClass with code -111, so OnTestCompleted
        /// handles both paths alike. Exceptions surface as e.Error.
        /// </summary>
        private void OnTestWork(object sender, DoWorkEventArgs e)
        {
            var request = (CredentialRequest)e.Argument;
            if (ServiceClient == null)
            {
                PinvokeWindowsNetworking.ErrorClass error = NetworkOperations.TestLocalCredentials(request.GetHost(), request.GetUserName(), request.GetDomain(), request.GetPassword());
                e.Result = new CredentialResult(error, request.GetRequestId());
            }
            else
            {
                if (ServiceClient.CheckCredentials(request.GetUserName(), request.GetDomain(), request.GetPassword()) == true)
                {
                    e.Result = new CredentialResult(null, request.GetRequestId());
                }
                else
                {
                    e.Result = new CredentialResult(new PinvokeWindowsNetworking.ErrorClass(-111, Translator.GetTrad(StringDecoder.nzz(-1486880883))), request.GetRequestId());
                }
            }
        }

        /// <summary>
        /// Copies the values the caller set into the fields, leaving fields whose values are null
        /// at their XAML defaults, then applies existing mode. Setting IsChecked may raise the
        /// radio Checked handlers, which call EnableCustomFields again with the same value.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (GetDomain() != null)
            {
                DomainBox.Text = GetDomain();
            }
            if (GetUserName() != null)
            {
                UserNameBox.Text = GetUserName();
            }
            if (GetPassword() != null)
            {
                PasswordInput.Password = GetPassword();
            }

            if (IsExistingMode())
            {
                EnableCustomFields(false);
                UseCustomRadio.IsChecked = false;
                UseExistingRadio.IsChecked = true;
            }
            else
            {
                EnableCustomFields(true);
                UseCustomRadio.IsChecked = true;
                UseExistingRadio.IsChecked = false;
            }
        }

        /// <summary>
        /// A new id makes OnTestCompleted drop any result that arrives after this point, so no
        /// message box appears for a closing dialog.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            currentRequestId = Guid.NewGuid();
        }

        private void OnUseExistingChecked(object sender, RoutedEventArgs e)
        {
            EnableCustomFields(false);
        }

        private void OnUseCustomChecked(object sender, RoutedEventArgs e)
        {
            EnableCustomFields(true);
        }

        /// <summary>
        /// An empty domain box clears all three values to empty strings, whatever the other boxes
        /// hold. Otherwise, in local mode with an empty user name box, the user name is derived
        /// from the source label the same way OnTestClick derives the host, and the domain and
        /// password come from their boxes. Existing mode is not read here.
        /// </summary>
        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Confirmed = true;
            if (DomainBox.Text.Length == 0)
            {
                SetUserName(string.Empty);
                SetDomain(string.Empty);
                SetPassword(string.Empty);
            }
            else
            {
                if (ServiceClient == null && UserNameBox.Text.Length == 0)
                {
                    SetUserName(SourceLabel.Content.ToString().Substring(2));
                    try
                    {
                        // A text of "\\srv\share" yields "srv"; with no backslash, the catch keeps
                        // everything after the first two characters.
                        SetUserName(GetUserName().Substring(0, GetUserName().IndexOf('\\')));
                    }
                    catch
                    {
                    }
                }
                else
                {
                    SetUserName(UserNameBox.Text);
                }
                SetDomain(DomainBox.Text);
                SetPassword(PasswordInput.Password);
            }

            Close();
        }
	}

	/// <summary>
	/// CommandLinkRadioButton.xaml
	/// </summary>
	[System.Runtime.InteropServices.ComVisible(false)]
	public sealed partial class CommandLinkRadioButton : UserControl,
	INotifyPropertyChanged
    {
        /// <summary>
        /// Delegate chain that AddClickHandler and RemoveClickHandler maintain, invoked when the
        /// inner radio is clicked.
        /// </summary>
        private RoutedEventHandler clickHandlers;
        private string link;
        private string note;
        private ImageSource icon;
        private PropertyChangedEventHandler propertyChanged;

        public CommandLinkRadioButton()
        {
            bza.wdp();

            // set the page's data context to this. this will cause the bound properties to be mapped
            // to this instance.
            DataContext = this;

            // parse xaml
            InitializeComponent();

            // Rewrites the event source to this control, so subscribers see the user control
            // rather than the inner radio, then calls the registered handlers with the original
            // sender.
            SelectionRadio.Click += (sender, e) =>
            {
                e.Source = this;

                // raise Click
                if (clickHandlers != null)
                {
                    clickHandlers(sender, e);
                }
            };
        }

        /// <summary>
        /// Only stored and returned; the click path in the constructor does not execute it.
        /// </summary>
        private RoutedUICommand command;
        /// <summary>
        /// Gets or sets the RoutedUICommand to fire when the button is pressed.
        /// </summary>
        public RoutedUICommand Command
        {
            get { return command; }
            set { command = value; }
        }

        /// <summary>
        /// Lock-free add: combines the handler onto a snapshot and retries CompareExchange until no
        /// other thread has replaced the chain in between, so concurrent adds are not lost.
        /// </summary>
        public void AddClickHandler(RoutedEventHandler handler)
        {
            RoutedEventHandler current = clickHandlers;
            RoutedEventHandler previous;
            do
            {
                previous = current;
                RoutedEventHandler combined = (RoutedEventHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<RoutedEventHandler>(ref clickHandlers, combined, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Uses the same retry loop with Delegate.Remove; removing a handler that is not in the
        /// chain leaves the chain as it is, and removing the last one sets the field to null.
        /// </summary>
        public void RemoveClickHandler(RoutedEventHandler handler)
        {
            RoutedEventHandler current = clickHandlers;
            RoutedEventHandler previous;
            do
            {
                previous = current;
                RoutedEventHandler combined = (RoutedEventHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<RoutedEventHandler>(ref clickHandlers, combined, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Gets or sets the command link's link.
        /// </summary>
        public string Link
        {
            get
            {
                return link;
            }
            set
            {
                // Each of these setters raises PropertyChanged so that bindings against the
                // DataContext set in the constructor refresh; it fires even when the value is
                // unchanged.
                link = value;
                if (propertyChanged != null)
                {
                    propertyChanged(this, new PropertyChangedEventArgs(StringDecoder.nzz(-1487109836)));
                }
            }
        }

        /// <summary>
        /// Gets or sets the command link's note.
        /// </summary>
        public string Note
        {
            get
            {
                return note;
            }
            set
            {
                note = value;
                if (propertyChanged != null)
                {
                    propertyChanged(this, new PropertyChangedEventArgs(StringDecoder.nzz(-1487109825)));
                }
            }
        }

        /// <summary>
        /// Gets or sets the command link's icon.
        /// </summary>
        public ImageSource Icon
        {
            get
            {
                return icon;
            }
            set
            {
                icon = value;
                if (propertyChanged != null)
                {
                    propertyChanged(this, new PropertyChangedEventArgs(StringDecoder.nzz(-1487109854)));
                }
            }
        }

        /// <summary>
        /// Passes straight through to the inner radio, so it raises no PropertyChanged of its own.
        /// </summary>
        public bool? IsCheck
        {
            get
            {
                return SelectionRadio.IsChecked;
            }
            set
            {
                SelectionRadio.IsChecked = value;
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Same compare-and-swap loop as the click handlers; the property setters read
            // propertyChanged directly when raising.
            add
            {
                PropertyChangedEventHandler current = propertyChanged;
                PropertyChangedEventHandler previous;
                do
                {
                    previous = current;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)System.Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref propertyChanged, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                PropertyChangedEventHandler current = propertyChanged;
                PropertyChangedEventHandler previous;
                do
                {
                    previous = current;
                    PropertyChangedEventHandler combined = (PropertyChangedEventHandler)System.Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref propertyChanged, combined, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the control is supported on the current platform.
        /// </summary>
        public static bool IsPlatformSupported
        {
            get
            {
                return bza.wdo();
            }
        }
    }

    /// <summary>
    /// Every value other than None sits at the top of the 16-bit range, counting down from 65535.
    /// </summary>
    internal enum NoticeKind
	{
		None = 0,
		Warning = 65535,
		Error = 65534,
		Information = 65533,
		Shield = 65532
	}
}
