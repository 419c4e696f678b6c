namespace CommonLogic.Const
{
    /// <summary>Kind of a message of the log and of the backup service's NotifyEvent callback.</summary>
    public enum ServiceEvent
    {
        Unknown = 0,
        System,
        Error,
        Event,
        General,
        Information,
        None,
        VirtualMachineResult,
        VirtualMachineChange,
        FilenameChanged,
        ActualFile,
        ActualFileSize,
        OpeningFile,
        FileCompleted,
        Progress,
        JobDone,
        JobError,
        JobProgress,
        // values the 003 windows and the logger use
        MessageBox, GUI, SENDING, ErrorInformed, FileFailed, GenerateToken, Paused, ResumeButtonPressed, Resumed,
        ServiceStopped, StatusInformed, StatusMessage, TransferProgress, WritingFile
    }
}
