namespace CommonLogic.Objects.ClassessUtils
{
    /// <summary>A pair of strings (a path and its replacement, an element and its error).</summary>
    public partial class DoubleString
    {
        public string first;
        public string second;

        public DoubleString(string first, string second)
        {
            this.first = first;
            this.second = second;
        }
    }
}
