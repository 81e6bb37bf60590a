// Compile-only stand-in for the Windows Runtime contracts (Microsoft.Windows.SDK.Contracts / Windows.winmd, not
// served) that the WPF head (001) calls: Windows Hello (KeyCredentialManager, UserConsentVerifier), the EAS device
// information and the AsTask/await bridge of System.Runtime.WindowsRuntime. Off Windows there is no Windows Hello:
// the checks answer "not supported" / "device not present"; the device information comes from the environment.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> _task;

        public AsyncOperation(Task<TResult> task)
        {
            _task = task;
        }

        public Task<TResult> AsTask() => _task;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => source.AsTask();

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
    }
}

namespace Windows.Security.Credentials
{
    public static class KeyCredentialManager
    {
        public static IAsyncOperation<bool> IsSupportedAsync() => new AsyncOperation<bool>(Task.FromResult(false));
    }
}

namespace Windows.Security.Credentials.UI
{
    public enum UserConsentVerificationResult
    {
        Verified,
        DeviceNotPresent,
        NotConfiguredForUser,
        DisabledByPolicy,
        DeviceBusy,
        RetriesExhausted,
        Canceled
    }

    public static class UserConsentVerifier
    {
        public static IAsyncOperation<UserConsentVerificationResult> RequestVerificationAsync(string message) =>
            new AsyncOperation<UserConsentVerificationResult>(Task.FromResult(UserConsentVerificationResult.DeviceNotPresent));
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public class EasClientDeviceInformation
    {
        public string OperatingSystem { get; } = Environment.OSVersion.Platform == PlatformID.Win32NT ? "WINDOWS" : Environment.OSVersion.Platform.ToString();
        public string FriendlyName { get; } = Environment.MachineName;
        public string SystemManufacturer { get; } = string.Empty;
        public string SystemSku { get; } = string.Empty;
    }
}

// Named by usings of BackwordWebsocketNotificationService only; nothing of them is called.
namespace Windows.Networking.Connectivity
{
    public static class NetworkInformation
    {
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }
}
