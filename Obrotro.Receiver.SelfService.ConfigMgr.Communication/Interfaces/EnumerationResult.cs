/*
 * Overall enumeration outcome, with explicit numeric values for success, failure and partial
 * results.
 */
namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    public enum EnumerationResult
    {
        Success = 0,
        Failed = 1,
        PartialEnumeration = 2
    }
}
