/*
 * Code-behind for a XAML-compiled PIN setup view that builds its controls and can drop keyboard
 * focus from the PIN field.
 */
using System.Runtime.CompilerServices;
using Ralmefen.DNA.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views.Common
{
    /// <summary>
    /// PIN setup view.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PinSetupView : ContentView
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public PinSetupView()
        {
            // This creates the controls declared in XAML, so TxtPin is only set after it runs.
            InitializeComponent();
        }

        void UnfocusAll()
        {
            TxtPin.Unfocus();
        }
    }
}
