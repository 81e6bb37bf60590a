/*
 * Checks whether Windows Hello key credentials are supported and, if so, shows the Windows
 * user-consent prompt. The outcome reaches the caller through a callback, not a return value.
 */
using Ralmefen.DNA.Base.Interfaces;
using System;
using System.Threading.Tasks;
using Windows;
using Windows.Security.Credentials;
using Windows.Security.Credentials.UI;
using Ralmefen.DNA.Base.Models;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public class LocalAuthenticateService : ILocalAuthenticateService
    {
        public bool AuthenticateLocally(Action<bool> resultCallback)
        {
            // Without support, no prompt is started and the callback is never invoked.
            if (CanSupportAuthentication() == LocalAuthentications.None)
                return false;
            // Not awaited, so true here only means the prompt was started; the verification result
            // arrives later through resultCallback.
            _ = VerifyLocallyAsync(null, null, resultCallback);
            return true;
        }

        /// <summary>
        /// Blocks the calling thread until the KeyCredentialManager check finishes. Any failure
        /// reports None.
        /// </summary>
        public LocalAuthentications CanSupportAuthentication()
        {
            try
            {
                if (!WindowsRuntimeSystemExtensions.AsTask(KeyCredentialManager.IsSupportedAsync()).Result)
                {
                    return LocalAuthentications.None;
                }
                else
                {
                    return LocalAuthentications.WindoowsHello;
                }
            }
            catch (Exception e)
            {
                return LocalAuthentications.None;
            }
        }

        public Task<bool> OpenPinAuthentication(string title, string message, Action<bool> resultCallback)
        {
            throw new NotSupportedException();
        }

        //Only windows
        public async Task<bool> VerifyLocallyAsync(string title, string message, Action<bool> resultCallback)
        {
            try
            {
                //helps to show window popup
                var val = await UserConsentVerifier.RequestVerificationAsync("Ralmefen Authenticator");
                // Any result other than Verified, such as a cancelled prompt, reports false.
                resultCallback(val.Equals(UserConsentVerificationResult.Verified));
            }
           catch (Exception e)
            {
                // A failure to show the prompt reaches the callback as false instead of
                // propagating.
                resultCallback(false);
            }
            // Returns true in every case; only the callback carries the outcome.
            return true;
        }


    }
}
