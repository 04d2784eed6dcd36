namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    /// <summary>
    /// Encodes the status of a store callimg the ConfigMgr SDK - used per store
    /// </summary>
    public enum StoreStatus
    {
        FullEnumeration = 0,
        PartialEnumeration = 1,
        AuthFailure = 2,
        GeneralFailure = 3,
        NetworkFailure = 4
    }
}
