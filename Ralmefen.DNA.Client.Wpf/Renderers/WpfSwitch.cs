/*
 * Registered as the WPF renderer for every Xamarin.Forms Switch, it applies the WPFCheckbox style
 * when that resource is a Style and stretches the native control to fill its space.
 */
using System.Windows;
using Ralmefen.DNA.Client.Renderers;
using Xamarin.Forms.Platform.WPF;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Switch), typeof(Ralmefen.DNA.Client.Wpf.Renderers.WpfSwitch))]

namespace Ralmefen.DNA.Client.Wpf.Renderers
{
    public class WpfSwitch : SwitchRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Switch> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                // A missing or non-Style resource leaves the default look in place.
                var style = Application.Current.Resources["WPFCheckbox"] as Style;
                if (style != null)
                {
                    Control.Style = style;
                }

                Control.VerticalAlignment = VerticalAlignment.Stretch;
                Control.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
        }
    }
}
