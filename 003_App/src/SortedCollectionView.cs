/*
 * Collection node of kind SortedCollection that passes its descriptors and optional parent to
 * SortedCollectionBase, builds its default view through ViewFactory.Default with true, and sends
 * visitors to their overload for this type.
 */
using System.Collections.ObjectModel;

internal sealed class SortedCollectionView : SortedCollectionBase
{
    public SortedCollectionView(Collection<PropertyDescriptor> descriptors)
        : this(descriptors, null)
    {
    }

    public SortedCollectionView(Collection<PropertyDescriptor> descriptors, PropertyDescriptor parent)
        : base(descriptors, parent)
    {
    }

    public override IScopedHost GetDefaultView()
    {
        return ViewFactory.Default.CreateView(true);
    }

    internal override KindCode GetKind()
    {
        return KindCode.SortedCollection;
    }

    public override T Accept<T>(IElementVisitor<T> visitor)
    {
        // A null visitor is rejected before dispatch.
        ArgumentChecks.CheckArgumentNotNull<IElementVisitor<T>>(visitor, ResourceLookup.GetString(-925760942));
        return visitor.Visit(this);
    }
}
