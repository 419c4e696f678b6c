/*
 * Equality for substrates comes from a quick check and then an ordered comparison of their items,
 * and the hash is built to agree with it.
 */
using System;
using System.Linq;

/// <summary>
/// Equality based on the ordered sequence of items
/// </summary>
internal abstract class SequenceEquatable : Substrate
{
    public abstract System.Collections.ObjectModel.ReadOnlyCollection<PlotPoint> GetItems();


    protected SequenceEquatable(ComponentOptions options, ProviderFactory factory) : base(options, factory) { }

    public bool HasSameItems(SequenceEquatable that)
    {
        // A non-null result settles the answer, and the items are compared only when this returns
        // null.
        bool? result = Nullability(that);
        return result ?? GetItems().SequenceEqual(that.GetItems());
    }

    public override bool Equals(object obj)
    {
        // Any object that is not a SequenceEquatable reaches HasSameItems as null.
        return HasSameItems(obj as SequenceEquatable);
    }

    public override int GetHashCode()
    {
        // Items are hashed along with the identity.
        return HashHelper.HashCode<PlotPoint>(GetIdentity(), GetItems());
    }
}
