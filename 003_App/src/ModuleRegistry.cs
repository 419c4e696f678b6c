/// <summary>
/// Collects what belongs to one named module: sections, groups, nodes, aliases, and an index of
/// members grouped by key. The Get methods hand out the live lists and dictionary, so anything
/// callers add or remove through them changes the registry itself.
/// </summary>
internal sealed class ModuleRegistry
{
  private readonly string name;
  private readonly System.Collections.Generic.List<Section> sections;
  private readonly System.Collections.Generic.List<Node> nodes;
  private readonly System.Collections.Generic.List<Group> groups;
  private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<IMember>> index;
  private readonly System.Collections.Generic.List<string> aliases;
  
  public ModuleRegistry( string name )
  {
    this.name = name;
    sections = new System.Collections.Generic.List<Section>();
    groups = new System.Collections.Generic.List<Group>();
    nodes = new System.Collections.Generic.List<Node>();
    index = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<IMember>>();
    aliases = new System.Collections.Generic.List<string>();
  }
  
  public string GetName()
  {
    return name;
  }
  
  public System.Collections.Generic.List<Section> GetSections()
  {
    return sections;
  }
  
  public System.Collections.Generic.List<Group> GetGroups()
  {
    return groups;
  }
  
  public System.Collections.Generic.List<Node> GetNodes()
  {
    return nodes;
  }
  
  public System.Collections.Generic.IEnumerable<string> GetAliases()
  {
    return aliases;
  }
  
  public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<IMember>>> GetIndex()
  {
    return index;
  }
  
  public void AddSection( Section section )
  {
    sections.Add( section );
  }
  
  public void AddGroup( Group group )
  {
    groups.Add( group );
  }
  
  /// <summary>
  /// Skips one reserved alias string fetched from ResourceLookup and any alias already present. The
  /// alias list therefore stays free of duplicates, while sections, groups and nodes accept
  /// repeats.
  /// </summary>
  public void AddAlias( string alias )
  {
    if( alias != ResourceLookup.GetString( -925733696 ) && !aliases.Contains( alias ) )
    {
      aliases.Add( alias );
    }
  }
  
  /// <summary>
  /// Appends the member to the list for its IndexKeyProvider key and creates that list on first
  /// use. Members that share a key therefore sit under one entry in insertion order.
  /// </summary>
  public void AddToIndex( IMember member )
  {
    System.Collections.Generic.List<IMember> list;
    if( !index.TryGetValue( IndexKeyProvider.GetKey( member ), out list ) )
    {
      list = new System.Collections.Generic.List<IMember>();
      index[ IndexKeyProvider.GetKey( member ) ] = list;
    }
    
    list.Add( member );
  }
  
  internal void AddNode( Node node )
  {
    nodes.Add( node );
  }
}
