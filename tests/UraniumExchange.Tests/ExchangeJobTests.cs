using System;
using System.IO;
using System.Linq;
using Uranium_Exchange;
using Xunit;

namespace UraniumExchange.Tests
{
    // The jobs through Program.Main against the Exchange stand-in (stubs/ExchangeStandIn), each with a fresh server folder
    [Collection("console")]
    public class ExchangeJobTests : IDisposable
    {
        private readonly string Root = Path.Combine(Path.GetTempPath(), "uranium-exchange-" + Guid.NewGuid().ToString("N"));
        private string Data => Path.Combine(Root, "server");

        public ExchangeJobTests()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "ExchangeStandIn")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            Environment.SetEnvironmentVariable("URANIUM_EXCHANGE_STANDIN", Path.Combine(dir, "stubs", "ExchangeStandIn", "Microsoft.Exchange"));
            Environment.SetEnvironmentVariable("URANIUM_EXCHANGE_DATA", Data);
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Data).FullName, "exchange.txt"),
                "Fqdn=ex1.corp.local\nAdminDisplayVersion=Version 15.1 (Build 2507.6)\nUser=CORP\\admin\nPassword=secret\n");
            AddMailbox("alice@corp.local", "DB01", "UserMailbox", "Inbox/1.eml", "hello", "Sent/2.eml", "second");
            AddMailbox("shared@corp.local", "DB02", "SharedMailbox", "Inbox/1.eml", "s");
            AddMailbox("room@corp.local", "DB01", "RoomMailbox", "Inbox/1.eml", "r");
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        private void AddMailbox(string smtp, string database, string type, params string[] items)
        {
            string folder = Path.Combine(Data, "mailboxes", smtp);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "mailbox.txt"), "Database=" + database + "\nType=" + type + "\n");
            for (int i = 0; i < items.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, items[i])));
                File.WriteAllText(Path.Combine(folder, items[i]), items[i + 1]);
            }
        }

        private static string[] Lines(string output)
        {
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
        }

        [Fact]
        public void ListWritesDatabaseAddressAndSizeOfUserAndSharedMailboxes()
        {
            Assert.Equal(new[] { "LIST|START", "LIST|COMPLETED" }, Lines(ProgramTests.Run(ProgramTests.Encrypt("list|ex1.corp.local|CORP\\admin|secret"))));
            Assert.Equal(new[] { "DB01|alice@corp.local|11 B", "DB02|shared@corp.local|1 B" },
                File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\MailboxList.txt"));
        }

        [Fact]
        public void WrongPasswordIsRefusedWhenTheSessionOpens()
        {
            Assert.Equal(new[] { "LIST|START", "LIST|ERROR|Connecting to remote server ex1.corp.local failed with the following error message : Access is denied." },
                Lines(ProgramTests.Run(ProgramTests.Encrypt("list|ex1.corp.local|CORP\\admin|wrong"))));
        }

        [Fact]
        public void ExportOfAllMailboxesWritesOnePstPerMailboxWithProgress()
        {
            string backup = Directory.CreateDirectory(Path.Combine(Root, "backup")).FullName;
            var lines = Lines(ProgramTests.Run(ProgramTests.Encrypt("export|ex1.corp.local|CORP\\admin|secret|ALLMAILBOXES|" + backup)));

            Assert.Equal(new[] {
                "EXPORT|START|alice@corp.local|" + backup + "\\alice@corp.local.pst",
                "EXPORT|WORK|50|alice@corp.local|InProgress|5",
                "EXPORT|WORK|100|alice@corp.local|Completed|11",
                "EXPORT|COMPLETED|alice@corp.local",
                "EXPORT|START|shared@corp.local|" + backup + "\\shared@corp.local.pst",
                "EXPORT|WORK|100|shared@corp.local|Completed|1",
                "EXPORT|COMPLETED|shared@corp.local" }, lines);
            Assert.Equal(new[] { "alice@corp.local.pst", "shared@corp.local.pst" }, Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Contains("Mailbox Import Export|CORP\\admin", File.ReadAllLines(Path.Combine(Data, "roles.txt")));
        }

        [Fact]
        public void AbortFileEndsTheRunningExportAndSkipsTheOtherMailboxes()
        {
            string backup = Directory.CreateDirectory(Path.Combine(Root, "backup")).FullName;
            var steer = new System.Threading.Thread(() =>
            {
                while (!File.Exists(Path.Combine(backup, "alice@corp.local.pst"))) System.Threading.Thread.Sleep(50);
                File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\abort", "");
            });
            steer.Start();
            var lines = Lines(ProgramTests.Run(ProgramTests.Encrypt("export|ex1.corp.local|CORP\\admin|secret|alice@corp.local,shared@corp.local|" + backup)));
            steer.Join();

            Assert.Equal(new[] {
                "EXPORT|START|alice@corp.local|" + backup + "\\alice@corp.local.pst",
                "EXPORT|WORK|50|alice@corp.local|InProgress|5",
                "EXPORT|ABORT|alice@corp.local" }, lines);
            Assert.False(File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\abort"));
        }

        [Fact]
        public void ImportWritesThePstItemsBelowTheTargetRootFolder()
        {
            string pst = Path.Combine(Root, "old.pst");
            File.WriteAllText(pst, "URANIUM-STANDIN-PST 1\nInbox/9.eml|" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("restored")) + "\n");

            Assert.Equal(new[] {
                "IMPORT|START|" + pst + "|shared@corp.local",
                "IMPORT|WORK|100|shared@corp.local|Completed|8",
                "IMPORT|COMPLETED|shared@corp.local" },
                Lines(ProgramTests.Run(ProgramTests.Encrypt("import|ex1.corp.local|CORP\\admin|secret|" + pst + "|shared@corp.local|Restored"))));
            Assert.Equal("restored", File.ReadAllText(Path.Combine(Data, "mailboxes", "shared@corp.local", "Restored", "Inbox", "9.eml")));
        }

        [Fact]
        public void MailboxSizeKeepsTheTextBeforeTheByteCount()
        {
            Assert.Equal("1.5 KB", new Mailbox("a@corp.local", "DB01", "1.5 KB (1,536 bytes)").TotalItemSize);
            Assert.Equal("", new Mailbox("a@corp.local", "DB01", "Unlimited").TotalItemSize);
        }
    }
}
