using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Net;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography;
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic;
using ServiceLogic;

namespace App.Reporting
{
    /// <summary>
    /// Lógica de interacción para ErrorDialog.xaml
    /// </summary>
    public sealed partial class ErrorDialog : Window
    {
        public ErrorDialog()
        {


            InitializeComponent();
            title.Title = Translator.GetTrad("UraniumConsoleTittle");

            acceptButton.Content = Translator.GetTrad("UraniumConsoleAcceptButton");
            explanationText.Text = Translator.GetTrad("UraniumConsoleExplanationBox") + StringTable.afot(1499530205) + Translator.GetTrad("UraniumConsoleExplanationBox2");
            review.Content = Translator.GetTrad("review");
            CommonLogic.Legacy.UraniumConsole.EnableWindow();
        }

        public static byte[] ComputeMd5(string text)
        {
            HashAlgorithm algorithm = MD5.Create();
            return algorithm.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        public static string GetMd5String(string text)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte hashByte in ComputeMd5(text))
                builder.Append(hashByte.ToString("x2"));
            return builder.ToString();
        }

        private void ReviewButton_Click(object sender, RoutedEventArgs e)
        {
            ExitApplication();
        }

        private void title_Closing(object sender, CancelEventArgs e)
        {
            ExitApplication();
        }

        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.message(StringTable.afot(1499639099), ServiceEvent.None, string.Empty);
            string[] lineParts;
            string[] signatureParts;
            NameValueCollection values;
            StreamWriter writer;
            string reportText;
            string lastLog;
            string signature;
            string systemInfo;
            StringBuilder report = new StringBuilder();
            foreach (singleReport entry in Logger.reportList)
            {
                lineParts = new string[] { StringTable.afot(1499495046), entry.time.ToString(), StringTable.afot(1499648849), entry.reportType.ToString().ToUpper(), StringTable.afot(1499645233), entry.message, StringTable.afot(1499639062) };
                report.AppendLine(string.Concat(lineParts));
            }
            reportText = string.Empty;
            lastLog = string.Empty;
            signature = string.Empty;
            systemInfo = string.Empty;
            byte[] response;
            try
            {
                systemInfo = StringTable.afot(1499639047) + Logger.GetUraniumVersion() + StringTable.afot(1499639164) + Logger.GetCurrentOS();
                reportText = report.ToString().Replace(Environment.NewLine, string.Empty);
                lastLog = Logger.getLastLog();
                signatureParts = new string[] { GetMd5String(systemInfo), StringTable.afot(1499639126), GetMd5String(reportText), StringTable.afot(1499639106), GetMd5String(lastLog) };
                signature = string.Concat(signatureParts);
                signature = PelvavioCryptoUtils.AES128_Encrypt(signature, KeyCollector.RequestKey(KeyCollector.KeyType.Report));
                using (WebClient client = new WebClient())
                {
                    values = new NameValueCollection();
                    values.Add(StringTable.afot(1499639119), systemInfo);
                    values.Add(StringTable.afot(1499639482), reportText);
                    values.Add(StringTable.afot(1499639462), lastLog);
                    values.Add(StringTable.afot(1499639442), signature);
                    try
                    {
                        response = client.UploadValues(StringTable.afot(1499639454), StringTable.afot(1499466193), values);
                        if (Encoding.UTF8.GetString(response).Contains(StringTable.afot(1499639533)))
                        {
                            throw new WebException();
                        }
                    }
                    catch (WebException)
                    {
                        try
                        {
                            Directory.CreateDirectory(FolderManager.ProgramDataMainPath + StringTable.afot(1499639515));
                            FolderManager.setEveryonePermission(FolderManager.ProgramDataMainPath + StringTable.afot(1499639515));
                            writer = new StreamWriter(FolderManager.ProgramDataMainPath + StringTable.afot(1499639500));
                            writer.WriteLine(StringTable.afot(1499639343));
                            writer.WriteLine(systemInfo);
                            writer.WriteLine(reportText);
                            writer.WriteLine(lastLog);
                            writer.Close();
                            MessageBox.Show(StringTable.afot(1499639363));
                            Process.Start(StringTable.afot(1499638970), StringTable.afot(1499638953) + FolderManager.ProgramDataMainPath + StringTable.afot(1499639500));
                            Logger.message(StringTable.afot(1499639781), ServiceEvent.None, string.Empty);
                        }
                        catch (Exception saveError)
                        {
                            Logger.error(StringTable.afot(1499639756) + saveError.Message, ServiceEvent.None, string.Empty);
                        }
                        ExitApplication();
                    }
                }
                Logger.message(StringTable.afot(1499639598), ServiceEvent.None, string.Empty);
            }
            catch (Exception reportError)
            {
                Logger.error(StringTable.afot(1499639664) + reportError.Message, ServiceEvent.None, string.Empty);
            }
            ExitApplication();
        }

        private void ExitApplication()
        {
            Environment.Exit(0);
            Application.Current.Shutdown();
        }

    }
}
