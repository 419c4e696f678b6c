/*
 * Provides one shared store that is created on first request, and a manifest resource stream for
 * each thread. GetSharedStore is synchronized on the type, so only one bkm is ever created, and
 * each call wraps it in a new bwh.
 */
using System;
using System.IO;
using System.Reflection;

internal sealed class ResourceLoader
{
    private static bkm sharedStore;

    [ThreadStatic]
    private static Stream resourceStream;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static bwh GetSharedStore()
    {
        if (ResourceLoader.sharedStore != null)
        {
            return new bwh(ResourceLoader.sharedStore);
        }
        ResourceLoader.sharedStore = new bkm();
        return new bwh(ResourceLoader.sharedStore);
    }

    public static Stream GetResourceStream()
    {
        if (ResourceLoader.resourceStream != null)
        {
            return ResourceLoader.resourceStream;
        }
        // Each thread opens its own stream once and then gets the same object back, with its
        // position as last left. A missing resource gives null, so the lookup runs again on the
        // next call.
        ResourceLoader.resourceStream = typeof(ResourceLoader).Assembly.GetManifestResourceStream("4e61906a9b58429e893c0179c7c46a7b");
        return ResourceLoader.resourceStream;
    }
}
