// Stand-in for the WPF head's CodeScanService (001 Services/CodeScanService.cs), which grabs each screen and looks
// for a QR code with ZXing.Net. Here the "screen" is a PNG image file, asked for when a scan starts (or taken from
// DNA_QR_IMAGE); it is decoded with BigGustave and the QR code read with ZXing.Net. Null when none is found.
using System;
using System.Threading.Tasks;
using BigGustave;
using Ralmefen.DNA.Base.Interfaces;
using ZXing;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class CodeScanService : ICodeScanService
    {
        public Task<string> ScanQRCodeAsync()
        {
            var result = new TaskCompletionSource<string>();
            var preset = Environment.GetEnvironmentVariable("DNA_QR_IMAGE");
            if (preset != null)
                result.SetResult(Decode(preset));
            else
                HostSettings.Renderer.AskText("QR code scan: the screen to scan (PNG image file)", path => result.TrySetResult(path == null ? null : Decode(path)));
            return result.Task;
        }

        public static string Decode(string pngFile)
        {
            try
            {
                var png = Png.Open(pngFile);
                var pixels = new byte[png.Width * png.Height * 3];
                for (var y = 0; y < png.Height; y++)
                    for (var x = 0; x < png.Width; x++)
                    {
                        var p = png.GetPixel(x, y);
                        var i = (y * png.Width + x) * 3;
                        pixels[i] = p.R;
                        pixels[i + 1] = p.G;
                        pixels[i + 2] = p.B;
                    }
                var source = new RGBLuminanceSource(pixels, png.Width, png.Height, RGBLuminanceSource.BitmapFormat.RGB24);
                return new BarcodeReaderGeneric().Decode(source)?.Text;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
