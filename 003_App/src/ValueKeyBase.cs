/// <summary>
/// Abstract component whose equality asks Is for compatibility and derives its hash from its
/// options.
/// </summary>
internal abstract class ValueKeyBase : AbstractBaseComponent {
    protected ValueKeyBase(ComponentOptions options, ProviderFactory factory) : base(options, factory) {
    }

    public bool IsCompatibleWith(ValueKeyBase other) {
        var result = Is(other);
        return result.HasValue ? result.Value : true;
    }

    /// <summary>
    /// An argument that is not a ValueKeyBase reaches IsCompatibleWith as null through the as cast.
    /// </summary>
    public override bool Equals(object other) => IsCompatibleWith(other as ValueKeyBase);

    public override int GetHashCode() => HashHelper.Ambiguate<int>(GetOptions(), new int[1]);
}
