namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    /// <summary>
    /// An application offered by a store
    /// </summary>
    public class AvailableApplication
    {
        public string Id { get; set; }

        public string InternalId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }
    }
}
