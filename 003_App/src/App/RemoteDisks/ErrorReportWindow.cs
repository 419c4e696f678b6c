using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Specialized;
using System.Text;
using System.Security.Cryptography;
using CommonLogic.Components;
using CommonLogic.Const;
using System.IO;
using CommonLogic.Legacy;

namespace App.RemoteDisks
{
    public sealed partial class ErrorReportWindow : Window
    {
        /// <summary>
        /// Builds the crash dialog; every label text comes from the translator, so changing a
        /// lookup id changes the shown wording.
        /// </summary>
        public ErrorReportWindow()
        {
            this.InitializeComponent();
            this.ReportWindow.Title = Translator.GetTrad(StringLookup.vrc(1400702039));
            this.SendButton.Content = Translator.GetTrad(StringLookup.vrc(1400702065));
            this.MessageText.Text = Translator.GetTrad(StringLookup.vrc(1400702865)) + StringLookup.vrc(1400733864) + Translator.GetTrad(StringLookup.vrc(1400702945));
            this.CloseButton.Content = Translator.GetTrad(StringLookup.vrc(1400702823));
            
            UraniumConsole.EnableWindow();
        }

        private void SendButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Logger.message(StringLookup.vrc(1400702601), ServiceEvent.Information, string.Empty);
            
            StringBuilder reportBuilder = new StringBuilder();
		
            foreach (singleReport report in Logger.reportList)
            {
                reportBuilder.AppendLine(StringLookup.vrc(1400699010) + report.time.ToString() + StringLookup.vrc(1400702169) + report.reportType.ToString().ToUpper() + StringLookup.vrc(1400702164) + report.message + StringLookup.vrc(1400702612));
            }

            string reportText = string.Empty;
            string lastLog = string.Empty;
            string payload = string.Empty;
            string versionInfo = string.Empty;
            try
            {
                versionInfo = StringLookup.vrc(1400702629) + Logger.GetUraniumVersion() + StringLookup.vrc(1400702670) + Logger.GetCurrentOS();
                // Line breaks are removed so the whole activity list travels as one form field on
                // a single line.
                reportText = reportBuilder.ToString().Replace(Environment.NewLine, string.Empty);
                lastLog = Logger.getLastLog();
                // The checksums are taken over the exact strings sent below, so any change to
                // versionInfo, reportText or lastLog after this point makes them disagree with the
                // posted fields.
                payload = ToMd5Hex(versionInfo) + StringLookup.vrc(1400702676) + ToMd5Hex(reportText) + StringLookup.vrc(1400702688) + ToMd5Hex(lastLog); 
                // Only the checksum string is encrypted; the three plain fields are posted as they
                // are.
                payload = PelvavioCryptoUtils.AES128_Encrypt(payload, KeyCollector.RequestKey(KeyCollector.KeyType.UraniumEncryptionKey));
                using (WebClient client = new WebClient())
                {
                    var collection = new NameValueCollection();
                    collection.Add(StringLookup.vrc(1400702717), versionInfo);
                    collection.Add(StringLookup.vrc(1400702472), reportText);
                    collection.Add(StringLookup.vrc(1400702468), lastLog);
                    collection.Add(StringLookup.vrc(1400702480), payload);
                    try
                    {
                        byte[] response = client.UploadValues(StringLookup.vrc(1400702508), StringLookup.vrc(1400670641), collection);
                        // A reply containing the marker string counts as a failed send and is
                        // routed to the same local-save path as a network error.
                        if (Encoding.UTF8.GetString(response).Contains(StringLookup.vrc(1400702559)) == true)
                        {
                            throw new WebException();
                        }
                    }
                    catch (WebException)
                    {
                        // Fallback when sending fails: the report is written to disk and the saved
                        // file is opened.
                        try
                        {
                            Directory.CreateDirectory(FolderManager.ProgramDataMainPath + StringLookup.vrc(1400702569));
                            // The folder gets everyone permissions so that later runs under
                            // another account can still write the file.
                            FolderManager.setEveryonePermission(FolderManager.ProgramDataMainPath + StringLookup.vrc(1400702569));
                            // This opens the file without a using block, so an exception before
                            // Close leaves it open until Environment.Exit ends the process.
                            System.IO.StreamWriter file = new System.IO.StreamWriter(FolderManager.ProgramDataMainPath + StringLookup.vrc(1400702590));
                            file.WriteLine(StringLookup.vrc(1400701341));
                            file.WriteLine(versionInfo);
                            file.WriteLine(reportText);
                            file.WriteLine(lastLog);
                            file.Close();
                            MessageBox.Show(StringLookup.vrc(1400701409));
                            var process = new System.Diagnostics.Process();
                            process.StartInfo.FileName = StringLookup.vrc(1400701960);
                            process.StartInfo.Arguments = StringLookup.vrc(1400701979) + FolderManager.ProgramDataMainPath + StringLookup.vrc(1400702590);
                            process.Start();
                            Logger.message(StringLookup.vrc(1400701255), ServiceEvent.Information, string.Empty);
                        }
                        catch (Exception echec)
                        {
                            // A failure while saving is only logged; the finally still ends the
                            // application.
                            Logger.error(StringLookup.vrc(1400701310) + echec.Message, ServiceEvent.Information, string.Empty);
                        }
                        finally { ExitApplication(); }   
                    }
                }
                // Also reached after a failed send has been handled, since the inner catch does
                // not rethrow; in that case its finally has already exited the process.
                Logger.message(StringLookup.vrc(1400701084), ServiceEvent.Information, string.Empty);
            }
            catch (Exception echec)
            {
                Logger.error(StringLookup.vrc(1400701106) + echec.Message, ServiceEvent.Information, string.Empty);
            }
            finally { ExitApplication(); }   
            
        }
        /// <summary>
        /// Calcule le MD5 du texte passé en paramètres
        /// </summary>
        public static byte[] ComputeMd5Bytes(string input)
        {
            // Hashes the UTF-8 bytes, so the same text always gives the same 16-byte digest.
            HashAlgorithm algorithm = MD5.Create();
            return algorithm.ComputeHash(Encoding.UTF8.GetBytes(input));
        }

        /// <summary>
        /// Retour une chaine hexadecimal en MD5
        /// </summary>
        public static string ToMd5Hex(string input)
        {
            var sb = new StringBuilder();
            foreach (byte b in ComputeMd5Bytes(input))
            {
                // Each of the 16 bytes is formatted with the looked-up format string and appended
                // in order.
                sb.Append(b.ToString(StringLookup.vrc(1400672502)));
            }
            return sb.ToString();
        }
        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ExitApplication();
        }
        private void ReportWindow_Closing(object sender, CancelEventArgs e)
        {
            ExitApplication();
        }
        /// <summary>
        /// Environment.Exit ends the process at once, so the Shutdown call after it does not run.
        /// </summary>
        private void ExitApplication()
        {
            Environment.Exit(0);
            Application.Current.Shutdown();
        }
    }
}
