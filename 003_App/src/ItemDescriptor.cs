/// <summary>
/// Sealed concrete form of rc that passes all six constructor arguments unchanged to the base
/// constructor and adds no behavior.
/// </summary>
internal sealed class ItemDescriptor :  rc
{
    public ItemDescriptor(
        global::System.String name,
        global::System.String displayName,
        global::System.Boolean flag,
        global::System.Collections.Generic.IEnumerable<cdl> items,
        ScopeType scopeType,
        ContextKind contextKind) : base(name, displayName, flag, items, scopeType, contextKind)
    {
    }
}
