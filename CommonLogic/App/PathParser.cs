using System;

namespace CommonLogic.Components
{
    /// <summary>Fills the placeholders of a backup destination path: %VM% (the machine being written),
    /// %DATE% / %TIME% (when the run started) and environment variables.</summary>
    public partial class PathParser
    {
        public string VM = null;
        private readonly DateTime started = DateTime.Now;

        public string GetCurrentTime(string format)
        {
            return started.ToString(format);
        }

        public string ParsePath(string path)
        {
            string result = Environment.ExpandEnvironmentVariables(path ?? string.Empty);
            if (VM != null)
                result = result.Replace("%VM%", VM);
            return result.Replace("%DATE%", started.ToString("yyyy-MM-dd")).Replace("%TIME%", started.ToString("HH-mm-ss"));
        }
    }
}
