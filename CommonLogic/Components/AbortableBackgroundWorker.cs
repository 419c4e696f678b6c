using System.ComponentModel;
using System.Threading;

namespace CommonLogic.Components
{
    /// <summary>A BackgroundWorker whose running work can be stopped at once (Abort), not only asked to cancel.</summary>
    public partial class AbortableBackgroundWorker : BackgroundWorker
    {
        private Thread workerThread;

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            workerThread = Thread.CurrentThread;
            try
            {
                base.OnDoWork(e);
            }
            catch (ThreadAbortException)
            {
                e.Cancel = true;
                Thread.ResetAbort();
            }
            finally
            {
                workerThread = null;
            }
        }

        public void Abort()
        {
            Thread thread = workerThread;
            if (thread != null)
                thread.Abort();
        }
    }
}
