// Stand-in for the product's hidden string table (StringTable.ni / Get / GetString: one table under
// three names). Its data is not in the sources: every id gives a placeholder built from the id.
public static class StringTable
{
    public static string ni(int id)
    {
        return "str_" + id;
    }

    public static string Get(int id)
    {
        return ni(id);
    }

    public static string GetString(int id)
    {
        return ni(id);
    }
}
