/*
 * Shows the shared Logger.reportList in a list box and keeps following new entries while the user
 * is viewing the end of the list. It also lets the user switch advanced logging, open the log
 * folder, and write every report to a new, uniquely named file in a folder they choose.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CommonLogic.Components;

namespace HyperVRestore
{
    public sealed partial class LogViewerWindow : Window
    {
        public LogViewerWindow()
        {
            InitializeComponent();
            // The list binds directly to the shared collection. The handler is removed on Closed
            // so the static collection no longer holds this window or calls into it.
            ReportList.ItemsSource = Logger.reportList;
            Logger.reportList.CollectionChanged += OnReportsChanged;
            Closed += (s, e) => Logger.reportList.CollectionChanged -= OnReportsChanged;
        }

        public bool AdvancedLog
        {
            get
            {
                // A null advancedLog reads as false.
                return Logger.advancedLog.HasValue && Logger.advancedLog.Value;
            }
            set
            {
                Logger.advancedLog = value;
            }
        }

        private void OnReportsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // If the item before the newest one is at least partly on screen, the user was
                // following the end, so the newest item is selected and scrolled to. Any exception
                // is swallowed and the selection is left as it was, for example with fewer than
                // two items or when the container is not generated.
                ListBoxItem previousItem = (ListBoxItem)ReportList.ItemContainerGenerator.ContainerFromItem(ReportList.Items[ReportList.Items.Count - 2]);
                if (IsContainerVisible(previousItem, ReportList))
                {
                    ReportList.SelectedIndex = ReportList.Items.Count - 1;
                    ReportList.ScrollIntoView(ReportList.SelectedItem);
                }
            }
            catch
            {
            }
        }

        protected bool IsContainerVisible(FrameworkElement element, FrameworkElement container)
        {
            // Maps the element's own bounds into the container's coordinates and tests overlap
            // with the container's area. For example, an item spanning y 290–310 in a 300-high
            // list counts as visible.
            GeneralTransform transform = element.TransformToAncestor(container);
            Rect elementBounds = transform.TransformBounds(new Rect(new Point(0d, 0d), element.RenderSize));
            Rect containerBounds = new Rect(new Point(0d, 0d), container.RenderSize);
            return containerBounds.IntersectsWith(elementBounds);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
        {
            // Starts a process whose file name and arguments come from resource strings, with the
            // program data path placed inside the arguments.
            Process.Start(ResourceStrings.Get(-1037813085), ResourceStrings.Get(-1037813058) + FolderManager.ProgramDataMainPath + ResourceStrings.Get(-1037813044));
        }

        private void SaveLog_Click(object sender, RoutedEventArgs e)
        {
            string folder = string.Empty;
            try
            {
                // The folder picker is tried first, and a cancel ends the save. If it throws, the
                // WinForms dialog is used instead, and an empty path counts as a cancel.
                FolderPicker picker = new FolderPicker();
                picker.SetPickFolders(true);
                if (picker.ShowDialog() != PickerResult.Ok)
                    return;
                folder = picker.GetSelectedPath();
            }
            catch (Exception)
            {
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.Description = ResourceStrings.Get(-1037827215);
                dialog.ShowDialog();
                if (dialog.SelectedPath == string.Empty)
                    return;
                folder = dialog.SelectedPath;
            }

            string separator = ResourceStrings.Get(-1037634987);
            string extension = ResourceStrings.Get(-1037812950);
            string fileName = ResourceStrings.Get(-1037812971);
            // If the base name is taken, the smallest free index from 1 is appended. For example,
            // with base and base1 present, the file becomes base2.
            if (File.Exists(folder + separator + fileName + extension))
            {
                int index = 1;
                while (File.Exists(folder + separator + fileName + index.ToString() + extension))
                    index++;
                fileName += index.ToString();
            }
            fileName += extension;

            FileStream stream;
            StreamWriter writer;
            try
            {
                // FileMode.Create overwrites an existing file. If opening or writing the header
                // fails, the error text is shown and nothing more is written.
                stream = new FileStream(folder + separator + fileName, FileMode.Create);
                writer = new StreamWriter(stream);
                writer.WriteLine(ResourceStrings.Get(-1037812943));
                writer.WriteLine();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ResourceStrings.Get(-1037812904) + ex.Message);
                return;
            }

            try
            {
                foreach (singleReport report in Logger.reportList)
                {
                    // Each report becomes one line: the time, the type in upper case and the
                    // message, joined by separator strings.
                    writer.WriteLine(ResourceStrings.Get(-1037664235) + report.time.ToString()
                        + ResourceStrings.Get(-1037813114) + report.reportType.ToString().ToUpper()
                        + ResourceStrings.Get(-1037822688) + report.message);
                }
            }
            finally
            {
                // Closes the file even if a write throws, and that exception still propagates.
                writer.Close();
                stream.Close();
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(ResourceStrings.Get(-1037813107));
        }
    }
}
