/// <summary>
/// Holds an ordered run of visitable children and checks their layout on construction: every child
/// except the last must be a ChildMarker, and the last must be a TerminalMarker. Any other layout
/// throws ParseException, while an empty sequence passes. GetTerminal returns the node of the last
/// child.
/// </summary>
internal sealed class ChildSequence : NodeCollection
{
  public ChildSequence( System.Collections.Generic.IEnumerable<IVisitable> children )
    : base( children )
  {
    ValidateOrder();
  }
  
  public ChildSequence( params IVisitable[] children )
    : base( children )
  {
    ValidateOrder();
  }
  
  internal Node GetTerminal()
  {
    // The cast relies on the constructor check, which puts a TerminalMarker in the last position.
    return ( ( TerminalMarker )( object )this.GetLast() ).GetNode();
  }
  
  private void ValidateOrder()
  {
    int num = 0;
    bool terminalSeen = false;
    using( System.Collections.Generic.IEnumerator<IVisitable> enumerator = this.GetEnumerator() )
    {
      while( enumerator.MoveNext() )
      {
        IVisitable child = enumerator.Current;
        if( ( object )child is ChildMarker )
        {
          if( num == this.GetCount() - 1 )
          {
            throw new ParseException( ErrorMessages.MisplacedMarker() );
          }
        }
        else
        {
          if( !( ( object )child is TerminalMarker ) )
          {
            throw new ParseException( ErrorMessages.UnexpectedChild( child.GetType().Name ) );
          }
          
          // Example: with three children num runs from 0 to 2, so a TerminalMarker at index 0 or 1
          // fails because num < 2.
          if( num < this.GetCount() - 1 || terminalSeen )
          {
            throw new ParseException( ErrorMessages.MisplacedMarker() );
          }
          
          terminalSeen = true;
        }
        
        num++;
      }
    }
  }
}
