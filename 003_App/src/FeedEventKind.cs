/// <summary>
/// Names the stages a feed reader passes through, from Start through feed, entry and navigation
/// link boundaries to Exception or Completed.
/// </summary>
internal enum FeedEventKind
{
    Start,
    FeedStart,
    FeedEnd,
    EntryStart,
    EntryEnd,
    NavigationLinkStart,
    NavigationLinkEnd,
    EntityReferenceLink,
    Exception,
    Completed
}
