using System;
using System.ComponentModel;
using System.IO;

namespace CommonLogic.Components
{
    /// <summary>A stream wrapper that reports how far it has been read or written, at most once every setMsToWait milliseconds.</summary>
    public partial class ProgressStream : Stream
    {
        private readonly Stream inner;
        private int msToWait;
        private DateTime lastReport = DateTime.MinValue;
        private long position;

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public ProgressStream(Stream inner)
        {
            this.inner = inner;
        }

        public void setMsToWait(int milliseconds)
        {
            msToWait = milliseconds;
        }

        private void Report()
        {
            if (ProgressChanged == null || (DateTime.Now - lastReport).TotalMilliseconds < msToWait)
                return;
            lastReport = DateTime.Now;
            int percent = 0;
            try
            {
                if (inner.CanSeek && inner.Length > 0)
                    percent = (int)(position * 100 / inner.Length);
            }
            catch (NotSupportedException)
            {
            }
            ProgressChanged(this, new ProgressChangedEventArgs(percent, position));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = inner.Read(buffer, offset, count);
            position += read;
            Report();
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            position += count;
            Report();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            position = inner.Seek(offset, origin);
            return position;
        }

        public override bool CanRead { get { return inner.CanRead; } }
        public override bool CanSeek { get { return inner.CanSeek; } }
        public override bool CanWrite { get { return inner.CanWrite; } }
        public override long Length { get { return inner.Length; } }
        public override long Position { get { return position; } set { Seek(value, SeekOrigin.Begin); } }
        public override void Flush() { inner.Flush(); }
        public override void SetLength(long value) { inner.SetLength(value); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
