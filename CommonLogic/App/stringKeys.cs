namespace CommonLogic.Const
{
    /// <summary>Short fixed strings the windows put between texts.</summary>
    public static partial class stringKeys
    {
        public const string CHAR_BACKSLASH = "\\";
        public const string STRING_SPACE = " ";
        public const string STRING_TWO_POINTS = ": ";
    }
}
