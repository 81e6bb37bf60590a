/*
 * Re-shows the OTPoD step, verify or send, that matches the current view state and stores that
 * step under the general preference OTPOD_UI_MODE.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Models;
using IO.Swagger.Model;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Database;

namespace Ralmefen.DNA.Base.ViewModels
{
    public partial class AppAuthenticationViewModel : BaseViewModel
    {

        /// <summary>
        /// Does nothing unless a method is selected and its Name is OTPoD.
        /// </summary>
        private async Task RestoreOTPODSelectedModeAsync()
        {
            if (_selectedAuthMethod != null)
            {                
                if (_selectedAuthMethod?.Name == AuthMethodEnum.OTPoD)
                {
                    // IsMessageIconsVisible picks the step: true restores VERIFY, false restores
                    // SEND.
                    if (IsMessageIconsVisible)
                    {
                        await ShowUIForOTPODVerifyAsyncUI("");
                        // The preference is written only after the UI call completes, so if that
                        // call throws, the stored mode is left unchanged.
                        _accountPreference.AddGeneralPreference(new GeneralPreference() { Id = "OTPOD_UI_MODE", Value = "VERIFY" });
                    }
                    else
                    {
                        await ShowUIForOTPODSendAsyncUI();
                        _accountPreference.AddGeneralPreference(new GeneralPreference() { Id = "OTPOD_UI_MODE", Value = "SEND" });
                    }
                }
            }
        }
    }
}
