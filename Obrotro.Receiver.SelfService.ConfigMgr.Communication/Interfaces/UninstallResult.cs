namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    /// <summary>
    /// Result of the uninstall operation for one application
    /// </summary>
    public class UninstallResult
    {
        public string Id { get; set; }

        public string InternalId { get; set; }

        public UninstallStatus Status { get; set; }

        public string Message { get; set; }
    }
}
