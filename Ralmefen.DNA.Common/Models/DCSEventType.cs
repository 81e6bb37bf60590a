namespace Ralmefen.DNA.Common.Models
{
    public enum DCSEventType
    {
        DNA_QRCODE_SCANNED,
        DNA_REG_INFO_OBTAINED,
        DNA_PUSH_REGISTERED,
        DNA_DEVICE_REGISTERED,
        DNA_ERROR_OCCURRED,
        /// <summary>
        /// A plain message event (e.g. "dna.reginfo_obtained" sent after an enrolment QR is read).
        /// </summary>
        Message,
    }

    /// <summary>
    /// Passed to the connection status callback together with the registration ids concerned.
    /// </summary>
    public enum DNAWebSocketStatus
    {
        Active,
        Failed,
        Disconnected,
        Connecting,
        /// <summary>
        /// Other names of Active and Disconnected, used by the WPF head's socket service.
        /// </summary>
        Connected = Active,
        Closed = Disconnected
    }
}
