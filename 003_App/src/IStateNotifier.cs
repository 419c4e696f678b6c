/// <summary>
/// Marks the start and the end of a span through Begin and End.
/// </summary>
internal interface IStateNotifier
{
    void Begin();
    void End();
}
