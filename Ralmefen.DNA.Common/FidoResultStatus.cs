namespace Ralmefen.DNA.Common
{
    /// <summary>
    /// Outcome of a FIDO operation. It has two new-device cases besides plain success, failure,
    /// no support, a key that does not match and a timeout.
    /// </summary>
    public enum FidoResultStatus
    {
        Success,
        Fail,
        NewDevice,
        SuspectNewDevice,
        NotSupported,
        NotMatch,
        Timeout
    }
}
