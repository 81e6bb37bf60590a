using System.Threading.Tasks;
using Ralmefen.DNA.Base.Models;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// Keeps the device's push token.
    /// </summary>
    public interface INotificationManageService
    {
        void UpdatePushToken(string newToken, DeviceType deviceType, PushType pushType);
        Task<string> GetPushToken();
    }
}
