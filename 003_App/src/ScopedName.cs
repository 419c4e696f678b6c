/// <summary>
/// Holds a required name and an owner scope that can be set at most once, either through the
/// constructor or later through AssignOwner.
/// </summary>
internal sealed class ScopedName : IScopeBase, IScopeOwner
{
  private readonly string name;
  private OwnerScope owner;
  
  public ScopedName( string name )
  {
    ArgumentGuard2.NotNull<string>( name, ResourceLookup.GetString( -925734838 ) );
    this.name = name;
  }
  
  public ScopedName( string name, OwnerScope owner )
  {
    ArgumentGuard2.NotNull<string>( name, ResourceLookup.GetString( -925734838 ) );
    ArgumentGuard2.NotNull<OwnerScope>( owner, ResourceLookup.GetString( -925733002 ) );
    this.name = name;
    this.owner = owner;
  }
  
  public string Name
  {
    get
    {
      return name;
    }
  }
  
  [System.Runtime.CompilerServices.SpecialName]
  public OwnerScope Owner()
  {
    return owner;
  }
  
  public void AssignOwner( OwnerScope owner )
  {
    ArgumentGuard2.NotNull<OwnerScope>( owner, ResourceLookup.GetString( -925733002 ) );
    // A second assignment fails, including when the owner was passed to the constructor, so the
    // first owner always stays in place.
    if( this.owner != null )
    {
      throw new System.InvalidOperationException( ErrorMessages2.OwnerAlreadySet() );
    }
    
    this.owner = owner;
  }
}
