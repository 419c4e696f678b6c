/// <summary>
/// Session passing its catalog and token to BaseSource; FindPosition casts base.ppu back to
/// SessionToken and returns hjj(), which may be null.
/// </summary>
internal sealed class ChannelSession : BaseSource, IConnectionState, IDescribable, IScopedHost, IAnnotated {

    public ChannelSession(PageCatalog catalog, SessionToken token) : base(catalog, token) { }

    public int? FindPosition() {
        return ((SessionToken)(object)base.ppu).hjj();
    }
}
