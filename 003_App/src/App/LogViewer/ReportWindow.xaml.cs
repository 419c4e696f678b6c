/*
 * Shows the report list held by Logger in a list view and keeps the view on the newest entry while
 * the user is at the bottom. It can also write the whole list to a text file. The constructor
 * binds the list and subscribes a CollectionChanged handler, which uses IsContainerInView to
 * decide whether to follow new entries. Closing the window removes that handler. AdvancedLog
 * passes straight through to the flag held in Logger. The menu handlers close the window, show a
 * message, open the settings file in Notepad, or save the report under a file name not yet taken.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommonLogic.Components;

namespace App.LogViewer {
    public sealed partial class ReportWindow : Window
    {
        #region Constructors

        public ReportWindow() {
            this.InitializeComponent();

            //Bind the report list
            ReportListView.ItemsSource = Logger.reportList;

            //Automatically scroll to the bottom when the report list is updated
            System.Collections.Specialized.NotifyCollectionChangedEventHandler scrollHandler = delegate
            {
                try
                {
                    // Follows new entries only if the item before the newest one is still visible,
                    // meaning the user was already at the bottom. With fewer than two items the
                    // index is negative, and a container that has not been generated comes back
                    // null. Either case throws, and the empty catch swallows it, so no scrolling
                    // happens.
                    if (this.IsContainerInView((System.Windows.Controls.ListBoxItem)ReportListView.ItemContainerGenerator.ContainerFromItem(ReportListView.Items[ReportListView.Items.Count - 2]), this.ReportListView))
                    {
                        this.ReportListView.SelectedIndex = this.ReportListView.Items.Count - 1;
                        this.ReportListView.ScrollIntoView(this.ReportListView.SelectedItem);
                    }
                }
                catch (Exception) { }
            };
            ((System.Collections.ObjectModel.ObservableCollection<singleReport>)Logger.reportList).CollectionChanged += scrollHandler;
            // The handler captures this window, so it must come off the shared list on close or
            // the list would keep calling into a closed window.
            this.Closed += delegate { ((System.Collections.ObjectModel.ObservableCollection<singleReport>)Logger.reportList).CollectionChanged -= scrollHandler; };
        }
        #endregion

        #region Properies
        public bool AdvancedLog {
            get
            {
                // A null flag counts as off.
                return Logger.advancedLog.HasValue && Logger.advancedLog.Value;
            }
            set
            {
                Logger.advancedLog = value;
            }
        }
        #endregion

        #region Methods
        protected bool IsContainerInView(FrameworkElement element, FrameworkElement container) {
            // translate the element's top left point to the containers coordinate system
            System.Windows.Media.GeneralTransform elementTransfrom = element.TransformToAncestor(container);
            // assuming the element has a height you can use RenderSize.Height because the UIElement has a height
            System.Windows.Rect elementBoundsInContainerCoordinates = elementTransfrom.TransformBounds(new System.Windows.Rect(new System.Windows.Point(0, 0), element.RenderSize));

            // assuming the container does not extend beyond it's bounds it is it's own area
            System.Windows.Rect containerBounds = new System.Windows.Rect(new System.Windows.Point(0, 0), container.RenderSize);
            // Any overlap counts, so an item that is only partly visible still counts as in view.
            return containerBounds.IntersectsWith(elementBoundsInContainerCoordinates);
        }
        #endregion

        #region Event Handlers
        private void clickItem(object sender, RoutedEventArgs e) {
        }

        private void closeWindow(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void showAbout(object sender, RoutedEventArgs e) {
            MessageBox.Show("Allways2Sync, Built . Copyright 2010 by " + "Sample Developer");
        }

        private void openSettings(object sender, RoutedEventArgs e) {
            System.Diagnostics.Process.Start("notepad.exe", "" + FolderManager.ProgramDataMainPath + "\\settings.conf");
        }

        private void saveLogAs(object sender, RoutedEventArgs e) {
            string path = string.Empty;
            try
            {
                FolderPickerDialog picker = new FolderPickerDialog();
                picker.SetFoldersOnly(true);
                // Only a non-Ok result returns here; an exception from the picker falls through to
                // the Windows Forms dialog instead.
                PickerResult result = picker.ShowDialog();
                if (result != PickerResult.Ok)
                    return;
                path = picker.GetSelectedPath();
            }
            catch (Exception)
            {
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.Description = "Select the folder to save the report to";
                dialog.ShowDialog();
                // An empty selected path is taken as a cancelled dialog.
                if (dialog.SelectedPath == string.Empty)
                    return;
                path = dialog.SelectedPath;
            }

            string name = "InstallerReport";
            int temp = 1;
            // The suffix starts at 1 and only appears if the base name is taken. For example, if
            // InstallerReport.txt and InstallerReport1.txt both exist, temp ends at 2 and the file
            // becomes InstallerReport2.txt.
            if (System.IO.File.Exists(path + "\\" + name + ".txt"))
            {
                while (System.IO.File.Exists(path + "\\" + name + temp.ToString() + ".txt"))
                    temp++;

                name += temp.ToString();
            }
            name += ".txt";

            System.IO.FileStream fs;
            System.IO.StreamWriter sw;

            try
            {
                // Create would overwrite, but the name chosen above does not exist yet.
                fs = new System.IO.FileStream(path + "\\" + name, System.IO.FileMode.Create);
                sw = new System.IO.StreamWriter(fs);
                sw.WriteLine("allways2sync Installer Report");
                sw.WriteLine();
            }
            catch (Exception ex)
            {
                // Nothing is written if the file or writer cannot be created.
                MessageBox.Show("Error creating file!" + ex.Message);
                return;
            }
            try
            {
                foreach (singleReport r in Logger.reportList)
                {
                    // Each line is written as [time] TYPE: message, with the type in upper case.
                    sw.WriteLine("[" + r.time + "]" + " " + r.reportType.ToString().ToUpper() + ": " + r.message);
                }
            }
            finally
            {
                // The writer is closed before the stream so its buffered text is flushed, even if
                // a write fails.
                sw.Close();
                fs.Close();
            }
        }
        #endregion
    }
}
