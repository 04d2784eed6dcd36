/*
 * Fixed marker strings declared static readonly, so callers read the values at run time rather
 * than compiling them in.
 */
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  public sealed class SDKConstants
  {
    public static readonly string UserToken     = "<_%USER%_>";
    public static readonly string DomainToken   = "<_%DOMAIN%_>";
    public static readonly string PasswordToken = "<_%PASS%_>";
  }
}
