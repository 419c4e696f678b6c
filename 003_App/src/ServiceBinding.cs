/// <summary>
/// Binds a name, which is passed to the base, to an owning HostContext2 and a Resolved value. The
/// owner and the value are each passed to ArgumentGuard2.jut with their own key before they are
/// stored, and no member here changes them later.
/// </summary>
internal sealed class ServiceBinding : bej, ISymbol, IResolvable, IAnnotated
{
    
    private readonly HostContext2 owner;
    
    private Resolved resolved;
    
    public ServiceBinding(HostContext2 owner, string name, Resolved resolved) : 
            base(name)
    {
        ArgumentGuard2.jut<HostContext2>(owner, ResourceLookup.con(-925735632));
        ArgumentGuard2.jut<Resolved>(resolved, ResourceLookup.con(-925733002));
        this.owner = owner;
        this.resolved = resolved;
    }
    
    [System.Runtime.CompilerServices.SpecialName]
    public HostContext2 GetOwner()
    {
        return owner;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public Resolved __na807e9b8adedcfeafe125ff3()
    {
        return resolved;
    }
}
