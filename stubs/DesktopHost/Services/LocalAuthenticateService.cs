// Stand-in for the WPF head's LocalAuthenticateService (001 Services/LocalAuthenticateService.cs): Windows Hello.
// The PC offers it only with the --hello setting; the "Hello" check is a yes/no consent question answered in the
// console ('yes' = verified), as UserConsentVerifier asks for a face, finger or Hello PIN.
using System;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class LocalAuthenticateService : ILocalAuthenticateService
    {
        public bool AuthenticateLocally(Action<bool> resultCallback)
        {
            if (!HostSettings.WindowsHello)
                return false;
            VerifyLocallyAsync(null, null, resultCallback);
            return true;
        }

        public LocalAuthentications CanSupportAuthentication() =>
            HostSettings.WindowsHello ? LocalAuthentications.WindoowsHello : LocalAuthentications.None;

        public Task<bool> VerifyLocallyAsync(string title, string message, Action<bool> resultCallback)
        {
            HostSettings.Renderer.Ask("Windows Hello: Ralmefen Authenticator - verify it is you", resultCallback);
            return Task.FromResult(true);
        }
    }
}
