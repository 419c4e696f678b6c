using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace CommonLogic.Components
{
    /// <summary>Connects to and disconnects from a remote share (Windows WNet API). Returns null on success, else the error text.</summary>
    public static partial class PinvokeWindowsNetworking
    {
        /// <summary>An error of a network call: its code and text.</summary>
        public class ErrorClass
        {
            public int num;
            public string message;

            public ErrorClass(int num, string message)
            {
                this.num = num;
                this.message = message;
            }
        }

        private const int RESOURCETYPE_DISK = 0x1;
        private const int CONNECT_UPDATE_PROFILE = 0x1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope = 0;
            public int dwType = 0;
            public int dwDisplayType = 0;
            public int dwUsage = 0;
            public string lpLocalName = null;
            public string lpRemoteName = null;
            public string lpComment = null;
            public string lpProvider = null;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE lpNetResource, string lpPassword, string lpUsername, int dwFlags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);

        public static string connectToRemote(string remoteUNC, string username, string password)
        {
            NETRESOURCE nr = new NETRESOURCE();
            nr.dwType = RESOURCETYPE_DISK;
            nr.lpRemoteName = remoteUNC;
            try
            {
                int ret = WNetAddConnection2(nr, password, username, 0);
                return ret == 0 ? null : new Win32Exception(ret).Message;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static string disconnectRemote(string remoteUNC)
        {
            try
            {
                int ret = WNetCancelConnection2(remoteUNC, CONNECT_UPDATE_PROFILE, false);
                return ret == 0 ? null : new Win32Exception(ret).Message;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }

    /// <summary>Authenticates on a remote host through its IPC$ share; null on success, else the error text.</summary>
    public static partial class NetworkOperations
    {
        public static string Authenticate(string host, string user, string password, string domain)
        {
            string account = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
            return PinvokeWindowsNetworking.connectToRemote("\\\\" + host + "\\IPC$", account, password);
        }

        /// <summary>Checks a logon on a host (connects to its IPC$ share and leaves it again); null when it is accepted.</summary>
        public static PinvokeWindowsNetworking.ErrorClass TestLocalCredentials(string host, string domain, string user, string password)
        {
            string error = Authenticate(host, user, password, domain);
            if (error != null)
                return new PinvokeWindowsNetworking.ErrorClass(-1, error);
            RemoteAuth(host);
            return null;
        }

        public static void RemoteAuth(string host)
        {
            PinvokeWindowsNetworking.disconnectRemote("\\\\" + host + "\\IPC$");
        }
    }
}
