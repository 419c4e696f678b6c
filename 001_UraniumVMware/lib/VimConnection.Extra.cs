/// <summary>Members the jobs read from the connection that it did not have.</summary>
public sealed partial class VimConnection
{
    /// <summary>Program RestoreJob runs to mount the backup folder on the host.</summary>
    public string CommandPath = string.Empty;

    /// <summary>Datastore file-service base URL of the host (ServerUrl with /sdk as /folder).</summary>
    public string BaseUrl
    {
        get { return this.ServerUrl.Replace("/sdk", "/folder"); }
    }

    /// <summary>A new session, so that the inventory read afterwards is current.</summary>
    public void Refresh()
    {
        this.Disconnect();
        this.Connect();
    }

    public void RefreshViews()
    {
        this.Refresh();
    }
}
