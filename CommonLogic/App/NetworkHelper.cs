using System;
using System.Net;

namespace CommonLogic.Components
{
    public static partial class NetworkHelper
    {
        /// <summary>True when the host name or address is this machine (loopback or one of its own addresses).</summary>
        public static bool IsLocalIpAddress(string host)
        {
            try
            {
                IPAddress[] hostIPs = Dns.GetHostAddresses(host);
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());
                foreach (IPAddress hostIP in hostIPs)
                {
                    if (IPAddress.IsLoopback(hostIP))
                        return true;
                    foreach (IPAddress localIP in localIPs)
                        if (hostIP.Equals(localIP))
                            return true;
                }
            }
            catch (Exception) { }
            return false;
        }
    }
}
