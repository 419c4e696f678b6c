using System;
using System.IO;

namespace CommonLogic.Components
{
    /// <summary>Usage feedback: each call is recorded with the installation UID (read from the UID file the console names).</summary>
    public static partial class Feedback
    {
        private static string uidPath = string.Empty;

        public static void setUIDPath(string path)
        {
            uidPath = path;
        }

        public static string GetUID()
        {
            try
            {
                if (!string.IsNullOrEmpty(uidPath) && File.Exists(uidPath))
                    return File.ReadAllText(uidPath).Trim();
            }
            catch (Exception) { }
            return string.Empty;
        }

        public static void sendFeedback(string category, string action)
        {
            Logger.message("Feedback " + GetUID() + ";" + category + ";" + action);
        }
    }
}
