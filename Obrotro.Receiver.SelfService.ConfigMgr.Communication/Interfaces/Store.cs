namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    /// <summary>
    /// A store and how its enumeration went
    /// </summary>
    public class Store
    {
        public string Id { get; set; }

        public StoreStatus Status { get; set; }

        public string Message { get; set; }
    }
}
