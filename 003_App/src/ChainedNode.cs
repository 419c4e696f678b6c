/*
 * Pairs two nodes through the association base and presents them as a function import.
 * Relationship queries are forwarded to the first node from GetNodes, while the container, parent
 * and flag members return fixed answers. When GetNodes yields nothing, RelatedEnd and FindChild
 * return null and Relationships returns an empty sequence.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed class ChainedNode : AssociationBase<INode>, INode, IAnnotated3, IRelationSource, IResolvable, IAnnotated2, IAnnotated {
    public ChainedNode(INode first, INode second) : base(first, second) {
    }

    [System.Runtime.CompilerServices.SpecialName]
    public IScopedHost EntityContainer() {
        return null;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public Group RelatedEnd() {
        INode node = Enumerable.FirstOrDefault<INode>(this.GetNodes());
        return node != null ? node.RelatedEnd() : null;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public IEnumerable<IExpressionSource> Relationships() {
        INode node = Enumerable.FirstOrDefault<INode>(this.GetNodes());
        return node != null ? node.Relationships() : Enumerable.Empty<IExpressionSource>();
    }

    [System.Runtime.CompilerServices.SpecialName]
    public ModelKind Kind() {
        return ModelKind.FunctionImport;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public IHandleHolder2 Parent() {
        return null;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool IsKeyed() {
        // The flags are constants: keyed is always true, and read-only and abstract are always
        // false, whatever the wrapped nodes report.
        return true;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool IsReadOnly() {
        return false;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public bool IsAbstract() {
        return false;
    }

    /// <summary>
    /// Only the first node is searched, so a child that exists only in the second node is not
    /// found.
    /// </summary>
    public IExpressionSource FindChild(string name) {
        INode node = Enumerable.FirstOrDefault<INode>(this.GetNodes());
        return (node != null) ? node.FindChild(name) : null;
    }
}
