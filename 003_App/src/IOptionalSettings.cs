/// <summary>
/// Nullable getters may return null, which is distinct from false or zero, while IsHidden always
/// yields a plain bool.
/// </summary>
internal interface IOptionalSettings : IDescribable, IScopedHost, IAnnotated
{
    System.Nullable<bool> GetIsEnabledOrNull();
    bool IsHidden();
    System.Nullable<int> GetOrderOrNull();
    System.Nullable<bool> GetIsPinnedOrNull();
    string GetDescription();
}
