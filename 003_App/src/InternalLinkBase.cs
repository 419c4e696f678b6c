/// <summary>
/// Abstract collection-marker component whose internal constructor keeps subclassing within the
/// assembly.
/// </summary>
internal abstract class InternalLinkBase : CollectionTypeMarker {
    internal InternalLinkBase(ComponentOptions options, ProviderFactory factory) : base(options, factory) {
    }
}
