using System;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.Base.Services
{
    /// <summary>
    /// Fingerprint token scanning for heads without the DNA service: a phone offers no fingerprint
    /// reader to apps, so a scan reports that no device is there.
    /// </summary>
    public class CommonFingerprintService : IFingerprintService
    {
        public Task<(string, string)> ScanFingerprint(Action<string> continuesMessageCallback)
        {
            return Task.FromResult<(string, string)>((null, "res_no_fingerprint_device"));
        }

        public void CancelFingerprintScan()
        {
        }
    }

    /// <summary>
    /// Named by the view models (using alias); no member is called.
    /// </summary>
    public interface IFidoAuthenticatorService
    {
    }
}
