/// <summary>
/// Combines resolvable and annotated contracts with a NodeKind2 owner context and a string
/// identifier.
/// </summary>
internal interface Section : IResolvable, IAnnotated2, IAnnotated
{
    NodeKind2 GetOwnerContext();
    string GetIdentifier();
}
