/*
 * Looks for a barcode on screen by minimizing the active window, capturing each screen in turn and
 * decoding it with ZXing. The first decoded text is returned; when no screen yields a result, the
 * task carries null. The window is restored in both cases. All work runs synchronously, and the
 * task is already complete when it is returned.
 */
using System.Linq;
using Ralmefen.DNA.Base.Interfaces;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Windows.Interop;
using ZXing;
using MessageBox = System.Windows.MessageBox;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public class CodeScanService : ICodeScanService
    {
        public Task<string> ScanQRCodeAsync()
        {
            // SingleOrDefault throws if more than one window reports itself active.
            var window = System.Windows.Application.Current.Windows.OfType<Window>().SingleOrDefault(x => x.IsActive);
            if (window != null)
            {
                // Minimizing keeps the app's own window from covering the code being captured.
                window.WindowState = WindowState.Minimized;
            }
            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                using (Bitmap printscreen = new Bitmap(screen.Bounds.Width, screen.Bounds.Height))
                {
                    using (Graphics graphics = Graphics.FromImage(printscreen))
                    {
                        // Copies the whole screen, starting from its own top-left corner, into a
                        // bitmap of the screen's size.
                        graphics.CopyFromScreen(screen.Bounds.X, screen.Bounds.Y, 0, 0, printscreen.Size);
                        var reader = new BarcodeReader();
                        var result = reader.Decode(printscreen);
                        if (result != null)
                        {
                            ShowWindow(window);
                            return Task.FromResult(result.Text);
                        }
                    }
                }
            }
            ShowWindow(window);
            return Task.FromResult<string>(null);
        }

        private void ShowWindow(Window window)
        {
            if (window == null) return;
            if (!window.IsVisible)
            {
                window.Show();
            }
            window.WindowState = WindowState.Normal;
            window.Activate();
            // Toggling Topmost brings the restored window in front of other windows without
            // keeping it on top.
            window.Topmost = true; 
            window.Topmost = false; 
            window.Focus();        
        }
    }
}
