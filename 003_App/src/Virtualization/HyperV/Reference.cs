namespace Virtualization.HyperV {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Uranium_Remote_Service/filedata", ConfigurationName="IServiceFileStream")]
    public interface IServiceFileStream {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/filedata/IServiceFileStream/Upload", ReplyAction="http://Uranium_Remote_Service/filedata/IServiceFileStream/UploadResponse")]
        Virtualization.HyperV.UploadResponse Upload(Virtualization.HyperV.UploadRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/filedata/IServiceFileStream/GetNextFile", ReplyAction="http://Uranium_Remote_Service/filedata/IServiceFileStream/GetNextFileResponse")]
        Virtualization.HyperV.RemoteFileInfo GetNextFile(Virtualization.HyperV.GUIDSetting request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/filedata/IServiceFileStream/ResumeFile", ReplyAction="http://Uranium_Remote_Service/filedata/IServiceFileStream/ResumeFileResponse")]
        Virtualization.HyperV.RemoteFileResume ResumeFile(Virtualization.HyperV.RemoteFileResumeInfo request);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://Uranium_Remote_Service/", ConfigurationName="UraniumServiceClient", CallbackContract=typeof(UraniumServiceClientCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface UraniumServiceClient {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/Subscribe", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/SubscribeResponse")]
        void Subscribe(string clientName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/GetUID", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/GetUIDResponse")]
        string GetUID(string prefix);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/GetServiceVersion", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/GetServiceVersionResponse")]
        string GetServiceVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/GetToken", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/GetTokenResponse")]
        string GetToken(string legitString);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/GetTimeToken", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/GetTimeTokenResponse")]
        string GetTimeToken(string legitString, int minutes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/GenerateString", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/GenerateStringResponse")]
        string GenerateString();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/SendBeat", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/SendBeatResponse")]
        void SendBeat(string uniqueID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/CheckIP", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/CheckIPResponse")]
        bool CheckIP(string host);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/CheckCredentials", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/CheckCredentialsResponse")]
        bool CheckCredentials(string domain, string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/PrepareUpdate", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/PrepareUpdateResponse")]
        string PrepareUpdate(string myToken, string hash);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/ExecuteUpdate", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/ExecuteUpdateResponse")]
        string ExecuteUpdate();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/FileExists", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/FileExistsResponse")]
        bool FileExists(string myToken, string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/ListVMs", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/ListVMsResponse")]
        Virtualization.HyperV.HyperVClassSerializableVirtualMachine[] ListVMs(string uniqueID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/SetBackup", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/SetBackupResponse")]
        string SetBackup(Virtualization.HyperV.HyperVClassVirtualMachine[] VMList, string uniqueID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/GetFileList", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/GetFileListResponse")]
        Virtualization.HyperV.SingleVMFileInfo[] GetFileList(string token, string uniqueID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/GetDiskList", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/GetDiskListResponse")]
        CommonLogic.Components.DiskInfo[] GetDiskList();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/SetRestore", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/SetRestoreResponse")]
        void SetRestore(Virtualization.HyperV.RemoteHyperVBackupInformation VMInfo, string uniqueID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/StartRestore", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/StartRestoreResponse")]
        ServiceCommunicatorManager.ServiceCustomOperationResult StartRestore(string token, string uniqueID, bool startAfterRestore, string basePath);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/StartLocalBackup", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/StartLocalBackupResponse")]
        void StartLocalBackup(string token, string uniqueID, int backupToSave);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/CheckNetworkPathWithCreds", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/CheckNetworkPathWithCredsResponse")]
        CommonLogic.Enums.ServiceRemotePathReachability CheckNetworkPathWithCreds(string uniqueID, string path, string username="", string password="");
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/PauseLocalBackup", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/PauseLocalBackupResponse")]
        void PauseLocalBackup(string uniqueID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/ResumeLocalBackup", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/ResumeLocalBackupResponse")]
        void ResumeLocalBackup(string uniqueID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/AbortLocalBackup", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/AbortLocalBackupResponse")]
        void AbortLocalBackup(string uniqueID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/Ping", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/PingResponse")]
        void Ping();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/UraniumServiceClient/GetMachineInfo", ReplyAction="http://Uranium_Remote_Service/UraniumServiceClient/GetMachineInfoResponse")]
        CommonLogic.Objects.HostInfo GetMachineInfo();
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface UraniumServiceClientCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://Uranium_Remote_Service/UraniumServiceClient/NotifyStatus")]
        void NotifyStatus(string message);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://Uranium_Remote_Service/UraniumServiceClient/NotifyAlert")]
        void NotifyAlert(string message);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://Uranium_Remote_Service/UraniumServiceClient/NotifyError")]
        void NotifyError(string message);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://Uranium_Remote_Service/UraniumServiceClient/NotifyEvent")]
        void NotifyEvent(CommonLogic.Const.ServiceEvent myEvent, string idString, string errorText, float progress);
    }
}
