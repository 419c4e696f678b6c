namespace CommonLogic.Const
{
    /// <summary>Kind of a message of the log and of the backup service's NotifyEvent callback.</summary>
    public enum ServiceEvent
    {
        Unknown = 0,
        System,
        Error,
        Event,
        Information,
        General,
        None,
        ActualFile,
        ActualFileSize,
        ErrorInformed,
        FileCompleted,
        FileFailed,
        FilenameChanged,
        GenerateToken,
        JobDone,
        JobError,
        JobProgress,
        MessageBox,
        OpeningFile,
        Paused,
        ResumeButtonPressed,
        Resumed,
        ServiceStopped,
        StatusInformed,
        StatusMessage,
        TransferProgress,
        VirtualMachineChange,
        VirtualMachineResult,
        WritingFile,
        // the error report window (App.Ui.CrashReportWindow) and the other versions
        GUI,
        AppInformation,
        SENDING,
        // 001's events
        Info,
        aCOMMSG,
        RestoreWarning
    }
}
