using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceModel.Discovery;
using CommonLogic.Components;

namespace ServiceLogic
{
    /// <summary>Finds, checks and installs the backup service on a host: the port comes from the services
    /// announced on the network (WS-Discovery); the install copies the extracted service files to the host's
    /// ADMIN$ share and registers the service there (Windows sc.exe).</summary>
    public class ServiceHelper
    {
        public const string ServiceName = "Uranium_Remote_Service";
        public static int DiscoverySeconds = 5;
        public string localServiceFiles = string.Empty;
        private string host = string.Empty;

        public string GetServicePort(string host, ref List<EndpointDiscoveryMetadata> endpoints)
        {
            this.host = host;
            try
            {
                DiscoveryClient discovery = new DiscoveryClient(new UdpDiscoveryEndpoint());
                FindCriteria criteria = new FindCriteria(typeof(Virtualization.HyperV.UraniumServiceClient));
                criteria.Duration = TimeSpan.FromSeconds(DiscoverySeconds);
                endpoints = new List<EndpointDiscoveryMetadata>(discovery.Find(criteria).Endpoints);
                List<IPAddress> addresses = new List<IPAddress>(Dns.GetHostAddresses(host));
                foreach (EndpointDiscoveryMetadata endpoint in endpoints)
                {
                    Uri uri = endpoint.ListenUris.Count > 0 ? endpoint.ListenUris[0] : endpoint.Address.Uri;
                    IPAddress address;
                    if (string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(uri.Host, out address) && addresses.Contains(address)))
                        return uri.Port.ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.message("Service discovery: " + ex.Message);
            }
            return "NotFound";
        }

        public void ValidateAddress(string host)
        {
            this.host = host;
            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(host);
            }
            catch (Exception ex)
            {
                throw new Exception(Translator.GetTrad("RemoteConnectionHostNotFound") + " " + host + ": " + ex.Message);
            }
            if (addresses.Length == 0)
                throw new Exception(Translator.GetTrad("RemoteConnectionHostNotFound") + " " + host);
        }

        public void InstallService(string domain, string user, string password, int port)
        {
            string account = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
            string share = "\\\\" + host + "\\ADMIN$";
            string error = PinvokeWindowsNetworking.connectToRemote(share, account, password);
            if (error != null)
                throw new Exception(error);
            string target = Path.Combine(share, ServiceName);
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(localServiceFiles))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            string binPath = "%SystemRoot%\\" + ServiceName + "\\" + ServiceName + ".exe" + (port > 0 ? " " + port : string.Empty);
            runSc("\\\\" + host + " create " + ServiceName + " binPath= \"" + binPath + "\" start= auto obj= LocalSystem");
            runSc("\\\\" + host + " start " + ServiceName);
        }

        public string DisplayInstallError(string message)
        {
            return Translator.GetTrad("RemoteConnectionUnableToInstallService") + Environment.NewLine + message;
        }

        /// <summary>Where the service package can be downloaded to install it by hand.</summary>
        public string GenerateInstallerLink()
        {
            return WebSettings.UpdateServer + "/api/v" + ServiceVersion.GetSmallServiceVersion();
        }

        private static void runSc(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("sc.exe", arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            using (Process sc = Process.Start(info))
            {
                string output = sc.StandardOutput.ReadToEnd();
                sc.WaitForExit();
                if (sc.ExitCode != 0 && sc.ExitCode != 1073)
                    throw new Exception(output.Trim());
            }
        }
    }

    /// <summary>Token answers of the backup service that refuse a client.</summary>
    public static class Variables
    {
        public static string getDenyToken() { return "DENIED"; }
        public static string getInvalidToken() { return "INVALID"; }
    }
}
