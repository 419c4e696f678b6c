/*
 * Collects shell link settings: target path, file path, icon, arguments, working directory and
 * window style. CreateShellLink turns them into a new shell link COM object, passes the file path
 * through that object's persist interface using a token shared by all builders, and commits. The
 * builder keeps the COM objects it created and releases them on the next CreateShellLink call, on
 * Dispose, or in the finalizer.
 */
using System.Runtime.InteropServices;

[ComVisible( false )]
public sealed class ShortcutBuilder : IShortcutTarget, IShortcutSaver, System.IDisposable
{
  private string filePath;
  private string targetPath;
  private IPersistFile persistFile;
  private IShellLink shellLink;
  private IconInfo iconInfo;
  private string arguments;
  private string workingDirectory;
  private WindowStyle windowStyle;
  
  /// <summary>
  /// Both paths are required, and null and empty strings both throw ArgumentNullException.
  /// </summary>
  public ShortcutBuilder( string targetPath, string filePath )
  {
    if( string.IsNullOrEmpty( targetPath ) )
    {
      throw new System.ArgumentNullException( ResourceLookup.GetString( -925653355 ), ArgumentMessages.StringRequired() );
    }
    
    if( string.IsNullOrEmpty( filePath ) )
    {
      throw new System.ArgumentNullException( ResourceLookup.GetString( -925653352 ), ArgumentMessages.StringNullOrEmpty() );
    }
    
    SetTargetPath( targetPath );
    SetFilePath( filePath );
  }
  
  /// <summary>
  /// Created once for all builders and passed by ref to SetValue, so any value that call writes
  /// back is what every later call receives.
  /// </summary>
  internal static LockToken lockToken = ServiceHub.Instance.CreateLockToken();
  
  public string GetFilePath()
  {
    return filePath;
  }
  
  public void SetFilePath( string value )
  {
    if( string.IsNullOrEmpty( value ) )
    {
      throw new System.ArgumentNullException( ResourceLookup.GetString( -925653341 ), ArgumentMessages.StringNullOrEmpty() );
    }
    
    filePath = value;
  }
  
  [System.Runtime.CompilerServices.SpecialName]
  public string TargetPath()
  {
    return targetPath;
  }
  
  [System.Runtime.CompilerServices.SpecialName]
  public void SetTargetPath( string value )
  {
    if( string.IsNullOrEmpty( value ) )
    {
      throw new System.ArgumentNullException( ResourceLookup.GetString( -925653322 ), ArgumentMessages.StringNullOrEmpty() );
    }
    
    targetPath = value;
  }
  
  public IconInfo GetIconInfo()
  {
    return iconInfo;
  }
  
  public void SetIconInfo( IconInfo value )
  {
    iconInfo = value;
  }
  
  public string GetArguments()
  {
    return arguments;
  }
  
  public void SetArguments( string value )
  {
    arguments = value;
  }
  
  public string GetWorkingDirectory()
  {
    return workingDirectory;
  }
  
  public void SetWorkingDirectory( string value )
  {
    workingDirectory = value;
  }
  
  public WindowStyle GetWindowStyle()
  {
    return windowStyle;
  }
  
  public void SetWindowStyle( WindowStyle value )
  {
    windowStyle = value;
  }
  
  [System.Runtime.CompilerServices.SpecialName]
  internal override IShellLink CreateShellLink()
  {
    // Objects left from an earlier call are released first, so repeated calls do not hold on to
    // old instances.
    if( shellLink != null )
    {
      System.Runtime.InteropServices.Marshal.ReleaseComObject( ( object )shellLink );
      shellLink = null;
    }
    
    shellLink = ( IShellLink )( object )new ShellLinkObject();
    if( persistFile != null )
    {
      System.Runtime.InteropServices.Marshal.ReleaseComObject( ( object )persistFile );
      persistFile = null;
    }
    
    // Both fields refer to the same COM object, seen through its persist interface.
    persistFile = ( IPersistFile )( object )shellLink;
    shellLink.SetPath( TargetPath() );
    IconInfo icon = GetIconInfo();
    if( !string.IsNullOrEmpty( icon.GetPath() ) )
    {
      shellLink.SetIconLocation( GetIconInfo().GetPath(), GetIconInfo().GetIndex() );
    }
    
    // Arguments and working directory are set only when non-empty; otherwise they are left
    // untouched.
    if( !string.IsNullOrEmpty( GetArguments() ) )
    {
      shellLink.SetArguments( GetArguments() );
    }
    
    if( !string.IsNullOrEmpty( GetWorkingDirectory() ) )
    {
      shellLink.SetWorkingDirectory( GetWorkingDirectory() );
    }
    
    // The enum value is passed on as its integer, so WindowStyle members must match the numbers
    // SetShowCmd expects.
    shellLink.SetShowCmd( ( uint )( int )GetWindowStyle() );
    LockRequest request = new LockRequest( GetFilePath() );
    try
    {
      LockResult result = persistFile.SetValue( ref lockToken, request );
      if( !LockStatus.Succeeded( result ) )
      {
        // A failed result stops before Commit, and the request is disposed in either case.
        throw new LockException( result );
      }
      
      persistFile.Commit();
    }
    finally
    {
      ( ( System.IDisposable )request ).Dispose();
    }
    
    // The returned object is still owned by the builder and is released by Dispose or by the next
    // call.
    return shellLink;
  }
  
  protected void ReleaseResources( bool disposing )
  {
    if( disposing )
    {
      filePath = null;
    }
    
    if( persistFile != null )
    {
      System.Runtime.InteropServices.Marshal.ReleaseComObject( ( object )persistFile );
      persistFile = null;
    }
    
    if( shellLink != null )
    {
      System.Runtime.InteropServices.Marshal.ReleaseComObject( ( object )shellLink );
      shellLink = null;
    }
  }
  
  public void Dispose()
  {
    ReleaseResources( true );
    System.GC.SuppressFinalize( this );
  }
  
  ~ShortcutBuilder()
  {
    ReleaseResources( false );
  }
}
