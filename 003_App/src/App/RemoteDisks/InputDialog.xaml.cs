#region

using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using CommonLogic.Components;

#endregion

namespace App.RemoteDisks {
    /// <summary>
    /// Interaction logic for InputDialog.xaml
    /// </summary>
    public sealed partial class InputDialog : Window
    {
        public string pass;

       /// <summary>
        /// InputDialog constructor
        /// </summary>
       public InputDialog(string text, string title, bool isError = false) {
            InitializeComponent();

            if (isError) {
                EnterPassword1.Icon = new BitmapImage(new Uri(ResourceStrings.vrc(1400824643)));
            }
            else {
                EnterPassword1.Icon = new BitmapImage(new Uri(ResourceStrings.vrc(1400824454)));
            }

            txbError.Text = text;
            Title = title;
            pass = string.Empty;
            okButton.Content = Translator.GetTrad(ResourceStrings.vrc(1400709099));
        }

       /// <summary>
        /// execute button OK click event
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e) {
            SetValue(txbPassword.Text);
            Close();
        }

        /// <summary>
        /// Clears the value and closes the window
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e) {
            SetValue(string.Empty);
            Close();
        }
        
       /// <summary>
        /// Handles keyboard events. On Enter, stores the text and closes the window
        /// </summary>
        private void txbPassword_KeyUp(object sender, KeyEventArgs e) {
            if (e.Key != Key.Return) return;

            e.Handled = true;
            SetValue(txbPassword.Text);
            Close();
        }

        /// <summary>
        /// Sets the password property
        /// </summary>
        public void SetValue(string pass) {
            this.pass = pass;
        }

       /// <summary>
        /// Gets the password property
        /// </summary>
        public string GetValue() {
            return pass;
        }

        /// <summary>
        /// Gets the password property
        /// </summary>
        public string GetText() {
            return pass;
        }

        /// <summary>
        /// Loads the window focusing on the password textbox
        /// </summary>
        private void EnterPassword1_Loaded(object sender, RoutedEventArgs e) {
            txbPassword.Focus();
        }
    }
}
