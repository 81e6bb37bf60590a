/*
 * Backs a home screen whose commands each call one service or open one page: code scanning, local
 * authentication, face capture, clearing or seeding the local database, and navigating to the OTP,
 * verification, app authentication, success, error, master and device log pages. Every command
 * getter builds a new ActionCommand each time it is read, so no command keeps state between uses.
 * Services arrive through the constructor and are held in readonly fields. The only mutable state
 * is the web socket flag, which the disconnect command refreshes from the service on the main
 * thread. Pages that need input receive a model object built inline in the command.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Models;
using Ralmefen.DNA.Base.DesignViewModels;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Util;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.ViewModels
{

    /// <summary>
    /// View model used for top level
    /// </summary>
    public class HomeViewModel : BaseViewModel
    {
        private readonly ICodeScanService _codeScanService;
        private readonly ILocalAuthenticateService _localAuthenticateService;
        private readonly ILocalDatabaseService _localDatabaseService;
        private readonly IWebSocketService _webSocketService;
        private readonly IEncryptionKeyService _encryptionkeyService;
        private readonly IAnalyticsService _analyticsService;
        private readonly IFaceDetectionService _faceDetectionService;
        /// <summary>
        /// Backing field for IsWebSocketEnabled; write it through the property so bound views
        /// receive a change notification.
        /// </summary>
        private bool _isWebSocketEnabled;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="loggerService">for logging services</param>
        /// <param name="platformService">for platform services</param>
        /// <param name="appStyles">for styling</param>
        /// <param name="codeScanService"></param>
        /// <param name="localAuthenticateService"></param>
        /// <param name="localDatabaseService"></param>
        /// <param name="encryptionKeyService"></param>
        /// <param name="webSocketService"></param>
        /// <param name="analyticsService"></param>
        /// <param name="faceDetectionService"></param>
        public HomeViewModel(ILoggerService loggerService, IPlatformService platformService, IAppStyles appStyles, ICodeScanService codeScanService, ILocalAuthenticateService localAuthenticateService, ILocalDatabaseService localDatabaseService, IEncryptionKeyService encryptionKeyService, IWebSocketService webSocketService, IFaceDetectionService faceDetectionService, IAnalyticsService analyticsService) : base(loggerService, appStyles, platformService, "HomeVM")
        {
            _codeScanService = codeScanService;
            _localAuthenticateService = localAuthenticateService;
            _localDatabaseService = localDatabaseService;
            _webSocketService = webSocketService;
            _analyticsService = analyticsService; 
            _encryptionkeyService = encryptionKeyService;
            _faceDetectionService = faceDetectionService;
            // Assigned through the property rather than the field, so the initial false is
            // announced to bindings like any later change.
            IsWebSocketEnabled = false;
        }

        /// <summary>
        /// Add test data
        /// </summary>
        public ICommand TestCrashlytics
        {
            get
            {
                // TestCrash is called first and the "Test" event is logged after it, so the event
                // is recorded only if TestCrash returns normally.
                return new ActionCommand(() =>
                {
                    _analyticsService.TestCrash();
                    _analyticsService.LogEvent("Test", "Test crash Button pressed");
                });
            }
        }

        /// <summary>
        /// Start Auth page
        /// </summary>
        public ICommand RedirectToAuthenticationPageCommand
        {
            get
            {
                return new ActionCommand(() =>
                {
                    // Two capture steps, each showing the same prompt, waiting 1000 ms and taking
                    // the picture automatically, each with its own new Guid as Id.
                    _faceDetectionService.ActionList = new List<CameraAction>
                    {
                        new CameraAction{Id = Guid.NewGuid(), Message = "Look directly and take a picture", MilliSecondsWaiting = 1000, AutomaticallyTake = true},
                        new CameraAction{Id = Guid.NewGuid(), Message = "Look directly and take a picture", MilliSecondsWaiting = 1000, AutomaticallyTake = true}
                    };
                    // The completion callback is set before old files are cleared and the camera
                    // starts, so it is already in place by the time the capture sequence can
                    // finish.
                    _faceDetectionService.CallbackWhenCompleted = PhotosCompleted;
                    _faceDetectionService.ClearFiles();
                    _faceDetectionService.StartCamera();
                });
            }
        }

        /// <summary>
        /// Completion handler for the face capture: it runs the action the face detection service
        /// passes back, so what happens next is decided by the service.
        /// </summary>
        private void PhotosCompleted(Action obj)
        {
            obj();
        }

        /// <summary>
        /// Open OTP page
        /// </summary>
        public ICommand OpenOtpPageCommand
        {
            get
            {
                // A null scan result ends the command without navigating; any other string is
                // passed to the OTP page as its navigation parameter.
                return new ActionCommand(async () =>
                {
                    // The OTP link is read from a code, as the login requests are.
                    var url = await _codeScanService.ScanQRCodeAsync();
                    if (url != null)
                    {
                        await PlatformService.NavigateToAsync(typeof(OtpViewModel), url);
                    }
                });
            }
        }

        /// <summary>
        /// Open verification page
        /// </summary>
        public ICommand OpenVerificationPageCommand
        {
            get
            {
                return new ActionCommand(async () =>
                {
                    // Opens the verification page with a LoginRequest built here from fixed app
                    // name, icon, location and IP values; OpenAppAuthPageCommand passes an
                    // identical request to the app authentication page.
                    await PlatformService.NavigateToAsync(typeof(VerificationViewModel), new LoginRequest
                    {
                        AppName = "Ralmefen Exchange Mail",
                        AppIcon = "http://www.shop.example/product_images/app_icon.jpg",
                        GeoLocation = "Bletchley Park, Milton Kayens, United Kingdom",
                        IpAddress = "192.168.1.2"
                    });
                });
            }
        }

        /// <summary>
        /// Open app authentication page
        /// </summary>
        public ICommand OpenAppAuthPageCommand
        {
            get
            {
                return new ActionCommand(async () =>
                {
                    await PlatformService.NavigateToAsync(typeof(AppAuthenticationViewModel), new LoginRequest
                    {
                        AppName = "Ralmefen Exchange Mail",
                        AppIcon = "http://www.shop.example/product_images/app_icon.jpg",
                        GeoLocation = "Bletchley Park, Milton Kayens, United Kingdom",
                        IpAddress = "192.168.1.2"
                    });
                });
            }
        }

        /// <summary>
        /// Remove biometric key command
        /// </summary>
        public ICommand ClearBiometricKeyCommand
        {
            get
            {
                return new ActionCommand(() =>
                {
                    // Removes the stored biometric key through the key service; no confirmation or
                    // message follows.
                    _encryptionkeyService.RemoveBiometricKey();
                });
            }
        }

        /// <summary>
        /// Open Code scanner
        /// </summary>
        public ICommand ScanQRCommand
        {
            get
            {
                return new ActionCommand(async () =>
                {
                    // A null result is shown as "failed to scan", so the alert always has text.
                    var result = await _codeScanService.ScanQRCodeAsync();
                    await DisplayAlert("Code Scaned", result ?? "failed to scan");
                });
            }
        }

        /// <summary>
        /// Open local auth
        /// </summary>
        public ICommand LocalAuthCommand
        {
            get
            {
                return new ActionCommand(async () =>
                {
                    // A false return from AuthenticateLocally is reported at once as
                    // authentication not being available; otherwise the outcome arrives later
                    // through the callback.
                    if (!_localAuthenticateService.AuthenticateLocally((result) =>
                    {
                        // The result alert is posted to the main thread rather than shown directly
                        // from inside the authentication callback.
                        PlatformService.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert("Authentication", result ? "Authentication successful" : "Authentication failed");
                        });
                    }))
                    {
                        await DisplayAlert("Authentication", "Authentication is not available");
                    }
                });
            }
        }

        /// <summary>
        /// Opens success view
        /// </summary>
        public ICommand OpenSuccessViewCommand
        {
            get
            {
                return new ActionCommand(async () =>
                {
                    // The success page receives its title and message through a SuccessModel; the
                    // ten second redirect named in the message is left to that page.
                    await PlatformService.NavigateToAsync(typeof(SuccessViewModel), new SuccessModel
                    {
                        Title = "Authentication Success",
                        DetailMessage = "Authentication is complete. You will automatically redirect to Home in 10 seconds",
                    });
                });
            }
        }

        /// <summary>
        /// Clear log on/off app info
        /// </summary>
        public ICommand ClearDataCommand
        {
            get
            {
                return new ActionCommand(async () =>
                {
                    // Removing the login type key makes LoginAppViewModel.Init treat the app as
                    // unregistered and open registration on the next start. The PIN-encrypted main
                    // key and developer data are deleted too, while the check value, PIN hash and
                    // backup key entries stay.
                    await _localDatabaseService.RemoveKeyValuePair("app_login_type_key");
                    await _localDatabaseService.RemoveKeyValuePair("app_login_pin_key");
                    await _localDatabaseService.DeleteDeveloperData();
                    await DisplayAlert("Complete", "Data cleared");
                });
            }
        }

        /// <summary>
        /// Add test developer data
        /// </summary>
        public ICommand InitializeDeveloperDataCommand
        {
            get
            {
                return new ActionCommand(async () =>
                {
                    // Seeds the database with the account items from
                    // DesignMasterViewModel.GetDummyAccountItems and shows the alert only after
                    // the insert has been awaited.
                    await _localDatabaseService.InitializeDeveloperData(DesignMasterViewModel.GetDummyAccountItems());
                    await DisplayAlert("Complete", "Developer Data Add Complete");
                });
            }
        }

        /// <summary>
        /// Reload Navigation
        /// </summary>
        public ICommand ReloadAppNavigationCommand
        {
            get
            {
                return new ActionCommand(async () =>
                {
                    // Navigates to the master page with no parameter.
                    await PlatformService.NavigateToAsync(typeof(MasterViewModel));
                });
            }
        }

        /// <summary>
        /// Open Error View
        /// </summary>
        public ICommand OpenErrorViewCommand
        {
            get
            {
                return new ActionCommand(async () =>
                {
                    // The ErrorModel carries a NotImplementedException that is created but not
                    // thrown, so the error page receives a non-null Exception together with the
                    // title and message.
                    await PlatformService.NavigateToAsync(typeof(ErrorViewModel), new ErrorModel
                    {
                        Title = "Error",
                        DetailMessage = "This is sample error message for UI test",
                        Exception = new NotImplementedException("This is not implemented exception message"),
                    });
                });
            }
        }

        /// <summary>
        /// Websocket enabled
        /// </summary>
        public bool IsWebSocketEnabled
        {
            get { return _isWebSocketEnabled; }
            // Raises a change notification on every assignment, even when the value does not
            // change.
            set
            {
                _isWebSocketEnabled = value;
                OnPropertyChanged(nameof(IsWebSocketEnabled));
            }
        }

        /// <summary>
        /// Connect websocket
        /// </summary>
        public ICommand ConnectWebSocketCommand
        {
            get
            {
                // Only navigates to DeviceLogViewModel; it does not call the web socket service or
                // set IsWebSocketEnabled.
                return new ActionCommand(async () =>
                {
                    await PlatformService.NavigateToAsync(typeof(DeviceLogViewModel));
                });
            }
        }

        /// <summary>
        /// Disconnect websocket
        /// </summary>
        public ICommand DisconnectWebSocketCommand
        {
            get
            {
                return new ActionCommand(async () =>
                {
                    // IsConnected is read only after DisconnectAsync completes, and it is assigned
                    // on the main thread so the property change reaches the bound view from the UI
                    // thread.
                    await _webSocketService.DisconnectAsync();
                    PlatformService.BeginInvokeOnMainThread(() =>
                    {
                        IsWebSocketEnabled = _webSocketService.IsConnected;
                    });

                });
            }
        }

        /// <summary>
        /// Send test message via websocket
        /// </summary>
        public ICommand SendTestMessageToWebSocketCommand
        {
            get
            {
                return new ActionCommand(() =>
                {
                });
            }
        }
    }
}
