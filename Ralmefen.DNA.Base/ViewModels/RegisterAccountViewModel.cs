/*
 * Enrollment has two entry points, ScanQrCode for a scanned code and LoadUrlData for a link, and
 * both end in GetDataFromServer. That method posts the session id to the registration query,
 * builds an AccountItem and policy from the reply, posts a message event to the returned channel
 * url with the returned access token, then opens the account editor. A bad status, a server error
 * or a failed validation is logged and shown in an alert instead. Successive requests share one
 * CancellationTokenSource field. LoadGuideMessage runs separately and only loads guide text and
 * the consent dialog.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Models;
using Newtonsoft.Json;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Base.Helpers;
using System.Threading;
using Ralmefen.DNA.Base.Enums;


namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// Enrolls an account from a scanned QR code or a link: fetches registration details, notifies
    /// the channel and opens the account editor.
    /// </summary>
    public class RegisterAccountViewModel : BaseViewModel
    {
        private readonly ICodeScanService _codeScanService;
        private readonly IRestService _restService;
        private readonly IFileReaderService _fileReaderService;
        private readonly ILocalDatabaseService _localDatabaseService;
        /// <summary>
        /// Null until the first request; GetDataFromServer replaces it on each call so that a later
        /// call can cancel the post still in flight.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Starts as the scan instruction text and is replaced by LoadGuideMessage only when a
        /// guide file is read.
        /// </summary>
        private string _guideText;
        public RegisterAccountViewModel(ICodeScanService codeScanService, IPlatformService platformService, IAppStyles appStyles,
            IRestService restService, IFileReaderService fileReaderService, ILocalDatabaseService localDatabaseService, AnalyticsOptionsViewModel analyticsOptionsViewModel,
            ILoggerService loggerService) : base(loggerService, appStyles, platformService, "RegisterAccountVM")
        {
            _codeScanService = codeScanService;
            _restService = restService;
            _fileReaderService = fileReaderService;
            _localDatabaseService = localDatabaseService;
            AnalyticsOptionsViewModel = analyticsOptionsViewModel;
            // The private setter raises no change notification, so this constructor value is the
            // only one a view sees.
            ScanQRCodeVisible = true;
            _guideText = TextProvider.GetValue("scan_qr_code_instruction");
            // The lambda awaits ScanQrCode, so a scan followed by a server request counts as one
            // command run.
            ScanQRCodeCommand = new ActionCommand(async () => await ScanQrCode());
        }

        public ICommand ScanQRCodeCommand { get; private set; }
        public bool ScanQRCodeVisible{get; private set;}

        public AnalyticsOptionsViewModel AnalyticsOptionsViewModel { get; private set; }

        public string GuideText
        {
            get { return _guideText; }
            set { _guideText = value; OnPropertyChanged(nameof(GuideText)); }
        }

        /// <summary>
        /// Mobile platforms read the mobile guide file; the name ends in the current language, e.g.
        /// "dna_initial_guide_mobile.en.txt".
        /// </summary>
        public async Task LoadGuideMessage()
        {
            var fileName = "dna_initial_guide";
            if (PlatformService.IsIOS() || PlatformService.IsAndroid())
            {
                fileName = "dna_initial_guide_mobile";
            }
            var content =
               await _fileReaderService.GetTextFromFile($"{ fileName}.{PlatformService.CurrentLanguage}.txt");

            // A null result keeps the current guide text; the assignment is queued to the main
            // thread because the awaited read may resume on another thread.
            if (content != null)
            {
                PlatformService.BeginInvokeOnMainThread(() =>
                {GuideText = content;});
            }

            if (PlatformService.IsIOS() || PlatformService.IsAndroid() || PlatformService.IsUWP())
            {
                 // No stored "analytics_enabled" value means consent was never given or refused,
                 // so the dialog is shown; any stored value, even false, skips it.
                 if(await _localDatabaseService.GetKeyValueAsync("analytics_enabled").ConfigureAwait(true) == null) {
                    PlatformService.BeginInvokeOnMainThread(() =>
                    {
                        AnalyticsOptionsViewModel.ReloadOptions();
                        AnalyticsOptionsViewModel.ShowAnalyticsDialog = true;

                    });

                 }
            }
            // Runs on every platform, after the guide text and consent check have been queued.
            PlatformService.TryToDeleteAccounts();
        }

        /// <summary>
        /// Link path: the caller supplies already parsed data, so the scan and its invalid-code
        /// alert are skipped.
        /// </summary>
        public async Task LoadUrlData(AccountRegisterData accountRegisterData)
        {
            await GetDataFromServer(accountRegisterData);
        }

        private async Task ScanQrCode()
        {
            // The scanned string is parsed first; a null result means the code could not be read
            // as an account, and no request is sent.
            var accountRegisterData = QRCodeHelper.GetAccountItemFromString(await _codeScanService.ScanQRCodeAsync());
            if (accountRegisterData == null)
            {
                PlatformService.DisplayAlertOnUI(TextProvider.GetValue("invalid_qr_dialog_title"), TextProvider.GetValue("invalid_qr_account_code_message"));
                return;
            }

            await GetDataFromServer(accountRegisterData);
        }

        private async Task GetDataFromServer(AccountRegisterData accountRegisterData)
        {
            // Set on the calling thread; the success path and the error path each clear it on the
            // main thread.
            IsBusy = true;
            var requestObject = new AccountRegisterRequest()
            {
                SessionId = accountRegisterData.SessionId
            };
            // A newer request cancels the one still running, so only the last scan or link reaches
            // the server.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            _cancellationTokenSource = new CancellationTokenSource();
            // The registration query sends no access token (null); only the event post below uses
            // the token taken from this reply.
            var registerResponse = await _restService.Post<RegisterAPIQueryInfoResponse>(accountRegisterData.BaseUrl,
                CommonAppSettings.RegisterAPIQueryInfo, requestObject,
                 null, _cancellationTokenSource.Token);
            // Both an OK status and a zero server error with a valid result are needed; everything
            // else falls through to the error alert below.
            if (registerResponse.Code == (int)HttpStatusCode.OK)
            {
                if (registerResponse.Data.Error == 0 && registerResponse.Data.ValidateResult())
                {

                    // A missing url list is stored as "[]" instead of "null" in ServerUrls.
                    registerResponse.Data.Result.SsoServerUrls = registerResponse.Data.Result.SsoServerUrls ?? new System.Collections.Generic.List<string>();
                    var accountItem = new AccountItem
                    {
                        LoginId = registerResponse.Data.Result.User.LoginName,
                        ServerUserId = registerResponse.Data.Result.User.Id,
                        DomainName = registerResponse.Data.Result.User.DomainName,
                        DomainId = registerResponse.Data.Result.User.DomainId,
                        Description = registerResponse.Data.Result.User.Description,
                        SenderId = registerResponse.Data.Result.Fcm.SenderId,
                        DcsUrl = registerResponse.Data.Result.Dcs.Url.ToString(),
                        ServerUrls = JsonConvert.SerializeObject(registerResponse.Data.Result.SsoServerUrls),
                        IsSupportOTP = true,
                        SessionId = accountRegisterData.SessionId,
                        BaseUrl = accountRegisterData.BaseUrl,
                        SessionTimeoutMins = registerResponse.Data.Result.Policy.SessionTime,
                        AccessToken = registerResponse.Data.Result.Dcs.AccessToken
                    };
                    // The policy is built from the same remote Policy object whose SessionTime
                    // already filled SessionTimeoutMins.
                    var policy = DNAPolicy.GetFromRemoteObject(registerResponse.Data.Result.Policy);
                    accountItem.DNARemotePolicy = policy;
                    // The earlier source is replaced without being cancelled or disposed.
                    _cancellationTokenSource = new CancellationTokenSource();
                    // The response is not checked: navigation goes on even when the channel
                    // message fails to send.
                    var notificationResponse = await _restService.Post<DCSEventResponse>(accountItem.DcsUrl,
                        CommonAppSettings.DCSEventAPI, new DCSEventNotification()
                        {
                            DCSEventType = DCSEventType.Message.ToString(),
                            Id = Guid.NewGuid().ToString(),
                            Message = "dna.reginfo_obtained",
                            Target = accountRegisterData.SessionId
                        }, accountItem.AccessToken, _cancellationTokenSource.Token);
                    // Cleared before navigating, so the editor does not start from a list left by
                    // an earlier account.
                    PlatformService.PolicyImpromentObjectList = null;
                    PlatformService.BeginInvokeOnMainThread(() => { IsBusy = false; });
                    // accountItem is handed to AddOrEditAccountViewModel as its navigation
                    // parameter; the return skips the error handling below.
                    PlatformService.NavigateToOnUI(typeof(AddOrEditAccountViewModel), accountItem);
                    return;
                }
            }

            // Error text picks the first cause: network status, then server error code, then
            // failed validation.
            var error = registerResponse.Code != (int)HttpStatusCode.OK ? TextProvider.GetNetworkErrorMessage(registerResponse.Code, registerResponse.ErrorMessage) :
                registerResponse.Data.Error != 0 ? TextProvider.GetServerErrorMessage(new int?((int)registerResponse.Data.Error), TextProvider.GetValue("failed_to_get_correct_data")) : TextProvider.GetValue("data_validation_error");
            // The status code and chosen text are logged together, e.g. "404, <network message>",
            // and the base url is logged separately.
            LoggerService.Error(Tag, $"{registerResponse.Code}, {error}");
            LoggerService.Error(Tag, "BaseUrl, " + accountRegisterData.BaseUrl);
            // The alert is awaited inside the queued lambda, so GetDataFromServer returns before
            // the user dismisses it.
            PlatformService.BeginInvokeOnMainThread(async () =>
            {
            IsBusy = false;
            await PlatformService.DisplayAlert(TextProvider.GetValue("action_failed"), error);
              });
        }
    }
}
