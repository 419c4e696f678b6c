/// <summary>
/// Supplies content as cev and turns one Binding into another.
/// </summary>
internal interface IContentSource
{
    cev GetContent();
    Binding Transform(Binding binding);
}
