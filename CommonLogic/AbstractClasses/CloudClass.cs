using System.Collections.Generic;
using CommonLogic.Objects;

namespace CommonLogic.AbstractClasses
{
    /// <summary>
    /// A cloud storage provider as the explorer and the copy mode use it. Remote paths are "container/folder/file";
    /// folders are the "/"-separated prefixes of the files.
    /// </summary>
    public abstract partial class CloudClass
    {
        /// <summary>Error of the last element handled by the copy mode (empty when none).</summary>
        public string consoleError = string.Empty;
        /// <summary>Bytes of the current transfer done so far.</summary>
        public long currentFileByteDone;

        protected string username = string.Empty;
        protected string password = string.Empty;

        public abstract string getCloudServiceName();

        public virtual void setLoginParameters(string user, string password)
        {
            this.username = user;
            this.password = password;
        }

        public bool checkLoginData(string engine, string user, string password)
        {
            return engine == getCloudServiceName().ToLower() && user == this.username && password == this.password;
        }

        public string getAccount()
        {
            return username;
        }

        public string getRemotePath(string currentPath)
        {
            return "/" + getAccount() + "/" + currentPath;
        }

        public string generateLocalPath(string remotePath, string localFolder, string fileName)
        {
            return System.IO.Path.Combine(localFolder, fileName);
        }

        /// <summary>Remote path of a local file found under the scanned folder: the container, the scanned folder's name and the path below it.</summary>
        public string generateRemotePath(string container, string localFile, string scanRoot)
        {
            string parent = System.IO.Path.GetDirectoryName(scanRoot.TrimEnd('\\', '/'));
            string relative = parent == null ? localFile : localFile.Substring(parent.Length);
            return container + "/" + relative.Replace('\\', '/').TrimStart('/');
        }

        public abstract void connect();
        public abstract List<string> getContainers();
        public abstract bool containerExists(string container);
        public abstract bool addContainer(string container);
        public abstract bool deleteContainer(string container);
        public abstract bool addFolder(string path);
        public abstract bool delete(string path, bool isFolder);
        public abstract List<FileDetails> getFileList(string path, bool recursive, bool loadFlag);
        public abstract FileDetails getFileInfo(string remotePath);
        public abstract bool fileExists(string remotePath);
        public abstract void Upload(transferDetails transfer);
        public abstract void Download(transferDetails transfer);
    }
}
