/// <summary>
/// Shared node reached through Instance and built by a private constructor that passes null to its
/// base. It reports ExpressionKind.Null as its handle and tv.Null from its override.
/// </summary>
internal sealed class NullNode : tt, bkb, IHandleHolder2, awx, OwnerScope, IAnnotated
{
    private NullNode() : 
            base(null)
    {
    }

    public static NullNode Instance = new NullNode();

    [System.Runtime.CompilerServices.SpecialName]
    public ExpressionKind GetHandle()
    {
        return ExpressionKind.Null;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override tv __nc79bdefd74128c99f16da0e8()
    {
        return tv.Null;
    }
}
