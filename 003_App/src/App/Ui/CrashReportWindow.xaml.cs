namespace App.Ui
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography;
    using System.Text;
    using System.Windows;
    using CommonLogic.Components;
    using CommonLogic.Legacy;

    /// <summary>
    /// Logica di interazione per CrashReportWindow.xaml
    /// </summary>
    public sealed partial class CrashReportWindow : Window
    {
        public CrashReportWindow()
        {
            this.InitializeComponent();
            this.RootWindow.Title = Translator.GetTrad("feedback");
            this.btn_send.Content = Translator.GetTrad("sendLogin");
            this.txt_1.Text = Translator.GetTrad("error15") + "\n" + Translator.GetTrad("feedback1");
            this.ExitButton.Content = Translator.GetTrad("close");
            UraniumConsole.EnableWindow();
        }

        private void wind_feedback_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.ExitApplication();
        }

        public static byte[] ComputeMd5(string inputString)
        {
            HashAlgorithm algorithm = MD5.Create();
            return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        public static string ComputeMd5Hex(string inputString)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in ComputeMd5(inputString))
            {
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }

        private void btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            this.ExitApplication();
        }

        private void btn_send_Click(object sender, RoutedEventArgs e)
        {
            Logger.message("Authentication required", CommonLogic.Const.ServiceEvent.SENDING, string.Empty);

            // 1. Consolidate log messages
            StringBuilder reportList = new StringBuilder();

            ICollection reports = (Collection<singleReport>)Logger.reportList;
            foreach (var v in reports)
            {
                singleReport r = (singleReport)v;

                reportList.AppendLine("# " + r.time.ToString() + " <" + r.reportType.ToString().ToUpper() + "> " + r.message + " #");
            }

            string UraniumDetails = string.Empty;
            string Error = string.Empty;
            string Tracelog = string.Empty;
            string AuthenticationData = string.Empty;

            try
            {
                // 2. Prepare data for sending
                UraniumDetails = "UraniumVersion: " + Logger.GetUraniumVersion() + " CurrentOS: " + Logger.GetCurrentOS();
                Error = reportList.ToString().Replace(Environment.NewLine, string.Empty);
                Tracelog = Logger.getLastLog();

                AuthenticationData = ComputeMd5Hex(UraniumDetails) + ";" + ComputeMd5Hex(Error) + ";" + ComputeMd5Hex(Tracelog);

                AuthenticationData = PelvavioCryptoUtils.AES128_Encrypt(AuthenticationData, KeyCollector.RequestKey(KeyCollector.KeyType.USER));

                // 3. Send report data
                using (WebClient wb = new WebClient())
                {
                    var data = new NameValueCollection();
                    data.Add("UraniumDetails", UraniumDetails);
                    data.Add("Error", Error);
                    data.Add("Tracelog", Tracelog);
                    data.Add("Authorization", AuthenticationData);

                    byte[] response;

                    try
                    {
                        response = wb.UploadValues(WebSettings.ReportServer + "/saveBug.php", "POST", data);

                        if (System.Text.Encoding.UTF8.GetString(response).Contains("FAILURE"))
                        {
                            throw new WebException();
                        }
                    }
                    catch (WebException)
                    {                        
                        try
                        {
                            Directory.CreateDirectory(FolderManager.ProgramDataMainPath + "\\bug");
                            FolderManager.setEveryonePermission(FolderManager.ProgramDataMainPath + "\\bug");
                            StreamWriter sw = new StreamWriter(FolderManager.ProgramDataMainPath + "\\bug\\bug.txt");
                            sw.WriteLine("BUG_REPORT");
                            sw.WriteLine(UraniumDetails);
                            sw.WriteLine(Error);
                            sw.WriteLine(Tracelog);
                            sw.Close();
                            MessageBox.Show("feedback3");
                            Process.Start("IExplore", "/e,/select," + FolderManager.ProgramDataMainPath + "\\bug\\bug.txt");
                            Logger.message("Bug saved locally on PC", CommonLogic.Const.ServiceEvent.SENDING, string.Empty);
                        }
                        catch (Exception ex)
                        {
                            Logger.error("Failed to locally record bug report: " + ex.Message, CommonLogic.Const.ServiceEvent.SENDING, string.Empty);
                        }
                        
                        this.ExitApplication();
                    }
                }

                /* print on output */
                Logger.message("Bug report process finished", CommonLogic.Const.ServiceEvent.SENDING, string.Empty);
            }
            catch (Exception ex)
            {
                Logger.error("Report failure: " + ex.Message, CommonLogic.Const.ServiceEvent.SENDING, string.Empty);
            }

            this.ExitApplication();
        }

        private void ExitApplication()
        {
            Environment.Exit(0);
            System.Windows.Application.Current.Shutdown();
        }
    }
}
