using System;
using System.Collections.Generic;
using System.IO;
using CommonLogic.Components;
using CommonLogic.Objects;
using Microsoft.WindowsAzure.Storage;
using Xunit;

namespace Uranium.Tests.App
{
    /// <summary>
    /// The Azure Blob provider against the Azure Storage emulator (azurite on 127.0.0.1:10000, started by .ci/run),
    /// with the emulator's well-known development account.
    /// </summary>
    public class CloudProviderTests
    {
        private const string Account = "devstoreaccount1";
        private const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        private static LocalCloudProvider Connect(string key)
        {
            Environment.SetEnvironmentVariable("URANIUM_BLOB_ENDPOINT", "http://127.0.0.1:10000/{0}");
            LocalCloudProvider cloud = new LocalCloudProvider();
            cloud.setLoginParameters(Account, key);
            cloud.connect();
            return cloud;
        }

        private static transferDetails Transfer(LocalCloudProvider cloud, string localPath, string remotePath, transferDetails.transferType type)
        {
            return new transferDetails { cloudIstance = cloud, localPath = localPath, remotePath = remotePath, tranType = type, status = transferDetails.currentStatus.Preparing };
        }

        [Fact]
        public void ProviderUploadsListsDownloadsAndDeletes()
        {
            LocalCloudProvider cloud = Connect(Key);
            string container = "c" + Guid.NewGuid().ToString("N");
            string folder = Path.Combine(Path.GetTempPath(), container);
            Directory.CreateDirectory(folder);
            try
            {
                Assert.True(cloud.addContainer(container));
                Assert.Contains(container, cloud.getContainers());
                string local = Path.Combine(folder, "report.bin");
                byte[] data = new byte[3 * 1024 * 1024 + 17];
                new Random(7).NextBytes(data);
                File.WriteAllBytes(local, data);

                transferDetails upload = Transfer(cloud, local, container + "/backups/report.bin", transferDetails.transferType.UPLOAD);
                cloud.Upload(upload);
                Assert.Equal(transferDetails.currentStatus.Completed, upload.status);
                Assert.Equal(data.Length, cloud.currentFileByteDone);
                Assert.True(cloud.fileExists(container + "/backups/report.bin"));

                List<FileDetails> top = cloud.getFileList(container + "/", false, true);
                FileDetails backups = Assert.Single(top);
                Assert.Equal("backups", backups.fileName);
                Assert.Null(backups.size);
                FileDetails file = Assert.Single(cloud.getFileList(container + "/backups/", true, false));
                Assert.Equal(data.Length, file.fileSize);
                Assert.Equal(container + "/backups/report.bin", file.fullPath);

                transferDetails download = Transfer(cloud, Path.Combine(folder, "back.bin"), file.fullPath, transferDetails.transferType.DOWNLOAD);
                cloud.Download(download);
                Assert.Equal(transferDetails.currentStatus.Completed, download.status);
                Assert.Equal(data, File.ReadAllBytes(download.localPath));

                Assert.True(cloud.delete(container + "/backups", true));
                Assert.False(cloud.fileExists(container + "/backups/report.bin"));
                Assert.True(cloud.deleteContainer(container));
                Assert.DoesNotContain(container, cloud.getContainers());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>The copy mode's loop: walk the sources, make the remote path, ask the rules, upload.</summary>
        private static int CopyPass(LocalCloudProvider cloud, string sources, string container, UraniumBridge bridge, List<string> missing)
        {
            int written = 0;
            cleaner call = new cleaner(sources);
            foreach (CommonLogic.Objects.ClassessUtils.DoubleString error in call.elementErrors)
                missing.Add(error.first);
            for (string current = call.threadlessGetNext(); current != cleaner.EndOfList; current = call.threadlessGetNext())
            {
                FileDetails local = new FileDetails();
                Assert.True(local.getLocalFileInfo(current));
                string remotePath = cloud.generateRemotePath(container, current, call.currentScanningElement);
                if (!bridge.ShouldWrite(local, cloud.fileExists(remotePath) ? cloud.getFileInfo(remotePath) : null))
                    continue;
                transferDetails transfer = Transfer(cloud, current, remotePath, transferDetails.transferType.UPLOAD);
                cloud.Upload(transfer);
                Assert.Equal(transferDetails.currentStatus.Completed, transfer.status);
                written++;
            }
            return written;
        }

        [Fact]
        public void CopyModeUploadsAFolderAndSkipsWhatTheCloudAlreadyHas()
        {
            LocalCloudProvider cloud = Connect(Key);
            string container = "c" + Guid.NewGuid().ToString("N");
            string source = Path.Combine(Path.Combine(Path.GetTempPath(), container), "data");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            try
            {
                File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
                File.WriteAllText(Path.Combine(Path.Combine(source, "sub"), "b.txt"), "beta");
                cloud.addContainer(container);
                UraniumBridge bridge = new UraniumBridge("-BCMP");
                bridge.SetOverwriteFromNumber("1");
                List<string> missing = new List<string>();
                string nowhere = Path.Combine(source, "nowhere");

                Assert.Equal(2, CopyPass(cloud, source + "|" + nowhere, container, bridge, missing));
                Assert.Equal(new[] { nowhere }, missing);
                List<FileDetails> uploaded = cloud.getFileList(container + "/", true, false);
                Assert.Equal(new[] { container + "/data/a.txt", container + "/data/sub/b.txt" }, uploaded.ConvertAll(f => f.fullPath).ToArray());

                Assert.Equal(0, CopyPass(cloud, source, container, bridge, missing));
                File.WriteAllText(Path.Combine(source, "a.txt"), "alpha, longer");
                Assert.Equal(1, CopyPass(cloud, source, container, bridge, missing));

                // the "stop" file aborts the running transfer: nothing is left in the cloud
                File.WriteAllText(Path.Combine(source, "c.txt"), "gamma");
                transferDetails stopped = Transfer(cloud, Path.Combine(source, "c.txt"), container + "/data/c.txt", transferDetails.transferType.UPLOAD);
                stopped.aborted = true;
                cloud.Upload(stopped);
                Assert.Equal(transferDetails.currentStatus.Aborted, stopped.status);
                Assert.NotEqual(string.Empty, cloud.consoleError);
                Assert.False(cloud.fileExists(container + "/data/c.txt"));
            }
            finally
            {
                cloud.deleteContainer(container);
                Directory.Delete(Path.GetDirectoryName(source), true);
            }
        }

        [Fact]
        public void AWrongAccountKeyIsRefusedOnConnect()
        {
            StorageException refused = Assert.Throws<StorageException>(() => Connect(Convert.ToBase64String(new byte[64])));
            Assert.Equal(403, refused.RequestInformation.HttpStatusCode);
        }
    }
}
