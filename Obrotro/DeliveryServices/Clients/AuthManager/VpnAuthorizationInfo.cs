/*
 * Plain holder filled by VpnAuthContext.GetAuthorizationInfo. A new instance starts with
 * AuthenticationResult.None and null strings.
 */
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  public class VpnAuthorizationInfo
  {
    public AuthenticationResult m_AuthenticationResult;
    public string m_Authorization;
    public string m_SessionLogonPointUrl;

    public VpnAuthorizationInfo()
    {
      m_AuthenticationResult = AuthenticationResult.None;
    }
  }
}
