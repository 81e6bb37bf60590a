namespace Ralmefen.DNA.Common
{
    /// <summary>
    /// Outcome of a FIDO operation. It has two new-device cases besides plain success, failure and
    /// no support.
    /// </summary>
    public enum FidoResultStatus
    {
        Success,
        Failed,
        NewDevice,
        SuspectNewDevice,
        NotSupported
    }
}
