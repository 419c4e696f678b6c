using CommonLogic.Components;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace App.RemoteDisks
{
    /// <summary>
    /// Logique d'interaction pour ErrorFeedback.xaml
    /// </summary>
    public sealed partial class ErrorFeedback : Window
    {
        public ErrorFeedback()
        {
            InitializeComponent();
            this.ReportListView.ItemsSource = Logger.reportList;
            Logger.reportList.CollectionChanged += sc_CollectionChanged;
            Closed += (s, e) => Logger.reportList.CollectionChanged -= sc_CollectionChanged;
        }

        private void sc_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                ListBoxItem objListBoxItem = (ListBoxItem)ReportListView.ItemContainerGenerator.ContainerFromItem(ReportListView.Items[ReportListView.Items.Count - 2]);
                if (IsItemVisibleInView(objListBoxItem, ReportListView))
                {
                    ReportListView.SelectedIndex = ReportListView.Items.Count - 1;
                    ReportListView.ScrollIntoView(ReportListView.SelectedItem);
                }
            }
            catch
            {
            }
        }

        public Boolean AdvancedLogEnabled
        {
            get { return Logger.advancedLog == true; }
            set { Logger.advancedLog = value; }
        }

        protected Boolean IsItemVisibleInView(FrameworkElement element, FrameworkElement container)//Check if element is visible in the container
        {
            Rect elementBounds = element.TransformToAncestor(container).TransformBounds(new Rect(new Point(0.0, 0.0), element.RenderSize));
            Rect intersectionBounds2 = new Rect(new Point(0.0, 0.0), container.RenderSize);
            return intersectionBounds2.IntersectsWith(elementBounds);
        }

        private void button_Click_cancel(object sender, RoutedEventArgs e)
        {
        }

        private void button_Click_ok(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void openLogFolder(object sender, RoutedEventArgs e)
        {
            Process.Start(StringLookup.vrc(1400701960), StringLookup.vrc(1400701979) + FolderManager.ProgramDataMainPath + StringLookup.vrc(1400701997));
        }

        private void button_Click_savelog(object sender, RoutedEventArgs e)
        {
            String elem = String.Empty;
            System.Windows.Forms.FolderBrowserDialog folderDialog;
            StreamWriter text;
            FileStream file;
            try
            {
                FolderPicker popup = new FolderPicker();
                popup.useFilePickerOnly(true);
                PickerResult result = popup.ShowDialog();
                if (result != PickerResult.ok)
                    return;
                elem = popup.getPath();
            }
            catch (Exception)
            {
                folderDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderDialog.Description = "Choose destination";
                folderDialog.ShowDialog();
                if (folderDialog.SelectedPath == String.Empty)
                    return;
                elem = folderDialog.SelectedPath;
            }

            String number = "STANDARD";
            int n = 1;
            if (File.Exists(elem + "\\" + number + ".log"))
            {
                while (File.Exists(elem + "\\" + number + n.ToString() + ".log"))
                    n++;
                number += n.ToString();
            }
            number += ".log";
            try
            {
                file = new FileStream(elem + "\\" + number, FileMode.Create);
                text = new StreamWriter(file);
                text.WriteLine("+-----------------------------------+" + Environment.NewLine + "+  REPORT UEFT SHADOW COPY SERVICE  +");
                text.WriteLine();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error while creating Report : " + ex.Message);
                return;
            }
            try
            {
                foreach (singleReport report in Logger.reportList)
                {
                    text.WriteLine("+" + report.time.ToString() + " || " + report.reportType.ToString().ToUpper() + " || " + report.message);
                }
            }
            finally
            {
                text.Close();
                file.Close();
            }
        }

        private void documentation(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Documentation available soon");
        }
    }
}
