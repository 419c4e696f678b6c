/*
 * Asks whether an existing file should be overwritten, showing the name, path, size and local
 * modification time of two files and one shell icon for the first file's extension. After the
 * window closes, the caller reads Decision and RememberDecision. The no button sets Decision to 1,
 * and the other two buttons leave it at 0. RememberDecision becomes 1 only when a button closed
 * the window with the repeat checkbox ticked; closing by other means leaves both values at 0.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using CommonLogic.Components;
using CommonLogic.Objects;

namespace App.LogViewer {
    /// <summary>
    /// Logique d'interaction pour FileComparisonWindow.xaml
    /// </summary>
    public sealed partial class FileComparisonWindow : Window {
        public int Decision = 0;
        public int RememberDecision = 0;
        /// <summary>
        /// Stays true when the window is closed without a button, which keeps IfRepeatIsChecked
        /// from recording the checkbox.
        /// </summary>
        bool useCloseHandling = true;

        // parameters are the files we are comparing to know if we are overwriting
        public FileComparisonWindow(FileDetails file1, FileDetails file2, Boolean isTgtFolder = false)
		{
            this.InitializeComponent();
            Decision = 0;
            RememberDecision = 0;
            // The flag only chooses which relative resource icon the window uses.
            if (isTgtFolder)
            {
                this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/folder_blue.ico", UriKind.Relative));
            }
            else
            {
                this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/Images/IconA.ico", UriKind.Relative));
            }
            TitleLabel.Content = Translator.GetTrad("NOTICE");
            MessageLabel.Content = Translator.GetTrad("CLI_OVERWRITE_CONFIRM_ASKING");
            FirstHeaderLabel.Content = Translator.GetTrad("CLI_OVERWRITE_CONFIRM_SRC_LABEL");
            SecondHeaderLabel.Content = Translator.GetTrad("CLI_OVERWRITE_CONFIRM_SRC_DESC");
            ExistingFileLabel.Content = Translator.GetTrad("CLI_OVERWRITE_CONFIRM_TARGET_LABEL");
            NewFileLabel.Content = Translator.GetTrad("CLI_OVERWRITE_CONFIRM_TARGET_DESC");
            ContinueButton.Content = Translator.GetTrad("NO");
            ApplyToAllCheckBox.Content = Translator.GetTrad("CLI_OVERWRITE_CONFIRM_REPEAT");
            // set source and target labels
            l_source_file_name.Content = file1.fileName;
            FirstFullPathLabel.Content = file1.fullPath;
            FirstSizeLabel.Content = Translator.GetTrad("SIZE") + " : " +file1.size;
            // lastModified is converted to local time before it is formatted for display.
            FirstModifiedLabel.Content = Translator.GetTrad("CLI_OVERWRITE_CONFIRM_LAST_EDIT") + " : " + file1.lastModified.ToLocalTime().ToString();
            SecondFileNameLabel.Content = file2.fileName;
            SecondFullPathLabel.Content = file2.fullPath;
            SecondSizeLabel.Content = Translator.GetTrad("SIZE") + " : " + file2.size;
            SecondModifiedLabel.Content = Translator.GetTrad("CLI_OVERWRITE_CONFIRM_LAST_EDIT") + " : " + file2.lastModified.ToLocalTime().ToString();
            // paste icons (try to load specific icon or use default icon if not found (supress error))
            String extension = string.Empty;
            try
            {
                // The extension starts at the last dot, so report.v2.pdf gives .pdf; a name
                // without a dot leaves the extension empty.
                int p = file1.fileName.LastIndexOf('.');
                if (p != -1)
                {
                    extension = file1.fileName.Substring(p);
                }
            }
            catch (Exception)
            {
                // Reached only if the name cannot be read, for example when fileName is null; the
                // lookup below then gets a fixed non-empty extension.
                extension = ".abcdefg";
            }
            // file2's extension is not consulted; both image controls show the icon found for
            // file1.
            System.Drawing.Icon icon = iconHelper.IconFromExtensionShell(extension, iconHelper.SystemIconSize.Large);
            image_source.Source = IconUtilities.ToImageSource(icon);
            image_target.Source = IconUtilities.ToImageSource(icon);
        }

        /// <summary>
        /// Called from the button handlers and again from the Closing handler. It only ever sets
        /// the value to 1 and never clears it, so the second call changes nothing.
        /// </summary>
        private void IfRepeatIsChecked() {
            if (!this.useCloseHandling)
            {
                if (ApplyToAllCheckBox.IsChecked == true)
                {
                    RememberDecision = 1;
                }
            }
        }

        private void button_yes_Click(object sender, RoutedEventArgs e) {
            this.useCloseHandling = false;
            this.IfRepeatIsChecked();
            this.Close();
        }

        private void button_no_Click(object sender, RoutedEventArgs e) {
            this.useCloseHandling = false;
            Decision = 1;
            this.IfRepeatIsChecked();
            this.Close();
        }

        /// <summary>
        /// This does exactly the same as the yes handler: Decision stays 0, and whether the choice
        /// repeats depends only on the checkbox.
        /// </summary>
        private void button_yes_all_Click(object sender, RoutedEventArgs e) {
            this.useCloseHandling = false;
            this.IfRepeatIsChecked();
            this.Close();
        }

        /// <summary>
        /// Also runs after a button's Close, when useCloseHandling is already false. After a close
        /// from the title bar the field is still true, so nothing is recorded.
        /// </summary>
        private void closeWindow(object sender, System.ComponentModel.CancelEventArgs e) {
            this.IfRepeatIsChecked();
        }
    }
}
