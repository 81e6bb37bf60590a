/*
 * Code-behind for a compiled XAML page that binds its controls to either a newly created
 * DesignOtpViewModel or an OtpViewModel passed in by the caller.
 */
using Ralmefen.DNA.Base.DesignViewModels;
using Ralmefen.DNA.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OtpView : ContentPage
    {
        public OtpView()
        {
            InitializeComponent();
            // Without an argument, the page binds to its own DesignOtpViewModel instead of any
            // caller-supplied view model.
            BindingContext = new DesignOtpViewModel();
        }
        public OtpView(OtpViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
        }
    }
}
