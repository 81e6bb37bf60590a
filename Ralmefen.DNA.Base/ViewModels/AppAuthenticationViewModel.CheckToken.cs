// Left out of the build (see README): a second copy of the token check that AppAuthenticationViewModel.MethodChange.cs
// builds as CheckTokenAsyncUI<T>.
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
        private async Task<T> CheckTokenAsync<T>(string tokenId) where T : class
        {
            var response = await _authenticationService.CheckTokenAsync<T>(tokenId).ConfigureAwait(true);

            // A missing response also enters this branch, and is reported as a network error.
            if (response?.Data?.Result == null)
            {
                // Non-200 is reported as a network error; a 200 with no result is reported as a
                // server error with a fallback text.
                if (response?.Code != 200)
                {
                    ErrorMessage = TextProvider.GetNetworkErrorMessage(response?.Code ?? DNARestConstants.NetworkError, response?.ErrorMessage);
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
