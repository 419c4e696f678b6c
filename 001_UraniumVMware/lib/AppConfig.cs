/// <summary>The connections the jobs use: the source host, the replication destination and the
/// target of mirrored files. Fields, because the code passes them by ref.</summary>
public static class AppConfig
{
    public static ServiceContext ServiceContext = new ServiceContext();
    public static ServiceContext DestinationContext = new ServiceContext();
    public static ServiceContext TargetContext = new ServiceContext();
}
