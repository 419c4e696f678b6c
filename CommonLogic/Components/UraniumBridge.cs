using System;
using CommonLogic.Objects;

namespace CommonLogic.Components
{
    /// <summary>
    /// The copy mode's rules, from its command line numbers. Overwrite: "0" copies every file without looking at the
    /// cloud (special copy), "1" copies a file that is missing, newer or of another size in the cloud, "2" copies only
    /// missing files. VSS: "1" lets a locked file be read through a shadow copy, anything else skips it.
    /// </summary>
    public partial class UraniumBridge
    {
        public string command;
        public bool specialCopy;
        public bool useVss;
        public string overwriteMode = "1";
        /// <summary>Translation key of the error of a locked file that may not be shadow-copied.</summary>
        public string vssError = "vssDisabled";

        public UraniumBridge(string command)
        {
            this.command = command;
        }

        public void SetVssFromNumber(string number)
        {
            useVss = number == "1";
        }

        public void SetOverwriteFromNumber(string number)
        {
            overwriteMode = number;
            specialCopy = number == "0";
        }

        public bool ShouldWrite(FileDetails local, FileDetails remote)
        {
            if (specialCopy || remote == null)
                return true;
            if (overwriteMode == "2")
                return false;
            // the cloud keeps whole seconds
            DateTime localSeconds = local.lastModified.AddTicks(-(local.lastModified.Ticks % TimeSpan.TicksPerSecond));
            return local.fileSize != remote.fileSize || localSeconds > remote.lastModified;
        }

        public bool ShouldVSS(FileDetails local)
        {
            return useVss;
        }
    }
}
