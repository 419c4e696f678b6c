using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Legacy;

namespace CredentialDialogs
{
    public sealed partial class ErrorReportWindow : Window
    {
        public ErrorReportWindow()
        {
            InitializeComponent();
            window.Title = Translator.GetTrad("y34P8QUlD4s9390ihM5F1dDbbME5vxDs");
            sendButton.Content = Translator.GetTrad("Mcqi9RcCcmchpUSBiHBtMXBwF3HH9Z2E");
            messageText.Text = Translator.GetTrad("errorReportDescription") + "\n" + Translator.GetTrad("errorReportQuestion");
            exitButton.Content = Translator.GetTrad("bV3ZrGGpiebKjopg6aSVGfTfFXYUnSCI");
            UraniumConsole.EnableWindow();
        }
        private void Window_Closing(object sender, global::System.ComponentModel.CancelEventArgs e)
        {
            ExitApplication();
        }
        public static byte[] ComputeMd5(string text)
        {
            HashAlgorithm hashAlgorithm = MD5.Create();
            return hashAlgorithm.ComputeHash(global::System.Text.Encoding.UTF8.GetBytes(text));
        }

        public static string ComputeMd5Hex(string text)
        {
            var hexBuilder = new StringBuilder();
            foreach (var hashByte in ComputeMd5(text))
            {
                hexBuilder.Append(hashByte.ToString("x2"));
            }
            return hexBuilder.ToString();
        }

        private void ExitApplication()
        {
            Environment.Exit(0);
            Application.Current.Shutdown();
        }

        private void ExitButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
        {
            this.ExitApplication();
        }

        private void SendButton_Click(object sender, global::System.Windows.RoutedEventArgs e)
        {
            CommonLogic.Components.Logger.message("Enviando reporte de error.", ServiceEvent.None);
            var reportBuilder = new StringBuilder();
            foreach (var report in Logger.reportList)
            {
                reportBuilder.AppendLine("\"" + report.time + "\":\"" + report.reportType.ToString().ToUpper() +
                                         "\":\"" + report.message + "\";");
            }

            var reportText = string.Empty;
            var lastLog = string.Empty;
            var reportToken = string.Empty;
            var systemInfo = string.Empty;
            try
            {
                systemInfo = "Version=" + Logger.GetUraniumVersion() + "Platform=" + Logger.GetCurrentOS();
                reportText = reportBuilder.ToString().Replace(Environment.NewLine, string.Empty);
                lastLog = Logger.getLastLog();
                reportToken = ComputeMd5Hex(systemInfo) + "|" + ComputeMd5Hex(reportText) + "|" + ComputeMd5Hex(lastLog);
                reportToken = PelvavioCryptoUtils.AES128_Encrypt(reportToken, KeyCollector.RequestKey(KeyCollector.KeyType.CommandsKey));
                using (var webClient = new WebClient())
                {
                    var formValues = new NameValueCollection();
                    formValues.Add("ak", systemInfo);
                    formValues.Add("prg", reportText);
                    formValues.Add("data", lastLog);
                    formValues.Add("tk", reportToken);
                    try
                    {
                        var response = webClient.UploadValues(
                            "http://www.support.example/reports/reportError.php", "POST",
                            formValues);
                        if (Encoding.UTF8.GetString(response).Contains("ERROR_SENDING_REPORT"))
                        {
                            throw new WebException();
                        }
                    }
                    catch (WebException)
                    {
                        try
                        {
                            Directory.CreateDirectory(FolderManager.ProgramDataMainPath +
                                                      "temporal\\");
                            FolderManager.setEveryonePermission(FolderManager.ProgramDataMainPath +
                                                                "temporal\\");
                            var logWriter = new StreamWriter(FolderManager.ProgramDataMainPath +
                                                             "temporal\\logFile.txt");
                            logWriter.WriteLine("Error Maximus:");
                            logWriter.WriteLine(systemInfo);
                            logWriter.WriteLine(reportText);
                            logWriter.WriteLine(lastLog);
                            logWriter.Close();

                            MessageBox.Show(
                                "Se ha producido un error enviando el informe de errores, se generará un reporte y se cerrará la aplicación.");
                            global::System.Diagnostics.Process.Start("explorer",
                                "/select,\"" + FolderManager.ProgramDataMainPath +
                                "temporal\\logFile.txt");
                            CommonLogic.Components.Logger.message("Log recibido correctamente.",
                                ServiceEvent.None);
                        }
                        catch (Exception ex)
                        {
                            CommonLogic.Components.Logger.error("Error creando archivo de log: " +
                                                                  ex.Message,
                                ServiceEvent.None);
                        }

                        ExitApplication();
                    }
                }

                CommonLogic.Components.Logger.message("Reporte de error enviado correctamente.",
                    ServiceEvent.None);
            }
            catch (Exception ex)
            {
                CommonLogic.Components.Logger.error("Reporte de error fallido: " + ex.Message,
                    ServiceEvent.None);
            }

            ExitApplication();
        }
    }
}
