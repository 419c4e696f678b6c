using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

internal sealed class AsyncBufferedStream : Stream
{
    readonly Stream innerStream;   // the actual stream which we are writing data to
    Queue<WriteChunk> availableChunks;  // the chunks waiting to be written
    WriteChunk currentChunk;

    internal AsyncBufferedStream(Stream innerStream)
    {
        this.innerStream = innerStream;
        this.availableChunks = new Queue<WriteChunk>();
    }

    // this class only supports writing
    #region unsupported methods and properties
    public override bool CanRead
    {
        get
        {
            return false;
        }
    }

    public override bool CanSeek
    {
        get
        {
            return false;
        }
    }

    public override bool CanWrite
    {
        get
        {
            return true;
        }
    }

    public override long Length
    {
        get
        {
            throw new NotSupportedException();
        }
    }

    public override long Position
    {
        get
        {
            throw new NotSupportedException();
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    public override void Flush()
    {

    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }
    #endregion

    // this allocates a new entry in the availableChunks queue, to store the new chunk we are generating
    void GenerateChunk()
    {
        this.currentChunk = new WriteChunk();
        this.availableChunks.Enqueue(this.currentChunk);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (count <= 0)
            return;

        if (this.currentChunk == null)
            GenerateChunk();

        do
        {
            int written = this.currentChunk.CopyFrom(buffer, offset, count);
            if (written < count)
                GenerateChunk();

            count -= written;
            offset += written;
        }
        while (count > 0);
    }

    internal void ClearPending()
    {
        availableChunks.Clear();
        currentChunk = null;
    }

    // this pushes all of the buffered chunks to our base stream
    internal void FlushChunks()
    {
        Queue<WriteChunk> chunks = GetChunks();
        if (chunks == null)
            return;

        while (chunks.Count > 0)
        {
            WriteChunk chunk = chunks.Dequeue();
            chunk.WriteTo(this.innerStream);
        }
    }

    // this version pushes the chunks to stream as it is available, notice that we flush to the stream via the begin/end variant
    internal Task FlushChunksAsync()
    {
        return FlushAllChunks();
    }

    internal Task FlushAllChunks()
    {
        Queue<WriteChunk> chunks = GetChunks();
        if (chunks == null)
            return TaskHelpers.CompletedTask();

        return TaskHelpers.Iterate(Task.Factory, FlushChunksInOrder(chunks));
    }

    IEnumerable<Task> FlushChunksInOrder(Queue<WriteChunk> chunks)
    {
        while (chunks.Count > 0)
        {
            WriteChunk chunk = chunks.Dequeue();
            yield return chunk.WriteToAsync(this.innerStream);
        }
    }

    Queue<WriteChunk> GetChunks()
    {
        if (this.availableChunks.Count == 0)
            return null;

        this.currentChunk = null;
        Queue<WriteChunk> chunks = this.availableChunks;
        this.availableChunks = new Queue<WriteChunk>();
        return chunks;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && availableChunks.Count > 0)
        {
            throw new ParseException(ErrorMessages.ChunkDataPendingToBeWritten());
        }

        base.Dispose(disposing);
    }

    // this represents a single chunk of received data, with a fixed size buffer, and
    // provides methods to both write to the buffer, and later to flush the data to our output stream.
    // if we exceed the buffer size, then we simply leave what we have, and append a new buffer instance for future writes.
    private sealed class WriteChunk
    {
        readonly byte[] buffer;
        int count;
        public WriteChunk()
        {
            buffer = new byte[80896];
            count = 0;
        }

        public int CopyFrom(byte[] input, int offset, int length)
        {
            // we just copy what we can, and tell the outer buffer we didn't take it all relying on it to create a new chunk for the remainder
            int remaining = buffer.Length - count;
            int writtenLength = length > remaining ? remaining : length;

            if (writtenLength > 0)
            {
                Array.Copy(input, offset, buffer, count, writtenLength);
                count += writtenLength;
            }

            return writtenLength;
        }

        // this method writes data to the underlying stream,
        // 1.) blocking against the caller, or 
        // 2.) using an async stream begin/end pattern, which should not be a performance impact on the calling thread
        public void WriteTo(Stream stream)
        {
            stream.Write(buffer, 0, count);
        }

        public Task WriteToAsync(Stream stream)
        {
            var buffer = this.buffer;

            return Task.Factory.FromAsync((callback, state) => stream.BeginWrite(buffer, 0, this.count, callback, state),
                                          stream.EndWrite, /* autocomplete */null);
        }
    }
}
