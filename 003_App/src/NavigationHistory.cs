/*
 * Records the locations a browser host reports as navigated into an ordered list, with a pointer
 * to the current entry, and offers back, forward and jump-to-index moves over that list. Those
 * moves only ask the host to navigate and remember the pending target. The pointer moves once the
 * host's navigated callback fires, which either confirms that target or records a new entry. A
 * failed navigation drops the pending target. Every change raises a navigated notification saying
 * whether the list changed and whether back or forward availability flipped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.WindowsAPICodePack.Shell;
using System.Runtime.InteropServices;
using System.Windows;
using System.Security.AccessControl;

[System.Runtime.InteropServices.ComVisible(false)]
public sealed class NavigationHistory
{
    EventHandler<NavigatedEventArgs> _navigated;

    NavigationHost _client;
    
    /// <summary>
    /// Target of a back, forward or index move that the host has been asked for but has not yet
    /// confirmed; null when no such move is pending.
    /// </summary>
    NavigationTarget _abortableNavigation;

    List<ShellObject> _history = new List<ShellObject>();
    /// <summary>
    /// Index of the current entry in _history; it is -1 while the history is empty.
    /// </summary>
    int _historyPointer = -1;

    internal NavigationHistory(NavigationHost client)
    {
        if (client == null) throw new ArgumentException(ArgumentMessages.ClientRequired(), ResourceLookup.GetString(-925690994));

        _client = client;

        _client.ExplorerBrowserNavigated(delegate(object sender, NavigatingEventArgs e)
        {
            var ex = new NavigatedEventArgs();

            // Back and forward availability is captured before any change, so the notification can
            // report whether either one flipped.
            bool c1 = CanGoBack();
            bool c2 = CanGoForward();

            if (_abortableNavigation != null)
            {
                int c = 0;

                // A result of zero means the host arrived at the requested history entry, so the
                // pointer moves there and the list stays as it is.
                _abortableNavigation.GetLocation().GetNativeShellItem().Compare(e.GetNewLocation().GetNativeShellItem(), ComparisonMode.AllFields, out c);
                bool s1 = c == 0;
                if (!s1)
                {
                    // A new location discards every entry after the current one before it is
                    // appended: with [A, B, C, D] and the pointer at 1, RemoveRange(2, 2) leaves
                    // [A, B], and adding E gives [A, B, E] with the pointer at 2.
                    if (_historyPointer < _history.Count - 1)
                    {
                        _history.RemoveRange(_historyPointer + 1, (_history.Count - (_historyPointer+ 1)));
                    }

                    _history.Add(e.GetNewLocation());
                    _historyPointer = _history.Count - 1;
                    ex.SetHistoryChanged(true);
                }
                else
                {
                    _historyPointer = _abortableNavigation.GetOldReferencePointer();

                    ex.SetHistoryChanged(false);
                } 

                // The pending target is cleared in both branches, so the next callback without a
                // pending move is treated as a fresh navigation.
                _abortableNavigation = null;
            }
            else
            {
                if (_historyPointer < _history.Count - 1)
                {
                    _history.RemoveRange(_historyPointer + 1, (_history.Count - (_historyPointer + 1)));
                }

                _history.Add(e.GetNewLocation());
                _historyPointer = _history.Count - 1;
                ex.SetHistoryChanged(true);
            }

            ex.SetCanMoveBackChanged(!(c1 == CanGoBack()));
            ex.SetCanMoveForwardChanged(!(c2 == CanGoForward()));
            if (_navigated != null) _navigated(this, ex);
            return;
        });

        _client.ExplorerBrowserNavigationFailed(OnExplorerBrowserNavigationFailed);
    }

    public void ClearHistory()
    {
        // An empty history is left alone and raises no notification.
        if (_history.Count == 0) return;

        bool c1 = CanGoBack();
        bool c2 = CanGoForward();

        _history.Clear();
        _historyPointer = -1;

        NavigatedEventArgs ev = new NavigatedEventArgs();
        ev.SetHistoryChanged(true);
        ev.SetCanMoveBackChanged(!(c1 == CanGoBack()));
        ev.SetCanMoveForwardChanged(!(c2 == CanGoForward()));
        if (_navigated != null) _navigated(this, ev);
    }

    public bool CanGoForward()
    {
        return GetCurrentIndex() < _history.Count - 1;
    }

    public bool CanGoBack()
    {
        return GetCurrentIndex() > 0;
    }

    public IEnumerable<ShellObject> EnumerateHistory()
    {
        foreach (ShellObject location in _history)
        {
            yield return location;
        }

        yield break;
    }

    public int GetCurrentIndex()
    {
        return _historyPointer;
    }

    public ShellObject GetCurrentItem()
    {
        if (_historyPointer < 0) return null;

        return _history[_historyPointer];
    }

    public void AddNavigatedHandler(EventHandler<NavigatedEventArgs> value)
    {
        EventHandler<NavigatedEventArgs> tmp;
        EventHandler<NavigatedEventArgs> tmp2;

        // The combined delegate is swapped in only if no other thread replaced _navigated in the
        // meantime; otherwise the loop retries, so concurrent subscriptions are not lost.
        do
        {
            tmp = _navigated;

            tmp2 = (EventHandler<NavigatedEventArgs>)System.Delegate.Combine(tmp, value);

        } while (System.Threading.Interlocked.CompareExchange(ref _navigated, tmp2, tmp) != tmp);

        return;
    }

    public void RemoveNavigatedHandler(EventHandler<NavigatedEventArgs> value)
    {
        EventHandler<NavigatedEventArgs> tmp;
        EventHandler<NavigatedEventArgs> tmp2;

        do
        {
            tmp = _navigated;

            tmp2 = (EventHandler<NavigatedEventArgs>)System.Delegate.Remove(tmp, value);

        } while (System.Threading.Interlocked.CompareExchange(ref _navigated, tmp2, tmp) != tmp);

        return;
    }

    void OnExplorerBrowserNavigationFailed(object sender, NavigationCompletedEventArgs e)
    {
        // Dropping the pending target makes the next navigated callback record a new entry instead
        // of comparing against a move that never completed.
        _abortableNavigation = null;
    }

    internal bool NavigateRelative(NavigationDirection direction)
    {
        int index = 0;

        if ((direction == NavigationDirection.Back) && (CanGoBack()))
        {
            index = _historyPointer - 1;
        }
        else if ((direction == NavigationDirection.Forward) && (CanGoForward()))
        {
            index = _historyPointer + 1;
        }
        else return false;

        var location = _history[index];

        // The pointer is not moved here; the navigated callback sets it to this index once the
        // host confirms the location. For example, with the pointer at 2, Back stores index 1.
        _abortableNavigation = new NavigationTarget(location, index);

        _client.NavigateTo(location);

        return true;
    }

    internal bool NavigateToIndex(int index)
    {
        // An out-of-range index, or the current index, returns false without asking the host to
        // navigate.
        if (index >= _history.Count || index < 0) return false;
        if (index == _historyPointer) return false;

        var location = _history[index];

        _abortableNavigation = new NavigationTarget(location, index);

        _client.NavigateTo(location);

        return true;
    }
}
