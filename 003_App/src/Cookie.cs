/// <summary>
/// Holds a cookie name, an optional value and a sequence of attribute pairs. ToString writes them
/// out as one string of semicolon-separated name=value items.
/// </summary>
internal sealed class Cookie
{
  private string name;
  private string value;
  /// <summary>
  /// The sequence given to the constructor is kept as it is and not materialised, so ToString
  /// enumerates it again on every call.
  /// </summary>
  private System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> attributes;
  
  public Cookie( string name, string value, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> attributes )
  {
    ArgumentChecks.NotNullOrEmpty( name, ResourceLookup.GetString( -925734838 ) );
    ArgumentChecks.NotNull<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>>>( attributes, ResourceLookup.GetString( -925753800 ) );
    Name = name;
    SetValue( value );
    SetAttributes( attributes );
  }
  
  public string Name
  {
    get
    {
      return name;
    }
    
    private set
    {
      name = value;
    }
  }
  
  public string GetValue()
  {
    return value;
  }
  
  private void SetValue( string value )
  {
    this.value = value;
  }
  
  public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> GetAttributes()
  {
    return attributes;
  }
  
  private void SetAttributes( System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> value )
  {
    attributes = value;
  }
  
  /// <summary>
  /// Example: name id, value 7, and attributes Path=/ and Secure with a null value give
  /// id=7;Path=/;Secure, with no spaces after the semicolons.
  /// </summary>
  public override string ToString()
  {
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    AppendPair( sb, Name, GetValue() );
    foreach( System.Collections.Generic.KeyValuePair<string, string> pair in GetAttributes() )
    {
      sb.Append( ';' );
      AppendPair( sb, pair.Key, pair.Value );
    }
    
    return sb.ToString();
  }
  
  private static void AppendPair( System.Text.StringBuilder sb, string key, string value )
  {
    sb.Append( key );
    // A null value writes the key alone with no equals sign, while an empty string still writes
    // key=.
    if( value != null )
    {
      sb.Append( '=' );
      sb.Append( value );
    }
  }
}
