/// <summary>
/// Exposes an optional ComponentOptions source, with HasSource telling whether one is present.
/// </summary>
internal interface WriteOptions
{
    ComponentOptions GetSource();
    bool HasSource();
}
