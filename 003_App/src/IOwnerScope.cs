/*
 * Gathers bue updates and akn entries in one list, keeping the order they were added, and answers
 * queries by type over it. The list is created on the first add, so an empty scope reports false
 * and yields empty sequences.
 */
using System.Collections.Generic;
using System.Linq;

internal abstract class IOwnerScope
{
    protected System.Collections.Generic.List<object> items;

    protected ErrorLocation scope;

    public IOwnerScope(ErrorLocation scope)
    {
        this.scope = scope;
    }

    public virtual bool HasUpdates()
    {
        return HasItemOfType<bue>();
    }

    public bool HasEntries()
    {
        return HasItemOfType<akn>();
    }

    public System.Collections.Generic.IEnumerable<bue> GetUpdates()
    {
        return ((System.Collections.Generic.IEnumerable<bue>)(GetItemsOfType<bue>()));
    }

    public System.Collections.Generic.IEnumerable<akn> GetEntries()
    {
        return ((System.Collections.Generic.IEnumerable<akn>)(GetItemsOfType<akn>()));
    }

    public ErrorLocation GetScope()
    {
        return scope;
    }

    public void AddUpdate(bue update)
    {
        AddItem(update);
    }

    public void AddEntry(akn entry)
    {
        AddItem(entry);
    }

    private System.Collections.Generic.IEnumerable<T> GetItemsOfType<T>() where T : class
    {
        if (items == null)
        {
            // Returns an empty sequence instead of null when nothing has been added.
            return ((System.Collections.Generic.IEnumerable<T>)(System.Linq.Enumerable.Empty<T>()));
        }
        // OfType is deferred, so a sequence taken before later adds still sees those items. Adding
        // while that sequence is being enumerated makes the List throw InvalidOperationException.
        return ((System.Collections.Generic.IEnumerable<T>)(System.Linq.Enumerable.OfType<T>(((System.Collections.IEnumerable)(items)))));
    }

    private void AddItem(object item)
    {
        if (items == null)
        {
            items = new System.Collections.Generic.List<object>();
        }
        items.Add(item);
    }

    private bool HasItemOfType<T>()
    {
        if (items == null)
        {
            return false;
        }
        foreach (object item in items)
        {
            if (item is T)
            {
                return true;
            }
        }
        return false;
    }
}
