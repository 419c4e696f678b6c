/// <summary>
/// Abstract collection-marker component whose protected constructor can be called only from derived
/// classes.
/// </summary>
internal abstract class ProtectedLinkBase : CollectionTypeMarker {
    protected ProtectedLinkBase(ComponentOptions options, ProviderFactory factory) : base(options, factory) {
    }
}
