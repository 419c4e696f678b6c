using System;
using System.Globalization;
using System.Resources;

internal sealed class StringResources
{
    internal StringResources()
    {
        manager = new ResourceManager(ResourceLookup.GetString(-925690416), this.GetType().Assembly);
    }

    static StringResources()
    {
    }

    static StringResources loader;

    private static StringResources GetLoader()
    {
        if (loader == null)
        {
            StringResources res = new StringResources();

            System.Threading.Interlocked.CompareExchange(ref loader, res, null);
        }
        return loader;
    }

    private static CultureInfo GetCulture()
    {
        return null;
    }

    public static System.Resources.ResourceManager GetResourceManager()
    {
        return GetLoader().manager;
    }

    public static string GetFormattedString(string key, object[] args)
    {
        StringResources loader = GetLoader();
        if (loader == null) { return null; }
        string residStr = loader.manager.GetString(key, GetCulture());
        if (args != null && args.Length > 0)
        {
            for (int i = 0; i < args.Length; ++i)
            {
                string value = args[i] as string;
                if (value != null && value.Length > 1024)
                {
                    args[i] = value.Substring(0, 1021) + ResourceLookup.GetString(-925734621);
                }
            }
            string res = String.Format(CultureInfo.CurrentCulture, residStr, args);
            return res;
        }
        else
        {
            return residStr;
        }
    }

    public static string GetString(string key)
    {
        StringResources loader = GetLoader();
        if (loader == null)
        {
            return null;
        }
        return loader.manager.GetString(key, GetCulture());
    }

    public static string TryGetString(string key, out bool boolFlag)
    {
        boolFlag = false;
        return StringResources.GetString(key);
    }

    public static object GetObject(string key)
    {
        StringResources loader = GetLoader();
        if (loader == null) { return null; }
        return loader.manager.GetObject(key, GetCulture());
    }

    private ResourceManager manager;
}
