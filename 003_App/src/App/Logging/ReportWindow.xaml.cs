/*
 * Shows the shared Logger.reportList in a grid and, when the list changes, selects and scrolls to
 * the newest entry only if the entry before it is on screen, so a user who has scrolled up is not
 * pulled back down. The AdvancedLogging property reads and writes Logger.advancedLog for the
 * checkable menu item bound to it. The menu handlers close the window, start a process with a path
 * built on the program-data folder, write every entry to a new, numbered text file in a folder the
 * user picks, and show a help message.
 */
using CommonLogic.Components;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Diagnostics;
using System.Collections.Specialized;

namespace App.Logging
{
    public sealed partial class ReportWindow : Window 
    {
        /// <summary>
        /// The change handler is attached to the shared collection until the window closes, so it
        /// runs for every change made anywhere to Logger.reportList while the window is open.
        /// </summary>
        public ReportWindow()
        {
            InitializeComponent();
            reportListView.ItemsSource = Logger.reportList;
            NotifyCollectionChangedEventHandler handler = delegate(Object sender, NotifyCollectionChangedEventArgs e)
            {
                try
                {

                 // Tests the second-to-last item, the one that was last before the new entry
                 // arrived. With fewer than two items the index is negative, or with no container
                 // the cast gives null; either way an exception is thrown and the empty catch
                 // skips the scroll.
                 if (
                                            IsWithinView(
                                                ((ListBoxItem)this.reportListView.ItemContainerGenerator.ContainerFromItem
                                                (
                                                    this
                                                        .reportListView.Items[
                                                            this.reportListView.Items.Count - 2
                                                            ]))
                                                    /*ListBoxItem on GUI*/
                                                , reportListView))
                            {
                                this.reportListView.SelectedIndex = this.reportListView.Items.Count - 1;

                                this.reportListView.ScrollIntoView(this.reportListView.SelectedItem);
                            }

                }
                catch
                {
                }

                
            };
            ((ObservableCollection<singleReport>)Logger.reportList).CollectionChanged += handler;
            this.Closed += delegate
            {
                ((ObservableCollection<singleReport>)Logger.reportList).CollectionChanged -= handler;
            };

        }



        /// <summary>
        /// Maps the element's rectangle into the container's coordinates and tests it against the
        /// container's own rectangle, so a partly visible element counts as within view.
        /// </summary>
        protected bool IsWithinView(FrameworkElement element, FrameworkElement container)
        {

            GeneralTransform transform = element.TransformToAncestor(container);
            Rect elementBounds = transform.TransformBounds(new Rect(new Point(0.0, 0.0), element.RenderSize));

            Rect containerBounds = new Rect(new Point(0.0, 0.0), container.RenderSize);


            return containerBounds.IntersectsWith(elementBounds);
        }
        public bool AdvancedLogging
        {
            get
            {
                // A null advancedLog reads as false, so the menu item shows unchecked until a
                // value is set.
                return Logger.advancedLog.HasValue && Logger.advancedLog == true;
            }
            set
            {
                Logger.advancedLog = value;
            }
        }

        private void CloseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OpenLogFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(Texts.mif(-41122545), Texts.mif(-41122532) + FolderManager.ProgramDataMainPath + Texts.mif(-41122518));
        }

        private void SaveReportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            string folder = string.Empty;
            // If ReportFolderFinder throws for any reason, the Windows Forms folder dialog is used
            // instead; cancelling either one returns without writing a file.
            try
            {
                ReportFolderFinder finder = new ReportFolderFinder();
                finder.uro(true);
                if (finder.qan() != SelectionResult.Ok)
                {
                    return;
                }
                folder = finder.pzx();
            }
            catch (Exception)
            {
                System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
                dialog.Description = Texts.mif(-41091693);
                dialog.ShowDialog();
                if (dialog.SelectedPath == string.Empty)
                {
                    return;
                }
                folder = dialog.SelectedPath;
            }

            string fileName = Texts.mif(-41092495);
            // Picks an unused name by appending the first free number. Example: with the base name
            // and base1 both present, number goes from 1 to 2, base2 is free, and fileName becomes
            // base2 before the suffix is added.
            if (File.Exists(folder + Texts.mif(-41014204) + fileName + Texts.mif(-41092472)))
            {
                int number = 1;
                while (File.Exists(folder + Texts.mif(-41014204) + fileName + number.ToString() + Texts.mif(-41092472)))
                {
                    number++;
                }
                fileName += number.ToString();
            }
            fileName += Texts.mif(-41092472);

            FileStream stream;
            StreamWriter writer;
            try
            {
                // FileMode.Create would overwrite an existing file, but the loop above has already
                // picked a path that did not exist.
                stream = new FileStream(folder + Texts.mif(-41014204) + fileName, FileMode.Create);
                writer = new StreamWriter(stream);
                writer.WriteLine(Texts.mif(-41092451));
                writer.WriteLine();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Texts.mif(-41092410) + ex.Message);
                return;
            }

            // The finally block closes the writer and the stream even if a write throws, and the
            // exception still propagates.
            try
            {
                foreach (singleReport report in (Collection<singleReport>)Logger.reportList)
                {
                    // Each line joins the time, the upper-cased report type and the message with
                    // fixed strings.
                    writer.WriteLine(Texts.mif(-41004237) + report.time.ToString() + Texts.mif(-41092380) + report.reportType.ToString().ToUpper() + Texts.mif(-41096060) + report.message);
                }
            }
            finally
            {
                writer.Close();
                stream.Close();
            }
        }

        private void HelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(Texts.mif(-41092375));
        }
    }
}
