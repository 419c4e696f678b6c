/// <summary>
/// Lazily creates and initializes one shared btp from a cjc object, checking the field again inside
/// the lock so that concurrent first callers create only one instance.
/// </summary>
internal static class ComInstanceHolder
{
    static btp instance;
    static object syncRoot = new object();
    internal static btp GetInstance()
    {
        if (ComInstanceHolder.instance == null)
        {
            lock (ComInstanceHolder.syncRoot)
            {
                if (ComInstanceHolder.instance == null)
                {
                    btp created = (btp)new cjc();
                    created.HrInit();
                    ComInstanceHolder.instance = created;
                }
            }
        }

        return ComInstanceHolder.instance;
    }
}
