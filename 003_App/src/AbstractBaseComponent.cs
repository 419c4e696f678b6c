/// <summary>
/// Gives derived components a shared HashHelper base; only subclasses can construct it.
/// </summary>
internal abstract class AbstractBaseComponent : HashHelper
{
	protected AbstractBaseComponent(ComponentOptions options, ProviderFactory providerFactory) : base(options, providerFactory)
	{
	}
}
