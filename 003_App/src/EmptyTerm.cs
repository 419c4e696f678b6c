/// <summary>
/// A single shared empty node, built once through the private constructor, that hands itself to the
/// visitor's empty-term handler and has no definition node.
/// </summary>
internal sealed class EmptyTerm : IVisitable
{
    private EmptyTerm()
    {
        SetName(ResourceLookup.GetString(-925761213));
        SetKind(NodeKind.Empty);
    }

    public static readonly EmptyTerm Instance = new EmptyTerm();

    public override ISourceNode GetDefinition()
    {
        return null;
    }

    public override T Accept<T>(IVisitor<T> visitor)
    {
        ArgumentChecks.NotNull<IVisitor<T>>(visitor, ResourceLookup.GetString(-925696607));
        return visitor.VisitEmptyTerm(this);
    }

    public override void Accept(IVisitorBase visitor)
    {
        ArgumentChecks.NotNull<IVisitorBase>(visitor, ResourceLookup.GetString(-925696607));
        visitor.VisitEmptyTerm(this);
    }

    internal override bool IsEquivalentTo(IVisitable other)
    {
        ArgumentChecks.NotNull<IVisitable>(other, ResourceLookup.GetString(-925752030));
        // Equivalence is decided by type alone, so any EmptyTerm matches and every other node kind
        // does not.
        return other is EmptyTerm;
    }
}
