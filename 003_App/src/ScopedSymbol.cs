/// <summary>
/// Abstract named symbol bound to an asb parent type and a host module. Both are required and fixed
/// at construction, then exposed through getters.
/// </summary>
internal abstract class ScopedSymbol : bej, kz, IResolvable, aln, IAnnotated {
    private readonly asb parentType;

    private readonly IScopedHost module;

    private readonly bfh<xj> entries = new bfh<xj>();

    [System.Runtime.CompilerServices.SpecialName]
    public abstract xq __n2a440ccfa97b0868cb0ddbec();

    protected ScopedSymbol(asb parentType, string name, IScopedHost module) : base(name) {
        // Each argument is passed to ArgumentGuard2.jut with its own name string before it is
        // stored.
        ArgumentGuard2.jut<asb>(parentType, ResourceLookup.con(-925735632));
        ArgumentGuard2.jut<IScopedHost>(module, ResourceLookup.con(-925733365));
        this.parentType = parentType;
        this.module = module;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public IScopedHost GetModule() {
        return this.module;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public asb GetParentType() {
        return this.parentType;
    }
}
