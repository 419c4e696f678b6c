/// <summary>
/// Error node holding exactly one EdmError, built from the location, code
/// BadNonComputableAssociationEnd and ErrorMessages2.fju(name).
/// </summary>
internal sealed class NonComputableAssociationError : aky, ITypeMarker
{
    
    public NonComputableAssociationError(vq context, string name, ErrorLocation location) : 
            base(context, name, new EdmError[] {
                    new EdmError(location, PrimitiveTypeErrors.BadNonComputableAssociationEnd, ErrorMessages2.fju(name))})
    {
    }
}
