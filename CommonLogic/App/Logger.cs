using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommonLogic.Const;

namespace CommonLogic.Components
{
    /// <summary>One line of the program's report list (shown by the log viewer, sent by the error report).</summary>
    public partial class singleReport
    {
        public DateTime time { get; set; }
        public Logger.logType reportType { get; set; }
        public string message { get; set; }
    }

    /// <summary>Program log: keeps the report list, writes the log file under ProgramData and
    /// raises StatusEvent for every message that carries an event for a window (by unique id).</summary>
    public static partial class Logger
    {
        public enum logType { Normal, info, alert, error, LOG, ERROR, All, LOG_SYSTEM, ERROR_LOW }
        public enum Sources { RestoreApp, BackupApp, ExplorerApp }

        public sealed class StatusEventArgs : EventArgs
        {
            public StatusEventArgs(ServiceEvent status, float progress, string idString, string errorText)
            {
                Status = status;
                Progress = progress;
                IdString = idString;
                ErrorText = errorText;
            }
            public ServiceEvent Status { get; private set; }
            public float Progress { get; private set; }
            public string IdString { get; private set; }
            public string ErrorText { get; private set; }
        }

        public static event EventHandler<StatusEventArgs> StatusEvent;
        public static bool? advancedLog = false;
        public static ObservableCollection<singleReport> reportList = new ObservableCollection<singleReport>();
        private static readonly HashSet<string> uniqueIds = new HashSet<string>();
        private static readonly object logLock = new object();
        private static string lastLog = string.Empty;

        public static string LogFilePath
        {
            get { return Path.Combine(FolderManager.ProgramDataMainPath, "log", "uranium.log"); }
        }

        public static void message(string text, ServiceEvent ev = ServiceEvent.Unknown, string id = "")
        {
            write(logType.Normal, text, ev, id);
        }

        public static void alert(string text, ServiceEvent ev = ServiceEvent.Unknown, string id = "")
        {
            write(logType.alert, text, ev, id);
        }

        public static void error(string text, ServiceEvent ev = ServiceEvent.Unknown, string id = "")
        {
            write(logType.error, text, ev, id);
        }

        public static void error(Exception ex, ServiceEvent ev = ServiceEvent.Unknown, string id = "")
        {
            write(logType.error, ex.ToString(), ev, id);
        }

        public static void triggerEvent(ServiceEvent ev, string id, string text, double progress)
        {
            EventHandler<StatusEventArgs> handler = StatusEvent;
            if (handler != null)
                handler(null, new StatusEventArgs(ev, (float)progress, id, text));
        }

        public static string getUniqueID(string source)
        {
            string id = source + "_" + Guid.NewGuid().ToString("N");
            lock (uniqueIds) { uniqueIds.Add(id); }
            return id;
        }

        public static string getUniqueID(Sources source)
        {
            return getUniqueID(source.ToString());
        }

        public static void killUniqueID(string id)
        {
            lock (uniqueIds) { uniqueIds.Remove(id); }
        }

        public static string getLastLog()
        {
            lock (logLock)
            {
                try
                {
                    if (File.Exists(LogFilePath))
                        return File.ReadAllText(LogFilePath);
                }
                catch (IOException) { }
                return lastLog;
            }
        }

        public static string GetUraniumVersion()
        {
            System.Reflection.Assembly entry = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Logger).Assembly;
            return entry.GetName().Version.ToString();
        }

        public static string GetCurrentOS()
        {
            return Environment.OSVersion.VersionString;
        }

        private static void write(logType type, string text, ServiceEvent ev, string id)
        {
            singleReport report = new singleReport { time = DateTime.Now, reportType = type, message = text };
            string line = report.time.ToString("yyyy-MM-dd HH:mm:ss") + " <" + type.ToString().ToUpper() + "> " + text;
            lock (logLock)
            {
                reportList.Add(report);
                lastLog = line;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
                catch (Exception) { }
            }
            if (!string.IsNullOrEmpty(id))
                triggerEvent(ev, id, text, 0);
        }
    }
}
