/*
 * Checks LocalDatabaseService against a SQLite file in a temporary folder chosen once per run.
 * IDeviceService is a ProxyFake that answers only get_LocalDataPath, with that folder, and returns
 * null for every other call. One test saves an account, changes its tokens and preferences, and
 * reads them back through three query methods. The other checks that adding an existing key
 * replaces its value, that an expired entry reads as null, and that a removed key is gone.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Interfaces;
using Xunit;

namespace Ralmefen.DNA.Base.Tests.BaseServices
{
    public class LocalDatabaseServiceTests
    {
        /// <summary>
        /// AccountStorageTests reads this field by name through reflection, so renaming it breaks
        /// that class.
        /// </summary>
        private static readonly string DataPath = Path.Combine(Path.GetTempPath(), "dna-db-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Every test gets a new service over the same folder, so the tests rely only on ids and
        /// keys they create themselves.
        /// </summary>
        private static LocalDatabaseService NewService() =>
            new LocalDatabaseService(ProxyFake.Create<ILoggerService>(),
                ProxyFake.Create<IDeviceService>((name, args) => name == "get_LocalDataPath" ? DataPath : null), null);

        [Fact]
        public async Task AccountsPreferencesAndConnectionModelsRoundTrip()
        {
            var service = NewService();
            var id = Guid.NewGuid();
            var account = new AccountItem { AccountId = id, AccountName = "Work", DcsUrl = "https://dcs.local", BaseUrl = "https://reg.local", DNARegistrationId = "reg-1", AccessToken = "a1", RefreshToken = "r1", BackgroundColor = "#000" };

            Assert.True(await service.AddAccount(account));
            // The arguments are the list of account ids, then the refresh token, then the access
            // token, so "r2" lands in RefreshToken and "a2" in AccessToken.
            Assert.True(await service.UpdateAccountTokens(new() { id }, "r2", "a2", null));
            Assert.True(await service.UpdatePreferenceItem(new PreferenceItem { AccountId = id, DefaultValues = "{\"channel\":\"SMS\"}" }));
            // A second update for the same account replaces the first, so EMAIL is read back.
            Assert.True(await service.UpdatePreferenceItem(new PreferenceItem { AccountId = id, DefaultValues = "{\"channel\":\"EMAIL\"}" }));

            Assert.True(File.Exists(Path.Combine(DataPath, "Ralmefen Security", "ralmefen.db3")));
            var stored = (await service.GetAccounts()).Single(i => i.AccountId == id);
            Assert.Equal(("Work", "reg-1", "a2", "r2"), (stored.AccountName, stored.DNARegistrationId, stored.AccessToken, stored.RefreshToken));
            Assert.Equal("{\"channel\":\"EMAIL\"}", (await service.GetPreferenceItem(id)).DefaultValues);
            // The connection model carries the account's URLs and the updated tokens.
            var connection = (await service.GetConnectionModels()).Single(i => i.AccountId == id);
            Assert.Equal(("https://dcs.local", "reg-1", "a2", "r2", "https://reg.local"), (connection.DcsUrl, connection.DNARegistrationId, connection.AccessToken, connection.RefreshToken, connection.BaseUrl));
        }

        [Fact]
        public async Task KeyValuePairsRoundTripAndExpire()
        {
            var service = NewService();

            Assert.True(await service.AddKeyValuePair("push_key", "one"));
            Assert.True(await service.AddKeyValuePair("push_key", "two"));
            // The expiry is one minute in the past, given in ticks, so the next read must return
            // null.
            Assert.True(await service.AddKeyValuePair("short_lived", "x", DateTime.Now.AddMinutes(-1).Ticks, true));

            Assert.Equal("two", (await service.GetKeyValueAsync("push_key")).Value);
            Assert.Null(await service.GetKeyValueAsync("short_lived"));
            Assert.True(await service.RemoveKeyValuePair("push_key"));
            Assert.Null(await service.GetKeyValueAsync("push_key"));
        }
    }
}
