/// <summary>
/// Links a descriptor to source and target type tokens, with the member array attached later
/// through SetMembers. isBuiltIn is computed once in the constructor as true when the descriptor
/// kind is not CustomProperty, and IsCustom returns the negation of that flag.
/// </summary>
internal sealed class PropertyBinding
{
    private readonly DescriptorBase descriptor;
    private readonly IdentifierToken sourceType;
    private readonly IdentifierToken targetType;
    /// <summary>
    /// Null until SetMembers is called.
    /// </summary>
    private MemberReference[] members;
    private bool isBuiltIn;

    internal PropertyBinding(DescriptorBase descriptor, IdentifierToken sourceType, IdentifierToken targetType)
    {
        this.descriptor = descriptor;
        this.sourceType = sourceType;
        this.targetType = targetType;
        isBuiltIn = descriptor.GetKind() != PropertyKind.CustomProperty;
    }

    internal DescriptorBase GetDescriptor()
    {
        return descriptor;
    }

    internal IdentifierToken GetSourceType()
    {
        return sourceType;
    }

    internal IdentifierToken GetTargetType()
    {
        return targetType;
    }

    internal MemberReference[] GetMembers()
    {
        return members;
    }

    internal bool IsCustom()
    {
        return !isBuiltIn;
    }

    internal void SetMembers(MemberReference[] value)
    {
        members = value;
    }

    internal bool IsSameTypeAs(PropertyBinding other)
    {
        // Only source types are compared; target types and members do not affect the result.
        return TypeComparer.AreEquivalent(GetSourceType(), other.GetSourceType());
    }
}
