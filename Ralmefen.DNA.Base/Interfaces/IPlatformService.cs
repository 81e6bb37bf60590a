/*
 * Declares with no implementation the single service through which shared code reaches the
 * platform head. Several members are settable delegates, not methods, so a caller installs a
 * handler and the implementing head stores it. Dialogs report answers through callbacks instead of
 * returned tasks. Navigation and alerts also come in OnUI forms beside their plain ones.
 * EncryptionService reads the two encryption size members on each encrypt and decrypt.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Enums;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// What each platform head supplies: platform checks, UI thread, navigation, dialogs, device
    /// data and the app-wide state (active policy, accounts, lock) the view models share.
    /// </summary>
    public interface IPlatformService
    {
        ActivePolicy ActivePolicy { get; set; }
        ActivePolicy CandidateMergePolicy { get; set; }
        PolicyImpromentObjectList PolicyImpromentObjectList { get; set; }
        LoginRequest LoginRequest { get; set; }
        string DCSSocketId { get; set; }
        /// <summary>
        /// EncryptionKeySize and EncryptionByteLength both go with the key into every StringCipher
        /// call that EncryptionService makes.
        /// </summary>
        int EncryptionKeySize { get; }
        int EncryptionByteLength { get; }
        Themes Theme { get; }
        bool IsMobile { get; }
        string CurrentLanguage { get; }
        Type CurrentType { get; set; }
        bool AppLockEnabled { get; set; }
        string Fido2NewPIN { get; set; }
        int PreviousNotificationCount { get; }
        AccountItem DefaultAccount { get; }
        IEnumerable<AccountItem> AccountList { get; }
        Action UpdateAccountsOnUICallback { get; set; }
        Action<int> KeyDownCallback { get; set; }
        Action<int> KeyUpCallback { get; set; }
        /// <summary>
        /// Takes the WSS addresses and a callback that is handed a list of connection models and a
        /// DNAWebSocketStatus.
        /// </summary>
        Action<IEnumerable<WssUrlItem>, Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus>> WssConnectionUpdateCallback { get; set; }

        bool IsAndroid();
        bool IsIOS();
        bool IsMac();
        bool IsWPF();
        bool IsUWP();
        bool IsGTK();

        void BeginInvokeOnMainThread(Action action);
        void CallToUiThread(Action action);

        Task NavigateToHomeAsync();
        Task NavigateToAsync(Type viewModelType, object parameter = null, bool clearStack = false);
        void NavigateToOnUI(Type viewModelType, object parameter = null, bool clearStack = false);
        Task NavigateFromAsync();

        Task DisplayAlert(string title, string message);
        void DisplayAlertOnUI(string title, string message);
        /// <summary>
        /// The answer comes back through resultCallback, not a returned task.
        /// </summary>
        void DisplayYesNo(string title, string message, Action<bool> resultCallback, string yesText = null, string noText = null);
        void DisplayYesNoOnUI(string title, string message, Action<bool> resultCallback, string yesText = null, string noText = null);
        void DisplayOptionsAlert(string title, string cancelText, Action<string> resultCallback, params string[] options);
        void ShowInformationMessage(string title, string message);

        Task UpdateAccountsDetails();
        bool CheckDeepLinkData();
        void TryToDeleteAccounts();
        void UpdateMenuForLockItem();
        Task UpdatePushTokens();
        void SetAppInteractionEventAndTimer();
        /// <summary>
        /// Receives the IEncryptionService, the holder of the main key, so locking can act on it.
        /// </summary>
        void LockApp(IEncryptionService encryptionService);

        string GetDeviceId();
        string GetDROID99DeviceId();
        string GetDeviceName();
        string GetDecryptDataForPlatform(string data);
        string GetEncryptDataForPlatform(string data);
        /// <summary>
        /// Returns the print result, and hands back the hardware outcome separately through
        /// hardwareResult.
        /// </summary>
        DeviePrintResult TryDevicePrint(out bool hardwareResult);

        Task OpenInBrowser(string url);
        void OpenUrl(string url);
        bool IsAndroidHttpHandler();
        void SetAndroidHttpHandler(bool value);
    }
}
