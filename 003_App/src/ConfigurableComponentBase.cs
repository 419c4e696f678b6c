/// <summary>
/// Adds nothing to CacheNode; subclasses must construct through the protected constructor.
/// </summary>
abstract class ConfigurableComponentBase : CacheNode
{
    /// <summary>
    /// Hands both arguments on to CacheNode as they are, with no checks.
    /// </summary>
    protected ConfigurableComponentBase(ComponentOptions options, ProviderFactory providerFactory) : base(options, providerFactory)
    {
    }
}
