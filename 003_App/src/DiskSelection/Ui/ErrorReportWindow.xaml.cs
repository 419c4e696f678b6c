/*
 * Shows a window after a support request that offers to send the application's logs, and ends the
 * whole process however the user leaves it. The send handler turns the Logger's in-memory report
 * list into one string. It gathers a build and OS line and the last log, and posts all three as
 * form fields with an encrypted MD5 checksum of them. If the post fails or the reply contains the
 * error marker, the same data is written to a text file under the ProgramData folder, and Explorer
 * opens with that file selected. Closing the window, the close button and the send handler all end
 * in ExitApplication.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using CommonLogic.Legacy;
using CommonLogic.Const;
using System.Media;
using CommonLogic.Components;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.IO.Compression;
using System.ServiceProcess;
using System.Windows.Forms;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;
using TextBox = System.Windows.Controls.TextBox;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using System.Security.Cryptography;
using System.Collections.ObjectModel;

namespace DiskSelection.Ui
{
    public sealed partial class ErrorReportWindow
        : System.Windows.Window
    {
        // constructor
        public ErrorReportWindow()
        {
            this.InitializeComponent();
            // Captions are French source strings passed through Translator.GetTrad, so the text
            // shown depends on the active translation.
            this.ReportWindow.Title = CommonLogic.Components.Translator.GetTrad("Rapport de l'assistance Uranium");
            this.SendButton.Content = CommonLogic.Components.Translator.GetTrad("Envoyer le rapport d'assistance");
            this.MessageText.Text = CommonLogic.Components.Translator.GetTrad("Votre demande a correctement été prise en compte par le support.") + " " + CommonLogic.Components.Translator.GetTrad("Vous pouvez envoyer un rapport contenant vos logs afin de nous aidez à solutionner votre problème plus rapidement.");
            this.CloseButton.Content = CommonLogic.Components.Translator.GetTrad("Fermer Uranium");

            CommonLogic.Legacy.UraniumConsole.EnableWindow();
        }

        // methods
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window ends the whole process rather than only this window.
            this.ExitApplication();
        }

        // methods
        private void SendButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CommonLogic.Components.Logger.message("Préparation du rapport à remonter au support", (CommonLogic.Const.ServiceEvent)0, string.Empty);

            StringBuilder reportBuilder = new StringBuilder();
            // Each entry becomes "[time] [TYPE] message". For example, type error with message
            // "disk missing" gives "[<time>] [ERROR] disk missing". The time text follows the
            // current culture's DateTime formatting.
            foreach (CommonLogic.Components.singleReport report in (Collection<CommonLogic.Components.singleReport>) CommonLogic.Components.Logger.reportList)
            {
                StringBuilder builder = reportBuilder;
                string[] parts = new string[7];
                parts[0] = "[";
                parts[1] = report.time.ToString();
                parts[2] = "] [";
                parts[3] = ((object)report.reportType).ToString().ToUpper();
                parts[4] = "] ";
                parts[5] = report.message;
                // The trailing NewLine plus AppendLine puts two line breaks after each entry, but
                // both are stripped at the Replace below.
                parts[6] = System.Environment.NewLine;
                builder.AppendLine(string.Concat(parts));
            }
            string reports = string.Empty;
            string lastLog = string.Empty;
            string checksum = string.Empty;
            string build = string.Empty; //build version
            try
            {
                build = "Version: " + Logger.GetUraniumVersion() + Environment.NewLine + "Current OS: " + Logger.GetCurrentOS();
                // Removing every Environment.NewLine joins all entries into one line. Line breaks
                // inside a message are removed too.
                reports = reportBuilder.ToString().Replace(Environment.NewLine, string.Empty);
                lastLog = Logger.getLastLog();
                // Each field is hashed to 32 lowercase hex characters, and the three hashes are
                // joined with "%%100%%" in the order build, reports, last log. Changing this order
                // or separator changes the checksum text that is encrypted and sent.
                checksum = ComputeMd5Hex(build) + "%%100%%" + ComputeMd5Hex(reports) + "%%100%%" + ComputeMd5Hex(lastLog);
                checksum = PelvavioCryptoUtils.AES128_Encrypt(checksum, KeyCollector.RequestKey(KeyCollector.KeyType.AES128));
                using (WebClient client = new WebClient())
                {
                    NameValueCollection values = new NameValueCollection();

                    values.Add("build", build);
                    values.Add("this_re", reports);
                    values.Add("this_log", lastLog);
                    // The form field names and the checksum must match what the receiving endpoint
                    // expects, so renaming them changes what is posted.
                    values.Add("super_powerful_message_lover", checksum);
                    try
                    {
                        byte[] response = client.UploadValues("https://reports.helix-support.example/uranium/uraniumReport.php", values);
                        // A reply that arrives but contains the error marker is treated like a
                        // network failure. Throwing WebException sends it to the same file
                        // fallback.
                        if (Encoding.UTF8.GetString((byte[])response).Contains("{*#ERROR#*}"))
                        {
                            throw new WebException();
                        }
                    }
                    catch (WebException)
                    {
                        try
                        {
                            Directory.CreateDirectory(FolderManager.ProgramDataMainPath + "\\errorreport");
                            FolderManager.setEveryonePermission(FolderManager.ProgramDataMainPath + "\\errorreport");
                            // StreamWriter with a path creates the file or overwrites an earlier
                            // report, so only the latest failed report is kept.
                            StreamWriter writer = new StreamWriter(FolderManager.ProgramDataMainPath + "\\errorreport\\uranium_error_report.txt");
                            writer.WriteLine("Cette erreur n'a pas pu être envoyée à Helix Support, vous allez recevoir un mail avec le fichier ci-dessous.");
                            writer.WriteLine(build);
                            writer.WriteLine(reports);
                            writer.WriteLine(lastLog);
                            writer.Close();
                            MessageBox.Show("Le rapport n'a pas été envoyé automatiquement. Notre serveur est peut être indisponible pour le moment. Attendez quelques instants, ouvrez un mail vers support@helix-support.example puis glissez déposez le fichier qui vient de s'ouvrir dans le mail pour nous l'envoyer.");
                            // The "/SELECT," argument opens Explorer with the written file
                            // highlighted, ready to be dragged into a mail.
                            System.Diagnostics.Process.Start("explorer.exe", "/SELECT," + FolderManager.ProgramDataMainPath + "\\errorreport\\uranium_error_report.txt");
                            CommonLogic.Components.Logger.message("Un fichier de rapport automatique a été généré", (CommonLogic.Const.ServiceEvent)0, string.Empty);
                        }
                        catch (Exception ex)
                        {
                            // Any failure while writing the file, showing the message or starting
                            // Explorer is only logged. The process still exits on the next line.
                            CommonLogic.Components.Logger.error("Error sending report : " + ex.Message, (CommonLogic.Const.ServiceEvent)0, string.Empty);
                        }
                        this.ExitApplication();
                    }
                }
                // This log line is reached only when the upload raised no WebException, because
                // the fallback path exits the process first.
                CommonLogic.Components.Logger.message("Le rapport a correctement été envoyé au support. Merci !", (CommonLogic.Const.ServiceEvent)0, string.Empty);
            }
            catch (Exception ex)
            {
                // Failures while gathering the version, OS or last log, hashing, or encrypting are
                // logged here. Nothing is sent or saved in that case.
                CommonLogic.Components.Logger.error("Error preparing report : " + ex.Message, (CommonLogic.Const.ServiceEvent)0, string.Empty);
            }
            this.ExitApplication();
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ExitApplication();
        }

        private void ExitApplication()
        {
            // Environment.Exit ends the process at once with exit code 0.
            Environment.Exit(0);
            System.Windows.Application.Current.Shutdown();
        }

        public static byte[] ComputeMd5Bytes(string text)
        {
            // MD5 here only builds a checksum string for the report and uses UTF-8 bytes of the
            // text, so the same text always gives the same 16 bytes.
            HashAlgorithm algorithm = MD5.Create();
            return algorithm.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        public static string ComputeMd5Hex(string text)
        {
            StringBuilder builder = new StringBuilder();
            byte[] array = ErrorReportWindow.ComputeMd5Bytes(text);
            foreach (byte value in array)
            {
                // The "x2" format writes each byte as two lowercase hex digits. For example, byte
                // 10 gives "0a", so 16 bytes always give 32 characters.
                builder.Append(value.ToString("x2"));
            }
            return builder.ToString();
        }
        
    }
}
