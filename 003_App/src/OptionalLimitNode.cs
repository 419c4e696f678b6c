/// <summary>
/// A base node with three extra settings: an exclusive flag, an optional limit and an optional
/// priority, all fixed at construction and read back unchanged.
/// </summary>
internal class OptionalLimitNode : BaseNode, IValueHolder, IDescribable, IScopedHost, IAnnotated
{
  private readonly bool exclusive;
  private readonly System.Nullable<int> limit;
  private readonly System.Nullable<bool> priority;
  /// <summary>
  /// Shorthand for a node that is neither exclusive nor limited and has no priority.
  /// </summary>
  public OptionalLimitNode( ParentContext context, bool optional )
    : this( context, optional, false, default(System.Nullable<int>), default(System.Nullable<bool>) )
  {
    
  }
  
  public OptionalLimitNode( ParentContext context, bool optional, bool exclusive, System.Nullable<int> limit, System.Nullable<bool> priority )
    : base( context, optional )
  {
    // Exclusive and a limit cannot be combined, so passing both throws before the settings are
    // stored.
    if( exclusive && limit.HasValue )
    {
      throw new System.InvalidOperationException( ErrorMessages2.ExclusiveWithLimit() );
    }
    
    this.exclusive = exclusive;
    this.limit = limit;
    this.priority = priority;
  }
  
  [System.Runtime.CompilerServices.SpecialName]
  public System.Nullable<bool> Priority()
  {
    return priority;
  }
  
  [System.Runtime.CompilerServices.SpecialName]
  public bool Exclusive()
  {
    return exclusive;
  }
  
  [System.Runtime.CompilerServices.SpecialName]
  public System.Nullable<int> Limit()
  {
    return limit;
  }
}
