/*
 * Registered for every Xamarin.Forms Entry on WPF, this renderer gives each native textbox the
 * application's WPFTextboxStyle resource once the base renderer has built it.
 */
using Ralmefen.DNA.Client.Renderers;
using System.Windows;
using System.Windows.Controls;
using Xamarin.Forms.Platform.WPF;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Entry), typeof(Ralmefen.DNA.Client.Wpf.Renderers.WPFTextboxRenderer))]

namespace Ralmefen.DNA.Client.Wpf.Renderers
{
    public class WPFTextboxRenderer : Xamarin.Forms.Platform.WPF.EntryRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Entry> e)
        {
            base.OnElementChanged(e);
            // The base call must come first, because the native textbox only exists afterwards;
            // with no Control, nothing is styled.
            if (Control != null)
            {
                // Same style lookup as KeystrokeEntryRenderer. If the resource is missing, the
                // platform's default textbox look remains.
                var style = Application.Current.Resources["WPFTextboxStyle"] as Style;
                if (style != null)
                {
                    // Assigning Style replaces any style the control had before.
                    Control.Style = style;                    
                }
            }
        }
    }
}
