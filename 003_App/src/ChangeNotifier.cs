/*
 * Base for named nodes that carry a description, a modified flag and a Changed event that can be
 * muted. Adding and removing handlers needs no lock, and RaiseChanged fires only while
 * notifications are enabled. Each setter wraps its assignment in tvq and tvr, calling both with
 * the same key for that property.
 */
using System;
using System.Collections.Generic;
using System.Threading;


internal abstract class ChangeNotifier : asp
{
    protected ChangeNotifier()
    {
    }

    protected ChangeNotifier(string name, string description) : 
            base(name)
    {
        this.description = description;
    }
    private EventHandler changed;
    
    private string description;
    
    private bool modified;
    
    private bool notificationsEnabled = true;
    
    public void AddChangedHandler(EventHandler handler)
    {
        EventHandler current = changed;
        EventHandler expected;
        do
        {
            expected = current;
            EventHandler combined = ((EventHandler)(System.Delegate.Combine(((System.Delegate)(expected)), ((System.Delegate)(handler)))));
            current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref changed, combined, expected);
        }
        while ((object)current != (object)expected);
    }
    
    public void RemoveChangedHandler(EventHandler handler)
    {
        EventHandler current = changed;
        EventHandler expected;
        do
        {
            expected = current;
            // Delegate.Remove drops only the last matching occurrence, so a handler added twice
            // needs two removals; removing a handler that was never added leaves the list
            // unchanged.
            EventHandler remaining = ((EventHandler)(System.Delegate.Remove(((System.Delegate)(expected)), ((System.Delegate)(handler)))));
            current = System.Threading.Interlocked.CompareExchange<EventHandler>(ref changed, remaining, expected);
        }
        while ((object)current != (object)expected);
    }
    
    internal void RaiseChanged()
    {
        // While notifications are disabled, changes raise nothing and are not queued, so enabling
        // them again replays nothing.
        if (!(notificationsEnabled))
        {
            return ;
        }
        EventHandler handler = changed;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
    }
    
    public string GetDescription()
    {
        return description;
    }
    
    public void SetDescription(string value)
    {
        this.tvq(ResourceLookup.con(-925692292));
        description = value;
        this.tvr(ResourceLookup.con(-925692292));
    }
    
    public bool GetNotificationsEnabled()
    {
        return notificationsEnabled;
    }
    
    public void SetNotificationsEnabled(bool value)
    {
        this.tvq(ResourceLookup.con(-925730538));
        notificationsEnabled = value;
        this.tvr(ResourceLookup.con(-925730538));
    }
    
    public bool GetModified()
    {
        return modified;
    }
    
    public void SetModified(bool value)
    {
        this.tvq(ResourceLookup.con(-925754058));
        modified = value;
        this.tvr(ResourceLookup.con(-925754058));
    }
    
    public override string ToString()
    {
        // A null description gives an empty string instead of null.
        return description ?? (string.Empty);
    }
}
