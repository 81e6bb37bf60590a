using System.Collections.Generic;
using System.IO;
using BigGustave;
using Ralmefen.DNA.DesktopHost.Services;
using ZXing;
using ZXing.QrCode.Internal;

namespace Ralmefen.DNA.Client.Tests
{
    /// <summary>
    /// The screen to scan: a PNG image holding the QR code of the text. ZXing can't read back a few of the codes it writes
    /// at its default error correction, so the next level is written until the host's own decoder reads the text.
    /// </summary>
    internal static class QrScreen
    {
        public static string Write(string text, string file)
        {
            foreach (var level in new[] { ErrorCorrectionLevel.L, ErrorCorrectionLevel.M, ErrorCorrectionLevel.Q, ErrorCorrectionLevel.H })
            {
                var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.ERROR_CORRECTION] = level };
                var matrix = new MultiFormatWriter().encode(text, BarcodeFormat.QR_CODE, 300, 300, hints);
                var png = PngBuilder.Create(matrix.Width, matrix.Height, false);
                for (var y = 0; y < matrix.Height; y++)
                    for (var x = 0; x < matrix.Width; x++)
                    {
                        var value = matrix[x, y] ? (byte)0 : (byte)255;
                        png.SetPixel(value, value, value, x, y);
                    }
                using (var stream = File.Create(file))
                    png.Save(stream);
                if (CodeScanService.Decode(file) == text)
                    break;
            }
            return file;
        }
    }
}
