/*
 * Registered for every Xamarin.Forms Button on WPF, this renderer gives each native button the
 * application's WPFButtonStyle resource right after the base renderer has set it up.
 */
using System.Windows;
using Ralmefen.DNA.Client.Renderers;
using Xamarin.Forms.Platform.WPF;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Button), typeof(Ralmefen.DNA.Client.Wpf.Renderers.WPFButtonRenderer))]

namespace Ralmefen.DNA.Client.Wpf.Renderers
{
    public class WPFButtonRenderer : ButtonRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Button> e)
        {
            base.OnElementChanged(e);
            // Styling needs the native button, so it waits until after the base call and is
            // skipped while Control is null.
            if (Control != null)
            {
                // A missing resource key gives null, and then the platform's default button style
                // stays in place.
                var style = Application.Current.Resources["WPFButtonStyle"] as Style;
                if (style != null)
                {
                    Control.Style = style;
                }
            }
        }
    }
}
