namespace CommonLogic.Components
{
    /// <summary>A disk of the machine the backup service runs on (answer of GetDiskList).</summary>
    [System.Runtime.Serialization.DataContract(Namespace = "http://schemas.datacontract.org/2004/07/CommonLogic.Components")]
    public partial class DiskInfo
    {
        [System.Runtime.Serialization.DataMember] public string diskLetter;
        [System.Runtime.Serialization.DataMember] public string label;
        [System.Runtime.Serialization.DataMember] public long diskFreeSpace;
        [System.Runtime.Serialization.DataMember] public long diskTotalSpace;
    }
}
