/*
 * Pairs two labeled nodes through the association base and reports itself as a labeled expression,
 * whose resolved target is computed on first request through a per-instance lazy cache and a
 * shared static delegate.
 */
using System;

internal sealed class LabeledExpression : AssociationBase<ILabeledNode>, ILabeledNode, IResolvable, IHandleHolder2, IAnnotated {
    private readonly ILabeledNode primary;

    private readonly LazyCache<LabeledExpression, IHandleHolder2> resolvedTargetCache = new LazyCache<LabeledExpression, IHandleHolder2>();

    /// <summary>
    /// Built once in the static constructor, so every instance passes the same delegate to its
    /// cache.
    /// </summary>
    private static readonly Func<LabeledExpression, IHandleHolder2> computeResolvedTarget;

    public LabeledExpression(ILabeledNode first, ILabeledNode second) : base(first, second) {
        this.primary = first;
    }

    static LabeledExpression() {
        computeResolvedTarget = new Func<LabeledExpression, IHandleHolder2>((LabeledExpression expression) => expression.ComputeResolvedTarget());
    }

    [System.Runtime.CompilerServices.SpecialName]
    public IHandleHolder2 ResolvedTarget() {
        return this.resolvedTargetCache.GetOrCreate(this, computeResolvedTarget, null);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public ExpressionKind GetHandle() {
        return ExpressionKind.Labeled;
    }

    /// <summary>
    /// Always yields NullNode.Instance, so the cached target never depends on the two wrapped
    /// nodes.
    /// </summary>
    private IHandleHolder2 ComputeResolvedTarget() {
        return NullNode.Instance;
    }
}
