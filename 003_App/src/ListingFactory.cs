/// <summary>
/// Builds a NodeCollection from the IVisitable list that a new fq, given the options, returns from
/// evd over the lines.
/// </summary>
internal static class ListingFactory
{
    internal static NodeCollection CreateListing(System.Collections.Generic.ICollection<string> lines, blf options)
    {
        fq parser = new fq(options);
        System.Collections.Generic.IList<IVisitable> list = parser.evd(lines);
        NodeCollection result = new NodeCollection(list);
        return result;
    }
}
