/*
 * Waits 100 milliseconds, then asks the view model's platform service to move keyboard focus to
 * TxtOpenText on the main thread.
 */
using System;
using Xamarin.Forms;
using Ralmefen.DNA.Base.ViewModels;
using System.Threading.Tasks;
 

namespace Ralmefen.DNA.Client.Views
{
    public partial class TrainKeystrokeView : ContentPage
    {

        private async Task SetChecked()
        {
            await Task.Delay(100);
            // Focus changes a UI control, so it is queued onto the main thread.
            _viewModel.PlatformService.BeginInvokeOnMainThread(() =>
            {
                TxtOpenText.Focus();
            });
        }

    }
}
