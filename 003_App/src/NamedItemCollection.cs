/*
 * Holds a named group of shortcut savers in an observable list and exposes a single
 * collection-changed notification for the whole group. Changes to the list are forwarded with the
 * group as sender, and renaming the group raises a Reset. Handlers are kept in a delegate chain
 * that starts from a shared, static no-op handler, so raising the notification needs no null
 * check.
 */
using System;
using System.Windows;
using System.Security.Permissions;
using System.Linq;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Collections.ObjectModel;

[System.Runtime.InteropServices.ComVisible(false)]
public sealed class NamedItemCollection
{
    string _name;
   
    NotifyCollectionChangedEventHandler _notificationHandler;

    ObservableCollection<IShortcutSaver> _items;

    static NotifyCollectionChangedEventHandler NotificationHandler;

    public NamedItemCollection(string name)
    {
        // The shared handler is created on the first construction and reused by every later
        // instance.
        if (NotificationHandler == null) NotificationHandler = new NotifyCollectionChangedEventHandler(onGroupChanged);

        // This must be set before Name is assigned, because the Name setter invokes this handler.
        _notificationHandler = NotificationHandler;

        Name = name;

        SetItems(new ObservableCollection<IShortcutSaver>());
        GetItems().CollectionChanged += new NotifyCollectionChangedEventHandler(OnItemsCollectionChanged);
    }

    internal ObservableCollection<IShortcutSaver> GetItems()
    {
        return _items;
    }

    private void SetItems(ObservableCollection<IShortcutSaver> value)
    {
        _items = value;
    }

    public string Name
    {
        get
        {
            return _name;
        }
        set
        {
            // Assigning the same name raises nothing, so a null name passed to the constructor
            // raises no Reset.
            if (value != _name)
            {
                _name = value;
                _notificationHandler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }

    public void AddRange(IShortcutSaver[] items)
    {
        // A null array is ignored, and each item is added to the list one at a time.
        if (items != null)
        {
            foreach (IShortcutSaver item in items)
            {
                GetItems().Add(item);
            }
        }
    }

    internal void AddCollectionChangedHandler(NotifyCollectionChangedEventHandler value)
    {
        NotifyCollectionChangedEventHandler tmp;
        NotifyCollectionChangedEventHandler tmp2;

        do
        {
            // The loop retries until no other thread has replaced the handler between the read and
            // the swap.
            tmp = _notificationHandler;

            tmp2 = (NotifyCollectionChangedEventHandler)System.Delegate.Combine(tmp, value);

        } while (System.Threading.Interlocked.CompareExchange(ref _notificationHandler, tmp2, tmp) != tmp);

        return;
    }

    internal void RemoveCollectionChangedHandler(NotifyCollectionChangedEventHandler value)
    {
        NotifyCollectionChangedEventHandler tmp;
        NotifyCollectionChangedEventHandler tmp2;

        do
        {
            tmp = _notificationHandler;

            tmp2 = (NotifyCollectionChangedEventHandler)System.Delegate.Remove(tmp, value);

        } while (System.Threading.Interlocked.CompareExchange(ref _notificationHandler, tmp2, tmp) != tmp);

        return;
    }        

    internal void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // The list's event arguments are passed through unchanged, but this group replaces the
        // list as sender.
        _notificationHandler(this, e);
    }

    internal void RemoveByName(string name)
    {
        string key = name;
        // Matches are copied into an array first, so removing them does not alter the list while
        // the query is still reading it; the comparison ignores case, so "A" and "a" both match.
        IShortcutSaver[] items = new List<IShortcutSaver>(from item in GetItems() where String.Equals(key, item.GetName(), StringComparison.OrdinalIgnoreCase) select item).ToArray();

        for (int i = 0; i < items.Length; i++)
        {
            GetItems().Remove(items[i]);
        }
    }

    private static void onGroupChanged(object sender, NotifyCollectionChangedEventArgs e)
    {

    }
}
