/// <summary>
/// Type with no members, whose only content is its identity.
/// </summary>
internal sealed class EmptyMarker
{
}
