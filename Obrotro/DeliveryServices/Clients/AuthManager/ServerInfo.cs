/*
 * Result of DetermineServerType; GatewayInfo stays null when no gateway data was reported.
 */
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  public class ServerInfo
  {
    public ServerType ServerType;
    public GatewayInfo GatewayInfo;

    public ServerInfo()
    {
      ServerType = ServerType.Unknown;
    }
  }
}
