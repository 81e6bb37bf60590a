/*
 * Registered as the WPF renderer for every Xamarin.Forms Picker, it applies the ComboBoxStyle
 * resource when present and centres the combo box content vertically.
 */
using Ralmefen.DNA.Client.Renderers;
using System.Windows;
using Xamarin.Forms.Platform.WPF;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Picker), typeof(Ralmefen.DNA.Client.Wpf.Renderers.WpfPicker))]

namespace Ralmefen.DNA.Client.Wpf.Renderers
{
    public class WpfPicker : PickerRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Picker> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                // The default style is kept when the resource is missing or is not a Style.
                var style = Application.Current.Resources["ComboBoxStyle"] as Style;
                if (style != null)
                {
                    Control.Style = style;
                }
                Control.VerticalContentAlignment = VerticalAlignment.Center;
            }
        }
    }
}
