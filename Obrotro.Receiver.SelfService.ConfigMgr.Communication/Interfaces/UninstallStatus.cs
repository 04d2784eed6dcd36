/*
 * Per-application uninstall outcome, held in UninstallResultDto.Status and written by name.
 */
namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    public enum UninstallStatus
    {
        Success = 0,
        NotFound = 1,
        Failed = 2
    }
}
