/*
 * Converts an Emgu CV Mat into a WPF BitmapSource through a GDI bitmap handle, which is released
 * once the source is built.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Emgu.CV;

namespace Ralmefen.DNA.Client.Wpf.Renderers
{
    /// <summary>
    /// Turns a camera frame into an image source for the WPF Image controls.
    /// </summary>
    public static class BitmapSourceConvert
    {
        [DllImport("gdi32")]
        private static extern int DeleteObject(IntPtr o);

        public static BitmapSource ToBitmapSource(Mat image)
        {
            using (var bitmap = image.ToBitmap())
            {
                // GetHbitmap creates a GDI object that garbage collection does not free; the
                // finally block deletes it even when the conversion throws.
                var hBitmap = bitmap.GetHbitmap();
                try
                {
                    return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(hBitmap);
                }
            }
        }
    }
}
