using CommonLogic.Components;
using CommonLogic.Objects;
using System;
using System.ComponentModel;
using System.Windows;

namespace App.RemoteDisks
{
    /// <summary>
    /// Logique d'interaction pour MoveFeedbackWindow.xaml
    /// </summary>
    public sealed partial class MoveFeedbackWindow : Window
    {
        public int UserChoice;
        public int ApplyToAll;
        private Boolean backMode = true;

        public MoveFeedbackWindow(FileDetails filedetail1, FileDetails filedetail2, bool isBackup = false)
        {
            this.UserChoice = 0;
            this.ApplyToAll = 0;
            InitializeComponent();

            if (isBackup)
            {
                this.Icon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Partition_Backup.ico"));
            }
            else
            {
                this.Icon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/moveWindow.ico"));
            }

            this.ExistingFileTitle.Content = Translator.GetTrad(StringLookup.vrc(1400830382));
            this.NewFileTitle.Content = Translator.GetTrad(StringLookup.vrc(1400830442));
            this.ExistingNameCaption.Content = Translator.GetTrad("NAME");
            this.ExistingPathCaption.Content = Translator.GetTrad("PATH");
            this.NewNameCaption.Content = Translator.GetTrad("DESTINATION");
            this.NewPathCaption.Content = Translator.GetTrad(StringLookup.vrc(1400830090));
            this.close_btn.Content = Translator.GetTrad("CANCEL");
            this.overwriteCheck.Content = Translator.GetTrad("OVERWRITE");

            this.ExistingNameValue.Content = filedetail1.fileName;
            this.ExistingPathValue.Content = filedetail1.fullPath;
            this.ExistingSizeValue.Content = Translator.GetTrad("SIZE") + " : " + filedetail1.size;
            this.ExistingDateValue.Content = Translator.GetTrad("LAST_MODIFICATION") + " : " + filedetail1.lastModified.ToLocalTime();

            this.NewNameValue.Content = filedetail2.fileName;
            this.NewPathValue.Content = filedetail2.fullPath;
            this.NewSizeValue.Content = Translator.GetTrad("SIZE") + " : " + filedetail2.size;
            this.NewDateValue.Content = Translator.GetTrad("LAST_MODIFICATION") + " : " + filedetail2.lastModified.ToLocalTime();

            String extension = string.Empty;
            try
            {
                int lastDot = filedetail1.fileName.LastIndexOf('.');
                if (lastDot != -1)
                {
                    extension = filedetail1.fileName.Substring(lastDot);
                }
            }
            catch (System.Exception)
            {
                extension = ".txt";
            }
            System.Drawing.Icon icon = iconHelper.IconFromExtensionShell(extension, iconHelper.SystemIconSize.Large);
            ExistingIcon.Source = IconUtilities.ToImageSource(icon);
            NewIcon.Source = IconUtilities.ToImageSource(icon);
        }

        private void changeMode()
        {
            if (!backMode)
            {
                if (overwriteCheck.IsChecked == true)
                {
                    ApplyToAll = 1;
                }
            }
        }

        private void window_Closing(object sender, CancelEventArgs e)
        {
            changeMode();
        }

        private void button_Click_move(object sender, RoutedEventArgs e)
        {
            this.backMode = false;
            changeMode();
            Close();
        }

        private void button_Click_no(object sender, RoutedEventArgs e)
        {
            this.backMode = false;
            this.UserChoice = 1;
            changeMode();
            Close();
        }

        private void button_Click_close(object sender, RoutedEventArgs e)
        {
            this.backMode = false;
            changeMode();
            Close();
        }

        private void button_Click_skip(object sender, RoutedEventArgs e)
        {
            this.backMode = false;
            changeMode();
            Close();
        }
    }
}
