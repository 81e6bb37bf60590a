// Stand-in for the WPF head's FingerprintService (001 Services/FingerprintService.cs), which has the DNA service
// capture a sample on the Windows Biometric reader and returns it as a base64 image. Here the reader is a software
// one: a scan asks for an image file of the finger (or takes DNA_FINGERPRINT_IMAGE) and returns its bytes in base64.
using System;
using System.IO;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class FingerprintService : IFingerprintService
    {
        private TaskCompletionSource<string> _scan;
        private object _question;

        public async Task<(string, string)> ScanFingerprint(Action<string> continuesMessageCallback)
        {
            CancelFingerprintScan();
            var scan = _scan = new TaskCompletionSource<string>();
            var preset = Environment.GetEnvironmentVariable("DNA_FINGERPRINT_IMAGE");
            if (preset != null)
                scan.TrySetResult(preset);
            else
                _question = HostSettings.Renderer.AskText("fingerprint reader: put a finger on it (image file of the finger)", path => scan.TrySetResult(path ?? ""));
            var file = await scan.Task;
            if (file == null)
                return (null, "res_fingerprint_timeout");
            if (!File.Exists(file))
                return (null, "res_no_fingerprint_device");
            return (Convert.ToBase64String(File.ReadAllBytes(file)), null);
        }

        public void CancelFingerprintScan()
        {
            HostSettings.Renderer?.Withdraw(_question);
            _scan?.TrySetResult(null);
        }
    }
}
