using System;
using System.Collections.Generic;
using System.IO;
using CommonLogic.AbstractClasses;
using CommonLogic.Objects;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace CommonLogic.Components
{
    /// <summary>
    /// Azure Blob storage provider. The user is the storage account, the password its key. The blob endpoint is the
    /// setting URANIUM_BLOB_ENDPOINT ("{0}" stands for the account), by default https://{0}.blob.core.windows.net.
    /// </summary>
    public partial class LocalCloudProvider : CloudClass
    {
        public const string DefaultBlobEndpoint = "https://{0}.blob.core.windows.net";
        private const int ChunkSize = 1 << 20;

        private readonly object owner;
        private CloudBlobClient client;

        public LocalCloudProvider()
        {
        }

        /// <param name="owner">The window the provider works for.</param>
        public LocalCloudProvider(object owner)
        {
            this.owner = owner;
        }

        public static string BlobEndpoint
        {
            get
            {
                string endpoint = Environment.GetEnvironmentVariable("URANIUM_BLOB_ENDPOINT");
                return string.IsNullOrEmpty(endpoint) ? DefaultBlobEndpoint : endpoint;
            }
        }

        public override string getCloudServiceName()
        {
            return "Azure";
        }

        /// <summary>Opens the account and checks the credentials with a first request.</summary>
        public override void connect()
        {
            StorageCredentials credentials = new StorageCredentials(username, password);
            CloudStorageAccount account = new CloudStorageAccount(credentials, new Uri(string.Format(BlobEndpoint, username)), null, null, null);
            client = account.CreateCloudBlobClient();
            client.ListContainersSegmented(null, ContainerListingDetails.None, 1, null, null, null);
        }

        private static void Split(string remotePath, out string container, out string blobName)
        {
            string path = remotePath.Replace('\\', '/').TrimStart('/');
            int slash = path.IndexOf('/');
            container = slash < 0 ? path : path.Substring(0, slash);
            blobName = slash < 0 ? string.Empty : path.Substring(slash + 1);
        }

        private CloudBlockBlob GetBlob(string remotePath)
        {
            string container, blobName;
            Split(remotePath, out container, out blobName);
            return client.GetContainerReference(container).GetBlockBlobReference(blobName);
        }

        public override List<string> getContainers()
        {
            List<string> result = new List<string>();
            BlobContinuationToken token = null;
            do
            {
                ContainerResultSegment segment = client.ListContainersSegmented(token);
                foreach (CloudBlobContainer container in segment.Results)
                    result.Add(container.Name);
                token = segment.ContinuationToken;
            }
            while (token != null);
            return result;
        }

        public override bool containerExists(string container)
        {
            return client.GetContainerReference(container).Exists();
        }

        public override bool addContainer(string container)
        {
            client.GetContainerReference(container).CreateIfNotExists();
            return true;
        }

        public override bool deleteContainer(string container)
        {
            return client.GetContainerReference(container).DeleteIfExists();
        }

        /// <summary>A folder exists through its files: an empty marker blob "folder/" keeps a new one.</summary>
        public override bool addFolder(string path)
        {
            GetBlob(path.TrimEnd('/') + "/").UploadFromByteArray(new byte[0], 0, 0);
            return true;
        }

        public override bool delete(string path, bool isFolder)
        {
            if (!isFolder)
                return GetBlob(path).DeleteIfExists();
            foreach (FileDetails file in getFileList(path.TrimEnd('/') + "/", true, false))
                GetBlob(file.fullPath).DeleteIfExists();
            GetBlob(path.TrimEnd('/') + "/").DeleteIfExists();
            return true;
        }

        public override List<FileDetails> getFileList(string path, bool recursive, bool loadFlag)
        {
            string container, prefix;
            Split(path, out container, out prefix);
            CloudBlobContainer blobContainer = client.GetContainerReference(container);
            List<FileDetails> result = new List<FileDetails>();
            BlobContinuationToken token = null;
            do
            {
                BlobResultSegment segment = blobContainer.ListBlobsSegmented(prefix, recursive, BlobListingDetails.None, null, token, null, null);
                foreach (IListBlobItem item in segment.Results)
                {
                    FileDetails details = new FileDetails();
                    details.loadFlag = loadFlag;
                    CloudBlockBlob blob = item as CloudBlockBlob;
                    if (blob != null)
                    {
                        if (blob.Name.EndsWith("/"))
                            continue;
                        FillDetails(details, container, blob);
                    }
                    else
                    {
                        CloudBlobDirectory directory = (CloudBlobDirectory)item;
                        details.fileName = directory.Prefix.TrimEnd('/').Substring(directory.Prefix.TrimEnd('/').LastIndexOf('/') + 1);
                        details.fullPath = container + "/" + directory.Prefix;
                    }
                    result.Add(details);
                }
                token = segment.ContinuationToken;
            }
            while (token != null);
            return result;
        }

        private static void FillDetails(FileDetails details, string container, CloudBlockBlob blob)
        {
            details.fileName = blob.Name.Substring(blob.Name.LastIndexOf('/') + 1);
            details.fullPath = container + "/" + blob.Name;
            details.fileSize = blob.Properties.Length;
            details.size = FileDetails.GetFriendlySize(blob.Properties.Length);
            if (blob.Properties.LastModified.HasValue)
                details.lastModified = blob.Properties.LastModified.Value.UtcDateTime;
        }

        public override FileDetails getFileInfo(string remotePath)
        {
            CloudBlockBlob blob = GetBlob(remotePath);
            blob.FetchAttributes();
            FileDetails details = new FileDetails();
            FillDetails(details, blob.Container.Name, blob);
            return details;
        }

        public override bool fileExists(string remotePath)
        {
            string container, blobName;
            Split(remotePath, out container, out blobName);
            return blobName.Length > 0 && GetBlob(remotePath).Exists();
        }

        /// <summary>Copies between the streams in chunks, counting currentFileByteDone and honouring pause and abort; an abort is left in consoleError, as a failed file is.</summary>
        private bool Transfer(Stream input, Stream output, transferDetails transfer)
        {
            byte[] buffer = new byte[ChunkSize];
            int count;
            currentFileByteDone = 0;
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (transfer.pause)
                {
                    transfer.pauseSemaphore.WaitOne();
                    transfer.pause = false;
                }
                if (transfer.aborted)
                {
                    transfer.status = transferDetails.currentStatus.Aborted;
                    consoleError = transfer.status.ToString();
                    return false;
                }
                output.Write(buffer, 0, count);
                currentFileByteDone += count;
                transfer.lastProgress = currentFileByteDone;
            }
            return true;
        }

        public override void Upload(transferDetails transfer)
        {
            transfer.status = transferDetails.currentStatus.Uploading;
            string container, blobName;
            Split(transfer.remotePath, out container, out blobName);
            client.GetContainerReference(container).CreateIfNotExists();
            CloudBlockBlob blob = GetBlob(transfer.remotePath);
            bool completed;
            using (FileStream input = new FileStream(transfer.localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (CloudBlobStream output = blob.OpenWrite())
            {
                completed = Transfer(input, output, transfer);
                if (completed)
                    output.Commit();
            }
            if (completed)
                transfer.status = transferDetails.currentStatus.Completed;
            else
                blob.DeleteIfExists();
        }

        public override void Download(transferDetails transfer)
        {
            transfer.status = transferDetails.currentStatus.Downloading;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(transfer.localPath)));
            bool completed;
            using (Stream input = GetBlob(transfer.remotePath).OpenRead())
            using (FileStream output = File.Create(transfer.localPath))
                completed = Transfer(input, output, transfer);
            if (completed)
                transfer.status = transferDetails.currentStatus.Completed;
            else
                File.Delete(transfer.localPath);
        }
    }
}
