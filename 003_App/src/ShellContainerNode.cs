/// <summary>
/// Wraps an awk item as a node under a PageCatalog owner. The owner supplies the root name and the
/// assembly descriptor, and the item itself serves as the parent scope. Members are built by the
/// owner's assembly descriptor from this node and the owner. The child node is requested through
/// childCache with a static factory that builds it from the owner and the item's oyl result.
/// </summary>
internal sealed class ShellContainerNode :
    AttributeOwner,
    ek,
    cif,
    Section,
    IResolvable,
    IAnnotated2,
    IAnnotated
{
    protected readonly PageCatalog owner;
    protected awk item;

    private readonly LazyCache<ShellContainerNode, IScopedHost> childCache = new LazyCache<ShellContainerNode, IScopedHost>();

    public ShellContainerNode(PageCatalog owner, awk item) : base(item)
    {
        this.owner = owner;
        this.item = item;
    }

    public string Name
    {
        get
        {
            return this.item.Name;
        }
    }

    [global::System.Runtime.CompilerServices.SpecialName()]
    public string GetIdentifier()
    {
        return this.owner.GetRootName();
    }
    [global::System.Runtime.CompilerServices.SpecialName()]
    public NodeKind2 GetOwnerContext()
    {
        return NodeKind2.ValueTerm;
    }
    [global::System.Runtime.CompilerServices.SpecialName()]
    public fv GetCategory()
    {
        return fv.Value;
    }
    [global::System.Runtime.CompilerServices.SpecialName()]
    public IScopedHost GetChildNode()
    {
        return this.childCache.ntw(
            this, childFactory, null);
    }

    [global::System.Runtime.CompilerServices.SpecialName()]
    public override DescriptorInfo GetAssembly()
    {
        return this.owner.GetAssembly();
    }

    [global::System.Runtime.CompilerServices.SpecialName()]
    public override IOwnerScope GetParent()
    {
        return this.item;
    }

    /// <summary>
    /// Static and non-capturing: the node arrives as the argument, so one delegate instance serves
    /// every ShellContainerNode.
    /// </summary>
    private static readonly global::System.Func<ShellContainerNode, IScopedHost> childFactory = (node) =>
    {
        return node.CreateChildNode();
    };
    protected override global::System.Collections.Generic.IEnumerable<IMember> BuildMembers()
    {
        // Both this node and its owner go to the descriptor, so members can depend on the page
        // catalog as well as the item.
        return this.GetAssembly().njw(
            this, this.owner);
    }

    private IScopedHost CreateChildNode()
    {
        return DescriptorInfo.nju(this.owner, this.item.oyl());
    }
}
