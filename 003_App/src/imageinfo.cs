using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

internal sealed class EntryReader : ReaderBase
{
    public EntryReader()
        : base()
    {
    }

    public override String ToString()
    {
        return (ResourceLookup.con(-925755765));
    }

    internal override IEnumerable<Entry> ReadEntries(Document document, ReadOptions options)
    {
        ArgumentChecks.zwa<Document>(document, ResourceLookup.con(-925752668));
        ArgumentChecks.zwa<ReadOptions>(options, ResourceLookup.con(-925752654));
        StreamSource source = ((StreamSource)(object)(document));

        Stream stream = source.__nfcd9245b2f2ac6045db00044();
        return ReadFromStream(stream, source, true, options);
    }

    internal override IEnumerable<Entry> __ne2b6c10cc3dabad1a9c5faab(Document2 document, ReadOptions options)
    {
        ArgumentChecks.zwa<Document2>(document, ResourceLookup.con(-925752626));
        ArgumentChecks.zwa<ReadOptions>(options, ResourceLookup.con(-925752654));
        StreamSource source = ((StreamSource)(object)(document));

        Stream stream = source.__nfcd9245b2f2ac6045db00044();
        return ReadFromStream(stream, source, false, options);
    }

    internal override Record CreateRecord(Entry entry, StreamSource source, Config config, System.Text.Encoding encoding, ReaderSettings settings,
            Mode mode, bool isCached, Filter filter, Progress progress, object state)
    {
        ArgumentChecks.zwa<StreamSource>(source, ResourceLookup.con(-925752562));
        ArgumentChecks.zwa<ReaderSettings>(settings, ResourceLookup.con(-925752613));
        Stream stream = source.__nfcd9245b2f2ac6045db00044();
        return new RecordReader(this, stream, config, encoding, settings, mode, isCached, true, filter, progress, (bfu)(state));
    }

    internal override Block __n6d41d31cacdfee1e2a6aeb5e(StreamSource source, Config config, System.Text.Encoding encoding, Sink sink, bool isReadOnly,
            Filter filter, Progress progress)
    {
        ArgumentChecks.zwa<StreamSource>(source, ResourceLookup.con(-925752562));
        ArgumentChecks.zwa<Sink>(sink, ResourceLookup.con(-925752577));
        Stream stream = source.__nfcd9245b2f2ac6045db00044();
        return new BlockReader(this, stream, config, encoding, sink, isReadOnly, true, filter, progress);
    }

    internal override Task<IEnumerable<Entry>> ReadEntriesAsync(AsyncSource2 document, ReadOptions options)
    {
        ArgumentChecks.zwa<AsyncSource2>(document, ResourceLookup.con(-925752668));
        ArgumentChecks.zwa<ReadOptions>(options, ResourceLookup.con(-925752654));
        StreamSource source = ((StreamSource)(object)(document));

        return nb.idc<Stream, IEnumerable<Entry>>(source.__nf6f198be4bf6487996247623(), (Task<Stream> streamTask) => ReadFromStreamAsync(streamTask.Result, source, true, options));
    }

    internal override Task<IEnumerable<Entry>> __n771d9da3069c76759604add9(AsyncSource document, ReadOptions options)
    {
        ArgumentChecks.zwa<AsyncSource>(document, ResourceLookup.con(-925752626));
        ArgumentChecks.zwa<ReadOptions>(options, ResourceLookup.con(-925752654));
        StreamSource source = ((StreamSource)(object)(document));

        return nb.idc<Stream, IEnumerable<Entry>>(source.__nf6f198be4bf6487996247623(), (Task<Stream> streamTask) => ReadFromStreamAsync(streamTask.Result, source, false, options));
    }

    internal override Task<Record> CreateRecordAsync(Entry entry, StreamSource source, Config config, System.Text.Encoding encoding, ReaderSettings settings,
            Mode mode, bool isCached, Filter filter, Progress progress, object state)
    {
        ArgumentChecks.zwa<StreamSource>(source, ResourceLookup.con(-925752562));
        ArgumentChecks.zwa<ReaderSettings>(settings, ResourceLookup.con(-925752613));
        return nb.icy<Stream, Record>(source.__nf6f198be4bf6487996247623(), (Task<Stream> streamTask) => new RecordReader(this, streamTask.Result, config, encoding, settings, mode, isCached, false, filter, progress, (bfu)(state)));
    }

    internal override Task<Block> CreateBlockRecordAsync(StreamSource source, Config config, System.Text.Encoding encoding, Sink sink, bool isReadOnly,
            Filter filter, Progress progress)
    {
        ArgumentChecks.zwa<StreamSource>(source, ResourceLookup.con(-925752562));
        ArgumentChecks.zwa<Sink>(sink, ResourceLookup.con(-925752577));
        return nb.icy<Stream, Block>(source.__nf6f198be4bf6487996247623(), (Task<Stream> streamTask) => new BlockReader(this, streamTask.Result, config, encoding, sink, isReadOnly, false, filter, progress));
    }

    private IEnumerable<Entry> ReadFromStream(System.IO.Stream stream, StreamSource source, bool fromDocument, ReadOptions options)
    {
        RecordReader reader = new RecordReader(this, stream, options.pcr(), options.pct(), options.pco(), Mode.Sequential, fromDocument, true, options.pcp(), null, (bfu)null);

        try
        {
            return (reader.gdx(options));
        }
        finally
        {
            reader.Dispose();
        }
    }

    private Task<IEnumerable<Entry>> ReadFromStreamAsync(System.IO.Stream stream, StreamSource source, bool fromDocument, ReadOptions options)
    {
        RecordReader reader = new RecordReader(this, stream, options.pcr(), options.pct(), options.pco(), Mode.Sequential, fromDocument, false, options.pcp(), null, (bfu)null);
        return nb.idh<IEnumerable<Entry>>(reader.gdy(options), (Task<IEnumerable<Entry>> readTask) => reader.Dispose());
    }

}

internal static class TupleFactory
{
    public static aft<T1, T2> CreatePair<T1, T2>(T1 first, T2 second)
    {
        return new aft<T1, T2>(first, second);
    }
}

internal sealed class CachedSymbol : AttributeOwner, ISymbol, IResolvable, IAnnotated
{
    private readonly Symbol symbol;
    private readonly Container container;
    private readonly LazyCache<CachedSymbol, Resolved> resolvedCache = new LazyCache<CachedSymbol, Resolved>();
    private static readonly Func<CachedSymbol, Resolved> resolveFactory = Resolve;

    public CachedSymbol(Container container, Symbol symbol)
        : base(symbol)
    {
        this.symbol = symbol;
        this.container = container;
    }

    public String Name
    {
        get
        {
            return symbol.Name;
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    public avd GetContainer()
    {
        return (container);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public Resolved __na807e9b8adedcfeafe125ff3()
    {
        return resolvedCache.ntw(this, resolveFactory, null);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override DescriptorInfo GetAssembly()
    {
        return (container.__n2bd04575a7b1a5f99d8c9414());
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override IOwnerScope GetParent()
    {
        return (symbol);
    }

    private Resolved Resolve()
    {
        return new ResolvedValue((IDescribable)new BaseNode(GetContainer().__n97c087e5bdc5bfebbbc5e34c(), false), symbol.enx().Value);
    }

    private static Resolved Resolve(CachedSymbol cachedSymbol)
    {
        return cachedSymbol.Resolve();
    }

}
