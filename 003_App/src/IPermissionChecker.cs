/// <summary>
/// Holds named bqx values that callers can read, set and reset, and reports whether any changes are
/// still pending.
/// </summary>
public interface IPermissionChecker
{
    bool HasPendingChanges();
    void Reset();
    bool TryGetValue(string name, bqx value);
    void SetValue(string name, bqx value);
}
