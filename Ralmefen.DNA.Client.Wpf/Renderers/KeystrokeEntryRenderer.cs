/*
 * Renders KeystrokeEntry as a styled WPF text box that reports every key press and release to the
 * entry's KeyActionCallback. Each report carries 1 for down or 2 for up, plus the key's
 * virtual-key code. Handlers are attached when the native control is created and detached on
 * dispose.
 */
using Ralmefen.DNA.Client.Renderers;
using Ralmefen.DNA.Common;
using System.Windows;
using System.Windows.Input;
using Keys = System.Windows.Forms.Keys;
using KeysConverter = System.Windows.Forms.KeysConverter;

[assembly: Xamarin.Forms.ExportRenderer(typeof(KeystrokeEntry), typeof(Ralmefen.DNA.Client.Wpf.Renderers.KeystrokeEntryRenderer))]

namespace Ralmefen.DNA.Client.Wpf.Renderers
{
    public class KeystrokeEntryRenderer : Xamarin.Forms.Platform.WPF.EntryRenderer
    {
        private KeysConverter _keysConverter;

        protected override void OnElementChanged(Xamarin.Forms.Platform.WPF.ElementChangedEventArgs<Xamarin.Forms.Entry> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                // The default look is kept when the WPFTextboxStyle resource is missing or is not
                // a Style.
                var style = System.Windows.Application.Current.Resources["WPFTextboxStyle"] as Style;
                if (style != null)
                {
                    Control.Style = style;
                }

                _keysConverter = new KeysConverter();

                Control.KeyDown += Control_KeyDown;
                Control.KeyUp += Control_KeyUp;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Control != null)
            {
                // Detaching the handlers stops the native text box from keeping the renderer
                // reachable.
                Control.KeyDown -= Control_KeyDown;
                Control.KeyUp -= Control_KeyUp;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Release events are reported with action code 2.
        /// </summary>
        private void Control_KeyUp(object sender, KeyEventArgs e)
        {
            ((KeystrokeEntry)Element).KeyActionCallback?.Invoke(2, GetClearKeyNumber(e));
        }

        /// <summary>
        /// Press events are reported with action code 1.
        /// </summary>
        private void Control_KeyDown(object sender, KeyEventArgs e)
        {
            var keyNumber = KeyInterop.VirtualKeyFromKey(e.Key);
            ((KeystrokeEntry)Element).KeyActionCallback?.Invoke(1, GetClearKeyNumber(e));
        }

        private static int GetClearKeyNumber(KeyEventArgs e)
        {
            // For keys pressed with Alt, WPF reports Key.System and puts the real key in
            // SystemKey, so that key is used instead.
            int keyNumber = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
            // Folds the left and right Shift, Ctrl and Alt codes into their generic codes; for
            // example, left Shift 0xA0 becomes Shift 0x10.
            if (keyNumber == 0xA0 || keyNumber == 0xA1) keyNumber = 0x10;
            if (keyNumber == 0xA2 || keyNumber == 0xA3) keyNumber = 0x11;
            if (keyNumber == 0xA4 || keyNumber == 0xA5) keyNumber = 0x12;
            return keyNumber;
        }
    }
}
