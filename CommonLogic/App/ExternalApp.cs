using System;
using System.Diagnostics;

namespace CommonLogic.Components
{
    /// <summary>Opens a web address in the user's browser.</summary>
    public static partial class ExternalApp
    {
        public static void OpenLink(string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                Logger.error("OpenLink " + url + ": " + ex.Message);
            }
        }

        public static void OpenMailClient(string address, string subject)
        {
            OpenLink("mailto:" + address + "?subject=" + Uri.EscapeDataString(subject));
        }
    }
}
