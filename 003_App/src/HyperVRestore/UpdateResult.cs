namespace HyperVRestore
{
    /// <summary>Outcome of the service update run by UpdateWindow.</summary>
    public enum UpdateResult { Unset, Done, Failed, AccessDenied }
}
