/*
 * Routes to the platform effect registered under the ID "ralmefen.ContentPageTitleFontEffect".
 */
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Effects
{
    public class ContentPageTitleFontEffect : RoutingEffect
    {
        public ContentPageTitleFontEffect() : base("ralmefen.ContentPageTitleFontEffect")
        {

        }
    }
}
