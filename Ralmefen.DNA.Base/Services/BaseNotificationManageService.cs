/*
 * Saves the push notification token under the "push_key" local database entry and reads it back.
 */
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;

namespace Ralmefen.DNA.Base.Services
{
    public class BaseNotificationManageService : INotificationManageService
    {
        private readonly ILocalDatabaseService _databaseService;

        public BaseNotificationManageService(ILocalDatabaseService databaseService)
        {
            _databaseService = databaseService;
        }

        /// <summary>
        /// Because this is async void, callers cannot await the write, so a GetPushToken call made
        /// right after may still return the old token.
        /// </summary>
        public async void UpdatePushToken(string newToken, DeviceType deviceType, PushType pushType)
        {
            var savedTokenKeyValue = await _databaseService.GetKeyValueAsync("push_key");
            // The write is skipped only when a non-empty saved token equals newToken; a missing or
            // empty entry always gets written.
            if (!string.IsNullOrEmpty(savedTokenKeyValue?.Value))
            {
                if (newToken == savedTokenKeyValue?.Value)
                    return;
            }

            await _databaseService.AddKeyValuePair("push_key", newToken, 0, false);
        }

        public async Task<string> GetPushToken()
        {
            var result = await _databaseService.GetKeyValueAsync("push_key");
            // Null when no entry exists.
            return result?.Value;
        }
    }
}
