/*
 * Xamarin.Forms page that binds a reset-device view model as its binding context and hands all
 * work to it. Constructors with a view model merge resource dictionaries, chosen by a theme id,
 * before the XAML loads. On appearing, the page records the view model's type on the platform
 * service and then loads it. Pressing return in either of two entries runs the same submit
 * command.
 */
using System;
using Ralmefen.DNA.Base.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Fido2ResetDeviceView : ContentPage
    {
        /// <summary>
        /// Assigned only in Setup, so the parameterless constructor leaves it null.
        /// </summary>
        private Ralmefen.DNA.Base.ViewModels.Common.Fido2ResetDeviceViewModel _viewModel;
        public Fido2ResetDeviceView()
        {
            InitializeComponent();
        }

        public Fido2ResetDeviceView(Ralmefen.DNA.Base.ViewModels.Common.Fido2ResetDeviceViewModel viewModel)
        {
            Setup(viewModel);
        }

        public Fido2ResetDeviceView(Ralmefen.DNA.Base.ViewModels.Common.Fido2ResetDeviceViewModel viewModel, int id)
        {
            // Merged before Setup runs InitializeComponent, so the XAML's resource lookups can
            // find these dictionaries.
            this.Resources.MergedDictionaries.Add(DnaResourceDictionary.SharedInstanse);
            // An id of 0 selects the Mac dictionary; any other value, negatives included, selects
            // the black variant.
            if (id == 0)
            {
                this.Resources.MergedDictionaries.Add(DnaResourceDictionaryMac.SharedInstance);
            }
            else
            {
                this.Resources.MergedDictionaries.Add(DnaResourceDictionaryMacBlack.SharedInstance);
            }
            Setup(viewModel);
        }

        private void Setup(Ralmefen.DNA.Base.ViewModels.Common.Fido2ResetDeviceViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            _viewModel = viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            _viewModel.Load();
        }

        private void ConfirmPin_Completed(object sender, EventArgs e)
        {
            // Both entries' Completed handlers submit through the same command, with no parameter.
            _viewModel.SubmitActionCommand.Execute(null);
        }

        private void ActivationCode_Completed(object sender, EventArgs e)
        {
            _viewModel.SubmitActionCommand.Execute(null);
        }

        protected override bool OnBackButtonPressed()
        {
            // ClearTasks has an empty body, so back navigation acts as the base page's does.
            this.ClearTasks();
            return base.OnBackButtonPressed();
        }

        public void ClearTasks()
        {
        }
    }
}
