/// <summary>
/// Holds the title, description, tag and required flag of an import, alongside the name, scope and
/// context kept by ScopedDescriptor. All four values are set once in the constructor and only read
/// back through getters.
/// </summary>
internal sealed class ImportDescriptor : ScopedDescriptor {
    private readonly string title;

    private readonly string description;

    private readonly string tag;

    private readonly bool isRequired;

    public ImportDescriptor(string name, string title, string description, string tag, bool isRequired, ScopeType scope, ContextKind context) : base(name, scope, context) {
        this.title = title;
        this.description = description;
        this.tag = tag;
        this.isRequired = isRequired;
    }

    public string GetTitle() {
        return this.title;
    }

    public string GetDescription() {
        return this.description;
    }

    public string GetTag() {
        return this.tag;
    }

    public bool GetIsRequired() {
        return this.isRequired;
    }
}
