using System;
using System.Collections.Generic;
using System.IO;
using CommonLogic.Objects.ClassessUtils;

namespace CommonLogic.Components
{
    /// <summary>What the scan of one source (file or folder) of the copy left: its name, the last file given and the last error.</summary>
    public partial class reportNextElement
    {
        public string currentElement = string.Empty;
        public string lastFile = string.Empty;
        public string lastError = string.Empty;
    }

    /// <summary>
    /// Walks the sources of a copy ("|"-separated files and folders) and gives their files one by one; sources that
    /// don't exist are listed in elementErrors. NextElement is raised when a source starts (telling how the one before
    /// ended) and after the last one.
    /// </summary>
    public partial class cleaner
    {
        public const string EndOfList = "..::ENDLIST::..";

        public delegate void NextElementEventHandler(reportNextElement element);

        public event NextElementEventHandler NextElement;

        public List<DoubleString> elementErrors = new List<DoubleString>();
        /// <summary>The source being walked (the root remote paths are made from).</summary>
        public string currentScanningElement = string.Empty;

        private readonly Queue<string> sources = new Queue<string>();
        private IEnumerator<string> files;
        private reportNextElement report = new reportNextElement();

        public cleaner(string sourceList)
        {
            foreach (string source in sourceList.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (File.Exists(source) || Directory.Exists(source))
                    sources.Enqueue(source);
                else
                    elementErrors.Add(new DoubleString(source, "not found"));
            }
        }

        private void Raise()
        {
            if (NextElement != null)
                NextElement(report);
        }

        public string threadlessGetNext()
        {
            while (true)
            {
                if (files != null)
                {
                    try
                    {
                        if (files.MoveNext())
                        {
                            report.lastFile = files.Current;
                            return files.Current;
                        }
                    }
                    catch (Exception ex)
                    {
                        report.lastError = ex.Message;
                    }
                    files = null;
                }
                if (sources.Count == 0)
                {
                    Raise();
                    report = new reportNextElement();
                    return EndOfList;
                }
                Raise();
                currentScanningElement = sources.Dequeue();
                report = new reportNextElement { currentElement = currentScanningElement };
                files = File.Exists(currentScanningElement)
                    ? ((IEnumerable<string>)new[] { currentScanningElement }).GetEnumerator()
                    : Directory.EnumerateFiles(currentScanningElement, "*", SearchOption.AllDirectories).GetEnumerator();
            }
        }
    }
}
