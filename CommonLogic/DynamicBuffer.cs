using System.Collections.Generic;
using System.Diagnostics;

namespace CommonLogic.Components
{
    /// <summary>Picks a read buffer size among the sizes added: after each sample of a full read it
    /// keeps the size that gave the best throughput so far.</summary>
    public partial class DynamicBuffer
    {
        private readonly List<long> sizes = new List<long>();
        private readonly Dictionary<long, double> speed = new Dictionary<long, double>();
        private readonly Stopwatch watch = new Stopwatch();
        private int next;
        public long publicChoosenBuffer;

        public void AddBufferSize(long size)
        {
            sizes.Add(size);
            if (publicChoosenBuffer == 0)
            {
                publicChoosenBuffer = size;
            }
        }

        public long GetMaxBufferSize()
        {
            long max = 0;
            foreach (long size in sizes)
            {
                if (size > max)
                {
                    max = size;
                }
            }
            return max;
        }

        public void StartSampling()
        {
            watch.Restart();
        }

        public void PauseSampling()
        {
            watch.Stop();
        }

        public void AddSample(long bytes)
        {
            watch.Stop();
            double seconds = watch.Elapsed.TotalSeconds;
            if (bytes <= 0 || seconds <= 0 || sizes.Count == 0)
            {
                return;
            }
            speed[publicChoosenBuffer] = bytes / seconds;
            // try each size once, then keep the fastest
            if (next < sizes.Count)
            {
                publicChoosenBuffer = sizes[next++];
                return;
            }
            double best = 0;
            foreach (KeyValuePair<long, double> pair in speed)
            {
                if (pair.Value > best)
                {
                    best = pair.Value;
                    publicChoosenBuffer = pair.Key;
                }
            }
        }
    }
}
