// The clients of the service reference (Reference.cs): a duplex session client of UraniumServiceClient, whose
// callbacks (NotifyStatus/Alert/Error/Event) go to the InstanceContext's object, and a streamed client of IServiceFileStream.
namespace Virtualization.HyperV {


    public partial class UraniumServiceClientClient : System.ServiceModel.DuplexClientBase<Virtualization.HyperV.UraniumServiceClient>, Virtualization.HyperV.UraniumServiceClient {

        public UraniumServiceClientClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(callbackInstance, binding, remoteAddress) {
        }

        public void Subscribe(string clientName) {
            base.Channel.Subscribe(clientName);
        }

        public string GetUID(string prefix) {
            return base.Channel.GetUID(prefix);
        }

        public string GetServiceVersion() {
            return base.Channel.GetServiceVersion();
        }

        public string GetToken(string legitString) {
            return base.Channel.GetToken(legitString);
        }

        public string GetTimeToken(string legitString, int minutes) {
            return base.Channel.GetTimeToken(legitString, minutes);
        }

        public string GenerateString() {
            return base.Channel.GenerateString();
        }

        public void SendBeat(string uniqueID) {
            base.Channel.SendBeat(uniqueID);
        }

        public bool CheckIP(string host) {
            return base.Channel.CheckIP(host);
        }

        public bool CheckCredentials(string domain, string username, string password) {
            return base.Channel.CheckCredentials(domain, username, password);
        }

        public string PrepareUpdate(string myToken, string hash) {
            return base.Channel.PrepareUpdate(myToken, hash);
        }

        public string ExecuteUpdate() {
            return base.Channel.ExecuteUpdate();
        }

        public bool FileExists(string myToken, string path) {
            return base.Channel.FileExists(myToken, path);
        }

        public Virtualization.HyperV.HyperVClassSerializableVirtualMachine[] ListVMs(string uniqueID) {
            return base.Channel.ListVMs(uniqueID);
        }

        public string SetBackup(Virtualization.HyperV.HyperVClassVirtualMachine[] VMList, string uniqueID) {
            return base.Channel.SetBackup(VMList, uniqueID);
        }

        public Virtualization.HyperV.SingleVMFileInfo[] GetFileList(string token, string uniqueID) {
            return base.Channel.GetFileList(token, uniqueID);
        }

        public CommonLogic.Components.DiskInfo[] GetDiskList() {
            return base.Channel.GetDiskList();
        }

        public void SetRestore(Virtualization.HyperV.RemoteHyperVBackupInformation VMInfo, string uniqueID) {
            base.Channel.SetRestore(VMInfo, uniqueID);
        }

        public ServiceCommunicatorManager.ServiceCustomOperationResult StartRestore(string token, string uniqueID, bool startAfterRestore, string basePath) {
            return base.Channel.StartRestore(token, uniqueID, startAfterRestore, basePath);
        }

        public void StartLocalBackup(string token, string uniqueID, int backupToSave) {
            base.Channel.StartLocalBackup(token, uniqueID, backupToSave);
        }

        public CommonLogic.Enums.ServiceRemotePathReachability CheckNetworkPathWithCreds(string uniqueID, string path, string username="", string password="") {
            return base.Channel.CheckNetworkPathWithCreds(uniqueID, path, username, password);
        }

        public void PauseLocalBackup(string uniqueID) {
            base.Channel.PauseLocalBackup(uniqueID);
        }

        public void ResumeLocalBackup(string uniqueID) {
            base.Channel.ResumeLocalBackup(uniqueID);
        }

        public void AbortLocalBackup(string uniqueID) {
            base.Channel.AbortLocalBackup(uniqueID);
        }

        public void Ping() {
            base.Channel.Ping();
        }

        public CommonLogic.Objects.HostInfo GetMachineInfo() {
            return base.Channel.GetMachineInfo();
        }
    }

    public partial class ServiceFileStreamClient : System.ServiceModel.ClientBase<Virtualization.HyperV.IServiceFileStream>, Virtualization.HyperV.IServiceFileStream {

        public ServiceFileStreamClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        // Mono's streamed net.tcp channel carries one request only (the next one fails with "Preamble Ack Record is
        // expected"): there every call takes a new channel of the factory.
        private new Virtualization.HyperV.IServiceFileStream Channel {
            get {
                if (System.Type.GetType("Mono.Runtime") != null) {
                    return base.ChannelFactory.CreateChannel();
                }
                return base.Channel;
            }
        }

        Virtualization.HyperV.UploadResponse Virtualization.HyperV.IServiceFileStream.Upload(Virtualization.HyperV.UploadRequest request) {
            return this.Channel.Upload(request);
        }

        public bool Upload(string FileName, string token, System.IO.Stream FileByteStream) {
            Virtualization.HyperV.UploadRequest inValue = new Virtualization.HyperV.UploadRequest(FileName, token, FileByteStream);
            Virtualization.HyperV.UploadResponse retVal = ((Virtualization.HyperV.IServiceFileStream)(this)).Upload(inValue);
            return retVal.UploadSucceeded;
        }

        Virtualization.HyperV.RemoteFileInfo Virtualization.HyperV.IServiceFileStream.GetNextFile(Virtualization.HyperV.GUIDSetting request) {
            return this.Channel.GetNextFile(request);
        }

        public void GetNextFile(string Guid, string token, out string FileName, out long Length, out string LogFolder, out string LogDate, out string VMGUID, out System.IO.Stream FileByteStream) {
            Virtualization.HyperV.GUIDSetting inValue = new Virtualization.HyperV.GUIDSetting(Guid, token);
            Virtualization.HyperV.RemoteFileInfo retVal = ((Virtualization.HyperV.IServiceFileStream)(this)).GetNextFile(inValue);
            FileName = retVal.FileName;
            Length = retVal.Length;
            LogFolder = retVal.LogFolder;
            LogDate = retVal.LogDate;
            VMGUID = retVal.VMGUID;
            FileByteStream = retVal.FileByteStream;
        }

        public Virtualization.HyperV.RemoteFileResume ResumeFile(Virtualization.HyperV.RemoteFileResumeInfo request) {
            return this.Channel.ResumeFile(request);
        }
    }
}
