namespace CommonLogic.Const
{
    /// <summary>Events the logger and the backup service report (values the program uses).</summary>
    public enum ServiceEvent
    {
        Unknown, Event, Information, MessageBox, Error, GUI, SENDING,
        ActualFile, ActualFileSize, ErrorInformed, FileCompleted, FileFailed, FilenameChanged,
        GenerateToken, JobDone, JobError, JobProgress, OpeningFile, Paused, ResumeButtonPressed, Resumed,
        ServiceStopped, StatusInformed, StatusMessage, TransferProgress, VirtualMachineChange,
        VirtualMachineResult, WritingFile
    }
}
