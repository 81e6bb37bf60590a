/*
 * Xamarin.Forms page for keystroke training: it binds a TrainKeystrokeViewModel, sends keys from
 * two text inputs to the view model's key-item methods, and runs its TrainTokenCommand when input
 * is completed. The constructors set the resources and the visibility of the MacKeyPasswordLout
 * and MacKeyOpenLout layouts. OnAppearing then attaches the callbacks, sets focus for the platform
 * and calls Init last.
 */
using Ralmefen.DNA.Base.ViewModels;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrainKeystrokeView : ContentPage
    {
        /// <summary>
        /// Assigned only in Setup; OnAppearing and both Completed handlers read it.
        /// </summary>
        TrainKeystrokeViewModel _viewModel;

        public TrainKeystrokeView()
        {
            InitializeComponent();
        }

        public TrainKeystrokeView(TrainKeystrokeViewModel viewModel)
        {
            Setup(viewModel);
            MacKeyPasswordLout.IsVisible = false;
            MacKeyOpenLout.IsVisible = false;
        }

        public TrainKeystrokeView(TrainKeystrokeViewModel viewModel, int id)
        {
            // These dictionaries are merged before Setup calls InitializeComponent; id 0 picks the
            // Mac dictionary and any other id picks the MacBlack one.
            Resources.MergedDictionaries.Add(DnaResourceDictionary.SharedInstanse);
            if (id == 0)
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMac.SharedInstance);
            }
            else
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMacBlack.SharedInstance);
            }

            Setup(viewModel);
            MacKeyPasswordLout.IsVisible = true;
            MacKeyOpenLout.IsVisible = true;
        }

        /// <summary>
        /// InitializeComponent must run before the constructors touch named controls such as
        /// MacKeyPasswordLout.
        /// </summary>
        void Setup(TrainKeystrokeViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            _viewModel = viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Stores the view model's runtime type on the shared platform service each time the
            // page appears.
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();

            TxtOpenText.KeyActionCallback = _viewModel.AddOpenTextKeyItem;
            TxtSecretText.KeyActionCallback = _viewModel.AddPasswordKeyItem;

            if (_viewModel.PlatformService.IsMac())
            {

                // Hide Entry
                TxtOpenText.IsVisible = false;
                TxtSecretText.IsVisible = false;

                // Focus Label
                LblKeyStrokeOpenText.Focus();

            }
            else
            {
                // Focus on Entry
                Task.Factory.StartNew(async () =>
                {
                    // Wait for the page to load
                    await Task.Delay(100);

                    // Focus is queued onto the main thread because the delayed task runs on a
                    // background thread.
                    _viewModel.PlatformService.BeginInvokeOnMainThread(() =>
                    {
                        TxtOpenText.Focus();
                    });
                });
            }

            // Init runs only after both key callbacks are attached.
            _viewModel.Init();
        }

        void TxtSecretText_Completed(object sender, EventArgs e)
        {
            // Submits the training token, then sends focus back to the open-text input for the
            // next entry.
            _viewModel.TrainTokenCommand.Execute(null);
            TxtOpenText.Focus();
        }


        void TxtOpenText_Completed(object sender, EventArgs e)
        {
            // In password mode the open-text Completed event does not train; the secret input's
            // Completed handler does.
            if (!_viewModel.IsPasswordMode)
            {
                _viewModel.TrainTokenCommand.Execute(null);
            }
        }
    }
}
