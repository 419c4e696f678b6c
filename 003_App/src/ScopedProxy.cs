/// <summary>
/// Wraps a ProxyTarget under a HostContext; the source node and assembly come from the target,
/// while the activity flag and parent scope come from the host.
/// </summary>
internal abstract class ScopedProxy : AttributeOwner, IScopedHost, IAnnotated {
	private readonly HostContext host;

	private readonly ProxyTarget target;

	/// <summary>
	/// The same host also goes to the base AttributeOwner constructor.
	/// </summary>
	protected ScopedProxy(HostContext host, ProxyTarget target) : base(host) {
		this.host = host;
		this.target = target;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public ISourceNode Source()
    {
	    return target;
    }

    [System.Runtime.CompilerServices.SpecialName]
	public bool IsActive()
    {
	    return host.sia();
    }

    [System.Runtime.CompilerServices.SpecialName]
	public override DescriptorInfo GetAssembly()
    {
	    return target.GetAssembly();
    }

    [System.Runtime.CompilerServices.SpecialName]
	public override IOwnerScope GetParent()
    {
	    return host;
    }

    public override string ToString() {
		return DebugFormatter.hot(this);
	}
}
