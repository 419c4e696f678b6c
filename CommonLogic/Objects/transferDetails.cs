using System;
using System.Threading;
using CommonLogic.AbstractClasses;

namespace CommonLogic.Objects
{
    /// <summary>One upload or download of the transfer queue.</summary>
    public partial class transferDetails
    {
        public enum currentStatus
        {
            Preparing, Running, Downloading, Uploading, Completed, Failed, Aborted,
            running = Running
        }

        public enum transferType
        {
            UPLOAD, DOWNLOAD,
            upload = UPLOAD
        }

        public FileDetails details;
        public string type;
        public CloudClass cloudIstance;
        public string fileName;
        public string remotePath;
        public string localPath;
        public string container;
        public string AbsolutePath;
        public currentStatus status;
        public string statusText;
        public string byteTotal;
        public DateTime timeStart;
        public long fileLenght;
        public long lastProgress;
        public transferType tranType;
        public bool pause;
        public bool aborted;
        public Semaphore pauseSemaphore = new Semaphore(0, 1);
    }
}
