/*
 * Lets callers subscribe and unsubscribe Action<CacheNode> handlers and read the current CacheNode
 * state.
 */
using System;

internal interface IChangeNotifier
{
    void AddChangeHandler(System.Action<CacheNode> handler);
    void RemoveChangeHandler(System.Action<CacheNode> handler);
    CacheNode GetCurrentState();
}
