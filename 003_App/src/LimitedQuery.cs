/// <summary>
/// A BaseNode built from a parent context and a flag that can also carry an optional index. The
/// two-argument constructor leaves the index null, and GetIndex returns it unchanged.
/// </summary>
internal class LimitedQuery : BaseNode, IIndexedSource, IDescribable, IScopedHost, IAnnotated
{
    
    private readonly int? index;
    
    public LimitedQuery(ParentContext parent, bool flag) : 
            base(parent, flag)
    {
    }

    public LimitedQuery(ParentContext parent, bool flag, int? index) : 
            base(parent, flag)
    {
        this.index = index;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public int? GetIndex()
    {
        return index;
    }
}
