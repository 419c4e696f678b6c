namespace CommonLogic.Objects
{
    /// <summary>The transfer's progress in percent, which the explorer's progress bar (HyperVRestore.SmoothProgressBar) animates to.</summary>
    public partial class transferDetails
    {
        public long progress;
    }
}
