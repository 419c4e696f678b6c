/// <summary>
/// Abstract tree node whose equality first defers to kpr and otherwise compares children in order;
/// Equals and GetHashCode both draw on GetChildren.
/// </summary>
abstract class NodeWithChildren : HashHelper
{
    public abstract System.Collections.ObjectModel.ReadOnlyCollection<HashHelper> GetChildren();

    protected NodeWithChildren(ComponentOptions options, ProviderFactory factory) : base(options, factory) { }

    public bool IsEquivalentTo(NodeWithChildren other)
    {
        System.Nullable<bool> result = kpr(other);
        // When kpr yields no value, children are compared pairwise in order, so the same children
        // in a different order count as unequal.
        return result.HasValue ? result.GetValueOrDefault() : System.Linq.Enumerable.SequenceEqual(GetChildren(), other.GetChildren());
    }

    public override bool Equals(object obj)
    {
        return IsEquivalentTo(obj as NodeWithChildren);
    }

    public override int GetHashCode()
    {
        return kpq(__n5623bd4030e0321606e8fc5f(), GetChildren());
    }
}
