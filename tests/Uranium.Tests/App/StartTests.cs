using System;
using System.IO;
using CommonLogic.Components;
using CommonLogic.Const;
using Xunit;

namespace Uranium.Tests.App
{
    // The non-window classes the 003 start (HyperVRestore.StartupApplication.App_Startup) rests on,
    // used as the start uses them. The start itself derives from a WPF class and can't load under Mono.
    [Collection("003 start")]
    public class StartTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "u003_" + Guid.NewGuid().ToString("N"));

        public StartTests()
        {
            FolderManager.ProgramDataMainPath = Path.Combine(dir, "ProgramData");
            FolderManager.LocalDirectory = Path.Combine(dir, "local");
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        [Fact]
        public void FolderManagerInitializeCreatesTheFoldersTheStartWritesTo()
        {
            FolderManager.Initialize();
            Assert.True(Directory.Exists(FolderManager.ProgramDataMainPath));
            Assert.True(Directory.Exists(FolderManager.LocalDirectory));
            Assert.True(Directory.Exists(FolderManager.GetTempDirectory()));
        }

        [Fact]
        public void IniFileWritesAndReadsBackupSetValuesBySection()
        {
            Directory.CreateDirectory(dir);
            CommonLogic.Components.IniFile ini = new CommonLogic.Components.IniFile(Path.Combine(dir, "set.ini"));
            ini.IniWriteValue("server.logFile.host1", "id", "AA");
            ini.IniWriteValue("server.logFile.host2", "id", "BB");
            ini.IniWriteValue("server.logFile.host1", "id", "CC");
            ini.IniWriteValue("server.logFile.host1", "5359", "x=y");

            CommonLogic.Components.IniFile again = new CommonLogic.Components.IniFile(Path.Combine(dir, "set.ini"));
            Assert.Equal("CC", again.IniReadValue("server.logFile.host1", "id"));
            Assert.Equal("BB", again.IniReadValue("server.logFile.host2", "id"));
            Assert.Equal("x=y", again.IniReadLongValue("server.logFile.host1", "5359"));
            Assert.Equal(string.Empty, again.IniReadValue("server.logFile.host2", "5359"));
            Assert.Equal(string.Empty, new CommonLogic.Components.IniFile(Path.Combine(dir, "none.ini")).IniReadValue("a", "b"));
        }

        [Fact]
        public void TranslatorTakesLanguageAndFolderFromTheStartArguments()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, "italian.lng"), new[] { "_uResetAdmin=Riavvia come amministratore", "_uOK=OK" });

            string[] args = { Constants.command_admin, "", "uid", dir, "Italian" };
            Translator.setParameters(args[4], args[3]);
            Assert.Equal("italian", Translator.lang);
            Assert.Equal("Riavvia come amministratore", Translator.GetTrad("_uResetAdmin"));
            Assert.Equal("_uMissing", Translator.GetTrad("_uMissing"));

            Translator.setParameters("german", dir);
            Assert.Equal("_uResetAdmin", Translator.GetTrad("_uResetAdmin"));
        }

        [Fact]
        public void LoggerReportsToTheWindowOfItsIdAndKeepsTheLog()
        {
            string id = Logger.getUniqueID("201461652");
            Logger.StatusEventArgs seen = null;
            EventHandler<Logger.StatusEventArgs> handler = (s, e) => { if (e.IdString == id) seen = e; };
            Logger.StatusEvent += handler;
            try
            {
                Logger.message("file.vhdx", ServiceEvent.FileCompleted, id);
                Logger.error("Unhanlded Exception:boom");
            }
            finally
            {
                Logger.StatusEvent -= handler;
                Logger.killUniqueID(id);
            }

            Assert.NotNull(seen);
            Assert.Equal(ServiceEvent.FileCompleted, seen.Status);
            Assert.Equal("file.vhdx", seen.ErrorText);
            Assert.Contains(Logger.reportList, r => r.reportType == Logger.logType.error && r.message == "Unhanlded Exception:boom");
            Assert.Contains("Unhanlded Exception:boom", Logger.getLastLog());
        }
    }
}
