/// <summary>
/// Pairs a Context with a Node, both fixed at construction and read back through two getters.
/// </summary>
internal sealed class ContextPair
{
  private Context first;
  private Node second;
  
  internal ContextPair( Context first, Node second )
  {
    this.first = first;
    this.second = second;
  }
  
  internal Context GetFirst()
  {
    return first;
  }
  
  internal Node GetSecond()
  {
    return second;
  }
}
