using System.Threading.Tasks;
using Ralmefen.DNA.Base.Models;

namespace Ralmefen.DNA.Common.Services
{
    /// <summary>
    /// Listens for and verifies one-time passwords of the OTP screen.
    /// </summary>
    public interface IOTPAuthenticatorService
    {
        Task Listen();
        Task<bool> Verify(OTPCredential credential);
        void Close();
    }
}
