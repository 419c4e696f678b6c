/// <summary>
/// A leaf node identified by its label. The constructor also uses the label as the node's name and
/// marks the node as a resolved Label kind with no source, and Parent always returns null. Accept
/// hands the node to the visitor's Visit overload. SameLabel matches only another LabeledNode with
/// an equal label string.
/// </summary>
internal sealed class LabeledNode : IVisitable
{
  private readonly string label;
  
  public LabeledNode( string label )
  {
    this.label = label;
    SetName( label );
    SetSource( null );
    SetKind( NodeKind.Label );
    SetIsResolved( true );
  }
  
  public string GetLabel()
  {
    return label;
  }
  
  [System.Runtime.CompilerServices.SpecialName]
  public override ISourceNode Parent()
  {
    return null;
  }
  
  public override T Accept<T>( IVisitor<T> visitor )
  {
    ArgumentChecks.NotNull<IVisitor<T>>( visitor, ResourceLookup.GetString( -925696607 ) );
    return visitor.Visit( this );
  }
  
  public override void Accept( IVisitorBase visitor )
  {
    ArgumentChecks.NotNull<IVisitorBase>( visitor, ResourceLookup.GetString( -925696607 ) );
    visitor.Visit( this );
  }
  
  internal override bool SameLabel( IVisitable other )
  {
    ArgumentChecks.NotNull<IVisitable>( other, ResourceLookup.GetString( -925752030 ) );
    LabeledNode node = other as LabeledNode;
    return node != null && node.GetLabel() == GetLabel();
  }
}
