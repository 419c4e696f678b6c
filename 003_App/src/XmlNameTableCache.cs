/// <summary>
/// Registers a fixed set of looked-up names in the context's name table once and keeps the
/// instances that Add returns for the last two. TryCreateNode then builds a bwe only when the
/// reader's yei result has a non-null __n7f38a69fb6119f4b3db17d64 and XmlNodeHelper.iki and ikj
/// both accept those two names.
/// </summary>
internal sealed class XmlNameTableCache
{
    private readonly XmlReaderContext context;
    private readonly string firstName;
    private readonly string secondName;
    private readonly XmlReaderBase reader;

    internal XmlNameTableCache(XmlReaderContext context, XmlReaderBase reader)
    {
        this.context = context;
        this.reader = reader;
        bpn nameSource = this.context.kqh();
        nameSource.NameTable.Add(ResourceLookup.con(-925733948));
        nameSource.NameTable.Add(ResourceLookup.con(-925734680));
        nameSource.NameTable.Add(ResourceLookup.con(-925733365));
        nameSource.NameTable.Add(ResourceLookup.con(-925751987));
        nameSource.NameTable.Add(ResourceLookup.con(-925751974));
        nameSource.NameTable.Add(ResourceLookup.con(-925751949));
        nameSource.NameTable.Add(ResourceLookup.con(-925752186));
        nameSource.NameTable.Add(ResourceLookup.con(-925751984));
        nameSource.NameTable.Add(ResourceLookup.con(-925751953));
        firstName = nameSource.NameTable.Add(ResourceLookup.con(-925731570));
        secondName = nameSource.NameTable.Add(ResourceLookup.con(-925733638));
    }

    internal bool TryCreateNode(out bwe node)
    {
        bpn nameSource = context.kqh();
        node = null;
        // The conditions short-circuit left to right, so iki and ikj run only when the first check
        // passes.
        if (reader.yei().__n7f38a69fb6119f4b3db17d64() != null && XmlNodeHelper.iki(nameSource, firstName) && XmlNodeHelper.ikj(nameSource, secondName))
        {
            node = bwe.usr(context, reader);
        }

        // Returns false with node left null whenever any condition fails.
        return !(node == null);
    }
}
