/*
 * Drives a one-time-code verification page: the constructor parses a link into an OTPParameter,
 * builds an authenticator service for it through the injected factory, and fills the name labels
 * and code entry. Each edit of OTP re-checks the code's format and enables or dims Verify.
 * VerifyCommand locks the entry, awaits the service's Listen and then Verify, and on the result
 * either swaps Verify for Close or resets the entry with an error. CloseCommand returns the user
 * to the browser or closes the app, depending on platform, then navigates away. Exceptions are
 * shown through OnExceptionAsyncUI on the main thread.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Services;

namespace Ralmefen.DNA.Base.ViewModels
{
    public class OtpViewModel : BaseViewModel
    {
        /// <summary>
        /// Shown as the status message as soon as construction starts, before the link is parsed.
        /// </summary>
        private const string DefaultMessage = "Initiating";

        string _userName, _applicationName, _otp, _textVerifyButton = "Verify", _textCloseButton = "Close";
        /// <summary>
        /// Verify starts visible but not enabled; every other flag here starts false until the
        /// constructor's init calls set it.
        /// </summary>
        bool _isVisibleUserName, _isVisibleAppName, _isVisibleVerifyButton = true, _isVisibleCloseButton, _isEnabledVerifyButton,
			 _isEnabledCloseButton, _isEnabledOTPEntry, _isVisibleOTPEntry;
        /// <summary>
        /// 0.3 is the dimmed look that every disable and hide helper sets; 1 is the full opacity
        /// set on enable.
        /// </summary>
        float _opacityVerifyButton = 0.3f, _opacityCloseButton = 0.3f;
        /// <summary>
        /// Stays null when the link fails to parse, which is why reads in the init and credential
        /// code go through ?.
        /// </summary>
        OTPParameter _parameter;
        private IOTPAuthenticatorService _otpAuthenticatorService;
        private readonly IDeviceService _deviceService;
        private readonly IFirebaseService _firebaseService;

        public string UserName { get => _userName; set { _userName = value; OnPropertyChanged(nameof(UserName)); }}
        public string ApplicationName { get => _applicationName; set { _applicationName = value; OnPropertyChanged(nameof(ApplicationName)); }}
        /// <summary>
        /// Every assignment, including the reset in onInitOTPEntry, re-runs the format check that
        /// drives the Verify button.
        /// </summary>
        public string OTP { get => _otp; set { _otp = value; OnPropertyChanged(nameof(OTP)); OnOTPChanged(); }}
        public string TextVerifyButton { get => _textVerifyButton; set { _textVerifyButton = value; OnPropertyChanged(nameof(TextVerifyButton)); }}
        public string TextCloseButton { get => _textCloseButton; set {  _textCloseButton = value; OnPropertyChanged(nameof(TextCloseButton)); }}
        public bool IsVisibleUserName { get => _isVisibleUserName; set { _isVisibleUserName = value; OnPropertyChanged(nameof(IsVisibleUserName)); }}
        public bool IsVisibleAppName { get => _isVisibleAppName; set { _isVisibleAppName = value; OnPropertyChanged(nameof(IsVisibleAppName)); }}
        public bool IsVisibleVerifyButton { get => _isVisibleVerifyButton; set { _isVisibleVerifyButton = value; OnPropertyChanged(nameof(IsVisibleVerifyButton)); }}
        public bool IsVisibleCloseButton { get => _isVisibleCloseButton; set { _isVisibleCloseButton = value; OnPropertyChanged(nameof(IsVisibleCloseButton)); }}
        public bool IsEnabledVerifyButton { get => _isEnabledVerifyButton; set { _isEnabledVerifyButton = value; OnPropertyChanged(nameof(IsEnabledVerifyButton)); }}
        public bool IsEnabledCloseButton { get => _isEnabledCloseButton; set { _isEnabledCloseButton = value; OnPropertyChanged(nameof(IsEnabledCloseButton)); }}
        public bool IsEnabledOTPEntry { get => _isEnabledOTPEntry; set { _isEnabledOTPEntry = value; OnPropertyChanged(nameof(IsEnabledOTPEntry)); }}
        public bool IsVisibleOTPEntry { get => _isVisibleOTPEntry; set { _isVisibleOTPEntry = value; OnPropertyChanged(nameof(IsVisibleOTPEntry)); }}
        public float OpacityVerifyButton{ get => _opacityVerifyButton; set { _opacityVerifyButton = value; OnPropertyChanged(nameof(OpacityVerifyButton)); }}
        public float OpacityCloseButton{ get => _opacityCloseButton; set { _opacityCloseButton = value; OnPropertyChanged(nameof(OpacityCloseButton)); }}
        public ICommand VerifyCommand { get; private set; }
        public ICommand CloseCommand { get; private set; }

        /// <summary>
        /// The page's state comes from url, the raw incoming link; the factory turns the parsed
        /// parameter into the authenticator service.
        /// </summary>
        public OtpViewModel(ILoggerService loggerService, IPlatformService platformService, IAppStyles appStyles,
			IDeviceService deviceService, IFirebaseService firebaseService, Func<OTPParameter, IOTPAuthenticatorService> otpAuthenticatorServiceFactory, string url)
            : base(loggerService, appStyles, platformService, "OtpVM")
        {
			_deviceService = deviceService;
			_firebaseService = firebaseService;
			
            DisplayMessage(DefaultMessage);
            
            Debug("OTPViewModel.cs&OnInit()&"+url);

            try{
                // A bad link does not stop construction: its message goes to ErrorMessage and
                // _parameter stays null, or stays set but unchecked if Check is what threw.
                _parameter = new OTPParameter(url);
                _parameter.Check();
            }catch(Exception e){
                ErrorMessage = e.Message;
            }
            // The service listens and submits for this link's parameters, so it is made for them.
            _otpAuthenticatorService = otpAuthenticatorServiceFactory(_parameter);

            // With a null parameter the labels get null text but are still made visible.
            onInitUserName(_parameter?.LoginName);
            onInitApplicationName(_parameter?.ApplicationName);
            onInitOTPEntry();

            // Both commands wrap async methods that catch their own exceptions rather than leaving
            // them to the command.
            VerifyCommand = new ActionCommand(async () => await verifyCredentials());
            CloseCommand = new ActionCommand(async () => await closePage());
            
        }

        private void onInitUserName(string userName){
            UserName = userName;
            IsVisibleUserName = true;
        }

        private void onInitApplicationName(string appName){
            ApplicationName = appName;
            IsVisibleAppName = true;
        }

        private void onInitOTPEntry(){
            // Order matters: clearing OTP fires OnOTPChanged, which may dim Verify for the empty
            // code, and disableCloseButton shows a dimmed Close; the final enableVerifyButton then
            // enables Verify and hides Close, so the net state is entry enabled, Verify enabled,
            // Close hidden.
            OTP ="";
            enableOTPEntry();
            disableCloseButton();
            enableVerifyButton();
        }

        private async Task onListenFirebase() {
            try
            {
                Debug("OnListenFirebase() ==>");
                IsBusy = true;
                // Any exception from Listen is reported and swallowed here, so onSubmitCredential
                // still goes on to call Verify.
                await _otpAuthenticatorService.Listen();
            }
            catch (Exception e)
            {
                PlatformService.BeginInvokeOnMainThread(async () => await OnExceptionAsyncUI(e));
            }
            finally {
                PlatformService.BeginInvokeOnMainThread(() =>IsBusy = false);
            }

            Debug("OnListenFirebase() <==");
        }

        private void onPostOTPSuccess(){
            Debug("OnPostOTPSuccess() ==> ");
            onSuccess();
            //close page immediately on IOS
            if(PlatformService.IsIOS()){
                CloseCommand.Execute(null);
            }
        }

        private void onPostOTPFailure(){
            Debug("OnPostOTPFailure() ==> ");
            onFailure("Verification failed");
        }

        private void onSuccess(){
            Debug("OnSuccess() Verify OTP Successful");
            // Replaces "Initiating" or the message of an earlier failed attempt.
            DisplayMessage("Verification successful", true);
            TextVerifyButton  = "Verify";
            hideVerifyButton();
            enableCloseButton();
        }

        private void onFailure(string message){
            Debug("OnFailure() OTP Failure, Message "+message);
            // Clears the rejected code and restores the entry and Verify before the error is set,
            // so the user can type a new code and retry.
            onInitOTPEntry();
            ErrorMessage = message;
            TextVerifyButton = "Verify";
        }

        //################# On OTP Event

        public void OnOTPChanged(){
            // Passes a null method when the link did not parse; CheckFormat alone decides whether
            // this method and code are well formed.
            var credential = new OTPCredential(_parameter?.AuthMethod, _otp);
            if(!credential.CheckFormat()){
                disableVerifyButton();
            }else{
                enableVerifyButton();
            }
        }

        //################### On Verify Button Event ############

        private void beforeSubmitCredential() {
            // Locks the entry and dims Verify so the code cannot be changed or submitted again
            // while the request runs.
            disableOTPEntry();
            disableVerifyButton();
            TextVerifyButton = "Verifing";
        }

        private async Task onSubmitCredential() {

            try
            {
                Debug("OnSubmitCredential() ==>");

                var credential = new OTPCredential(_parameter?.AuthMethod, _otp);

                Debug("OnSubmitCredential() VerifyCommand Init Authenticator");

                IsBusy = true;

                // Listen is awaited first, so the service is listening before the code is posted.
                await onListenFirebase();

                Debug("OnSubmitCredential() VerifyCommand Post OTP");

                // true takes the success path, where Verify is hidden and Close enabled; false
                // resets the entry with "Verification failed".
                if (await _otpAuthenticatorService.Verify(credential))
                {
                    onPostOTPSuccess();
                }
                else
                {
                    onPostOTPFailure();
                }

                Debug("OnSubmitCredential() <==");
            }
            catch (Exception e)
            {
                PlatformService.BeginInvokeOnMainThread(async () => await OnExceptionAsyncUI(e));
                // A thrown error gets the same reset as a rejection, queued on the main thread
                // after the exception display.
                PlatformService.BeginInvokeOnMainThread(() => { onInitOTPEntry(); TextVerifyButton = "Verify"; });
            }
            finally {
                PlatformService.BeginInvokeOnMainThread(() => IsBusy = false);
            }
        }

        private async Task verifyCredentials(){

            Debug("VerifyCommand() ==>");

            try
            {
                // beforeSubmitCredential runs before the first await; onSubmitCredential handles
                // its own errors, so this catch only sees what escapes it.
                beforeSubmitCredential();
                await onSubmitCredential();
            }
            catch (Exception e)
            {
                PlatformService.BeginInvokeOnMainThread(async () => await OnExceptionAsyncUI(e));
            }
            finally
            {
                PlatformService.BeginInvokeOnMainThread(() => IsBusy = false);
            }
            Debug("VerifyCommand() <==");
          
        }

        //################### OnDestroy ################
        private void onDestroy(){
            try
            {
                if (_otpAuthenticatorService != null)
                    _otpAuthenticatorService.Close();
            }
            catch (Exception e)
            {
                PlatformService.BeginInvokeOnMainThread(async () => await OnExceptionAsyncUI(e));
            }
        }

        //################### On Close Button Event ############

        private void beforeClose(){
            DisplayMessage("Close");
            hideVerifyButton();
            disableCloseButton();
            TextCloseButton = "Closing";
            onDestroy();
        }

        private async Task AfterClose()
        {
            // Leaves the page through the platform service once the platform-specific return has
            // been started.
            await PlatformService.NavigateFromAsync();
        }

        private async Task closePage() {
            Debug("CloseCommand() ==>");
		
            try{
                // iOS reopens the browser named in the link at its callback URL, Android goes
                // back, and Mac or WPF closes the app; on any other platform no branch runs.
                if(PlatformService.IsIOS()){
                    Debug("CloseCommand() iOS back to browser");
                    await _deviceService.OpenUrl(_parameter.Browser, _parameter.BrowserCallbackUrl);
                }else if(PlatformService.IsAndroid()){
                    Debug("CloseCommand() Android back to browser");
                    _deviceService.Back();
                }else if (PlatformService.IsMac() || PlatformService.IsWPF()) {
                    Debug("CloseCommand() Close|Kill|Exist Current Application");
                    _deviceService.Close();
                }
                // Runs after whichever branch ran, and also when none matched.
                await AfterClose();
            }catch(Exception e){
                PlatformService.BeginInvokeOnMainThread(async () => await OnExceptionAsyncUI(e));
            }
            Debug("CloseCommand() <==");
        }
        //########################## UI ##############
        private void enableOTPEntry(){
            // Each enable, disable and hide helper sets visibility, enabled state and opacity
            // together; disabled keeps the control visible but greyed.
            IsVisibleOTPEntry = true;
            IsEnabledOTPEntry = true;
        }

        private void disableOTPEntry(){
            IsVisibleOTPEntry = true;
            IsEnabledOTPEntry = false;
        }

        private void hideOTPEntry(){
            IsVisibleOTPEntry = false;
            IsEnabledOTPEntry = false;
        }

        private void enableVerifyButton(){
            // Verify and Close share one slot: enabling Verify hides Close, and enableCloseButton
            // hides Verify.
            hideCloseButton();
            IsVisibleVerifyButton = true;
            IsEnabledVerifyButton = true;
            OpacityVerifyButton = 1;
        }

        private void disableVerifyButton(){
            IsVisibleVerifyButton = true;
            IsEnabledVerifyButton = false;
            OpacityVerifyButton = 0.3f;
        }

        private void hideVerifyButton(){
            IsVisibleVerifyButton = false;
            IsEnabledVerifyButton = false;
            OpacityVerifyButton = 0.3f;
        }

        private void enableCloseButton(){
            hideVerifyButton();
            IsVisibleCloseButton = true;
            IsEnabledCloseButton = true;
            OpacityCloseButton = 1;
        }

        private void disableCloseButton(){
            IsVisibleCloseButton = true;
            IsEnabledCloseButton = false;
            OpacityCloseButton = 0.3f;
        }

        private void hideCloseButton(){
            IsVisibleCloseButton = false;
            IsEnabledCloseButton = false;
            OpacityCloseButton = 0.3f;
        }

    }
}
