/// <summary>
/// Abstract source of the app's providers with one process-wide active instance. It starts as a
/// DefaultFactory, and SetActive replaces it for every later GetActive caller.
/// </summary>
internal abstract class ProviderFactory
{
  public abstract ObjectHandle Handle();
  
  public abstract void SetHandle( ObjectHandle handle );
  
  public abstract ReaderFactory Reader();
  
  public abstract WriterFactory Writer();
  
  public abstract LoggerBase Logger();
  
  public abstract ToggleState Toggle();
  
  public abstract ToggleState Toggle( bool enabled );
  
  public abstract SchedulerBase Scheduler();
  private static ProviderFactory active = new DefaultFactory();
  
  public static ProviderFactory GetActive()
  {
    return active;
  }
  
  internal static void SetActive( ProviderFactory factory )
  {
    active = factory;
  }
  
  /// <summary>
  /// Used where a handle must exist, so a null from Handle becomes a NotImplementedException.
  /// </summary>
  internal ObjectHandle GetRequiredHandle()
  {
    ObjectHandle handle = Handle();
    if( handle == null )
    {
      throw new System.NotImplementedException( ExceptionMessages.HandleNotSet() );
    }
    
    return handle;
  }
  
  protected ProviderFactory()
  {
    
  }
}
