/// <summary>
/// Immutable pairing of a label with an inner node: both fields are set once in the constructor and
/// returned unchanged by the getters.
/// </summary>
internal sealed class LabeledNode2 : NodeBase {
	
	private readonly string label;
	
	private readonly NodeBase inner;
	
	/// <summary>
	/// Neither argument is checked, so a null label or inner node is stored and later returned as
	/// null.
	/// </summary>
	public LabeledNode2(string label, NodeBase inner, ContextKind context) : base(context)
	{
		this.label = label;
		this.inner = inner;
	}
	
	public override ExpressionKind Kind()
	{
		return ExpressionKind.Labeled;
	}
	
	public string GetLabel()
	{
		return this.label;
	}
	
	public NodeBase GetInner()
	{
		return this.inner;
	}
}
