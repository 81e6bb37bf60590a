/*
 * Registered as the WPF renderer for every Xamarin.Forms ScrollView, it hides the native vertical
 * scroll bar as soon as a native control exists.
 */
using System.Windows.Controls;
using Ralmefen.DNA.Client.Renderers;
using Xamarin.Forms.Platform.WPF;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.ScrollView), typeof(Ralmefen.DNA.Client.Wpf.Renderers.DNAScrolViewRenderer))]

namespace Ralmefen.DNA.Client.Wpf.Renderers
{
    public class DNAScrolViewRenderer : ScrollViewRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.ScrollView> e)
        {
            base.OnElementChanged(e);
            // Control can be null here, and the scroll bar setting needs the native ScrollViewer.
            if (Control != null)
            {
                Control.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            }
        }
    }
}
