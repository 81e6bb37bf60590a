/*
 * Security-key operations for U2F and FIDO2. Every call is asynchronous and takes a
 * CancellationToken. Every call except Fido2GetDeviceList also takes a messageCallback that
 * receives text while it runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Fido2;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// U2F and FIDO2 security keys.
    /// </summary>
    public interface IFidoU2fService
    {
        Task<FidoDeviceResult> RegisterWithChallenge(string challengeObjectString, string challenge, string appId, string username,
            Action<string> messageCallback, CancellationToken cancellationToken);
        /// <summary>
        /// Takes a list of requests and one timeout that covers them all.
        /// </summary>
        Task<FidoDeviceResult> AuthenticateListWithChallenge(IList<AuthenticateRequest> requests, int timeOut,
            Action<string> messageCallback, CancellationToken cancellationToken);
        /// <summary>
        /// FIDO2 calls on a chosen key take its selectedPath and a PIN; Fido2Authenticate has no
        /// path and adds noUv.
        /// </summary>
        Task<DeviceRegisterServiceResult> Fido2Register(RegistrationData regData, string pin, string selectedPath, int timeOut,
            Action<string> messageCallback, CancellationToken cancellationToken);
        Task<DeviceAssertionServiceResult> Fido2Authenticate(AuthenticationData authData, string pin, int timeOut, bool noUv,
            Action<string> messageCallback, CancellationToken cancellationToken);
        /// <summary>
        /// Reset and PIN setting return the same SetPinServiceResult type.
        /// </summary>
        Task<SetPinServiceResult> Fido2ResetDevice(string pin, string selectedPath, int timeOut,
            Action<string> messageCallback, CancellationToken cancellationToken);
        Task<SetPinServiceResult> Fido2SetPIN(string pin, string selectedPath, int timeOut,
            Action<string> messageCallback, CancellationToken cancellationToken);
        Task<DeviceListServiceResult> Fido2GetDeviceList(CancellationToken cancellationToken);
    }
}
