using System;
using System.Text;

namespace CommonLogic.Objects
{
    /// <summary>Processor counts of a host; ToCypherString gives them as one encoded text.</summary>
    public partial class HostInfo
    {
        public CpuInfo cpu = new CpuInfo();

        public partial class CpuInfo
        {
            public int cpuCount;
            public int coreCount;
            public int threadCount;
        }

        public string ToCypherString()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(cpu.cpuCount + "|" + cpu.coreCount + "|" + cpu.threadCount));
        }
    }
}
