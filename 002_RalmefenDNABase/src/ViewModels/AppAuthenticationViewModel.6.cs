using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Models;
using IO.Swagger.Model;
using Ralmefen.DNA.Common.Services;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.News;

namespace Ralmefen.DNA.Base.ViewModels
{
    public partial class AppAuthenticationViewModel : BaseViewModel
    {

        /// <summary>
        /// Shows the send or verify screen for the message-code method and stores that mode under
        /// OTPOD_UI_MODE; does nothing unless a method is selected and it is OTPoD.
        /// </summary>
        private async Task RestoreOTPODSelectedModeAsync()
        {
            if (_selectedAuthMethod != null)
            {                
                if (_selectedAuthMethod?.Name == AuthMethodEnum.OTPoD)
                {
                    // Visible message icons mean a code was already sent, so the verify screen is
                    // restored; otherwise the send screen.
                    if (IsMessageIconsVisible)
                    {
                        await ShowUIForOTPODVerifyAsyncUI("");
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
        private async Task<T> CheckTokenAsync<T>(string tokenId) where T : class
        {
            var response = await _authenticationService.CheckTokenAsync<T>(tokenId).ConfigureAwait(true);

            // A missing response also enters this branch, and response.Code is then read from
            // null.
            if (response?.Data?.Result == null)
            {
                // Non-200 is reported as a network error; a 200 with no result is reported as a
                // server error with a fallback text.
                if (response.Code != 200)
                {
                    ErrorMessage = TextProvider.GetNetworkErrorMessage(response.Code, response.ErrorMessage);
                }
                else
                {
                    ErrorMessage = TextProvider.GetServerErrorMessage(response.Data?.Error, TextProvider.GetValue("failed_to_get_correct_data"));
                }
                LoggerService.Error(Tag, $"CheckToken {_selectedAuthMethod.Name} failed: {ErrorMessage}");
                
                // Callers get null on any failure and must check for it; ErrorMessage holds the
                // reason.
                return default(T);
            }
            else
            {
                return response.Data.Result;
            }
        }
    }
}
