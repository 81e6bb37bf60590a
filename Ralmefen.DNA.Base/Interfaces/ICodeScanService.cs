using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.Interfaces
{
    public interface ICodeScanService
    {
        /// <summary>
        /// The text of a scanned QR code, or null.
        /// </summary>
        Task<string> ScanQRCodeAsync();
    }
}
