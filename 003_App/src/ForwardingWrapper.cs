/// <summary>
/// Answers three status queries by casting the inherited ppu object to ForwardedTarget on each call
/// and returning its matching method's result unchanged, nulls included.
/// </summary>
internal sealed class ForwardingWrapper : BaseSource, IValueHolder, IDescribable, IScopedHost, IAnnotated {
    public ForwardingWrapper(PageCatalog catalog, ForwardedTarget target) : base(catalog, target) { }
    public System.Nullable<bool> GetOptionalFlag() { return ((ForwardedTarget)(object)ppu).yme(); }
    public bool GetFlag() { return ((ForwardedTarget)(object)ppu).ymf(); }
    public System.Nullable<int> GetOptionalCount() { return ((ForwardedTarget)(object)ppu).ymg(); }
}
