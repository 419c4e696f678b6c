using System;
using System.Text.RegularExpressions;

/// <summary>Builds the datastore file-service URLs (/folder/path?dcPath=..&amp;dsName=..) of a host.</summary>
public static class UrlHelper
{
    public static string EscapeValue(string value)
    {
        return Uri.EscapeDataString(value);
    }

    public static string UnescapeValue(string value)
    {
        return Uri.UnescapeDataString(value);
    }

    private static string FolderUrl(ServiceContext context, string datastore, string datacenter, string relativePath)
    {
        Uri server = new Uri(context.Connection.ServerUrl);
        string path = string.Join("/", Array.ConvertAll(relativePath.Split('/'), EscapeValue));
        return server.GetLeftPart(UriPartial.Authority) + "/folder/" + path + "?dcPath=" + EscapeValue(datacenter) + "&dsName=" + EscapeValue(datastore);
    }

    /// <summary>URL of a "[datastore] folder/file" path in the datacenter named key.</summary>
    public static string BuildKeyedUrl(string datastorePath, string key, ServiceContext context)
    {
        Match m = Regex.Match(datastorePath, @"^\[(.*?)\]\s*(.*)$");
        return FolderUrl(context, m.Groups[1].Value, key, m.Groups[2].Value);
    }

    /// <summary>URL of the file named by the last part of path, put in folder on datastore.</summary>
    public static string BuildLegacyUrl(string path, string folder, string datastore, string datacenter, ServiceContext context)
    {
        return FolderUrl(context, datastore, datacenter, folder + "/" + path.Substring(path.LastIndexOf('/') + 1));
    }
}
