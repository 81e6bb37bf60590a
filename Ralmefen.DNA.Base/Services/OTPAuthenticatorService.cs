using System.Threading;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Common.Services
{
    /// <summary>
    /// Submits the passcode of an OTP link (the OTP screen) to the link's SSO server, for the link's context
    /// (DnaContextObjId). A mobile head listens on the link's Firebase path for the verification result; a desktop has no
    /// Firebase (FirebaseService does nothing), so the result is the one the submit answers, and Listen only opens the
    /// wait that Close ends.
    /// </summary>
    public class OTPAuthenticatorService : IOTPAuthenticatorService
    {
        private const string LogTag = "OTPAuthenticatorService";
        private readonly OTPParameter _parameter;
        private readonly IRestService _restService;
        private readonly ILoggerService _loggerService;
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public OTPAuthenticatorService(OTPParameter parameter, IRestService restService, ILoggerService loggerService)
        {
            _parameter = parameter;
            _restService = restService;
            _loggerService = loggerService;
        }

        public Task Listen()
        {
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }
            _loggerService.Info(3, LogTag, $"waiting for the result of {_parameter?.FirebasePath} in the submit's answer");
            return Task.CompletedTask;
        }

        /// <summary>
        /// True when the server verified the code: its answer is the result it writes to the Firebase path, code 0.
        /// A code without an auth method is sent for the link's auth method.
        /// </summary>
        public async Task<bool> Verify(OTPCredential credential)
        {
            if (_parameter == null)
            {
                return false;
            }
            var response = await _restService.Post<OTPResult>(_parameter.SsoApiServerUri, _parameter.SsoCredentialSubmitUri, new
            {
                dnaContextObjId = _parameter.DnaContextObjId,
                loginName = _parameter.LoginName,
                applicationName = _parameter.ApplicationName,
                authMethod = credential.AuthMethod ?? _parameter.AuthMethod,
                otp = credential.Credential
            }, null, _cancellationTokenSource.Token).ConfigureAwait(false);
            _loggerService.Info(3, LogTag, $"OTP submit: {response.Code} {response.Data?.Code} {response.Data?.DnaVerifyStatus} {response.Data?.Message ?? response.ErrorMessage}");
            return response.Code == 200 && response.Data?.Code == 0;
        }

        public void Close()
        {
            _cancellationTokenSource.Cancel();
        }
    }
}
