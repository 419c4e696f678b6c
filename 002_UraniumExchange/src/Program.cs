using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace Uranium_Exchange
{
    class Program
    {
        [System.Reflection.Obfuscation(Feature = "virtualization", Exclude = false)]
        private static bool decryptParameters(string[] args)
        {
            if (args.Length != 1)
            {
                return false;
            }

            try
            {
                string decrypted = PelvavioCryptoUtils.AES128_Decrypt(args[0], DateTime.Now.ToString("MM") + "<ARG_KEY_PART_1>" + DateTime.Now.ToString("dd") + "<ARG_KEY_PART_2>");
                DecryptedArgs = decrypted.Split('|');
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private static string[] DecryptedArgs;

        static void Main(string[] args)
        {
            if (!decryptParameters(args))
            {
                Console.WriteLine("DECRYPT|ERROR");
                return;
            }

            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\MailboxList.txt");
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\suspend");
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\resume");
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\abort");

            Console.OutputEncoding = Encoding.UTF8;

            switch (DecryptedArgs[0])
            {
                case "list":
                    try
                    {
                        if (!Version.CanRunUraniumExchange())
                        {
                            throw new Exception("Exchange 2010 SP1 is required to export/import mailboxes");
                        }
                        List(DecryptedArgs[1], DecryptedArgs[2], DecryptedArgs[3]);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("LIST|ERROR|" + ex.Message);
                    }
                    break;
                case "export":
                    try
                    {
                        if (!Version.CanRunUraniumExchange())
                        {
                            throw new Exception("Exchange 2010 SP1 is required to export/import mailboxes");
                        }
                        Export(DecryptedArgs[1], DecryptedArgs[2], DecryptedArgs[3], DecryptedArgs[4], DecryptedArgs[5]);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("EXPORT|ERROR|" + ex.Message);
                    }
                    break;
                case "import":
                    try
                    {
                        if (!Version.CanRunUraniumExchange())
                        {
                            throw new Exception("Exchange 2010 SP1 is required to export/import mailboxes");
                        }
                        Import(DecryptedArgs[1], DecryptedArgs[2], DecryptedArgs[3], DecryptedArgs[4], DecryptedArgs[5], DecryptedArgs[6]);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("IMPORT|ERROR|" + ex.Message);
                    }
                    break;
                case "incrable":
                    try
                    {
                        if (!Version.CanRunUraniumExchange())
                        {
                            throw new Exception("Exchange 2010 SP1 is required to export/import mailboxes");
                        }
                        Console.WriteLine("INCRABLE|" + Version.CanRunIncrementalExports());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("INCRABLE|ERROR|" + ex.Message);
                    }
                    break;
            }
        }

        static void List(string FQDN, string Username, string Password)
        {
            Console.WriteLine("LIST|START");

            var ExchangePowerShell = RunspaceFactory.CreateRunspace();
            ExchangePowerShell.Open();

            var server = new Server(FQDN);
            var credential = new Credential(Username, Password);
            credential.Login(ExchangePowerShell);
            var session = new Session(ExchangePowerShell, "Microsoft.Exchange", "http://" + FQDN + "/PowerShell/?SerializationLevel=Full", "Kerberos");

            StreamWriter SW = null;
            try
            {
                SW = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "\\MailboxList.txt", false, Encoding.UTF8);
                foreach (var mailbox in server.GetMailboxList(ExchangePowerShell))
                {
                    SW.WriteLine(mailbox.DatabaseName + "|" + mailbox.PrimarySmtpAddress + "|" + mailbox.TotalItemSize);
                }
            }
            finally
            {
                if (SW != null)
                {
                    SW.Close();
                }

                session.Close(ExchangePowerShell);
                ExchangePowerShell.Close();
            }

            Console.WriteLine("LIST|COMPLETED");
        }

        static void Export(string FQDN, string Username, string Password, string MailboxListCsv, string NetworkFolder)
        {
            var ExchangePowerShell = RunspaceFactory.CreateRunspace();
            ExchangePowerShell.Open();

            Session session = null;
            try
            {
                var server = new Server(FQDN);
                var credential = new Credential(Username, Password);
                credential.Login(ExchangePowerShell);
                session = new Session(ExchangePowerShell, "Microsoft.Exchange", "http://" + FQDN + "/PowerShell/?SerializationLevel=Full", "Kerberos");

                server.AssignImportExportRole(ExchangePowerShell, Username);

                string TaskName = "UraniumBackup-" + DateTime.Now.ToString("yyyyMMddHHmmss");

                if (MailboxListCsv == "ALLMAILBOXES")
                {
                    var PrepMailboxList = new List<Mailbox>();
                    PrepMailboxList = server.GetMailboxList(ExchangePowerShell);
                    MailboxListCsv = string.Join(",", PrepMailboxList);
                }

                foreach (var Mailbox in MailboxListCsv.Split(','))
                {
                    try
                    {
                        SingleExport(ExchangePowerShell, TaskName, Mailbox, NetworkFolder);
                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine("EXPORT|ERROR|" + ex.Message);
                    }
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\abort"))
                    {
                        File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\abort");
                        break;
                    }
                }
            }
            finally
            {
                if (session != null)
                {
                    session.Close(ExchangePowerShell);
                }
                ExchangePowerShell.Close();
            }
        }

        static void Import(string FQDN, string Username, string Password, string NetworkFilePath, string Mailbox, string TargetRootFolder)
        {
            var ExchangePowerShell = RunspaceFactory.CreateRunspace();
            ExchangePowerShell.Open();

            Session session = null;
            try
            {
                var server = new Server(FQDN);
                var credential = new Credential(Username, Password);
                credential.Login(ExchangePowerShell);
                session = new Session(ExchangePowerShell, "Microsoft.Exchange", "http://" + FQDN + "/PowerShell/?SerializationLevel=Full", "Kerberos");

                server.AssignImportExportRole(ExchangePowerShell, Username);

                string TaskName = "UraniumBackup-" + DateTime.Now.ToString("yyyyMMddHHmmss");

                Console.WriteLine("IMPORT|START|" + NetworkFilePath + "|" + Mailbox);
                var mailboxImportRequest = new MailboxImportRequest(ExchangePowerShell, TaskName, NetworkFilePath, Mailbox, TargetRootFolder);
                mailboxImportRequest.Start();

                //wait until import request completed, this time use 5 sec
                int MilliSecondsToSleep = 5000;
                int RefreshFailures = 0;
                do
                {
                    Thread.Sleep(MilliSecondsToSleep);

                    try
                    {
                        mailboxImportRequest.RefreshStatistics();
                        RefreshFailures = 0;
                    }
                    catch
                    {
                        RefreshFailures++;
                        if (RefreshFailures >= 10)
                        {
                            throw;
                        }
                    }

                    Console.WriteLine("IMPORT|WORK|" + mailboxImportRequest.PercentComplete + "|" + Mailbox + "|" + mailboxImportRequest.Status + "|" + mailboxImportRequest.BytesTransferred);

                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\suspend"))
                    {
                        File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\suspend");
                        mailboxImportRequest.Suspend();
                    }

                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\resume"))
                    {
                        File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\resume");
                        mailboxImportRequest.Resume();
                    }

                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\abort"))
                    {
                        mailboxImportRequest.Abort();
                        File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\abort");
                        break;
                    }
                } while (mailboxImportRequest.Status != "Completed" && mailboxImportRequest.Status != "CompletedWithWarning" && mailboxImportRequest.Status != "Failed");

                mailboxImportRequest.Remove();

                Console.WriteLine("IMPORT|" + mailboxImportRequest.Status.ToUpper() + "|" + Mailbox);
            }
            finally
            {
                if (session != null)
                {
                    session.Close(ExchangePowerShell);
                }
                ExchangePowerShell.Close();
            }
        }

        static void SingleExport(Runspace ExchangePowerShell, string TaskName, string Mailbox, string NetworkFolder)
        {
            string NetworkFilePath = NetworkFolder + "\\" + Mailbox + ".pst";

            Console.WriteLine("EXPORT|START|" + Mailbox + "|" + NetworkFilePath);
            var mailboxExportRequest = new MailboxExportRequest(ExchangePowerShell, TaskName, Mailbox, NetworkFilePath);

            int RetryCount = 0;
            do
            {
                try
                {
                    mailboxExportRequest.Start();
                }
                catch
                {
                    RetryCount++;
                    if (RetryCount >= 10)
                    {
                        throw;
                    }
                    continue;
                }
                break;
            } while (RetryCount < 10);

            //wait until export request completed, this time use 5 sec
            int MilliSecondsToSleep = 5000;
            int RefreshFailures = 0;
            do
            {
                Thread.Sleep(MilliSecondsToSleep);

                try
                {
                    mailboxExportRequest.RefreshStatistics();
                    RefreshFailures = 0;
                }
                catch
                {
                    RefreshFailures++;
                    if (RefreshFailures >= 10)
                    {
                        throw;
                    }
                }
                
                Console.WriteLine("EXPORT|WORK|" + mailboxExportRequest.PercentComplete + "|" + Mailbox + "|" + mailboxExportRequest.Status + "|" + mailboxExportRequest.BytesTransferred);

                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\suspend"))
                {
                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\suspend");
                    mailboxExportRequest.Suspend();
                }

                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\resume"))
                {
                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\resume");
                    mailboxExportRequest.Resume();
                }

                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\abort"))
                {
                    mailboxExportRequest.Abort();
                    break;
                }
            } while (mailboxExportRequest.Status != "Completed" && mailboxExportRequest.Status != "CompletedWithWarning" && mailboxExportRequest.Status != "Failed");

            mailboxExportRequest.Remove();

            Console.WriteLine("EXPORT|" + mailboxExportRequest.Status.ToUpper() + "|" + Mailbox);
        }
    }
}
