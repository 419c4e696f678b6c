// Data and message contracts of the backup service (the part of the generated service reference that
// Reference.cs names but does not hold). Nested HyperVClass types travel under the generated
// names HyperVClassVirtualMachine / HyperVClassSerializableVirtualMachine / HyperVClassVirtualHD, as the callers use them.
namespace Virtualization.HyperV {
    using System.Runtime.Serialization;


    [System.ServiceModel.MessageContractAttribute(WrapperName="GUIDSetting", WrapperNamespace="http://Uranium_Remote_Service/filedata", IsWrapped=true)]
    public partial class GUIDSetting {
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

    [System.ServiceModel.MessageContractAttribute(WrapperName="UploadRequest", WrapperNamespace="http://Uranium_Remote_Service/filedata", IsWrapped=true)]
    public partial class UploadRequest {
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Uranium_Remote_Service/filedata")]
        public string FileName;
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Uranium_Remote_Service/filedata")]
        public string token;
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://Uranium_Remote_Service/filedata", Order=0)]
        public System.IO.Stream FileByteStream;
        public UploadRequest() {
        }
        public UploadRequest(string FileName, string token, System.IO.Stream FileByteStream) {
            this.FileName = FileName;
            this.token = token;
            this.FileByteStream = FileByteStream;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName="UploadResponse", WrapperNamespace="http://Uranium_Remote_Service/filedata", IsWrapped=true)]
    public partial class UploadResponse {
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Uranium_Remote_Service/filedata")]
        public bool UploadSucceeded;
        public UploadResponse() {
        }
        public UploadResponse(bool UploadSucceeded) {
            this.UploadSucceeded = UploadSucceeded;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName="RemoteFileInfo", WrapperNamespace="http://Uranium_Remote_Service/filedata", IsWrapped=true)]
    public partial class RemoteFileInfo {
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Uranium_Remote_Service/filedata")]
        public string FileName;
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Uranium_Remote_Service/filedata")]
        public long Length;
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Uranium_Remote_Service/filedata")]
        public string LogFolder;
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Uranium_Remote_Service/filedata")]
        public string LogDate;
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Uranium_Remote_Service/filedata")]
        public string VMGUID;
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://Uranium_Remote_Service/filedata", Order=0)]
        public System.IO.Stream FileByteStream;
        public RemoteFileInfo() {
        }
        public RemoteFileInfo(string FileName, long Length, string LogFolder, string LogDate, string VMGUID, System.IO.Stream FileByteStream) {
            this.FileName = FileName;
            this.Length = Length;
            this.LogFolder = LogFolder;
            this.LogDate = LogDate;
            this.VMGUID = VMGUID;
            this.FileByteStream = FileByteStream;
        }
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName="RemoteFileResumeInfo", WrapperNamespace="http://Uranium_Remote_Service/filedata", IsWrapped=true)]
    public partial class RemoteFileResumeInfo {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://Uranium_Remote_Service/filedata", Order=0)]
        public string Guid;
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://Uranium_Remote_Service/filedata", Order=1)]
        public string token;
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://Uranium_Remote_Service/filedata", Order=2)]
        public long Offset;
    }

    [System.ServiceModel.MessageContractAttribute(WrapperName="RemoteFileResume", WrapperNamespace="http://Uranium_Remote_Service/filedata", IsWrapped=true)]
    public partial class RemoteFileResume {
        [System.ServiceModel.MessageHeaderAttribute(Namespace="http://Uranium_Remote_Service/filedata")]
        public long Offset;
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://Uranium_Remote_Service/filedata", Order=0)]
        public System.IO.Stream FileByteStream;
    }

    [DataContractAttribute(Name="HyperVClass.VirtualHD", Namespace="http://schemas.datacontract.org/2004/07/Virtualization.HyperV")]
    public partial class HyperVClassVirtualHD {
        [DataMemberAttribute()] public int controllerNumber;
        [DataMemberAttribute()] public int driveNumber;
        [DataMemberAttribute()] public HyperVClass.VirtualHD.DriveType driveType;
        [DataMemberAttribute()] public bool enabledForBackup;
        [DataMemberAttribute()] public string istanceID;
        [DataMemberAttribute()] public string parent;
        [DataMemberAttribute()] public string path;
        [DataMemberAttribute()] public HyperVClass.VirtualHD.ControllerType type;
    }

    [DataContractAttribute(Name="HyperVClass.SerializableVirtualMachine", Namespace="http://schemas.datacontract.org/2004/07/Virtualization.HyperV")]
    [KnownTypeAttribute(typeof(HyperVClassVirtualMachine))]
    public partial class HyperVClassSerializableVirtualMachine {
        [DataMemberAttribute()] public bool backupEnabled;
        [DataMemberAttribute()] public string Description;
        [DataMemberAttribute()] public int generation;
        [DataMemberAttribute()] public string GUID;
        [DataMemberAttribute()] public string Name;
        [DataMemberAttribute()] public HyperVClass.PowerState PowerState;
        [DataMemberAttribute()] public string settingsPath;
        [DataMemberAttribute()] public string snapshotPath;
        [DataMemberAttribute()] public bool usedWMI;
        [DataMemberAttribute()] public string XmlPath;
        [DataMemberAttribute()] public HyperVClassVirtualHD[] hdList;
        [DataMemberAttribute()] public HyperVClassVirtualHD[] observableHdList;
    }

    [DataContractAttribute(Name="HyperVClass.VirtualMachine", Namespace="http://schemas.datacontract.org/2004/07/Virtualization.HyperV")]
    public partial class HyperVClassVirtualMachine : HyperVClassSerializableVirtualMachine {
    }

    [DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/Virtualization.HyperV")]
    public partial class SingleVMFileInfo {
        [DataMemberAttribute()] public string VMGUID;
        [DataMemberAttribute()] public string VMName;
        [DataMemberAttribute()] public string filePathAndName;
        [DataMemberAttribute()] public long size;
        [DataMemberAttribute()] public bool success;
    }

    [DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/Virtualization.HyperV")]
    public partial class RemoteHyperVElement {
        [DataMemberAttribute()] public string driveType;
        [DataMemberAttribute()] public string destPath;
        [DataMemberAttribute()] public string fileName;
        [DataMemberAttribute()] public string originalPath;
    }

    [DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/Virtualization.HyperV")]
    public partial class RemoteHyperVBackupInformation {
        [DataMemberAttribute()] public string name;
        [DataMemberAttribute()] public string Originalname;
        [DataMemberAttribute()] public string GUID;
        [DataMemberAttribute()] public string settingsPath;
        [DataMemberAttribute()] public string snapshotPath;
        [DataMemberAttribute()] public string xmlPath;
        [DataMemberAttribute()] public RemoteHyperVElement[] fileList;
    }
}

namespace ServiceCommunicatorManager {
    using System.Runtime.Serialization;

    [DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/ServiceCommunicatorManager")]
    public partial class ServiceCustomOperationResult {
        [DataMemberAttribute()] public bool Success;
        [DataMemberAttribute()] public string Message;
    }
}
