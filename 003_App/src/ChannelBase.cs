/// <summary>
/// Adds no members to NodeWithChildren; only derived classes can construct it.
/// </summary>
internal abstract class ChannelBase : NodeWithChildren
{
    protected ChannelBase(ComponentOptions options, ProviderFactory providerFactory) : base(options, providerFactory)
    {
    }
}
