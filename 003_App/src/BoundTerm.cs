/// <summary>
/// A value term that never defers and renders across the full globe; the single-argument
/// constructor uses default options.
/// </summary>
internal sealed class BoundTerm : ValueKeyBase
{
    internal BoundTerm(ComponentOptions options, ProviderFactory factory)
        : base(options, factory)
    {
    }

    internal BoundTerm(ProviderFactory factory)
        : this(ComponentOptions.Default, factory)
    {
    }

    public override bool IsDeferred()
    {
        return false;
    }

    public override void Render(ChartBuilder builder)
    {
        base.Render(builder);
        // The extent is set after base.Render and before Finish, in that order.
        builder.SetExtent(Extent.FullGlobe);
        builder.Finish();
    }
}
