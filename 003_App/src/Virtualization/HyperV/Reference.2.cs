namespace Virtualization.HyperV {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/Virtualization.HyperV", Name="HyperVClass.PowerState")]
    public enum HyperVClassPowerState : int {
        
        [EnumMemberAttribute()]
        Unknown = 0,
        
        [EnumMemberAttribute()]
        Other = 1,
        
        [EnumMemberAttribute()]
        Enabled = 2,
        
        [EnumMemberAttribute()]
        Disabled = 3,
        
        [EnumMemberAttribute()]
        ShuttingDown = 4,
        
        [EnumMemberAttribute()]
        NotApplicable = 5,
        
        [EnumMemberAttribute()]
        EnabledButOffline = 6,
        
        [EnumMemberAttribute()]
        InTest = 7,
        
        [EnumMemberAttribute()]
        Deferred = 8,
        
        [EnumMemberAttribute()]
        Quiesce = 9,
        
        [EnumMemberAttribute()]
        Starting = 10,
        
        [EnumMemberAttribute()]
        Paused = 32768,
        
        [EnumMemberAttribute()]
        Suspended = 32769,
        
        [EnumMemberAttribute()]
        StartingLegacy = 32770,
        
        [EnumMemberAttribute()]
        Snapshotting = 32771,

        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Saving = 32773,

        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Stopping = 32774,

        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Pausing = 32776,

        [global::System.Runtime.Serialization.EnumMemberAttribute()]
        Resuming = 32777,
    }
}

namespace HyperVRestore {
    using System.Runtime.Serialization;
    using System;

    internal enum NotificationSeverity : int {
        
        None = 0,
        
        Warning = 65535,
        
        Error = 65534,
        
        Information = 65533,
        
        Shield = 65532,
    }
}

namespace Microsoft.WindowsAzure.Storage.Blob {
    using System.Runtime.Serialization;

    internal enum BlobType : int {
        
        Unspecified = 0,
        
        PageBlob = 1,
        
        BlockBlob = 2,
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.MessageContractAttribute(WrapperName="GUIDSetting", WrapperNamespace="http://Uranium_Remote_Service/filedata", IsWrapped=true)]
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class GUIDSetting {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://Uranium_Remote_Service/filedata", Order=0)]
    public string Guid;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://Uranium_Remote_Service/filedata", Order=1)]
    public string token;
    
    public GUIDSetting() {
    }
    
    public GUIDSetting(string Guid, string token) {
        this.Guid = Guid;
        this.token = token;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.MessageContractAttribute(WrapperName="UploadResponse", WrapperNamespace="http://Uranium_Remote_Service/filedata", IsWrapped=true)]
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
[System.Diagnostics.DebuggerStepThroughAttribute()]
public class UploadResponse {
    
    [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Uranium_Remote_Service/filedata")]
    public bool UploadSucceeded;
    
    public UploadResponse() {
    }
    
    public UploadResponse(bool UploadSucceeded) {
        this.UploadSucceeded = UploadSucceeded;
    }
}

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(Namespace="http://Uranium_Remote_Service/filedata", ConfigurationName="IServiceFileStream")]
public interface IServiceFileStream {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/filedata/IServiceFileStream/Upload", ReplyAction="http://Uranium_Remote_Service/filedata/IServiceFileStream/UploadResponse")]
    UploadResponse Upload(UploadRequest request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://Uranium_Remote_Service/filedata/IServiceFileStream/GetNextFile", ReplyAction="http://Uranium_Remote_Service/filedata/IServiceFileStream/GetNextFileResponse")]
    RemoteFileInfo GetNextFile(GUIDSetting request);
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
    void StartRestore(string token, string uniqueID, bool startAfterRestore, string basePath);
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
