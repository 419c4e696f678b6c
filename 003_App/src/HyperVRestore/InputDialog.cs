/*
 * Prompts for a line of text plus a choice from a combo box. The constructor fills the prompt
 * label, the title and the translated OK caption, seeds the combo with one "None" item already
 * selected, and picks the window icon from the flag. OK, or Return in the text box, copies the
 * text and the selected item's content into ResultText and param2, then closes. Cancel empties
 * both fields before closing. Both fields start empty, so closing the window any other way leaves
 * them empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace HyperVRestore
{
    /// <summary>
    /// Logique d'interaction pour InputDialog.xaml
    /// </summary>
    public sealed partial class InputDialog : Window
    {
        public string ResultText;
        public string param2;
        public InputDialog(string text, string title,bool icon=false)
        {
            InitializeComponent();
            // Selecting this item at index 0 further down gives the OK and Return handlers a
            // selected item to read.
            System.Windows.Controls.ComboBoxItem cb = new System.Windows.Controls.ComboBoxItem();
            cb.Content = "None";
            this.param2Box.Items.Add(cb);
            this.label.Content = text;
            this.Title = title;
            this.ResultText = string.Empty;
            this.param2 = string.Empty;
            this.param2Box.SelectedIndex = 0;
            this.bOK.Content = CommonLogic.Components.Translator.GetTrad("OK");
            if (icon)
            {
                this.dialogWindow.Icon = new BitmapImage(new Uri("pack://application:,,,/media/icon/Save.png"));
            }
            else
            {
                this.dialogWindow.Icon = new BitmapImage(new Uri("pack://application:,,,/media/icon/Blank.png"));
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.InputTextBox.Focus();
        }

        private void bOK_Click(object sender, RoutedEventArgs e)
        {
            this.ResultText = this.InputTextBox.Text;
            System.Windows.Controls.ComboBoxItem selectedItem = this.param2Box.SelectedItem as System.Windows.Controls.ComboBoxItem;
            this.param2 = selectedItem.Content.ToString();
            this.Close();
        }
		
		private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            this.ResultText = string.Empty;
            this.param2 = string.Empty;
            this.Close();
        }

        /// <summary>
        /// Return repeats the OK path, and marking the event handled stops it from routing any
        /// further.
        /// </summary>
        private void textBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                this.ResultText = this.InputTextBox.Text;
                System.Windows.Controls.ComboBoxItem selectedItem = this.param2Box.SelectedItem as System.Windows.Controls.ComboBoxItem;
                this.param2 = selectedItem.Content.ToString();
                this.Close();
            }
        }
    }
}
