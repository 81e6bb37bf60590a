/*
 * Routes to the platform effect resolved under the ID "ralmefen.EntryLineColorEffect".
 */
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Effects
{
    public class EntryLineColorEffect : RoutingEffect
    {
        public EntryLineColorEffect() : base("ralmefen.EntryLineColorEffect")
        {

        }
    }
}
