// Stand-ins for the hidden-string helpers of the 003 versions (ResourceStrings, StringTable, StringLookup, at,
// EncodingKeyProvider): each returns a placeholder built from the id, no decoding.
using System.Text;

internal static class ResourceStrings
{
    public static string Get(int id) { return "str_" + id; }
    public static string vrc(int id) { return "str_" + id; }
    public static string xzs(int id) { return "str_" + id; }
}

internal static class StringTable
{
    public static string afot(int id) { return "str_" + id; }
    public static string con(int id) { return "str_" + id; }
    public static string GetString(int id) { return "str_" + id; }
}

internal static class StringLookup
{
    public static string vrc(int id) { return "str_" + id; }
    public static string yss(int id) { return "str_" + id; }
}

internal static class at
{
    public static string ecz(int id) { return "str_" + id; }
}

internal static class EncodingKeyProvider
{
    public static byte[] utf() { return Encoding.UTF8.GetBytes("key_utf"); }
    public static byte[] ute() { return Encoding.UTF8.GetBytes("key_ute"); }
    public static byte[] GetKey() { return Encoding.UTF8.GetBytes("key_GetKey"); }
}

internal static class ResourceLookup
{
    public static string GetString(int id) { return "str_" + id; }
    public static string con(int id) { return "str_" + id; }
}

// Formats a message text fetched through ResourceLookup (a placeholder here): the text, then the arguments.
internal static class TextFormatter
{
    public static string iht(string text) { return text; }
    public static string ihs(string text, object[] args) { return text + ": " + string.Join(", ", args); }
}

internal static class xc
{
    public static object ifv(int id) { return "str_" + id; }
}

internal static class blg
{
    public static string ubt(int id) { return "str_" + id; }
}

// Error texts of the merged fragments (hidden strings): a placeholder built from the method name.
internal static class ErrorMessages
{
    public static string wjl() { return "str_wjl"; }
}
