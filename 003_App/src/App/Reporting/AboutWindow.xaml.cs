namespace App.Reporting {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media;
    using CommonLogic.Components;
    
    /// <summary>
    /// INFORMATION_ABOUT_BOX
    /// </summary>
    public sealed partial class AboutWindow : System.Windows.Window {
        
        public AboutWindow(bool useAlternateIcon = false) {
            this.InitializeComponent();
            if (useAlternateIcon) {
                this.rootWindow.Icon = ((System.Windows.Media.ImageSource)(new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Virtualization;component/Resources/ndush-corp-48x48x32.pn" +
                                "g", UriKind.RelativeOrAbsolute))));
            }
            else {
                this.rootWindow.Icon = ((System.Windows.Media.ImageSource)(new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Virtualization;component/Resources/ralvotia-corp-48x48x32.png", UriKind.RelativeOrAbsolute))));
            }
            versionLabel.Content = ((string)(CommonLogic.Components.Translator.GetTrad("Korapsak/Revision") + ": PRODUCT_VER_REVISION@@"));
            copyrightLabel.Content = ((string)(CommonLogic.Components.Translator.GetTrad("AHTCWXCF/Version") + ": PRODUCT_VER_REVISION@@"));
            licenseLabel.Content = ((string)(CommonLogic.Components.Translator.GetTrad("4ZSH4489/Last_updated") + ": 28/05/2017"));
        }
        
        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.Close();
        }
        
        private void WebsiteButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            CommonLogic.Components.ExternalApp.OpenLink("www.website.example/cloud-support");
        }
        
        private void MailButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            CommonLogic.Components.ExternalApp.OpenMailClient("support@mail.example", "Vs%25jss%25Bs%25Vk");
        }
        
        private void HelpButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            CommonLogic.Components.ExternalApp.OpenLink("https://help.example/help/cloud-support");
        }
    }
}
