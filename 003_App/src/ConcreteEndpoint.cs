/// <summary>
/// Adds no members; any ISequenced, IScopedHost or IAnnotated members come from BaseComponent.
/// </summary>
internal sealed class ConcreteEndpoint : BaseComponent, ISequenced, IScopedHost, IAnnotated
{
    public ConcreteEndpoint(ComponentContext context, bool enabled) : base(context, enabled)
    {
    }
}
