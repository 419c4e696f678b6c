/*
 * Moves files between the local disk and HTTP endpoints using credentials from AppConfig contexts.
 * It handles resumable GET downloads into a file, a download compressed into a one-entry ZIP and
 * checked by CRC, PUT uploads from a file, a stream or ZIP entries, a host-to-host copy that pipes
 * a GET body into a PUT, and a HEAD probe. Each transfer loop reads at most 16384 bytes at a time,
 * or a size picked by a DynamicBuffer in DownloadWithBuffer, and adds the count to a running
 * total. Most loops print progress when a 2-second timer has set the shared downloadingChecker
 * flag, and every loop throws ConfigurationFailureException once AbortSettings.Enabled is set.
 * Resuming downloads trim an existing file to a multiple of 16384 bytes and request the rest with
 * an open-ended Range header, demanding a 206 reply; most methods end by comparing the byte total
 * with the expected length and throwing on mismatch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Ionic.Crc;
using Ionic.Zip;
using Ionic.Zlib;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

/// <summary>
/// Holds the adaptive buffer used by DownloadWithBuffer and the progress flag shared by the
/// transfer methods; an instance keeps no other state between calls.
/// </summary>
public sealed class ResumableDownloader
{
    /// <summary>
    /// Supplies the read size for DownloadWithBuffer from the sizes registered in the constructor;
    /// no other method uses it.
    /// </summary>
    private CommonLogic.Components.DynamicBuffer buffer;

    public ResumableDownloader()
    {
        this.buffer = new CommonLogic.Components.DynamicBuffer();
        // The four registered sizes run from 16384 to 131072 bytes, doubling each step;
        // DownloadWithBuffer sizes its read array and file buffer from the largest registered
        // size.
        this.buffer.AddBufferSize(16384L);
        this.buffer.AddBufferSize(32768L);
        this.buffer.AddBufferSize(65536L);
        this.buffer.AddBufferSize(131072L);
    }

    /// <summary>
    /// Looked up once for the type: the non-public WebHeaderCollection.AddWithoutValidate, which
    /// skips the restricted-header check that makes Headers.Add reject "Range" on an
    /// HttpWebRequest.
    /// </summary>
    private static MethodInfo RangeDownloadHeaders = typeof(WebHeaderCollection).GetMethod(new StringBuilder().Append("AddWithoutValidate").ToString(), BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Adds an open-ended byte range header, asking the server for everything from rangeStart to
    /// the end; both arguments are checked before the header is built.
    /// </summary>
    public static void SetRangeHeader(HttpWebRequest inputHttpWebRequest, long rangeStart)
    {
        if (inputHttpWebRequest == null)
        {
            throw new ArgumentNullException(new StringBuilder().Append("inputHttpWebRequest").ToString());
        }
        if (rangeStart < 0L)
        {
            throw new ArgumentOutOfRangeException(new StringBuilder().Append("rangeStart").ToString(), new StringBuilder().Append("rangeStart").ToString());
        }
        string key = new StringBuilder().Append("Range").ToString();
        // For rangeStart 49152 the value is "bytes=49152-", with no end offset.
        string value = new StringBuilder().Append("bytes=").Append(Conversions.ToString(rangeStart)).Append("-").ToString();
        // Invoked on the request's own header collection, so the header goes out with the next
        // GetResponse.
        RangeDownloadHeaders.Invoke(inputHttpWebRequest.Headers, new []{ key, value });
    }

    /// <summary>
    /// Set by the 2-second timer callback and cleared by a transfer loop after it prints progress,
    /// which limits output to about one line per tick; all transfers on one instance share this
    /// flag.
    /// </summary>
    private bool downloadingChecker;
    /// <summary>
    /// Timer callback, run on a thread-pool thread every 2000 ms while a transfer's timer is alive.
    /// </summary>
    private void downloadingChecker_Tick(object sender)
    {
        this.downloadingChecker = true;
    }

    /// <summary>
    /// Forwards to DownloadWithBuffer unchanged, including the ref context, so a null context comes
    /// back replaced.
    /// </summary>
    public bool DownloadWithBuffers(string URL, string saveFilePath, ref ServiceContext ESXiConnectInfo)
    {
        return this.DownloadWithBuffer(URL, saveFilePath, ref ESXiConnectInfo);
    }

    /// <summary>
    /// Downloads URL to saveFilePath with ServiceContext credentials, continuing a partial file if
    /// one exists; returns true when the byte total matches and throws otherwise.
    /// </summary>
    public bool DownloadWithResume(string URL, string saveFilePath)
    {
        long existingLength = 0L;
        long totalLength = 0L;
        HttpWebRequest HttpWebReq;
        HttpWebResponse HttpWebResp;

        if (File.Exists(saveFilePath))
        {
            FileInfo tempPath = new FileInfo(saveFilePath);
            FileStream tempFileStream = tempPath.Open(FileMode.Open);

            // Trims a partial file to whole 16384-byte blocks before resuming: 50000 bytes leaves
            // 50000 % 16384 = 848 to strip, so the file is cut to 49152 and the request starts at
            // byte 49152.
            long stripLengthRound = tempFileStream.Length % 16384;
            tempFileStream.SetLength(tempFileStream.Length - stripLengthRound);
            tempFileStream.Close();
            existingLength = tempPath.Length;
        }

        HttpWebReq = (HttpWebRequest)WebRequest.Create(URL);
        HttpWebReq.Credentials = new NetworkCredential(AppConfig.ServiceContext.Connection.Username, AppConfig.ServiceContext.Connection.Password);
        HttpWebReq.Proxy = null;
        HttpWebReq.KeepAlive = false;
        HttpWebReq.Method = new StringBuilder().Append("GET").ToString();

        // A missing or zero-length file gets a plain GET with no Range header, and the file is
        // created fresh.
        if (existingLength > 0)
        {
            SetRangeHeader(HttpWebReq, existingLength);
        }

        // GetResponse throws WebException for error statuses, for example a 416 when the requested
        // range starts at or past the end of the remote file.
        HttpWebResp = (HttpWebResponse)(HttpWebReq.GetResponse());

        using (HttpWebResp)
        {
            // When resuming, only a 206 reply is accepted; a 200 would carry the whole body, and
            // appending it would duplicate the bytes already on disk.
            if (existingLength > 0 & HttpWebResp.StatusCode != HttpStatusCode.PartialContent)
                throw new Exception(new StringBuilder().Append("Server did not accept byte serving").ToString());

            // On a 206 the content length counts only the remaining bytes, so the bytes already on
            // disk are added back: 49152 on disk plus 100000 sent gives 149152 expected.
            totalLength = (HttpWebResp.ContentLength + existingLength);

            using (Stream streamResponse = HttpWebResp.GetResponseStream())
            {
                // A read that waits more than 10 seconds for data fails instead of hanging.
                streamResponse.ReadTimeout = 10000;

                // One byte larger than needed; reads never ask for more than 16384 bytes.
                byte[] streamFileBuffer = new byte[16384 + 1];
                int bytesSize = 0;
                // Append keeps the trimmed partial file; Create starts a new one and discards
                // anything already there.
                FileMode tempFileMode = ((FileMode)(Conversions.ToInteger(Interaction.IIf(existingLength > 0, FileMode.Append, FileMode.Create))));

                ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);

                // FileShare.Read lets other readers open the file while it is being written.
                using (FileStream streamLocal = new FileStream(saveFilePath, tempFileMode, FileAccess.Write, FileShare.Read))
                {
                    using (var downloadingChecker_Timer = new Timer(downloadingChecker_Tick, null, 2000, 2000))
                    {
                        // The loop ends when Read returns 0 or the running total reaches the
                        // expected length, whichever comes first.
                        do
                        {
                            // Read may return fewer than 16384 bytes; only the returned count is
                            // written and added to the total.
                            bytesSize = streamResponse.Read(streamFileBuffer, 0, 16384);
                            streamLocal.Write(streamFileBuffer, 0, bytesSize);

                            existingLength = (existingLength + bytesSize);

                            if (this.downloadingChecker)
                            {
                                ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);
                                this.downloadingChecker = false;
                            }

                            // An abort leaves the bytes already written on disk, because the using
                            // blocks close the file, so a later call can resume from them.
                            if (AbortSettings.Enabled)
                                throw new ConfigurationFailureException();

                        } while (!((bytesSize <= 0) | (existingLength >= totalLength)));
                    }
                }

                // Final progress line, printed after the timer is gone so the last count always
                // appears.
                ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);
            }
        }

        // A stream that ended early leaves existingLength below totalLength and reaches the throw.
        if (existingLength == totalLength)
        {
            return true;
        } else {
            throw new Exception(new StringBuilder().Append("Downloaded file size is ").Append(existingLength).Append(" and expected file size is ").Append(totalLength).ToString());
        }
    }

    /// <summary>
    /// Uses the same resume steps as DownloadWithResume, but reads with a size taken from the
    /// DynamicBuffer on each pass, sets the Range header with HttpWebRequest.AddRange, and takes
    /// credentials from the given context.
    /// </summary>
    public bool DownloadWithBuffer(string URL, string saveFilePath, ref ServiceContext ESXiConnectInfo)
    {
        // Because the parameter is ref, a null context is replaced for the caller too, not only
        // inside this method.
        if (ESXiConnectInfo == null)
            ESXiConnectInfo = AppConfig.ServiceContext;

        long existingLength = 0L;
        long totalLength = 0L;
        HttpWebRequest HttpWebReq;
        HttpWebResponse HttpWebResp;

        bool ReturnBool = false;

        if (File.Exists(saveFilePath))
        {
            FileInfo tempPath = new FileInfo(saveFilePath);
            FileStream tempFileStream = tempPath.Open(FileMode.Open);

            long stripLengthRound = tempFileStream.Length % 16384;
            tempFileStream.SetLength(tempFileStream.Length - stripLengthRound);
            tempFileStream.Close();
            existingLength = tempPath.Length;
        }

        HttpWebReq = (HttpWebRequest)WebRequest.Create(URL);
        HttpWebReq.Credentials = new NetworkCredential(ESXiConnectInfo.Connection.Username, ESXiConnectInfo.Connection.Password);
        HttpWebReq.Proxy = null;
        HttpWebReq.KeepAlive = false;
        HttpWebReq.Method = new StringBuilder().Append("GET").ToString();

        if (existingLength > 0)
        {
            // AddRange with a single value produces the same open-ended "bytes=N-" header as
            // SetRangeHeader.
            HttpWebReq.AddRange(existingLength);
        }

        HttpWebResp = (HttpWebResponse)(HttpWebReq.GetResponse());

        using (HttpWebResp)
        {
            if (existingLength > 0 & HttpWebResp.StatusCode != HttpStatusCode.PartialContent)
                throw new Exception(new StringBuilder().Append("Server did not accept byte serving").ToString());

            totalLength = (HttpWebResp.ContentLength + existingLength);

            using (Stream streamResponse = HttpWebResp.GetResponseStream())
            {
                streamResponse.ReadTimeout = 10000;

                // Sized from the largest registered size plus one, so a read of whichever size is
                // chosen fits; the checked conversion throws OverflowException if that value does
                // not fit an int.
                byte[] streamFileBuffer = new byte[checked((int)this.buffer.GetMaxBufferSize() + 1)];
                int bytesSize = 0;
                FileMode tempFileMode = ((FileMode)(Conversions.ToInteger(Interaction.IIf(existingLength > 0, FileMode.Append, FileMode.Create))));

                ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);

                int streamLocalBuffer;
                // The FileStream buffer size must be an int, so a maximum above int.MaxValue falls
                // back to 524288; otherwise the largest registered size is used directly as the
                // file buffer.
                if (this.buffer.GetMaxBufferSize() > 2147483647)
                {
                    streamLocalBuffer = 524288;
                }
                else
                {
                    streamLocalBuffer = Convert.ToInt32(this.buffer.GetMaxBufferSize());
                }

                // The final false opens the file for synchronous I/O.
                using (FileStream streamLocal = new FileStream(saveFilePath, tempFileMode, FileAccess.Write, FileShare.Read, streamLocalBuffer, false))
                {
                    using (var downloadingChecker_Timer = new Timer(downloadingChecker_Tick, null, 2000, 2000))
                    {
                        do
                        {
                            // Each pass brackets one read and write with StartSampling and
                            // AddSample, passing the bytes read, and reads publicChoosenBuffer
                            // again, so the read size can change from pass to pass.
                            this.buffer.StartSampling();
                            bytesSize = streamResponse.Read(streamFileBuffer, 0, checked((int)this.buffer.publicChoosenBuffer));
                            streamLocal.Write(streamFileBuffer, 0, bytesSize);
                            this.buffer.AddSample(bytesSize);

                            existingLength = (existingLength + bytesSize);

                            if (this.downloadingChecker)
                            {
                                ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);
                                this.downloadingChecker = false;
                            }

                            if (AbortSettings.Enabled)
                                throw new ConfigurationFailureException();

                        } while (!((bytesSize <= 0) | (existingLength >= totalLength)));
                        // Sampling is paused only after a normal loop exit; an exception skips
                        // this call.
                        this.buffer.PauseSampling();
                    }
                }

                ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);
            }
        }

        if (existingLength == totalLength)
        {
            ReturnBool = true;
        } else {
            throw new Exception(new StringBuilder().Append("Downloaded file size is ").Append(existingLength).Append(" and expected file size is ").Append(totalLength).ToString());
        }

        return ReturnBool;
    }

    /// <summary>
    /// Uses the same resume steps as DownloadWithResume, but disk writes run on a separate task fed
    /// through a BlockingCollection, so the network read loop does not wait on the file.
    /// </summary>
    public bool DownloadWithQueuedWriter(string URL, string saveFilePath)
    {
        long existingLength = 0L;
        long totalLength = 0L;
        HttpWebRequest HttpWebReq;
        HttpWebResponse HttpWebResp;

        bool ReturnBool = false;

        if (File.Exists(saveFilePath))
        {
            FileInfo tempPath = new FileInfo(saveFilePath);
            FileStream tempFileStream = tempPath.Open(FileMode.Open);

            long stripLengthRound = tempFileStream.Length % 16384;
            tempFileStream.SetLength(tempFileStream.Length - stripLengthRound);
            tempFileStream.Close();
            existingLength = tempPath.Length;
        }

        HttpWebReq = (HttpWebRequest)WebRequest.Create(URL);
        HttpWebReq.Credentials = new NetworkCredential(AppConfig.ServiceContext.Connection.Username, AppConfig.ServiceContext.Connection.Password);
        HttpWebReq.Proxy = null;
        HttpWebReq.KeepAlive = false;
        HttpWebReq.Method = new StringBuilder().Append("GET").ToString();

        if (existingLength > 0)
        {
            HttpWebReq.AddRange(existingLength);
        }

        HttpWebResp = (HttpWebResponse)(HttpWebReq.GetResponse());

        using (HttpWebResp)
        {
            if (existingLength > 0 & HttpWebResp.StatusCode != HttpStatusCode.PartialContent)
                throw new Exception(new StringBuilder().Append("Server did not accept byte serving").ToString());

            totalLength = (HttpWebResp.ContentLength + existingLength);

            using (Stream streamResponse = HttpWebResp.GetResponseStream())
            {
                streamResponse.ReadTimeout = 10000;

                byte[] streamFileBuffer = new byte[16384 + 1];
                int bytesSize = 0;
                FileMode tempFileMode = ((FileMode)(Conversions.ToInteger(Interaction.IIf(existingLength > 0, FileMode.Append, FileMode.Create))));

                ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);

                // The output stream sits in a FileWriterState so the writer task reaches it
                // through Owner, and the outer finally can dispose it after the writer is done.
                FileWriterState streamLocalWithBuffer = new FileWriterState();
                streamLocalWithBuffer.Output = new FileStream(saveFilePath, tempFileMode, FileAccess.Write, FileShare.Read);

                try
                {
                    using (var downloadingChecker_Timer = new Timer(downloadingChecker_Tick, null, 2000, 2000))
                    {
                        FileWriterState.QueueWriter TempWriteClass = new FileWriterState.QueueWriter();
                        // No capacity is set, so Add never blocks and queued chunks stay in memory
                        // until they are written.
                        TempWriteClass.Chunks = new BlockingCollection<byte[]>();
                        TempWriteClass.Owner = streamLocalWithBuffer;
                        Task writerTask = null;

                        try
                        {
                            // The writer starts before the first read, so chunks are consumed as
                            // soon as they are queued.
                            writerTask = Task.Factory.StartNew(TempWriteClass.WriteChunks);

                            do
                            {
                                bytesSize = streamResponse.Read(streamFileBuffer, 0, 16384);
                                // The read array is reused on the next pass, so each read is
                                // copied into its own array of exactly bytesSize bytes before
                                // queuing; a final read of 0 queues an empty array, which writes
                                // nothing.
                                byte[] chunk = new byte[bytesSize];
                                Buffer.BlockCopy(streamFileBuffer, 0, chunk, 0, bytesSize);
                                TempWriteClass.Chunks.Add(chunk);

                                existingLength = (existingLength + bytesSize);

                                if (this.downloadingChecker)
                                {
                                    ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);
                                    this.downloadingChecker = false;
                                }

                                if (AbortSettings.Enabled)
                                    throw new ConfigurationFailureException();

                            } while (!((bytesSize <= 0) | (existingLength >= totalLength)));
                        }
                        finally
                        {
                            // CompleteAdding ends the writer's consuming loop once the queue is
                            // drained, and Wait blocks until every queued chunk is on disk. A
                            // writer failure surfaces here as an AggregateException, which
                            // replaces any exception already leaving the try block.
                            TempWriteClass.Chunks.CompleteAdding();
                            if (writerTask != null)
                                writerTask.Wait();
                        }
                    }
                }
                finally
                {
                    // Disposed only after the writer task has finished, so no chunk is written to
                    // a closed stream.
                    if (streamLocalWithBuffer.Output != null)
                        streamLocalWithBuffer.Output.Dispose();
                }

                ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);
            }
        }

        if (existingLength == totalLength)
        {
            ReturnBool = true;
        } else {
            throw new Exception(new StringBuilder().Append("Downloaded file size is ").Append(existingLength).Append(" and expected file size is ").Append(totalLength).ToString());
        }

        return ReturnBool;
    }

    /// <summary>
    /// Holds the output FileStream shared between the download loop that opens it and the
    /// QueueWriter that writes to it.
    /// </summary>
    internal sealed class FileWriterState
    {
        public FileStream Output;

        internal sealed class QueueWriter
        {
            public BlockingCollection<byte[]> Chunks;
            public FileWriterState Owner;

            /// <summary>
            /// Runs on the writer task, writing each queued chunk in arrival order, and returns
            /// once the collection is marked complete and empty.
            /// </summary>
            public void WriteChunks()
            {
                // On a write failure the collection is marked complete, so later Add calls from
                // the reader throw InvalidOperationException instead of queuing data nobody
                // writes; the exception is then rethrown to fault the task.
                try
                {
                    foreach (byte[] chunk in Chunks.GetConsumingEnumerable())
                    {
                        Owner.Output.Write(chunk, 0, chunk.Length);
                    }
                } catch (Exception) { Chunks.CompleteAdding(); throw; }
            }
        }
    }

    // Multi Download
    public bool DownloadInParallel(string URL, string saveFilePath)
    {
        // Sends a first GET only to read the content length and disposes the response unread;
        // smaller files go to DownloadWithResume, and larger ones are written part by part at
        // fixed offsets into a pre-sized file.
        long existingLength = 0L;
        long totalLength = 0L;
        HttpWebRequest HttpWebReq = (HttpWebRequest)WebRequest.Create(URL);
        HttpWebReq.Credentials = new NetworkCredential(AppConfig.ServiceContext.Connection.Username, AppConfig.ServiceContext.Connection.Password);
        HttpWebReq.Proxy = null;
        HttpWebReq.KeepAlive = false;
        HttpWebReq.Method = "GET";

        using (var HttpWebResp = (HttpWebResponse)(HttpWebReq.GetResponse()))
        {
            totalLength = HttpWebResp.ContentLength;
        }

        // less than 10MB
        if (totalLength < 10485760)
        {
            return DownloadWithResume(URL, saveFilePath);
        }

        // Not less than 10MB
        FileMode tempFileMode = FileMode.OpenOrCreate;

        // Prints a starting line at 0 bytes before any part begins.
        ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);

        // With one part the whole file is a single range starting at 0; the loop body computes
        // boundaries for any partCount.
        int partCount = 1;

        // MaxDegreeOfParallelism 1 runs parts one after another even if partCount is raised.
        var options = new ParallelOptions()
        {
            MaxDegreeOfParallelism = 1
        };

        // Guards existingLength, which the part loop increments and the progress task reads.
        Object TempChangingObject = new object();

        // Captured by the progress task; clearing it in the finally below stops that task after
        // its next 2-second wake.
        bool updateCompleted = true;

        // Progress here comes from a background task instead of the timer flag used elsewhere; the
        // task is never awaited.
        Task.Factory.StartNew(() =>
        {
            while (updateCompleted)
            {
                Thread.Sleep(2000);

                lock (TempChangingObject)
                {
                    ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);
                }
            }
        });

        try
        {
            Parallel.For(0, partCount, options, Position =>
            {
                // With totalLength 100 and partCount 4, partSize is 25, part 2 runs from 50 to 75,
                // and the last part ends at 100, so it also takes any remainder from an uneven
                // division.
                long partSize = totalLength / partCount;
                long partStart = partSize * Position;
                long partEnd = (Position == partCount - 1) ? totalLength : partStart + partSize;
                string ConsoleDebug = "Part " + Position + " Range of " + partStart + "- " + partEnd + " Size " + partSize;
                Console.WriteLine(ConsoleDebug);
                byte[] streamFileBuffer = new byte[16384 + 1];
                // Counts bytes received for this part only, and is used to stop a non-last part at
                // its size.
                long TempTotalLength = 0L;
                int bytesSize = 0;
                int readSize;

                HttpWebRequest partRequest = (HttpWebRequest)WebRequest.Create(URL);
                partRequest.Credentials = new NetworkCredential(AppConfig.ServiceContext.Connection.Username, AppConfig.ServiceContext.Connection.Password);
                partRequest.Proxy = null;
                partRequest.KeepAlive = false;
                partRequest.Method = "GET";
                // The range is open-ended, so the server would keep sending past partEnd; non-last
                // parts stop themselves through readSize below.
                partRequest.AddRange(partStart);

                using (var HttpWebResp = (HttpWebResponse)(partRequest.GetResponse()))
                {
                    using (Stream streamResponse = HttpWebResp.GetResponseStream())
                    {
                        streamResponse.ReadTimeout = 15000;

                        // OpenOrCreate keeps existing bytes, and FileShare.Write lets several part
                        // streams open the same file at once.
                        using (FileStream streamLocal = new FileStream(saveFilePath, tempFileMode, FileAccess.Write, FileShare.Write))
                        {
                            // Pre-sizing to totalLength lets each part write at its own offset;
                            // the new stream is at position 0, so seeking from Current lands
                            // exactly on partStart.
                            streamLocal.SetLength(totalLength);
                            streamLocal.Seek(partStart, SeekOrigin.Current);

                            do
                            {
                                // A non-last part reads 16384-byte blocks until fewer remain, then
                                // only the rest. With partSize 40000 the reads ask for 16384,
                                // 16384, 7232 and then 0, and that zero-length Read returns 0,
                                // ending the loop. The last part reads until the server ends the
                                // stream.
                                if (Position != partCount - 1)
                                {
                                    if (TempTotalLength + 16384 < partSize)
                                        readSize = 16384;
                                    else
                                        readSize = (int)(partSize - TempTotalLength);
                                }
                                else
                                {
                                    readSize = 16384;
                                }

                                bytesSize = streamResponse.Read(streamFileBuffer, 0, readSize);
                                streamLocal.Write(streamFileBuffer, 0, bytesSize);

                                lock (TempChangingObject)
                                {
                                    existingLength = (existingLength + bytesSize);
                                }

                                TempTotalLength = TempTotalLength + bytesSize;

                                if (AbortSettings.Enabled)
                                    throw new ConfigurationFailureException();

                            } while (!(bytesSize <= 0));
                        }
                    }
                }
            });
        }
        finally
        {
            // Runs whether the parts succeed or throw; Parallel.For wraps part failures in an
            // AggregateException.
            updateCompleted = false;
        }

        ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalLength);

        // The sum of all parts must equal the content length from the first response.
        if (existingLength == totalLength)
        {
            return true;
        }

        throw new Exception("Downloaded file size is " + existingLength + " and expected file size is " + totalLength);
    }

    // ZIP Download
    public void DownloadAndVerifyZip(string URL, string saveFilePath)
    {
        // Compresses the download on the fly into a ZIP archive at saveFilePath. The archive holds
        // one entry named after the file without its extension, and is reopened afterwards to
        // check its stored CRC against one computed while writing.
        Timer downloadingChecker_Timer = new Timer(downloadingChecker_Tick, null, 2000, 2000);
        long existingLength = 0L;
        var crcValue = 0;

        string tempSTR = System.IO.Path.GetFileNameWithoutExtension(saveFilePath);
        Int32 bytesSize = 0;
        FileStream fs = null;

        // Create truncates any existing file, so this download never resumes.
        fs = System.IO.File.Create(saveFilePath, 16384);

        using (fs)
        {
            HttpWebRequest HttpWebReq;

            HttpWebReq = (HttpWebRequest)WebRequest.Create(URL);
            HttpWebReq.Credentials = new NetworkCredential(AppConfig.ServiceContext.Connection.Username, AppConfig.ServiceContext.Connection.Password);
            HttpWebReq.Proxy = new WebProxy();
            HttpWebReq.KeepAlive = false;
            HttpWebReq.Method = "GET";

            using (var HttpWebResp = (HttpWebResponse)(HttpWebReq.GetResponse()))
            {
                long totalFileSize = HttpWebResp.ContentLength;

                using (Stream chunkStream = HttpWebResp.GetResponseStream())
                {
                    byte[] streamFileBuffer = new byte[16384 + 1];
                    bytesSize = 0;

                    ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalFileSize);

                    using (ZipOutputStream zipoutStream = new ZipOutputStream(fs))
                    {
                        zipoutStream.CompressionLevel = CompressionLevel.BestSpeed;
                        // ZIP64 headers are written regardless of size, since the entry's length
                        // is not known when it is started.
                        zipoutStream.EnableZip64 = Zip64Option.Always;
                        // A value of -1 turns off DotNetZip's parallel deflate, so compression
                        // runs on this thread.
                        zipoutStream.ParallelDeflateThreshold = -1;

                        zipoutStream.PutNextEntry(tempSTR);

                        // Wraps the ZIP stream so the CRC-32 is computed over the uncompressed
                        // bytes as they pass through.
                        var crc32Input = new CrcCalculatorStream(zipoutStream);

                        // A content length of 0 or less skips the copy and leaves an empty entry;
                        // with -1 the size check below then throws.
                        if (totalFileSize > 0)
                        {
                            do
                            {
                                bytesSize = chunkStream.Read(streamFileBuffer, 0, 16384);
                                crc32Input.Write(streamFileBuffer, 0, bytesSize);
                                existingLength = (existingLength + bytesSize);

                                if (this.downloadingChecker)
                                {
                                    ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalFileSize);
                                    this.downloadingChecker = false;
                                }

                                if (AbortSettings.Enabled)
                                    throw new ConfigurationFailureException();

                            } while (!(bytesSize <= 0));
                        }

                        // Read before the ZIP stream closes; this is the value compared with the
                        // entry's stored CRC after reopening.
                        crcValue = crc32Input.Crc;
                    }

                    ConsoleFileLogger.WriteProgress(saveFilePath, existingLength, totalFileSize);

                    // Checked after the archive is closed, so the file exists on disk even when
                    // this throws.
                    if (existingLength != totalFileSize)
                        throw new Exception(new StringBuilder().Append("Downloaded file size is ").Append(existingLength).Append(" and expected file size is ").Append(totalFileSize).ToString());
                }
            }
        }

        downloadingChecker_Timer.Dispose();
        var zipfilename = saveFilePath;
        // ZipFile.Read reopens the finished archive from disk, and every entry's stored CRC must
        // equal the one computed during the download.
        foreach (ZipEntry e in ZipFile.Read(zipfilename))
        {
            if (e.Crc != crcValue)
                throw new Exception(new StringBuilder().Append("ZIP CRC Validation failed! Assert failed Unable to access backing stream").ToString());
        }
    }

    // File Upload
    public void UploadFile(string FilePath, string URL)
    {
        // Sends the local file as the body of one PUT, streamed in 16384-byte blocks with
        // ServiceContext credentials; the timer is disposed in the finally whatever happens.
        Timer downloadingChecker_Timer = new Timer(downloadingChecker_Tick, null, 2000, 2000);
        try
        {
            // Initial Variables
            long existingLength = 0;
            long tempFileSize;
            FileInfo tempFileInfo = new FileInfo(FilePath);
            tempFileSize = tempFileInfo.Length;

            using (Stream tempInputStream = File.OpenRead(FilePath))
            {
                // HTTP Request
                HttpWebRequest restRequest = (HttpWebRequest)WebRequest.Create(URL);
                restRequest.Credentials = new NetworkCredential(AppConfig.ServiceContext.Connection.Username, AppConfig.ServiceContext.Connection.Password);
                restRequest.Proxy = new WebProxy();
                restRequest.KeepAlive = false;
                restRequest.Method = "PUT";
                // A value of -1 means the request has no timeout.
                restRequest.Timeout = -1;
                // With write buffering off and ContentLength set, the body goes straight to the
                // connection instead of being held in memory, and exactly tempFileSize bytes must
                // be written.
                restRequest.AllowWriteStreamBuffering = false;
                restRequest.ContentLength = tempFileSize;
                restRequest.PreAuthenticate = true;

                using (Stream restRequestStream = restRequest.GetRequestStream())
                {
                    byte[] streamFileBuffer = new byte[16384 + 1];
                    int bytesSize = 0;

                    ConsoleFileLogger.WriteProgress(FilePath, existingLength, tempFileSize);
                    do
                    {
                        bytesSize = tempInputStream.Read(streamFileBuffer, 0, 16384);
                        restRequestStream.Write(streamFileBuffer, 0, bytesSize);

                        existingLength = (existingLength + bytesSize);

                        if (this.downloadingChecker)
                        {
                            ConsoleFileLogger.WriteProgress(FilePath, existingLength, tempFileSize);
                            this.downloadingChecker = false;
                        }

                        if (AbortSettings.Enabled)
                            throw new ConfigurationFailureException();

                    } while (!(bytesSize <= 0));

                    ConsoleFileLogger.WriteProgress(FilePath, existingLength, tempFileSize);

                    // A file that changes size while being read makes the total differ from the
                    // length taken at the start.
                    if (existingLength != tempFileSize)
                        throw new Exception(new StringBuilder().Append("Downloaded file size is ").Append(existingLength).Append(" and expected file size is ").Append(tempFileSize).ToString());
                }

                // The response is requested only after the request stream is closed; an error
                // status from the server surfaces here as a WebException.
                restRequest.GetResponse().Close();
            }
        }
        finally
        {
            downloadingChecker_Timer.Dispose();
        }
    }

    // Single Normal Upload
    public void UploadStream(Stream DataStream, string URL, string strUser, string strPassword, string selectionType)
    {
        // Works like UploadFile but takes any stream and explicit credentials; selectionType is
        // used as the progress label, and the value "NoUpdateSDK" turns progress output off.
        Timer downloadingChecker_Timer = new Timer(downloadingChecker_Tick, null, 2000, 2000);
        try
        {
            HttpWebRequest HttpWebReq;
            long existingLength = 0;
            long tempFileSize;
            // Length is taken as the byte count, so the stream must support seeking and be
            // positioned at its start, or the total check below fails.
            tempFileSize = DataStream.Length;

            // The using disposes the caller's stream when the upload ends, whether or not it
            // succeeds.
            using (Stream streamRead = DataStream)
            {
                HttpWebReq = (HttpWebRequest)WebRequest.Create(URL);
                HttpWebReq.Credentials = new NetworkCredential(strUser, strPassword);
                HttpWebReq.Proxy = new WebProxy();
                HttpWebReq.KeepAlive = false;
                HttpWebReq.Method = "PUT";
                HttpWebReq.Timeout = -1;
                HttpWebReq.AllowWriteStreamBuffering = false;
                HttpWebReq.ContentLength = tempFileSize;
                HttpWebReq.PreAuthenticate = true;

                using (Stream restRequestStream = HttpWebReq.GetRequestStream())
                {
                    byte[] streamFileBuffer = new byte[16384 + 1];
                    int bytesSize = 0;

                    // The comparison is ordinal and case-sensitive, and a null selectionType
                    // compares equal to an empty string, so progress is still printed for it.
                    if (Operators.CompareString(selectionType, "NoUpdateSDK", false) != 0)
                        ConsoleFileLogger.WriteProgress(selectionType, existingLength, tempFileSize);
                    do
                    {
                        bytesSize = streamRead.Read(streamFileBuffer, 0, 16384);
                        restRequestStream.Write(streamFileBuffer, 0, bytesSize);

                        existingLength = (existingLength + bytesSize);

                        if (Operators.CompareString(selectionType, "NoUpdateSDK", false) != 0)
                            if (this.downloadingChecker)
                            {
                                ConsoleFileLogger.WriteProgress(selectionType, existingLength, tempFileSize);
                                this.downloadingChecker = false;
                            }

                        if (AbortSettings.Enabled)
                            throw new ConfigurationFailureException();

                    } while (!(bytesSize <= 0));

                    if (Operators.CompareString(selectionType, "NoUpdateSDK", false) != 0)
                        ConsoleFileLogger.WriteProgress(selectionType, existingLength, tempFileSize);

                    if (existingLength != tempFileSize)
                        throw new Exception(new StringBuilder().Append("Downloaded file size is ").Append(existingLength).Append(" and expected file size is ").Append(tempFileSize).ToString());
                }

                // The server's reply is read after the body is closed; an error status surfaces as
                // a WebException.
                HttpWebReq.GetResponse().Close();
            }
        }
        finally
        {
            downloadingChecker_Timer.Dispose();
        }
    }

    // ZIP Upload
    public void UploadZipEntries(string FilePath, string URL)
    {
        // Sends the uncompressed contents of the ZIP entries at FilePath as a PUT body, checking
        // each entry's CRC and size after it is read.
        Timer downloadingChecker_Timer = new Timer(downloadingChecker_Tick, null, 2000, 2000);
        long entrySize = 0L;
        long existingLength = 0L;

        HttpWebRequest restRequest = (HttpWebRequest)WebRequest.Create(URL);
        restRequest.Credentials = new NetworkCredential(AppConfig.ServiceContext.Connection.Username, AppConfig.ServiceContext.Connection.Password);
        restRequest.Proxy = new WebProxy();
        restRequest.KeepAlive = false;
        restRequest.Method = "PUT";
        restRequest.Timeout = -1;
        restRequest.AllowWriteStreamBuffering = false;
        restRequest.PreAuthenticate = true;

        // The request's ContentLength is set for each entry to that entry's uncompressed size
        // before its request stream is opened.
        foreach (ZipEntry entry in ZipFile.Read(FilePath))
        {
            entrySize = entry.UncompressedSize;
            restRequest.ContentLength = entrySize;

            // OpenReader decompresses the entry and computes the CRC of what is read, which is
            // compared with the stored CRC below.
            using (CrcCalculatorStream entryReader = entry.OpenReader())
            {
                using (Stream restRequestStream = restRequest.GetRequestStream())
                {
                    byte[] streamFileBuffer = new byte[16384 + 1];
                    int bytesSize = 0;

                    ConsoleFileLogger.WriteProgress(FilePath, existingLength, entrySize);
                    do
                    {
                        bytesSize = entryReader.Read(streamFileBuffer, 0, 16384);
                        restRequestStream.Write(streamFileBuffer, 0, bytesSize);

                        existingLength = (existingLength + bytesSize);

                        if (this.downloadingChecker)
                        {
                            ConsoleFileLogger.WriteProgress(FilePath, existingLength, entrySize);
                            this.downloadingChecker = false;
                        }

                        if (AbortSettings.Enabled)
                        {
                            // Closing the request stream before its declared length is written can
                            // throw; that error is ignored so ConfigurationFailureException is
                            // what leaves the method.
                            try
                            {
                                restRequestStream.Dispose();
                            }
                            catch (Exception) { }
                            throw new ConfigurationFailureException();
                        }

                    } while (!(bytesSize <= 0));

                    ConsoleFileLogger.WriteProgress(FilePath, existingLength, entrySize);

                    if (entry.Crc != entryReader.Crc)
                        throw new Exception(new StringBuilder().Append("ZIP CRC Validation failed! Assert failed Unable to access backing stream").ToString());

                    // The byte count read from the entry must match its recorded uncompressed
                    // size.
                    if (entrySize != existingLength)
                        throw new Exception(new StringBuilder().Append("Downloaded file size is ").Append(existingLength).Append(" and expected file size is ").Append(entrySize).ToString());
                }
            }
        }

        restRequest.GetResponse().Close();
        downloadingChecker_Timer.Dispose();
    }

    // Host to host copy
    public bool MirrorFile(string URL, string uploadURL)
    {
        // Copies a file between hosts without touching disk: the GET body from URL, fetched with
        // ServiceContext credentials, is written straight into a PUT to uploadURL with
        // TargetContext credentials.
        long existingLength = 0L;
        long totalLength = 0L;
        string displayName = string.Empty;
        HttpWebRequest HttpWebReq;
        HttpWebRequest uploadRequest;
        HttpWebResponse HttpWebResp;
        int bytesSize = 0;

        bool ReturnBool = false;

        try
        {
            // The display name is the part of URL after the last occurrence of one StringTable
            // string, cut before the first occurrence of another and then unescaped; any failure,
            // such as the second string being absent, falls back to the whole URL.
            displayName = URL.Substring(URL.LastIndexOf(StringTable.ni(-651283197)) + 1);
            displayName = Strings.Left(displayName, Strings.InStr(displayName, StringTable.ni(-651287534), CompareMethod.Binary) - 1);
            displayName = UrlHelper.UnescapeValue(displayName);
        }
        catch (Exception)
        {
            displayName = URL;
        }

        HttpWebReq = (HttpWebRequest)WebRequest.Create(URL);
        HttpWebReq.Credentials = new NetworkCredential(AppConfig.ServiceContext.Connection.Username, AppConfig.ServiceContext.Connection.Password);
        HttpWebReq.Proxy = null;
        HttpWebReq.KeepAlive = false;
        HttpWebReq.Method = "GET";

        HttpWebResp = (HttpWebResponse)(HttpWebReq.GetResponse());

        using (HttpWebResp)
        {
            totalLength = HttpWebResp.ContentLength;

            uploadRequest = (HttpWebRequest)WebRequest.Create(uploadURL);
            uploadRequest.Credentials = new NetworkCredential(AppConfig.TargetContext.Connection.Username, AppConfig.TargetContext.Connection.Password);
            uploadRequest.Proxy = new WebProxy();
            uploadRequest.KeepAlive = false;
            uploadRequest.Method = "PUT";
            uploadRequest.Timeout = -1;
            uploadRequest.AllowWriteStreamBuffering = false;
            // The PUT declares the source's content length, so the copy must deliver exactly that
            // many bytes.
            uploadRequest.ContentLength = totalLength;
            uploadRequest.PreAuthenticate = true;

            using (Stream streamResponse = HttpWebResp.GetResponseStream())
            {
                streamResponse.ReadTimeout = 10000;

                byte[] streamFileBuffer = new byte[16384 + 1];
                bytesSize = 0;

                ConsoleFileLogger.WriteProgress(displayName, existingLength, totalLength);

                using (Stream uploadStream = uploadRequest.GetRequestStream())
                {
                    // The inner loop stops at end of stream or once totalLength bytes are copied;
                    // the outer loop runs it again, with a new timer, only if the last read still
                    // returned data, and that pass goes on until Read returns 0.
                    do
                    {
                        using (var downloadingChecker_Timer = new Timer(downloadingChecker_Tick, null, 2000, 2000))
                        {
                            do
                            {
                                bytesSize = streamResponse.Read(streamFileBuffer, 0, 16384);
                                uploadStream.Write(streamFileBuffer, 0, bytesSize);

                                existingLength = (existingLength + bytesSize);

                                if (this.downloadingChecker)
                                {
                                    ConsoleFileLogger.WriteProgress(displayName, existingLength, totalLength);
                                    this.downloadingChecker = false;
                                }

                                if (AbortSettings.Enabled)
                                    throw new ConfigurationFailureException();

                            } while (!((bytesSize <= 0) | (existingLength >= totalLength)));
                        }
                    } while (!(bytesSize <= 0));
                }

                ConsoleFileLogger.WriteProgress(displayName, existingLength, totalLength);
            }

            // The target's reply is read after the upload stream closes; an error status surfaces
            // as a WebException.
            uploadRequest.GetResponse().Close();
        }

        if (existingLength == totalLength)
        {
            ReturnBool = true;
        } else {
            throw new Exception(new StringBuilder().Append("Downloaded file size is ").Append(existingLength).Append(" and expected file size is ").Append(totalLength).ToString());
        }

        return ReturnBool;
    }

    /// <summary>
    /// Sends a HEAD request with the context's credentials and returns normally only if GetResponse
    /// succeeds, since an error status or a connection failure surfaces as a WebException. A null
    /// context is replaced with AppConfig.ServiceContext for the caller as well.
    /// </summary>
    public static void SendProbeRequest(string URL, ref ServiceContext ESXiConnectInfo)
    {
        if (ESXiConnectInfo == null)
            ESXiConnectInfo = AppConfig.ServiceContext;

        HttpWebRequest WebRequestInformation = (HttpWebRequest)WebRequest.Create(URL);
        WebRequestInformation.Proxy = new WebProxy();
        WebRequestInformation.Credentials = new NetworkCredential(ESXiConnectInfo.Connection.Username, ESXiConnectInfo.Connection.Password);
        WebRequestInformation.PreAuthenticate = true;
        WebRequestInformation.UserAgent = "Mozilla/4.0";
        WebRequestInformation.Method = "HEAD";
        WebRequestInformation.KeepAlive = false;
        WebRequestInformation.GetResponse().Close();
    }
}
