/// <summary>
/// Association key that carries a single BadCyclicEntity error built from the given name and
/// location.
/// </summary>
internal sealed class CyclicDependencyError : AssociationKey
{
    public CyclicDependencyError(string name, ErrorLocation location)
        : base(name, new EdmError[] { new EdmError(location, PrimitiveTypeErrors.BadCyclicEntity, ErrorMessages2.BadCyclicEntity(name)) })
    {
    }
}
