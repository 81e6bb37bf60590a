/*
 * Defines a Xamarin.Forms page whose content comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Ralmefen.DNA.Client.Views.Common;

namespace Ralmefen.DNA.Client.Views.Common
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FidoDeviceListView : ContentPage
	{
		public FidoDeviceListView ()
		{
			// Builds the XAML-declared elements, so named elements stay null until this call.
			InitializeComponent ();
		}
	}
}
