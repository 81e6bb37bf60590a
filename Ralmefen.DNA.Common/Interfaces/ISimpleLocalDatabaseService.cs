/*
 * Local store contract for saved connection items, key/value entries with optional expiry, and
 * updating tokens and DCS URL for a list of accounts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Common.Interfaces
{
    public interface ISimpleLocalDatabaseService
    {
        Task<List<WssUrlItem>> GetConnectionModels();
        Task<bool> AddKeyValuePair(string key, string value, long expiryTime = 0, bool isExpire = false);
        Task<KeyValue> GetKeyValueAsync(string key);
        Task<bool> UpdateAccountTokens(List<Guid> list, string refreshToken, string accessToken, string dcsUrl);
    }
}
