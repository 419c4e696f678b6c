using System.Threading;

namespace CommonLogic.Components
{
    /// <summary>A counting semaphore whose number of slots (MaximumCount) can be changed while it is in use.</summary>
    public partial class AdjustableSemaphore
    {
        private readonly object sync = new object();
        private int available;
        private int maximumCount;

        public AdjustableSemaphore(int maximumCount)
        {
            this.maximumCount = maximumCount;
            available = maximumCount;
        }

        public int MaximumCount
        {
            get { lock (sync) { return maximumCount; } }
            set
            {
                lock (sync)
                {
                    available += value - maximumCount;
                    maximumCount = value;
                    Monitor.PulseAll(sync);
                }
            }
        }

        public void WaitOne()
        {
            lock (sync)
            {
                while (available <= 0)
                    Monitor.Wait(sync);
                available--;
            }
        }

        public void Release()
        {
            lock (sync)
            {
                if (available >= maximumCount)
                    throw new SemaphoreFullException();
                available++;
                Monitor.Pulse(sync);
            }
        }
    }
}
