/// <summary>
/// A handle holder that links to its parent node and enumerates its child nodes, so a tree can be
/// walked both ways.
/// </summary>
internal interface IChildContainer : IHandleHolder2, IAnnotated
{
    IHandleHolder2 GetParentNode();
    System.Collections.Generic.IEnumerable<IHandleHolder2> GetChildNodes();
}
