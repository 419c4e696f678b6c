/// <summary>
/// Forwards each value request to the wrapped source by casting the inherited Source to
/// ValueSource, keeping no state of its own.
/// </summary>
internal sealed class NullableValueAdapter : BaseSource, IValueProvider2, IDescribable, IScopedHost, IAnnotated {
    public NullableValueAdapter(PageCatalog catalog, ValueSource source) : base(catalog, source) {
    }
    public System.Nullable<int> PrimaryValue() {
        // A null result is returned unchanged.
        return ((ValueSource)Source).GetPrimaryValue();
    }
    public System.Nullable<int> SecondaryValue() {
        return ((ValueSource)Source).GetSecondaryValue();
    }
}
