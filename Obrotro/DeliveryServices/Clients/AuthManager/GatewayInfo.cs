/*
 * Settings for one gateway, defaulting to Enterprise edition and no authentication type.
 * LogonPointUrl must be set before Connection marshals it.
 */
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  public class GatewayInfo
  {
    public string LogonPointUrl;
    public string FriendlyName;
    public GatewayEdition Edition;
    public GatewayAuthType AuthenticationType;

    public GatewayInfo()
    {
      Edition = GatewayEdition.Enterprise;
      AuthenticationType = GatewayAuthType.None;
    }
  }
}
