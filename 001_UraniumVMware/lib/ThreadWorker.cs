using System.IO;
using System.Threading;

/// <summary>Watches for an abort request (a file named "abort" next to the program) and sets
/// AbortSettings.Enabled; ends when the request is seen or once Stop has been called (the
/// program runs one job, so a stop holds for the rest of the process).</summary>
public static class ThreadWorker
{
    private static volatile bool stopped;
    public static string AbortFile = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "abort");

    public static void Work()
    {
        while (!stopped)
        {
            if (File.Exists(AbortFile))
            {
                AbortSettings.Enabled = true;
                return;
            }
            Thread.Sleep(200);
        }
    }

    public static void Stop()
    {
        stopped = true;
    }
}
