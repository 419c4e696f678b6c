/// <summary>
/// Holds a primary, a default and an optional override name. The effective name is the override
/// when one is set, and otherwise the default.
/// </summary>
internal sealed class NameSettings
{
  private string primaryName;
  private string defaultName;
  private string overrideName;
  
  public NameSettings()
  {
    
  }
  
  public string GetPrimaryName()
  {
    return primaryName;
  }
  
  public void SetPrimaryName( string value )
  {
    ArgumentChecks.NotNullOrEmpty( value, ResourceLookup.GetString( -925757552 ) );
    primaryName = value;
  }
  
  public string GetDefaultName()
  {
    return defaultName;
  }
  
  public void SetDefaultName( string value )
  {
    ArgumentChecks.NotNullOrEmpty( value, ResourceLookup.GetString( -925757524 ) );
    defaultName = value;
  }
  
  /// <summary>
  /// Example: with override null and default main this returns main, and after SetOverrideName with
  /// alt it returns alt.
  /// </summary>
  public string GetEffectiveName()
  {
    return overrideName ?? GetDefaultName();
  }
  
  public void SetOverrideName( string value )
  {
    ArgumentChecks.NotEmpty( value, ResourceLookup.GetString( -925757501 ) );
    overrideName = value;
  }
  
  /// <summary>
  /// A null settings object is returned unchanged; otherwise both the primary and the default name
  /// must already have been set.
  /// </summary>
  internal static NameSettings Validate( NameSettings settings )
  {
    if( settings != null )
    {
      ArgumentChecks.NotNull<string>( settings.GetPrimaryName(), ResourceLookup.GetString( -925757478 ) );
      ArgumentChecks.NotNull<string>( settings.GetDefaultName(), ResourceLookup.GetString( -925757696 ) );
    }
    
    return settings;
  }
}
