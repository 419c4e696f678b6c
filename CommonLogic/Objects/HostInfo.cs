namespace CommonLogic.Objects
{
    /// <summary>The machine the backup service runs on (answer of GetMachineInfo).</summary>
    [System.Runtime.Serialization.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/CommonLogic.Objects")]
    public partial class HostInfo
    {
        [System.Runtime.Serialization.DataMember] public string machineName;
        [System.Runtime.Serialization.DataMember] public string osVersion;
        [System.Runtime.Serialization.DataMember] public int processorCount;
    }
}
