/// <summary>
/// Wraps one shared NetworkListManagerClass from the Windows API Code Pack. Every method first
/// calls NetworkGuard.EnsureSupported and then queries the manager, and results for networks and
/// connections are wrapped in the app's own collection or item types.
/// </summary>
internal static class NetworkListService
{
  /// <summary>
  /// Created by the static initializer when the class is first used, before any EnsureSupported
  /// call runs, and shared by all callers.
  /// </summary>
  private static Microsoft.WindowsAPICodePack.Net.NetworkListManagerClass manager = new Microsoft.WindowsAPICodePack.Net.NetworkListManagerClass();
  
  public static NetworkCollection GetNetworks( NetworkQuery query )
  {
    NetworkGuard.EnsureSupported();
    return new NetworkCollection( manager.GetNetworks( query ) );
  }
  
  public static NetworkItem GetNetwork( System.Guid networkId )
  {
    NetworkGuard.EnsureSupported();
    return new NetworkItem( manager.GetNetwork( networkId ) );
  }
  
  public static NetworkConnectionCollection GetNetworkConnections()
  {
    NetworkGuard.EnsureSupported();
    return new NetworkConnectionCollection( manager.GetNetworkConnections() );
  }
  
  public static NetworkConnectionItem GetNetworkConnection( System.Guid connectionId )
  {
    NetworkGuard.EnsureSupported();
    return new NetworkConnectionItem( manager.GetNetworkConnection( connectionId ) );
  }
  
  public static bool HasInternetAccess()
  {
    NetworkGuard.EnsureSupported();
    return manager.IsConnectedToInternet;
  }
  
  public static bool HasConnection()
  {
    NetworkGuard.EnsureSupported();
    return manager.IsConnected;
  }
  
  public static Connectivity GetConnectivity()
  {
    NetworkGuard.EnsureSupported();
    return manager.GetConnectivity();
  }
}
