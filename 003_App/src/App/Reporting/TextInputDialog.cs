using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using CommonLogic.Components;

namespace App.Reporting
{
    public sealed partial class TextInputDialog : Window
    {
        public string EnteredText;

        public TextInputDialog(string prompt, string title, bool alternateIcon = false)
        {
            InitializeComponent();
            if (alternateIcon)
            {
                DialogWindow.Icon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(StringTable.afot(1499644820)));
            }
            else
            {
                DialogWindow.Icon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(StringTable.afot(1499644707)));
            }

            PromptBlock.Text = prompt;
            Title = title;
            EnteredText = String.Empty;
            CancelButton.Content = Translator.GetTrad(StringTable.afot(1499651537));
        }

        public string GetEnteredText()
        {
            return EnteredText;
        }

        public string GetEnteredValue()
        {
            return EnteredText;
        }

        public void SetEnteredText(string text)
        {
            EnteredText = text;
        }

        void OkButton_Click(object sender, RoutedEventArgs e)
        {
            SetEnteredText(InputBox.Text);
            Close();
        }

        void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            SetEnteredText(String.Empty);
            Close();
        }

        void InputBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            e.Handled = true;
            SetEnteredText(InputBox.Text);
            Close();
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            InputBox.Focus();
        }
    }
}
