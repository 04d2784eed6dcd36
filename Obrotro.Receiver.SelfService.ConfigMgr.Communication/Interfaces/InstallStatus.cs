/*
 * Per-application install outcome, held in InstallResultDto.Status; the explicit values keep each
 * member's number fixed if members are reordered.
 */
namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    /// <summary>
    /// Status of install operations
    /// </summary>
    public enum InstallStatus
    {
        Success = 0,
        AlreadyInstalled = 1,
        NotFound = 2,
        AuthFailure = 3,
        GeneralFailure = 4,
        NetworkFailure = 5,
        InstallFailure = 6
    }
}
