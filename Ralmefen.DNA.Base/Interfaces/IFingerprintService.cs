using System;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.Interfaces
{
    public interface IFingerprintService
    {
        /// <summary>
        /// Scans one finger; gives (data, error).
        /// </summary>
        Task<(string, string)> ScanFingerprint(Action<string> continuesMessageCallback);
        void CancelFingerprintScan();
    }
}
