using System;
using System.Collections.Generic;
using System.IO;
using CommonLogic.Components;
using Xunit;

namespace Uranium.Tests.App
{
    // The source walker of the copy mode (StartupApplication.copy): every file once, missing elements
    // listed apart, and one report per element (the start skips the first).
    public class CopySourceTests
    {
        [Fact]
        public void CleanerGivesEveryFileOfTheSourceListAndReportsEachElement()
        {
            string dir = Path.Combine(Path.GetTempPath(), "u003c_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(dir, "a", "sub"));
                File.WriteAllText(Path.Combine(dir, "a", "1.txt"), "1");
                File.WriteAllText(Path.Combine(dir, "a", "sub", "2.txt"), "2");
                File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
                string missing = Path.Combine(dir, "missing");

                cleaner call = new cleaner(Path.Combine(dir, "a") + "|" + missing + "|" + Path.Combine(dir, "b.txt"));
                List<string> reports = new List<string>();
                call.NextElement += e => reports.Add(e.currentElement + ";" + e.lastFile);

                List<string> files = new List<string>();
                string current = call.threadlessGetNext();
                while (current != "..::ENDLIST::..")
                {
                    Assert.Equal(0, current.IndexOf(call.currentScanningElement));
                    files.Add(current);
                    current = call.threadlessGetNext();
                }

                Assert.Equal(new[] { Path.Combine(dir, "a", "1.txt"), Path.Combine(dir, "a", "sub", "2.txt"), Path.Combine(dir, "b.txt") }, files.ToArray());
                Assert.Single(call.elementErrors);
                Assert.Equal(missing, call.elementErrors[0].first);
                Assert.Equal(new[] { ";", Path.Combine(dir, "a") + ";" + Path.Combine(dir, "a", "sub", "2.txt"), Path.Combine(dir, "b.txt") + ";" + Path.Combine(dir, "b.txt") }, reports.ToArray());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
