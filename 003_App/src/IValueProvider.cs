/// <summary>
/// Extends bus with access to an inner adj&lt;T&gt; for the same T.
/// </summary>
internal interface IValueProvider<T> : bus
{
    adj<T> GetInnerProvider();
}
