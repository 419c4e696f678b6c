using System;
using System.IO;
using CommonLogic.Const;

namespace CommonLogic.Components
{
    /// <summary>Writes message, alert and error lines to the standard error stream and to Logger.LogFile when set.</summary>
    public static partial class Logger
    {
        public static string LogFile = string.Empty;
        /// <summary>When true the jobs log extra detail.</summary>
        public static bool? advancedLog;
        private static readonly object sync = new object();

        public static void message(string text, ServiceEvent serviceEvent = ServiceEvent.None, string detail = "")
        {
            Write("MESSAGE", text, serviceEvent, detail);
        }

        public static void alert(string text, ServiceEvent serviceEvent = ServiceEvent.None, string detail = "")
        {
            Write("ALERT", text, serviceEvent, detail);
        }

        public static void error(string text, ServiceEvent serviceEvent = ServiceEvent.None, string detail = "")
        {
            Write("ERROR", text, serviceEvent, detail);
        }

        public static void error(Exception exception, ServiceEvent serviceEvent = ServiceEvent.None, string detail = "")
        {
            Write("ERROR", exception.ToString(), serviceEvent, detail);
        }

        private static void Write(string level, string text, ServiceEvent serviceEvent, string detail)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + serviceEvent + " " + text + (string.IsNullOrEmpty(detail) ? string.Empty : " " + detail);
            lock (sync)
            {
                Console.Error.WriteLine(line);
                if (!string.IsNullOrEmpty(LogFile))
                {
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
            }
        }
    }
}
