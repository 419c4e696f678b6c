/// <summary>
/// Adds no members, so every interface member must come from ScopedProxy.
/// </summary>
internal sealed class PassThroughHandler : ScopedProxy, IRequestContext, ICommandSink, IScopedHost, IAnnotated
{
    /// <summary>
    /// Hands both arguments unchanged to the ScopedProxy constructor.
    /// </summary>
    public PassThroughHandler(HostContext context, ProxyTarget target) : base(context, target)
    {
    }
}
