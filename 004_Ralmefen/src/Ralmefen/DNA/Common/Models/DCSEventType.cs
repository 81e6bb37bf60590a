namespace Ralmefen.DNA.Common.Models
{
    public enum DCSEventType
    {
        DNA_QRCODE_SCANNED,
        DNA_REG_INFO_OBTAINED,
        DNA_PUSH_REGISTERED,
        DNA_DEVICE_REGISTERED,
        DNA_ERROR_OCCURRED,
    }

    /// <summary>
    /// Passed to the connection status callback together with the registration ids concerned.
    /// </summary>
    public enum DNAWebSocketStatus
    {
        Active,
        Failed,
        Disconnected,
        Connecting
    }
}
