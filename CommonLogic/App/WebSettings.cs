using System;

namespace CommonLogic.Components
{
    /// <summary>Web addresses the program calls (update server, error-report server). Settings:
    /// URANIUM_UPDATE_SERVER and URANIUM_REPORT_SERVER (environment); the defaults are the addresses the code names.</summary>
    public static partial class WebSettings
    {
        public static string UpdateServer = Environment.GetEnvironmentVariable("URANIUM_UPDATE_SERVER") ?? "http://updates.example";
        public static string ReportServer = Environment.GetEnvironmentVariable("URANIUM_REPORT_SERVER") ?? "http://reports.example";
    }
}
