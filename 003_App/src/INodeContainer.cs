/// <summary>
/// A handle holder that exposes its parent item and a ContextHandle for its item.
/// </summary>
internal interface INodeContainer : IHandleHolder2, IAnnotated
{
    IHandleHolder2 GetParentItem();
    ContextHandle GetItemInfo();
}
