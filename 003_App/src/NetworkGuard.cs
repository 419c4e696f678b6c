/*
 * Operating system checks in pairs, where each Require method throws PlatformNotSupportedException
 * with a localized message when its Is method returns false. ParseResourceReference reads a string
 * resource from a module named in a comma-separated reference of module path and resource id.
 */
using System;
using System.Globalization;
using System.Text;

internal static class NetworkGuard
{
    public static bool IsWindowsNt()
    {
        // Requires the NT platform and major version 5 or higher.
        return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 5;
    }

    public static void RequireWindowsNt()
    {
        if (!IsWindowsNt())
            throw new PlatformNotSupportedException(LocalizedStrings.GetMessage15());
    }

    public static bool IsVistaOrLater()
    {
        return Environment.OSVersion.Version.Major >= 6;
    }

    public static void RequireVistaOrLater()
    {
        if (!IsVistaOrLater())
            throw new PlatformNotSupportedException(LocalizedStrings.GetMessage14());
    }

    public static bool IsWindows7OrLater()
    {
        // Version comparison against 6.1: 6.0 gives false, while 6.1 and 10.0 give true.
        return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.CompareTo(new Version(6, 1)) >= 0;
    }

    public static void RequireWindows7()
    {
        if (!IsWindows7OrLater())
            throw new PlatformNotSupportedException(LocalizedStrings.GetMessage13());
    }

    public static string ParseResourceReference(string resourceReference)
    {
        // Null or empty input returns an empty string before any parsing.
        if (string.IsNullOrEmpty(resourceReference))
            return string.Empty;

        resourceReference = resourceReference.Replace(ResourceLookup.GetString(-925730472), ResourceLookup.GetString(-925730454));

        // The part before the first comma names the module and the part after it holds the numeric
        // id.
        string[] parts = resourceReference.Split(',');
        string libraryPath = parts[0];
        libraryPath = libraryPath.Replace(ResourceLookup.GetString(-925730684), string.Empty);
        // Environment variables in the module path are expanded before loading.
        libraryPath = Environment.ExpandEnvironmentVariables(libraryPath);

        IntPtr libraryHandle = NativeMethods2.LoadLibrary(libraryPath);
        try
        {
            parts[1] = parts[1].Replace(ResourceLookup.GetString(-925730676), string.Empty);
            // The id is parsed with the invariant culture, so digit formatting does not depend on the
            // current locale.
            int resourceId = int.Parse(parts[1], CultureInfo.InvariantCulture);

            StringBuilder buffer = new StringBuilder(255);
            // LoadString copies up to 255 characters into the buffer; a return of 0 yields null rather
            // than an empty string.
            int length = NativeMethods2.LoadString(libraryHandle, resourceId, buffer, 255);
            if (length == 0)
                return null;

            return buffer.ToString();
        }
        finally
        {
            if (libraryHandle != IntPtr.Zero)
                NativeMethods2.FreeLibrary(libraryHandle);
        }
    }
}
