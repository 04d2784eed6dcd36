namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    /// <summary>
    /// The serialised enumeration response exchanged with the ConfigMgr COM server
    /// </summary>
    public class EnumerationResponse
    {
    }
}
