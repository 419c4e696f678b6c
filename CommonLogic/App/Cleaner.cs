using System;
using System.Collections.Generic;
using System.IO;
using CommonLogic.Objects.ClassessUtils;

namespace CommonLogic.Components
{
    /// <summary>What the source walker reports when it leaves a source element: the element, the last
    /// file it gave out of it and the last error met while walking it.</summary>
    public partial class reportNextElement
    {
        public string currentElement = string.Empty;
        public string lastFile = string.Empty;
        public string lastError = string.Empty;
    }

    /// <summary>Walks the source list of the copy mode (a file with one element a line, or the elements
    /// separated by '|'): elements that don't exist go to elementErrors; threadlessGetNext gives every file
    /// of the others in turn, then "..::ENDLIST::..". Each time it starts an element and at the end it raises
    /// NextElement with the report of the element before.</summary>
    public partial class cleaner
    {
        public const string EndOfList = "..::ENDLIST::..";
        public delegate void NextElementEventHandler(reportNextElement element);
        public event NextElementEventHandler NextElement;

        public List<DoubleString> elementErrors = new List<DoubleString>();
        public string currentScanningElement = string.Empty;

        private readonly Queue<string> elements = new Queue<string>();
        private readonly Stack<string> pendingDirectories = new Stack<string>();
        private readonly Queue<string> pendingFiles = new Queue<string>();
        private reportNextElement report = new reportNextElement();
        private bool ended = false;

        public cleaner(string source)
        {
            string[] list = File.Exists(source) ? File.ReadAllLines(source) : (source ?? string.Empty).Split('|');
            foreach (string raw in list)
            {
                string element = raw.Trim();
                if (element.Length == 0)
                    continue;
                if (File.Exists(element) || Directory.Exists(element))
                    elements.Enqueue(element);
                else
                    elementErrors.Add(new DoubleString(element, "not found"));
            }
        }

        public string threadlessGetNext()
        {
            while (true)
            {
                if (pendingFiles.Count > 0)
                {
                    report.lastFile = pendingFiles.Dequeue();
                    return report.lastFile;
                }
                if (pendingDirectories.Count > 0)
                {
                    string dir = pendingDirectories.Pop();
                    try
                    {
                        foreach (string f in Directory.GetFiles(dir))
                            pendingFiles.Enqueue(f);
                        string[] subs = Directory.GetDirectories(dir);
                        for (int i = subs.Length - 1; i >= 0; i--)
                            pendingDirectories.Push(subs[i]);
                    }
                    catch (Exception ex)
                    {
                        report.lastError = ex.Message;
                        Logger.error("cleaner " + dir + ": " + ex.Message);
                    }
                    continue;
                }
                if (elements.Count == 0)
                {
                    if (!ended)
                        raiseNextElement();
                    ended = true;
                    return EndOfList;
                }
                raiseNextElement();
                string element = elements.Dequeue();
                currentScanningElement = element;
                report = new reportNextElement { currentElement = element };
                if (Directory.Exists(element))
                    pendingDirectories.Push(element);
                else
                    pendingFiles.Enqueue(element);
            }
        }

        private void raiseNextElement()
        {
            NextElementEventHandler handler = NextElement;
            if (handler != null)
                handler(report);
        }
    }
}
