namespace Virtualization.ESXi
{
    /// <summary>One area of a disk: start offset and length in bytes.</summary>
    public partial class ChangedArea
    {
        public long start;
        public long length;

        public ChangedArea(long start, long length)
        {
            this.start = start;
            this.length = length;
        }
    }
}
