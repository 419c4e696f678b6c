/*
 * Turns documents or stream sources into lists of entries, and builds XmlReaderContext or
 * ContentTransformer objects over their streams. Each method first passes its arguments to
 * ArgumentChecks.zwa. It then opens the stream directly, or takes it from a task that the source
 * supplies. Synchronous methods pass true as the synchronous argument and asynchronous ones pass
 * false. The Document and AsyncSource2 overloads pass true as the first flag, while the Document2
 * and AsyncSource overloads pass false. All entry reading goes through ReadFromStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

internal sealed class ContentReader : ReaderBase
{
    public ContentReader()
    {
    }

    public override string ToString()
    {
        return ResourceLookup.con(-925752687);
    }

    internal override IEnumerable<Entry> ReadEntries(Document document, ReadOptions options)
    {
        ArgumentChecks.zwa(document, ResourceLookup.con(-925752668));
        ArgumentChecks.zwa(options, ResourceLookup.con(-925752654));
        Stream stream = document.OpenStream();
        // The stream is not wrapped in a using block here; ReadFromStream takes it over inside its
        // context.
        return ReadFromStream(stream, true, true, options);
    }

    internal override IEnumerable<Entry> __ne2b6c10cc3dabad1a9c5faab(Document2 document, ReadOptions options)
    {
        ArgumentChecks.zwa(document, ResourceLookup.con(-925752626));
        ArgumentChecks.zwa(options, ResourceLookup.con(-925752654));
        Stream stream = document.OpenStream();
        // Differs from ReadEntries only in passing false as the first flag.
        return ReadFromStream(stream, false, true, options);
    }

    internal override Record CreateWriter(Entry entry, StreamSource source, Config config, Encoding encoding, ReaderSettings settings, Mode mode, bool flag, Filter filter, Progress progress, object state)
    {
        ArgumentChecks.zwa(source, ResourceLookup.con(-925752562));
        ArgumentChecks.zwa(settings, ResourceLookup.con(-925752613));
        Stream stream = source.OpenStream();
        // The opened stream passes to the returned context, which is not disposed here, so the
        // caller owns its lifetime.
        return new XmlReaderContext(this, stream, encoding, settings, mode, flag, true, filter, progress);
    }

    internal override Block __n6d41d31cacdfee1e2a6aeb5e(StreamSource source, Config config, Encoding encoding, Sink sink, bool flag, Filter filter, Progress progress)
    {
        ArgumentChecks.zwa(source, ResourceLookup.con(-925752562));
        ArgumentChecks.zwa(sink, ResourceLookup.con(-925752577));
        Stream stream = source.OpenStream();
        return new ContentTransformer(this, stream, encoding, sink, flag, true, filter, progress);
    }

    internal override Task<IEnumerable<Entry>> ReadEntriesAsync(AsyncSource2 source, ReadOptions options)
    {
        ArgumentChecks.zwa(source, ResourceLookup.con(-925752668));
        ArgumentChecks.zwa(options, ResourceLookup.con(-925752654));
        // Reading task.Result blocks until the stream task finishes, and rethrows a failed open
        // wrapped in an AggregateException. Entries are then read with synchronous set to false.
        return TaskBridge.icy(source.__nf6f198be4bf6487996247623(), task => ReadFromStream(task.Result, true, false, options));
    }

    internal override Task<IEnumerable<Entry>> __n771d9da3069c76759604add9(AsyncSource source, ReadOptions options)
    {
        ArgumentChecks.zwa(source, ResourceLookup.con(-925752626));
        ArgumentChecks.zwa(options, ResourceLookup.con(-925752654));
        return TaskBridge.icy(source.__nf6f198be4bf6487996247623(), task => ReadFromStream(task.Result, false, false, options));
    }

    internal override Task<Record> CreateWriterAsync(Entry entry, StreamSource source, Config config, Encoding encoding, ReaderSettings settings, Mode mode, bool flag, Filter filter, Progress progress, object state)
    {
        ArgumentChecks.zwa(source, ResourceLookup.con(-925752562));
        ArgumentChecks.zwa(settings, ResourceLookup.con(-925752613));
        // The explicit type arguments make the task's result Record, although the object built is
        // an XmlReaderContext.
        return TaskBridge.icy<Stream, Record>(source.__nf6f198be4bf6487996247623(), task => new XmlReaderContext(this, task.Result, encoding, settings, mode, flag, false, filter, progress));
    }

    internal override Task<Block> CreateTransformAsync(StreamSource source, Config config, Encoding encoding, Sink sink, bool flag, Filter filter, Progress progress)
    {
        ArgumentChecks.zwa(source, ResourceLookup.con(-925752562));
        ArgumentChecks.zwa(sink, ResourceLookup.con(-925752577));
        return TaskBridge.icy<Stream, Block>(source.__nf6f198be4bf6487996247623(), task => new ContentTransformer(this, task.Result, encoding, sink, flag, false, filter, progress));
    }

    private IEnumerable<Entry> ReadFromStream(Stream stream, bool flag, bool synchronous, ReadOptions options)
    {
        // Encoding, settings and filter all come from options, Mode.vab is fixed, and no progress
        // is reported. The using block disposes the context once kqi returns.
        using (XmlReaderContext context = new XmlReaderContext(this, stream, options.pct(), options.pco(), Mode.vab, flag, synchronous, options.pcp(), null))
            return context.kqi(options);
    }
}
