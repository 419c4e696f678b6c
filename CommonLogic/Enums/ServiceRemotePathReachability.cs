namespace CommonLogic.Enums
{
    /// <summary>How the backup service reaches a path (answer of CheckNetworkPathWithCreds).</summary>
    public enum ServiceRemotePathReachability
    {
        NotReachable = 0,
        Reachable,
        ReachableWrite,
        ServiceLocal,
        Ok
    }
}
