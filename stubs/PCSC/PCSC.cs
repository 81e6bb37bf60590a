// Compile-only stand-in for GS.PCSC / GS.SCard (the PC/SC smart-card library of the WPF head's AccessCardService,
// not served). There is no card reader here: ListReaders answers none, every card operation throws
// WinSCardException (SCARD_E_NO_READERS_AVAILABLE) and Disconnect does nothing. HexFormatting is real.
using System;
using System.Linq;
using GS.Apdu;
using GS.SCard;
using GS.SCard.Const;

namespace GS.SCard.Const
{
    public enum SCARD_SCOPE
    {
        USER = 0,
        TERMINAL = 1,
        SYSTEM = 2
    }

    public enum SCARD_SHARE_MODE
    {
        Exclusive = 1,
        Shared = 2,
        Direct = 3
    }

    [Flags]
    public enum SCARD_PROTOCOL
    {
        Undefined = 0,
        T0 = 1,
        T1 = 2
    }
}

namespace GS.SCard
{
    public class WinSCardException : Exception
    {
        public const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;

        public WinSCardException(string functionName, uint status, string message) : base(message)
        {
            WinSCardFunctionName = functionName;
            Status = status;
        }

        public string WinSCardFunctionName { get; }
        public uint Status { get; }
    }

    public class WinSCard
    {
        public string[] ListReaders() => new string[0];

        public void EstablishContext()
        {
            throw NoReader(nameof(EstablishContext));
        }

        internal static WinSCardException NoReader(string functionName) =>
            new WinSCardException("SCard" + functionName, WinSCardException.SCARD_E_NO_READERS_AVAILABLE, "No smart card reader is available.");
    }
}

namespace GS.Apdu
{
    public class RespApdu
    {
        public byte[] Data { get; set; }
        public int SW1SW2 { get; set; }
    }
}

namespace GS.PCSC
{
    public class PCSCReader
    {
        public WinSCard SCard { get; } = new WinSCard();

        public void Connect(string readerName, SCARD_SCOPE scope) => throw WinSCard.NoReader(nameof(Connect));
        public void Connect() => throw WinSCard.NoReader(nameof(Connect));
        public void ActivateCard(SCARD_SHARE_MODE shareMode, SCARD_PROTOCOL protocol) => throw WinSCard.NoReader(nameof(ActivateCard));
        public void ActivateCard() => throw WinSCard.NoReader(nameof(ActivateCard));
        public RespApdu Exchange(string apdu) => throw WinSCard.NoReader("Transmit");

        public void Disconnect()
        {
        }
    }
}

namespace GS.Util.Hex
{
    public static class HexFormatting
    {
        public static string ToHexString(byte[] data, bool spaceSeparated) =>
            string.Join(spaceSeparated ? " " : string.Empty, (data ?? new byte[0]).Select(b => b.ToString("X2")));
    }
}
