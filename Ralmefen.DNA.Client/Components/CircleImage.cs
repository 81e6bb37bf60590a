using Xamarin.Forms;
using Xamarin.Forms.Shapes;

namespace Ralmefen.DNA.Client.Components
{
    /// <summary>
    /// An image clipped to the circle that fits its bounds (stands in for the ImageCircle plugin's
    /// CircleImage, which is not available).
    /// </summary>
    public class CircleImage : Image
    {
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            var radius = System.Math.Min(width, height) / 2;
            Clip = new EllipseGeometry(new Point(width / 2, height / 2), radius, radius);
        }
    }
}
