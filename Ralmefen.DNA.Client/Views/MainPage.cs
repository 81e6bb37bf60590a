using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Views
{
    /// <summary>
    /// The flyout shell: the account menu (MasterView) as Flyout and the current screen as Detail,
    /// both set by AppNavigation.
    /// </summary>
    public class MainPage : FlyoutPage
    {
    }
}
