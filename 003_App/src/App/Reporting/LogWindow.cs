using System;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using CommonLogic.Components; using System.Windows.Data; using System.ComponentModel; using CommonLogic; using System.Windows.Input; using System.Windows.Shapes;
using System.IO;
using System.Windows.Forms;
using CommonLogic.Objects;

namespace App.Reporting {
	public sealed partial class LogWindow : Window {



      public LogWindow() {
	      InitializeComponent();

            ReportListView.ItemsSource = Logger.reportList;
            
            Logger.reportList.CollectionChanged += new NotifyCollectionChangedEventHandler(ReportList_CollectionChanged);
            Closed += (s, e) => Logger.reportList.CollectionChanged -= ReportList_CollectionChanged;
        }

        public bool AdvancedLogging {
            get{
                return Logger.advancedLog.HasValue && Logger.advancedLog.Value;
            }

            set {
                Logger.advancedLog = value;
            }
        }

        private void ReportList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            try {
                if (IsVisibleIn((ListBoxItem)ReportListView.ItemContainerGenerator.ContainerFromItem(ReportListView.Items[ReportListView.Items.Count - 2]), ReportListView)) {
                    ReportListView.SelectedIndex = ReportListView.Items.Count - 1;
                    ReportListView.ScrollIntoView(ReportListView.SelectedItem);
                }
            } catch { }
        }

        protected bool IsVisibleIn(FrameworkElement element, FrameworkElement container) {
            GeneralTransform transform = element.TransformToAncestor(container);
            Rect bounds = transform.TransformBounds(new Rect(new Point(0, 0), element.RenderSize));
            Rect containerBounds = new Rect(new Point(0, 0), container.RenderSize);
            return containerBounds.IntersectsWith(bounds);
        }


        private void CloseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();

        }

        private void OpenLogFile_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(@"explorer", @"/select," + FolderManager.ProgramDataMainPath +
                @"\log.txt");
        }

        private void ExportLog_Click(object sender, RoutedEventArgs e)
        {
            string fileName;
            string folder = string.Empty;
            try {
                FolderPicker picker = new FolderPicker();
                picker.SetFolderMode(true);
                FolderDialogResult result = picker.ShowPicker();
                if (result != FolderDialogResult.OK) return;
                folder = picker.GetSelectedPath();
            } catch (Exception ) {
                FolderBrowserDialog dialog = new FolderBrowserDialog();
                dialog.Description = @"Backup Destination";
                dialog.ShowDialog();
                if (dialog.SelectedPath == string.Empty) return;
                folder = dialog.SelectedPath;
            }

            fileName = @"Uranium_Log";

            int counter = 1;
            if (File.Exists(folder + @"\" + fileName + @".txt")) {
                while (File.Exists(folder + @"\" + fileName + counter.ToString() + @".txt")) {
                    counter++;
                }
                fileName += counter.ToString();
            }

            fileName += @".txt";


            FileStream stream;
            StreamWriter writer;
            try {
                stream = new FileStream(folder + @"\" + fileName, FileMode.Create);
                writer = new StreamWriter(stream);
                writer.WriteLine(@"Uranium Log");
                writer.WriteLine();
            } catch (Exception ex) {
                System.Windows.MessageBox.Show(@"Failed to write the contents: " + ex.Message);
                return;
            }

            try {
                foreach (var report in Logger.reportList) {
                    writer.WriteLine("[" + report.time.ToString() + "][" + report.reportType.ToString().ToUpper()
                        + "] " + report.message);
                }
            } finally {
                writer.Close();
                stream.Close();
            }


        }

        private void AdvancedLoggingInfo_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show(@"If you solve a problem with the advanced logging enabled, please delete this file.");
        }
	}
}
