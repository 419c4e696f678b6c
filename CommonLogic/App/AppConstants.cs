namespace CommonLogic.Const
{
    /// <summary>Program name for the usage feedback and the version shown by the windows.</summary>
    public static partial class AppConstants
    {
        public const string FEEDBACK_NAME = "_uK";
        public static readonly string VERSION = typeof(AppConstants).Assembly.GetName().Version.ToString();
    }

    /// <summary>Screen/button names of the usage feedback.</summary>
    public static partial class FeedbackScreens
    {
        public const string BTN_RESTORE_DIFF = "_uRestoreDifferentHost";
        public const string BTN_RESTORE_SAME = "_uRestoreSameHost";
    }
}
