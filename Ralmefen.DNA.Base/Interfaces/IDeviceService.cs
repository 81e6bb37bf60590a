/*
 * Platform-head services: device and app facts as strings, opening a URL in a browser, SMS
 * listening, notifications, navigation and a device fingerprint.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Models;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// Device facts and actions of the platform head.
    /// </summary>
    public interface IDeviceService
    {
        string LocalDataPath { get; }

        /// <summary>
        /// The caller supplies string-to-string callbacks for decrypting and encrypting values, and
        /// can cancel the call through the token.
        /// </summary>
        Task<DevicePrintResponse> GetDevicePrint(string hostname, string sessionId, int mode, int inclueDeviceInfo, CancellationToken cancellationToken,
            Func<string, string> getDecryptedValueCallback, Func<string, string> getEncryptionValueCallback);
        Task<bool> OpenUrl(string browser, string url);
        string GetAppVersion();
        string DevicePlatform();
        string DeviceOsVersion();
        string DeviceModel();
        string DeviceName();
        string FriendlyModelName();
        string DeviceBrand();
        string GetDeviceDescription();
        int GetOSVersionCode();
        (int width, int height) GetWidthAndHeightFromImageSource(byte[] source);
        void ClearNotification(int id, string passback);
        /// <summary>
        /// The callback receives each SMS text as a string.
        /// </summary>
        void StartSmsListener(Action<string> smsReceivedCallback);
        void Back();
        void Close();
    }
}
