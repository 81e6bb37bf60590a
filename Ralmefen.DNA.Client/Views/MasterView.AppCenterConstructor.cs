/*
 * Supplies the parameterless constructor for the XAML-compiled master page, which does nothing
 * beyond building the page from its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Microsoft.AppCenter.Analytics;
using Ralmefen.DNA.Client.ViewModels;
using Ralmefen.DNA.Client.Models;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Client.Interfaces;
using Autofac;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;


namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterView : ContentPage
    {
		public MasterView()
        {
            // Builds the page's visual tree from the compiled XAML, so named elements stay null
            // until this runs.
            InitializeComponent();

        }
	}
}
