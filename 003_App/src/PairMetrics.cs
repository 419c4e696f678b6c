/*
 * Computes an optional distance between two cache nodes by delegating to a handle taken from the
 * nodes.
 */
using System.Linq;

internal static class PairMetrics
{
    public static double? DistanceTo(this CacheNode left, CacheNode right)
    {
        CacheNode[] nodes = { left, right };
        return TypeExtensions.SelectNullable(GetHandle(nodes), handle => handle.__ne6866a307f9ee9a11e6478e7(left, right));
    }

    private static ObjectHandle GetHandle(CacheNode[] nodes)
    {
        // Null when either node is null; otherwise the handle comes from the first (left) node.
        return nodes.Any(IsNull) ? null : nodes[0].tyb().vxv();
    }

    private static bool IsNull(CacheNode node)
    {
        return node == null;
    }
}
