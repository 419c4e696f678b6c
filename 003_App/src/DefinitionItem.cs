/// <summary>
/// An akn entry built from a name, a value and a kind that also keeps a NodeBase reference,
/// returned unchanged by GetDefinition.
/// </summary>
internal sealed class DefinitionItem : akn
{
    
    private readonly NodeBase definition;
    
    public DefinitionItem(string name, string value, NodeBase definition, ContextKind kind) : 
            base(name, value, kind)
    {
        this.definition = definition;
    }
    
    public NodeBase GetDefinition()
    {
        return definition;
    }
}
