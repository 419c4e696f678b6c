public sealed class ProgressInfo
{
    public string Description = string.Empty;
    public long BytesDone;
    public long BytesTotal;
}

public enum ConnectionState
{
    Disconnected,
    Connected
}
