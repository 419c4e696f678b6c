/// <summary>
/// An annotated member with a display name, a cif icon and an IAnnotated2 parent.
/// </summary>
internal interface IMember : IAnnotated
{
    string GetDisplayName();
    cif GetIcon();
    IAnnotated2 GetParentNode();
}
