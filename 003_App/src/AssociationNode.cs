/*
 * Wraps a pair of query nodes as one query node, answering key, storage-kind and root lookups from
 * fixed values or from the pair's ends.
 */
using System.Linq;

internal sealed class AssociationNode : AssociationBase<IQueryNode>, IQueryNode, IRelationSource, IResolvable, IAnnotated2, IAnnotated
{
    public AssociationNode(IQueryNode first, IQueryNode second) : base(first, second)
    {
    }

    [System.Runtime.CompilerServices.SpecialName]
    public IdentifierToken GetQueryModel()
    {
        // The key pairs an empty first part with the association's name.
        return new AssociationKey(string.Empty, GetAssociationName());
    }

    [System.Runtime.CompilerServices.SpecialName]
    public ModelKind GetStorageKind()
    {
        return ModelKind.EntitySet;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public Group ResolveRoot()
    {
        // With no ends, FirstOrDefault yields null and the method returns null.
        var end = GetEnds().FirstOrDefault();
        return end != null ? end.ResolveRoot() : null;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public System.Collections.Generic.IEnumerable<IScopeEntry> GetChildEntries()
    {
        // Callers get an empty sequence, not null.
        return System.Linq.Enumerable.Empty<IScopeEntry>();
    }

    public IQueryNode WithFilter(Node node)
    {
        return null;
    }
}
