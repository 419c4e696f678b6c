/// <summary>
/// Adds no members of its own, so subclasses inherit all behaviour from NodeWithChildren.
/// </summary>
internal abstract class ServiceBase : NodeWithChildren {
    protected ServiceBase(ComponentOptions cntx, ProviderFactory control) : base(cntx, control) {
    }
}
