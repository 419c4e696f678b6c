/// <summary>
/// Holds a uh context, primary and secondary IdentifierToken items and name settings. It also has
/// six boolean states, each read and written through a paired Is and Set method, and it applies a
/// Filter, optionally recursively, yielding bps.
/// </summary>
internal interface IOptionsHolder
{
    uh GetContext();
    IdentifierToken GetPrimaryItems();
    IdentifierToken GetSecondaryItems();
    NameSettings GetNameSettings();
    bool IsEnabled();
    void SetEnabled(bool value);
    bool IsVisible();
    void SetVisible(bool value);
    bool IsReadOnly();
    void SetReadOnly(bool value);
    bool IsSelected();
    void SetSelected(bool value);
    bool IsExpanded();
    void SetExpanded(bool value);
    bool IsLocked();
    void SetLocked(bool value);
    bps ApplyFilter(Filter filter, bool recursive);
}
