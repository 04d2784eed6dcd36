namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    /// <summary>
    /// Result of the install operation for one application
    /// </summary>
    public class InstallResult
    {
        public string Id { get; set; }

        public string InternalId { get; set; }

        public InstallStatus Status { get; set; }

        public string Message { get; set; }
    }
}
