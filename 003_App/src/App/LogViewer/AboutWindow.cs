/*
 * Shows an about dialog whose window icon depends on the constructor flag and whose captions come
 * from Translator. Each button handler either closes the dialog or passes a fixed web address or
 * mail recipient to ExternalApp.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using CommonLogic.Components;

namespace App.LogViewer {
    /// <summary>
    /// Logique d'interaction pour AboutWindow.xaml
    /// </summary>
    public sealed partial class AboutWindow : Window {
        public AboutWindow(bool isTgtFolder = false)
		{
            this.InitializeComponent();
            // isTgtFolder only chooses which embedded icon the window shows; the rest of the
            // dialog is the same either way.
            if (isTgtFolder)
            {
                this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("/b;component/Resources/Images/folder_blue.ico", UriKind.Relative));
            }
            else
            {
                this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("/b;component/Resources/Images/IconA.ico", UriKind.Relative));
            }
            // The captions are assigned after InitializeComponent because the named controls exist
            // only once the XAML has been loaded; a separator is appended to each translated text.
            this.ProductLabel.Content = Translator.GetTrad("CLI_ABOUT_VERSION") + " :";
            this.AuthorLabel.Content = Translator.GetTrad("CLI_ABOUT_BUILD") + " :";
            this.LinkLabel.Content = Translator.GetTrad("WEBSITE") + " : ";
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void buttonDonate_Click(object sender, RoutedEventArgs e) {
            // Opens a donation page through ExternalApp.OpenLink; the about window stays open.
            ExternalApp.OpenLink("https://www.paypal.com/fr/cgi-bin/webscr?cmd=_s-xclick&hosted_button_id=YOUR_BUTTON_ID");
        }

        private void buttonMail_Click(object sender, RoutedEventArgs e) {
            // Passes a fixed recipient and subject to the mail client, with no message body.
            ExternalApp.OpenMailClient("support@vendor.example", "Need help for Magicopy");
        }

        private void buttonWebsite_Click(object sender, RoutedEventArgs e) {
            ExternalApp.OpenLink("http://www.vendor.example/magicopy/");
        }
    }
}
