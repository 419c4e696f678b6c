namespace CommonLogic.Const
{
    /// <summary>Kind of event a log line belongs to.</summary>
    public enum ServiceEvent
    {
        None = 0,
        Unknown = 1,
        Info = 2,
        aCOMMSG = 3,
        RestoreWarning = 4
    }
}
