/// <summary>
/// Mutable holder pairing a context handle with a scope handle, each read and replaced
/// independently with no validation.
/// </summary>
internal sealed class ExecutionContext
{
    private ContextHandle context;
    private ScopeHandle scope;

    public ContextHandle GetContext()
    {
        return context;
    }

    public void SetContext(ContextHandle value)
    {
        context = value;
    }

    public ScopeHandle GetScope()
    {
        return scope;
    }

    public void SetScope(ScopeHandle value)
    {
        scope = value;
    }
}
