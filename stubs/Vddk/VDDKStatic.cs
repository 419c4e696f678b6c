// Stand-in for the VDDK library's static side (VDDKStatic): the transport in use and whether a host
// answers, asked of the stand-in ESXi host registry.
using System;
using EsxiStandIn;

namespace Virtualization.ESXi
{
    public static partial class VDDKStatic
    {
        public enum VDDKVersion { Esxi, Esxi40, NBD }

        public static VDDKVersion version = VDDKVersion.Esxi;

        public static void Initialize(string libraryPath, uint majorVersion, uint minorVersion) { }

        public static bool CanConnectToHost(string hostAddress)
        {
            try
            {
                EsxiHost.ForAddress(hostAddress);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
