/*
 * Shows an about dialog with a chosen icon and translated labels, and opens support pages or a
 * feedback mail through ExternalApp.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace App.RemoteDisks
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public sealed partial class AboutWindow : Window
    {
        /// <summary>
        /// The flag picks one of two packed icon resources. A call with no argument gets the second
        /// one, the rem icon.
        /// </summary>
        public AboutWindow(bool useSecondaryIcon = false)
        {
            InitializeComponent();

            if (useSecondaryIcon)
            {
                AboutDialog.Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/aup-icon-64.ico", UriKind.Absolute));
            }
            else
            {
                AboutDialog.Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/rem-icon-64.ico", UriKind.Absolute));
            }
            
            // Each label takes its translated text from Translator, with a colon or a fixed suffix
            // added.
            NameLabel.Content = CommonLogic.Components.Translator.GetTrad("3_36_xxVersion") + ":";

            SupportLabel.Content = CommonLogic.Components.Translator.GetTrad("3_36_xxSupport") + ":";
            ContactLabel.Content = CommonLogic.Components.Translator.GetTrad("3_36_xxFeedback") + " (GitHub.com)";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SupportButton_Click(object sender, RoutedEventArgs e)
        {
            CommonLogic.Components.ExternalApp.OpenLink("https://www.support-site.example/how-to-reach-us/");
        }

        private void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the mail client with a fixed recipient and a "[Feedback]" subject.
            CommonLogic.Components.ExternalApp.OpenMailClient("feedback@support-site.example", "[Feedback]");
        }

        private void HomepageButton_Click(object sender, RoutedEventArgs e)
        {
            CommonLogic.Components.ExternalApp.OpenLink("https://www.support-site.example/");
        }
    }
}
