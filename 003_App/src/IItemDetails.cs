/// <summary>
/// Adds to IAnnotated access to an asc item and its IQueryNode settings.
/// </summary>
internal interface IItemDetails : IAnnotated
{
    asc GetItem();
    IQueryNode GetSettings();
}
