/// <summary>
/// Exposes a name and a title as two separate strings.
/// </summary>
internal interface INamedSource2
{
    string GetName();
    string GetTitle();
}
