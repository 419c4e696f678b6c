/// <summary>
/// Keeps an integer priority, lets EventHandler subscribers register and unregister for changes,
/// and offers Refresh.
/// </summary>
internal interface IChangeTracker
{
    int GetPriority();
    void SetPriority(int priority);
    void AddChanged(System.EventHandler handler);
    void RemoveChanged(System.EventHandler handler);
    void Refresh();
}
