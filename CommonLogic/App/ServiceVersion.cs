using System;

namespace CommonLogic.Components
{
    /// <summary>The backup service version this client ships with and the check of a running service against it:
    /// an older service must be updated (Service), a newer major version can't be driven by this client (Client).</summary>
    public static partial class ServiceVersion
    {
        public enum Type { UraniumService }
        public enum NeedToUpdate { None, Service, Client }

        public static string CurrentServiceVersion = "1.0.0.0";

        public static NeedToUpdate VerifyServiceCapability(Type type, string serviceVersion)
        {
            Version running = new Version(serviceVersion);
            Version shipped = new Version(CurrentServiceVersion);
            if (running.Major > shipped.Major)
                return NeedToUpdate.Client;
            if (running < shipped)
                return NeedToUpdate.Service;
            return NeedToUpdate.None;
        }

        /// <summary>Major.minor of the shipped service version (the update server's path names it).</summary>
        public static string GetSmallServiceVersion()
        {
            Version shipped = new Version(CurrentServiceVersion);
            return shipped.Major + "." + shipped.Minor;
        }
    }
}
