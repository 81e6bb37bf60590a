/*
 * Keeps the app's accounts, policies, preferences, key vault entries, key-value settings, login
 * notifications and pending account deletions in one SQLite file on the device, behind the two
 * service interfaces. Each public method gets the shared static connection from
 * GetSQLiteConnection. The first such call creates the folder and the file, runs the version step
 * and creates the tables, so callers need no separate setup call. Writes that touch several tables
 * run inside RunInTransactionAsync, so an account and its policy, preference and vault rows change
 * together or not at all. Most methods catch their own exceptions, report them through LogCrash
 * and the logger, and return false, null, 0 or -1 instead of throwing. Login notifications are
 * soft-deleted with an IsDeleted flag and a timestamp, which lets a late add for an already
 * removed key be refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using SQLite;

namespace Ralmefen.DNA.Base.Database
{
    /// <summary>
    /// Implements both database interfaces with the same methods. Instances share the static
    /// connection, so any instance reads and writes the same file.
    /// </summary>
    public class LocalDatabaseService : ILocalDatabaseService, ISimpleLocalDatabaseService
    {
        /// <summary>
        /// Prefix passed with every message this class logs.
        /// </summary>
        private const string Tag = "LocalDBService";
        /// <summary>
        /// Static, so it is shared by every instance and opened only once per process. It is
        /// assigned only inside GetSQLiteConnection.
        /// </summary>
        private static SQLiteAsyncConnection _sqLiteConnection;
        /// <summary>
        /// Set only after the schema has been prepared, so the unlocked check never hands out a
        /// connection whose tables are still being created.
        /// </summary>
        private static volatile bool _isConnectionReady;
        /// <summary>
        /// One-slot gate shared by every instance. AddLoginNotification holds it across its
        /// read-then-write, so two concurrent adds for the same KeyValue run one after the other
        /// and cannot both see no row and both insert. No other method takes it.
        /// </summary>
        private static SemaphoreSlim _loginNotificationSemephoreSlim = new SemaphoreSlim(1, 1);
        private readonly ILoggerService _loggerService;
        private readonly IDeviceService _deviceService;
        /// <summary>
        /// May be null; LogCrash uses a null-conditional call, so a missing analytics service only
        /// skips crash reporting.
        /// </summary>
        private readonly IAnalyticsService _analyticsService;

        /// <summary>
        /// Written under the db_version key. A database without that key counts as version "1".
        /// When this value changes, the matching upgrade step belongs in GetSQLiteConnection before
        /// the version is rewritten.
        /// </summary>
        private const string CurrentDbVersion = "2";

        public LocalDatabaseService(ILoggerService loggerService, IDeviceService deviceService, IAnalyticsService analyticsService)
        {
            _loggerService = loggerService;
            _deviceService = deviceService;
            _analyticsService = analyticsService;
        }

        /// <summary>
        /// Opens the database on first use and prepares its schema, then returns the cached
        /// connection without locking. The second ready check inside the lock covers two callers who
        /// both saw it unset before either finished creating it.
        /// </summary>
        private SQLiteAsyncConnection GetSQLiteConnection()
        {
            if (_isConnectionReady)
            {
                return _sqLiteConnection;
            }

            lock (this)
            {
                if (_isConnectionReady)
                {
                    return _sqLiteConnection;
                }

                // The folder is created first because SQLite creates a missing database file but
                // not a missing directory.
                var folderPath = Path.Combine(_deviceService.LocalDataPath, "Ralmefen Security");
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                var databasePath = Path.Combine(folderPath, "ralmefen.db3");
                // The second argument is sqlite-net's storeDateTimeAsTicks flag. Most time columns
                // here are plain long tick values set by this class.
                _sqLiteConnection = new SQLiteAsyncConnection(databasePath, true);

                // The key-value table must exist before GetDbVersion queries it for db_version.
                // Wait() blocks because this method is synchronous and every caller uses its
                // result at once.
                _sqLiteConnection.CreateTableAsync<DbKeyValuePair>().Wait();
                var currentDbVersion = GetDbVersion();

                // Databases still at version 1 lose their login notification table, so the
                // CreateTableAsync call further down rebuilds it with the current columns. Its
                // stored notifications are discarded. A failed drop is ignored, so setup still
                // finishes.
                if (currentDbVersion == "1")
                {
                    try
                    {
                        _sqLiteConnection.DropTableAsync<DbLoginNotificationItem>().Wait();
                    }
                    catch (Exception)
                    {
                        //NO-OP
                    }
                }

                // Recording the version makes the drop above run only once. Example: a fresh file
                // has no db_version row, so it reads as "1", the drop runs, and "2" is written. On
                // the next start "2" is read and both steps are skipped.
                if (currentDbVersion != CurrentDbVersion)
                {
                    _sqLiteConnection.InsertOrReplaceAsync(new DbKeyValuePair
                    {
                        Key = "db_version",
                        IsExpire = false,
                        Value = CurrentDbVersion
                    });
                }

                // Each table is created only if it is missing, so later starts keep their rows.
                // Blocking on each call keeps the order fixed before the ready flag is set.
                _sqLiteConnection.CreateTableAsync<DbAccountItem>().Wait();
                _sqLiteConnection.CreateTableAsync<PreferenceItem>().Wait();
                _sqLiteConnection.CreateTableAsync<DbPolicyItem>().Wait();
                _sqLiteConnection.CreateTableAsync<DbKeyVaultBase>().Wait();
                _sqLiteConnection.CreateTableAsync<DbLoginNotificationItem>().Wait();
                _sqLiteConnection.CreateTableAsync<DbToDeleteAccountItem>().Wait();
                // Set last, so the unlocked check at the top can only see true once every table
                // above exists.
                _isConnectionReady = true;
            }

            return _sqLiteConnection;
        }

        /// <summary>
        /// Blocks on Result, and is called only from inside the setup lock. A missing db_version
        /// row means a database from before versioning, reported as "1".
        /// </summary>
        private string GetDbVersion()
        {
            var dbVersion = _sqLiteConnection.Table<DbKeyValuePair>().FirstOrDefaultAsync(i => i.Key == "db_version").Result;
            return dbVersion == null ? "1" : dbVersion.Value;
        }
        
        /// <summary>
        /// Upserts a notification keyed by KeyValue and returns its row Id, or -1 when the add is
        /// refused or fails. The lookup also matches soft-deleted rows, so a key that was removed
        /// earlier can be either refused or brought back.
        /// </summary>
        public async Task<int> AddLoginNotification(LoginNotificationItem loginNotificationItem)
        {
            // Waited before the lookup so that the read and the following insert or update stay
            // atomic with respect to other adds.
            await _loginNotificationSemephoreSlim.WaitAsync();
            try
            {
                var database = GetSQLiteConnection();

                // IsDeleted is not filtered here. A tombstone written by
                // RemoveLoginNotificationByKeys for a key never seen before is found as well.
                var dbItem =
                    await database.Table<DbLoginNotificationItem>().FirstOrDefaultAsync(i => i.KeyValue == loginNotificationItem.KeyValue);

                if (dbItem == null)
                {
                    dbItem = new DbLoginNotificationItem
                    {
                        KeyValue = loginNotificationItem.KeyValue,
                        AppName = loginNotificationItem.AppName,
                        CreatedTimeUTC = loginNotificationItem.CreatedTimeUTC,
                        NotificationData = loginNotificationItem.NotificationData,
                        Id = 1
                    };
                    await database.InsertAsync(dbItem);
                    return dbItem.Id;
                }

                // A soft-deleted row carries its removal time in CreatedTimeUTC. If that removal
                // is newer than the incoming notification, the notification is stale and is
                // refused. Example: removed at tick 500 and incoming created at 400 gives 500 >
                // 400, so -1. Incoming at 600 revives the row with IsDeleted cleared.
                if (dbItem.IsDeleted)
                {
                    if (dbItem.CreatedTimeUTC > loginNotificationItem.CreatedTimeUTC)
                    {
                        return -1;
                    }

                    dbItem.IsDeleted = false;
                }
                // Every stored field is overwritten with the incoming values, including
                // CreatedTimeUTC, so a revived row no longer carries its removal time.
                dbItem.KeyValue = loginNotificationItem.KeyValue;
                dbItem.AppName = loginNotificationItem.AppName;
                dbItem.CreatedTimeUTC = loginNotificationItem.CreatedTimeUTC;
                dbItem.NotificationData = loginNotificationItem.NotificationData;

                await database.UpdateAsync(dbItem);
                return dbItem.Id;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return -1;
            }
            finally
            {
                 // Released in finally so that an exception or an early return still frees the
                 // gate for the next add.
                 _loginNotificationSemephoreSlim.Release();
            }
        }

        /// <summary>
        /// Counts only rows not soft-deleted. An error also returns 0, so callers cannot tell a
        /// failure from an empty list.
        /// </summary>
        public async Task<int> GetLoginNotificationsCount()
        {
            try
            {
                var database = GetSQLiteConnection();

                var result =await  database.ExecuteScalarAsync<int>("select count(*) from DbLoginNotificationItem where IsDeleted=0");

                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return 0;
            }
        }

        /// <summary>
        /// sqlite-net maps the DbLoginNotificationItem columns onto LoginNotificationItem
        /// properties by name. Tombstones are excluded. Null means an error, while an empty list
        /// means there are no notifications.
        /// </summary>
        public async Task<List<LoginNotificationItem>> GetLoginNotifications()
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.QueryAsync<LoginNotificationItem>("select * from DbLoginNotificationItem where IsDeleted=0");

                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Returns the first live row with this KeyValue. A soft-deleted match gives null, just
        /// like a missing key or an error.
        /// </summary>
        public async Task<LoginNotificationItem> GetLoginNotificationByKey(string key)
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.FindWithQueryAsync<LoginNotificationItem>("select * from DbLoginNotificationItem where IsDeleted=0 and KeyValue=?", key);

                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Hard-deletes every row, tombstones included, so later adds for previously removed keys
        /// are accepted again. The returned list is read before the delete and includes
        /// soft-deleted rows.
        /// </summary>
        public async Task<List<LoginNotificationItem>> RemoveAllLoginNotifications()
        {
            try
            {
                var database = GetSQLiteConnection();
                var dbItems = await database.QueryAsync<LoginNotificationItem>("select * from DbLoginNotificationItem");

                await database
                    .ExecuteAsync("delete from DbLoginNotificationItem");
                return dbItems;
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Soft-deletes by row id and reuses CreatedTimeUTC as the removal time that
        /// AddLoginNotification compares against. Returns true only when exactly one row changed;
        /// an unknown id gives false.
        /// </summary>
        public async Task<bool> RemoveLoginNotification(int id)
        {
            try
            {
                var database = GetSQLiteConnection();

                // UtcNow ticks, the same scale that AddLoginNotification compares with the
                // incoming CreatedTimeUTC.
                var created = DateTime.UtcNow.Ticks;

                var result = await database
                    .ExecuteAsync("update DbLoginNotificationItem set IsDeleted=1,CreatedTimeUTC=? where id=?", created, id);
                return result == 1;
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Takes a comma-separated key list. It first purges tombstones older than three months,
        /// then marks each key removed. Existing rows are updated and their Ids returned. Unknown
        /// keys get a new tombstone row, so a later add created before now is refused, and those
        /// rows add no Id to the result. A null keyString throws inside the try, so the method
        /// returns null.
        /// </summary>
        public async Task<List<int>> RemoveLoginNotificationByKeys(string keyString)
        {
            try
            {
                var returnList = new List<int>();
                // Keys are not trimmed, so "a, b" yields "a" and " b", and the second one matches
                // only a stored key with that leading space. An empty string yields a single empty
                // key.
                var keyList = keyString.Split(',');
                var database = GetSQLiteConnection();

                var ts = DateTime.UtcNow.Ticks;
                // Example: called at tick T, the purge drops rows with IsDeleted=1 whose removal
                // time is before T minus three calendar months. Recent tombstones stay and keep
                // blocking stale adds.
                var ticksBeforeThreeMonths = DateTime.UtcNow.AddMonths(-3).Ticks;

                await database
                    .ExecuteAsync("delete from DbLoginNotificationItem where IsDeleted=1 and CreatedTimeUTC<?",
                        ticksBeforeThreeMonths);

                // Each key is its own statement with no enclosing transaction. An exception
                // partway through keeps the keys already written, and the method returns null.
                foreach (var item in keyList)
                {
                    var dbItem = await database.Table<DbLoginNotificationItem>().FirstOrDefaultAsync(i => i.KeyValue == item);
                    if (dbItem == null)
                    {
                        dbItem = new DbLoginNotificationItem();
                        dbItem.KeyValue = item;
                        dbItem.CreatedTimeUTC = ts;
                        dbItem.IsDeleted = true;
                        await database.InsertAsync(dbItem);
                    }
                    else
                    {
                        dbItem.IsDeleted = true;
                        dbItem.CreatedTimeUTC = ts;
                        await database.UpdateAsync(dbItem);
                        returnList.Add(dbItem.Id);
                    }
                }

                return returnList;
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Soft-deletes one key and returns its row Id, or -1 when the key has no row or on error.
        /// A row that is already deleted is matched again and gets a fresh removal time.
        /// </summary>
        public async Task<int> RemoveLoginNotificationByKey(string key)
        {
            try
            {
                var database = GetSQLiteConnection();

                var dbItem = await database.Table<DbLoginNotificationItem>().FirstOrDefaultAsync(i => i.KeyValue == key);
                if (dbItem == null)
                {
                    return -1;
                }

                dbItem.IsDeleted = true;
                dbItem.CreatedTimeUTC = DateTime.UtcNow.Ticks;
                await database.UpdateAsync(dbItem);
                return dbItem.Id;
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return -1;
            }
        }

        /// <summary>
        /// Upserts by key and stamps CreatedTime with local DateTime.Now ticks. GetKeyValueAsync
        /// compares expiryTime with local DateTime.Now ticks, so an expiry is checked against local
        /// ticks. Returns true when the single insert or update reports one row.
        /// </summary>
        public async Task<bool> AddKeyValuePair(string key, string value, long expiryTime = 0, bool isExpire = false)
        {
            try
            {
                var database = GetSQLiteConnection();

                var dbItem = await database.Table<DbKeyValuePair>().Where(i => i.Key == key).FirstOrDefaultAsync();

                var result = 0;
                if (dbItem == null)
                {
                    var dbItemNew = new DbKeyValuePair
                    {
                        Key = key,
                        Value = value,
                        CreatedTime = DateTime.Now.Ticks,
                        ExpiryTime = expiryTime,
                        IsExpire = isExpire
                    };
                    result = await database.InsertAsync(dbItemNew);
                }
                else
                {
                    dbItem.Value = value;
                    dbItem.CreatedTime = DateTime.Now.Ticks;
                    dbItem.IsExpire = isExpire;
                    dbItem.ExpiryTime = expiryTime;
                    result = await database.UpdateAsync(dbItem);
                }

                return result == 1;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// True only when exactly one row was deleted; a missing key gives false.
        /// </summary>
        public async Task<bool> RemoveKeyValuePair(string key)
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.ExecuteAsync("delete from DbKeyValuePair where key=?", key);
                return result == 1;
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Returns null for a missing key, an expired entry or an error. An expired row is not
        /// deleted, only hidden from this read. Example: saved with IsExpire true and ExpiryTime
        /// equal to now plus one hour in ticks, it is returned until that tick passes and null
        /// afterwards.
        /// </summary>
        public async Task<KeyValue> GetKeyValueAsync(string key)
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.FindWithQueryAsync<DbKeyValuePair>("select * from DbKeyValuePair where key=?", key);
                if (result == null)
                {
                    return null;
                }

                if (result.IsExpire)
                {
                    var isExpired = DateTime.Now.Ticks > result.ExpiryTime;
                    if (isExpired)
                    {
                        return null;
                    }
                }

                return new KeyValue
                {
                    Key = result.Key,
                    CreatedTime = result.CreatedTime,
                    ExpiryTime = result.ExpiryTime,
                    IsExpire = result.IsExpire,
                    Value = result.Value
                };
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Inserts one account. With existingAccountId it first removes that account's rows from
        /// the account, policy, vault and preference tables, so the new row replaces it. An
        /// optional policy row and the active policy entry are written in the same transaction, so
        /// any exception rolls every step back and returns false.
        /// </summary>
        public async Task<bool> AddAccount(AccountItem accountItem, string accountPolicyString = null, KeyValue activePolicy = null, Guid? existingAccountId = null)
        {
            try
            {
                var database = GetSQLiteConnection();
                // A missing background color is filled in on the caller's object itself, so the
                // caller sees the chosen color after the call.
                if(accountItem.BackgroundColor==null)
                {
                    accountItem.BackgroundColor = ColorHelper.GetRandomColors();
                }

                var keyValueUpdate = false;
                if (activePolicy != null)
                {
                    // Looked up before the transaction starts, only to decide whether the active
                    // policy is written by update or by insert further down.
                    var result = await database.Table<DbKeyValuePair>().Where(i => i.Key == activePolicy.Key).FirstOrDefaultAsync();

                    if (result != null)
                    {
                        keyValueUpdate = true;
                    }
                }

                await database.RunInTransactionAsync(con =>
                {
                    // Replacing an account clears its dependent rows, which would otherwise stay
                    // under the old AccountId.
                    if (existingAccountId.HasValue)
                    {
                        con.CreateCommand("delete from DbAccountItem where AccountId=?", existingAccountId).ExecuteNonQuery();
                        con.CreateCommand("delete from DbPolicyItem where Id=?", existingAccountId).ExecuteNonQuery();
                        con.CreateCommand("delete from DbKeyVaultBase where AccountId=?", existingAccountId).ExecuteNonQuery();
                        con.CreateCommand("delete from PreferenceItem where AccountId=?", existingAccountId).ExecuteNonQuery();
                    }

                    // Boolean fields are bound as 1 or 0.
                    var sql = "insert into DbAccountItem(AccountId,DNARegistrationId,ServerUserId,AccessToken,RefreshToken,SenderId,DcsUrl,DomainId,DomainName,AccountName,LoginId,Description,ServerUrls,Email,ImageUrl,BackgroundColor,IsSupportOTP,LastUpdatedTime,CreatedTime,TokenUpdatedTime,UpdatedWithServer,PushToken,BaseUrl,DNAVersion,Platform,PlatformVersion,DeviceName) values(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                    con.CreateCommand(sql,
                        accountItem.AccountId,
                        accountItem.DNARegistrationId, accountItem.ServerUserId, accountItem.AccessToken,
                        accountItem.RefreshToken, accountItem.SenderId, accountItem.DcsUrl, accountItem.DomainId, accountItem.DomainName,
                        accountItem.AccountName, accountItem.LoginId, accountItem.Description, accountItem.ServerUrls, accountItem.Email, accountItem.ImageUrl, accountItem.BackgroundColor, accountItem.IsSupportOTP ? 1 : 0,
                        accountItem.LastUpdatedTime, accountItem.CreatedTime, accountItem.TokenUpdatedTime,
                        accountItem.UpdatedWithServer ? 1 : 0, accountItem.PushToken, accountItem.BaseUrl, accountItem.DNAVersion, accountItem.Platform, accountItem.PlatformVersion, accountItem.DeviceName).ExecuteNonQuery();

                    // The policy row's Id is the account's AccountId. DeleteAccount, GetPolicyItem
                    // and UpdatePolicyForMergeRequired find it by that value. IsLocal is stored as
                    // 0.
                    if (!string.IsNullOrEmpty(accountPolicyString))
                    {
                        var query = "insert into DbPolicyItem(Id,AccountName,IsLocal,PolicyString,CreatedTime,LastUpdatedTime) values(?,?,?,?,?,?)";
                        con.CreateCommand(query, accountItem.AccountId, accountItem.AccountName, 0, accountPolicyString,
                            accountItem.CreatedTime, accountItem.LastUpdatedTime).ExecuteNonQuery();
                    }

                    // Copies the new tokens to every account that shares this DcsUrl, including
                    // the row just inserted. Accounts on the same server therefore always leave
                    // here holding the same tokens.
                    var queryUpdateTokens = "update DbAccountItem set AccessToken=?,RefreshToken=? where DcsUrl=?";
                    con.CreateCommand(queryUpdateTokens, accountItem.AccessToken, accountItem.RefreshToken, accountItem.DcsUrl).ExecuteNonQuery();

                    if (activePolicy != null)
                    {
                        // The insert branch sets only Key and Value, so the new row's other
                        // columns take their column defaults.
                        var queryActivePolicy = keyValueUpdate
                            ? con.CreateCommand("update DbKeyValuePair set value=? where key=?", activePolicy.Value, activePolicy.Key)
                            : con.CreateCommand("insert into DbKeyValuePair(Key,Value) Values(?,?)", activePolicy.Key, activePolicy.Value);

                        queryActivePolicy.ExecuteNonQuery();
                    }

                });

                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Updates an account's editable fields by AccountId and then copies the tokens to every
        /// account with the same DcsUrl, both in one transaction. DcsUrl itself is only used for
        /// matching here; UpdateAccountTokens and UpdateDCSUrl are the methods that change it.
        /// </summary>
        public async Task<bool> EditAccount(AccountItem accountItem)
        {
            try
            {
                var database = GetSQLiteConnection();

                await database.RunInTransactionAsync(con =>
                {
                    var sql = "Update DbAccountItem set AccountName=?,AccessToken=?,RefreshToken=?,PushToken=?,BaseUrl=?,DomainId=?,LoginId=?,ImageUrl=?,BackgroundColor=?,Description=?,ServerUrls=?,IsSupportOTP=?,LastUpdatedTime=?,TokenUpdatedTime=?,UpdatedWithServer=?,DNAVersion=?,Platform=?,PlatformVersion=?,DeviceName=? where AccountId=?";
                    con.CreateCommand(sql, accountItem.AccountName, accountItem.AccessToken, accountItem.RefreshToken, accountItem.PushToken,
                        accountItem.BaseUrl, accountItem.DomainId, accountItem.LoginId, accountItem.ImageUrl, accountItem.BackgroundColor, accountItem.Description, accountItem.ServerUrls, accountItem.IsSupportOTP, accountItem.LastUpdatedTime,
                        accountItem.TokenUpdatedTime, accountItem.UpdatedWithServer, accountItem.DNAVersion, accountItem.Platform, accountItem.PlatformVersion, accountItem.DeviceName, accountItem.AccountId).ExecuteNonQuery();

                    var queryUpdateTokens = "update DbAccountItem set AccessToken=?,RefreshToken=? where DcsUrl=?";
                    con.CreateCommand(queryUpdateTokens, accountItem.AccessToken, accountItem.RefreshToken, accountItem.DcsUrl).ExecuteNonQuery();
                });
                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Writes only name and description, clears UpdatedWithServer and stamps LastUpdatedTime
        /// with local DateTimeOffset.Now ticks. No row matching the AccountId still returns true.
        /// </summary>
        public async Task<bool> SimpleSaveAccount(AccountItem accountItem)
        {
            try
            {
                var database = GetSQLiteConnection();

                await database.RunInTransactionAsync(con =>
                {
                    var sql = "Update DbAccountItem set AccountName=?,Description=?,UpdatedWithServer=?,LastUpdatedTime=? where AccountId=?";
                    con.CreateCommand(sql, accountItem.AccountName,  accountItem.Description,
                        false, DateTimeOffset.Now.Ticks, accountItem.AccountId).ExecuteNonQuery();
                });

                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Clears the account's PolicyMergeRequired flag and stores the active policy together in
        /// one transaction. A null activePolicy throws at the lookup, which is caught, so the
        /// method returns false.
        /// </summary>
        public async Task<bool> EditAccountForMergePolicy(AccountItem accountItem, KeyValue activePolicy)
        {
            try
            {
                var database = GetSQLiteConnection();

                var keyValueUpdate = false;
                
                var result = await database.Table<DbKeyValuePair>().Where(i => i.Key == activePolicy.Key).FirstOrDefaultAsync();

                if (result != null)
                {
                    keyValueUpdate = true;
                }


                await database.RunInTransactionAsync(con =>
                {
                    var sql = "Update DbAccountItem set PolicyMergeRequired=? where AccountId=?";
                    con.CreateCommand(sql, false, accountItem.AccountId).ExecuteNonQuery();
                    
                    // Chosen from the lookup above. An existing key is updated in place, otherwise
                    // a row with only Key and Value is inserted.
                    var queryActivePolicy = keyValueUpdate
                        ? con.CreateCommand("update DbKeyValuePair set value=? where key=?", activePolicy.Value, activePolicy.Key)
                        : con.CreateCommand("insert into DbKeyValuePair(Key,Value) Values(?,?)", activePolicy.Key, activePolicy.Value);

                    queryActivePolicy.ExecuteNonQuery();
                    
                });
                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Sets the same tokens on every listed account inside one transaction. An empty or null
        /// dcsUrl keeps each account's current DcsUrl, and any other value moves all listed
        /// accounts to it. An empty list commits nothing and still returns true.
        /// </summary>
        public async Task<bool> UpdateAccountTokens(List<Guid> list, string refreshToken, string accessToken, string dcsUrl)
        {
            try
            {
                var database = GetSQLiteConnection();

                await database.RunInTransactionAsync(con =>
                {
                    foreach (var item in list)
                    {
                        SQLiteCommand command;
                        if (string.IsNullOrEmpty(dcsUrl))
                        {
                            var sql = "Update DbAccountItem set AccessToken=?,RefreshToken=? where AccountId=?";
                            command = con.CreateCommand(sql, accessToken, refreshToken, item);
                        }
                        else
                        {
                            var sql = "Update DbAccountItem set AccessToken=?,RefreshToken=?,DcsUrl=? where AccountId=?";
                            command = con.CreateCommand(sql, accessToken, refreshToken, dcsUrl, item);
                        }

                        command.ExecuteNonQuery();
                    }
                });
                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Points each listed account at a new DcsUrl in one transaction. Tokens are left as they
        /// are.
        /// </summary>
        public async Task<bool> UpdateDCSUrl(List<Guid> list, string newUrl)
        {
            try
            {
                var database = GetSQLiteConnection();

                await database.RunInTransactionAsync(con =>
                {
                    foreach (var item in list)
                    {
                        var sql = "Update DbAccountItem set DcsUrl=? where AccountId=?";
                        con.CreateCommand(sql, newUrl,  item).ExecuteNonQuery();
                    }
                });
                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Null means either no such account or an error.
        /// </summary>
        public async Task<AccountItem> GetAccountById(Guid id)
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.FindWithQueryAsync<AccountItem>("select * from DbAccountItem where AccountId=?", id);
                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// One value is matched against both the Email and the LoginId columns, so an account
        /// matches if either equals it.
        /// </summary>
        public async Task<List<AccountItem>> GetAccountsByEmailOrLoginId(string id)
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.QueryAsync<AccountItem>("select * from DbAccountItem where email=? or LoginId=?", id, id);
                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Null on error, an empty list when no accounts are stored.
        /// </summary>
        public async Task<List<AccountItem>> GetAccounts()
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.QueryAsync<AccountItem>("select * from DbAccountItem");
                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// The websocket connection details of every stored account. Registration ids and tokens are
        /// returned as stored (device-encrypted); an error gives null.
        /// </summary>
        public async Task<List<WssUrlItem>> GetConnectionModels()
        {
            var accounts = await GetAccounts();
            return accounts?.Select(i => new WssUrlItem
            {
                DcsUrl = i.DcsUrl,
                DNARegistrationId = i.DNARegistrationId,
                AccessToken = i.AccessToken,
                RefreshToken = i.RefreshToken,
                BaseUrl = i.BaseUrl,
                AccountId = i.AccountId
            }).ToList();
        }

        /// <summary>
        /// Adds each account through AddAccount in list order. A false result is not checked, so a
        /// failed account is skipped and the loop continues.
        /// </summary>
        public async Task InitializeDeveloperData(List<AccountItem> accountItems)
        {
            foreach (var accountItem in accountItems)
            {
                await AddAccount(accountItem);
            }
        }

        /// <summary>
        /// Removes the account and its policy, preference and vault rows, and optionally stores a
        /// new active policy, in one transaction. Errors are logged at Debug level and give false.
        /// </summary>
        public async Task<bool> DeleteAccount(AccountItem accountItem, KeyValue activePolicy = null)
        {
            try
            {
                var database = GetSQLiteConnection();

                var keyValueUpdate = false;
                if (activePolicy != null)
                {
                    // Decided before the transaction, as in AddAccount, to choose between updating
                    // and inserting the active policy key.
                    var result = await database.Table<DbKeyValuePair>().Where(i => i.Key == activePolicy.Key).FirstOrDefaultAsync();

                    if (result != null)
                    {
                        keyValueUpdate = true;
                    }
                }

                await database.RunInTransactionAsync(con =>
                {
                    var query = "delete from DbAccountItem where accountId=?";
                    con.CreateCommand(query, accountItem.AccountId).ExecuteNonQuery();

                    var queryPolicy = "delete from DbPolicyItem where Id=?";
                    con.CreateCommand(queryPolicy, accountItem.AccountId).ExecuteNonQuery();

                    con.CreateCommand("delete from PreferenceItem where AccountId=?", accountItem.AccountId)
                        .ExecuteNonQuery();

                    con.CreateCommand("delete from DbKeyVaultBase where AccountId=?", accountItem.AccountId)
                        .ExecuteNonQuery();

                    if (activePolicy != null)
                    {
                        var queryActivePolicy = keyValueUpdate
                            ? con.CreateCommand("update DbKeyValuePair set value=? where key=?", activePolicy.Value, activePolicy.Key)
                            : con.CreateCommand("insert into DbKeyValuePair(Key,Value) Values(?,?)", activePolicy.Key, activePolicy.Value);

                        queryActivePolicy.ExecuteNonQuery();
                    }

                });

                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Debug(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Matches accounts on either URL, so one call finds accounts sharing the server or the
        /// base address.
        /// </summary>
        public async Task<List<AccountItem>> GetAccountsWithSameUrl(string dcsUrl, string baseUrl)
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.QueryAsync<AccountItem>("select * from DbAccountItem where DcsUrl=? or BaseUrl=?", dcsUrl, baseUrl);
                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Plain insert of the given row. True only when one row was written; any insert error
        /// gives false.
        /// </summary>
        public async Task<bool> AddToDeleteAccount(DbToDeleteAccountItem accountItem)
        {
            try
            {
                var database = GetSQLiteConnection();
                var rowCount = await database.InsertAsync(accountItem);
                return rowCount == 1;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Returns true whether or not a row matched the id.
        /// </summary>
        public async Task<bool> DeleteToDeleteAccount(Guid accountId)
        {
            try
            {
                var database = GetSQLiteConnection();
                await database
                    .ExecuteAsync("delete from DbToDeleteAccountItem where AccountId=?", accountId);
                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        public async Task<List<DbToDeleteAccountItem>> GetToDeleteAccounts()
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.Table<DbToDeleteAccountItem>().ToListAsync();
                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Upserts the account's preference row by AccountId. True when the insert or update
        /// reports exactly one row.
        /// </summary>
        public async Task<bool> UpdatePreferenceItem(PreferenceItem preferenceItem)
        {
            try
            {
                var database = GetSQLiteConnection();

                var dbPreference = await database.FindWithQueryAsync<PreferenceItem>("select * from PreferenceItem where AccountId=?", preferenceItem.AccountId);
                var rowCount = 0;
                if (dbPreference == null)
                {
                    var query = "insert into PreferenceItem(AccountId,DefaultValues) values(?,?)";
                    rowCount = await database.ExecuteAsync(query,
                        preferenceItem.AccountId, preferenceItem.DefaultValues);
                }
                else
                {
                    var sql = "Update PreferenceItem set DefaultValues=? where AccountId=?";
                    rowCount = await database.ExecuteAsync(sql, preferenceItem.DefaultValues, preferenceItem.AccountId);
                }

                return rowCount == 1;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Null when the account has no preferences or on error.
        /// </summary>
        public async Task<PreferenceItem> GetPreferenceItem(Guid accountId)
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.FindWithQueryAsync<PreferenceItem>("select * from PreferenceItem where AccountId=?", accountId);
                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Every policy row, or null on error.
        /// </summary>
        public async Task<List<DbPolicyItem>> GetPolicyItems()
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.Table<DbPolicyItem>().ToListAsync();
                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Policy rows are keyed by the AccountId that AddAccount stored as their Id.
        /// </summary>
        public async Task<DbPolicyItem> GetPolicyItem(Guid id)
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.FindWithQueryAsync<DbPolicyItem>("select * from DbPolicyItem where Id=?", id);
                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Upserts by Id. A new row is inserted whole. An existing row takes only PolicyString and
        /// LastUpdatedTime from the model, and its other stored fields stay.
        /// </summary>
        public async Task<bool> AddOrEditPolicyItem(DbPolicyItem model)
        {
            try
            {
                var database = GetSQLiteConnection();

                var itemExisting =
                    await database.Table<DbPolicyItem>().Where(i => i.Id == model.Id).FirstOrDefaultAsync();

                if (itemExisting == null)
                {
                    var result = await database.InsertAsync(model);
                    return result == 1;
                }

                itemExisting.LastUpdatedTime = model.LastUpdatedTime;
                itemExisting.PolicyString = model.PolicyString;
                var result1 = await database.UpdateAsync(itemExisting);
                return result1 == 1;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Stores the new policy text with LastUpdatedTime set to the local clock, not the model's
        /// value. It also sets PolicyMergeRequired on the account with the same id, both in one
        /// transaction. EditAccountForMergePolicy is what clears that flag again.
        /// </summary>
        public async Task<bool> UpdatePolicyForMergeRequired(DbPolicyItem model)
        {
            try
            {
                var database = GetSQLiteConnection();

                await database.RunInTransactionAsync(con =>
                {
                    var query = "update DbPolicyItem set PolicyString=?,LastUpdatedTime=? where Id=?";
                    con.CreateCommand(query, model.PolicyString, DateTime.Now.Ticks, model.Id).ExecuteNonQuery();

                    var queryPolicy = "update DbAccountItem set PolicyMergeRequired=1 where AccountId=?";
                    con.CreateCommand(queryPolicy, model.Id).ExecuteNonQuery();
                });
                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Debug(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Errors are only logged, at Debug level. Callers get no result either way.
        /// </summary>
        public async Task DeletePolicyItem(string id)
        {
            try
            {
                var database = GetSQLiteConnection();
                await database.ExecuteAsync("delete from DbPolicyItem where Id=?", id);
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Debug(Tag, ExceptionUtil.GetMessage(e));
            }
        }

        /// <summary>
        /// Rejects a null or empty value for either string before touching the database. Both
        /// statements are updates only, so a missing policy row or missing app_active_policy_key
        /// entry is left unwritten while the method still returns true.
        /// </summary>
        public async Task<bool> UpdateLocalAndActivePolicies(string activeString, string localString)
        {
            if (string.IsNullOrEmpty(activeString) || string.IsNullOrEmpty(localString))
            {
                return false;
            }
            try
            {
                var database = GetSQLiteConnection();

                await database.RunInTransactionAsync(con =>
                {
                    var query = "update DbPolicyItem set PolicyString=?,LastUpdatedTime=? where Id=?";
                    con.CreateCommand(query, localString, DateTime.Now.Ticks, "d62d6d9f-ecc6-49c7-8699-a74510e8a422").ExecuteNonQuery();

                    var queryPolicy = "update DbKeyValuePair set value=? where key=?";
                    con.CreateCommand(queryPolicy, activeString, "app_active_policy_key").ExecuteNonQuery();
                });
                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Debug(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Clears the whole account table, not only accounts added by InitializeDeveloperData.
        /// Policy, preference and vault rows stay.
        /// </summary>
        public async Task DeleteDeveloperData()
        {
            try
            {
                var database = GetSQLiteConnection();
                await database.ExecuteAsync("delete from DbAccountItem");
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Debug(Tag, ExceptionUtil.GetMessage(e));
            }
        }

        /// <summary>
        /// Inserts one vault entry with the caller's Id. True when one row was written; a failed
        /// insert gives false.
        /// </summary>
        public async Task<bool> AddItemToVault(KeyModel keyModel)
        {
            try
            {
                var database = GetSQLiteConnection();

                var dbItem = new DbKeyVaultBase
                {
                    Id = keyModel.Id,
                    AccountId = keyModel.AccountId,
                    AuthenticationMethod = keyModel.AuthenticationMethod,
                    Value = keyModel.Value,
                    TokenId = keyModel.TokenId
                };

                var result = await database.InsertAsync(dbItem);
                return result == 1;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Replaces all vault entries of one account in one transaction: the old rows are deleted,
        /// then each item is inserted. Every row is stored under the accountId argument, whatever
        /// the item's own AccountId is. An empty list just clears the account's entries.
        /// </summary>
        public async Task<bool> AddAccountToVault(Guid accountId, List<KeyModel> keyModelItems)
        {
            try
            {
                var database = GetSQLiteConnection();

                await database.RunInTransactionAsync(con =>
                {
                    con.CreateCommand("delete from DbKeyVaultBase where AccountId=?", accountId).ExecuteNonQuery();

                    foreach (var item in keyModelItems)
                    {
                        var sql = "Insert into DbKeyVaultBase(Id,AccountId,AuthenticationMethod,Value,TokenId) values(?,?,?,?,?)";
                        // An unset Id gets a fresh Guid, so items without ids can still be stored
                        // as separate rows.
                        con.CreateCommand(sql, item.Id == Guid.Empty ? Guid.NewGuid() : item.Id, accountId, item.AuthenticationMethod, item.Value, item.TokenId)
                            .ExecuteNonQuery();
                    }
                });
                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 1);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// True only when exactly one row with this Id was deleted.
        /// </summary>
        public async Task<bool> DeleteFromVault(Guid id)
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.ExecuteAsync("delete from DbKeyVaultBase where Id=?", id);
                return result == 1;
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// Returns true even when the account had no vault entries.
        /// </summary>
        public async Task<bool> DeleteAccountFromVault(Guid accountId)
        {
            try
            {
                var database = GetSQLiteConnection();

                await database.ExecuteAsync("delete from DbKeyVaultBase where AccountId=?", accountId);
                return true;
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return false;
            }
        }

        /// <summary>
        /// sqlite-net maps the DbKeyVaultBase columns onto KeyModel properties by name.
        /// </summary>
        public async Task<List<KeyModel>> GetAccountFromVault(Guid accountId)
        {
            try
            {
                var database = GetSQLiteConnection();

                var result = await database.QueryAsync<KeyModel>("select * from DbKeyVaultBase where AccountId=?", accountId);
                return result;
            }
            catch (Exception e)
            {
                LogCrash(e, 2);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Empties the vault for every account. Errors are only logged.
        /// </summary>
        public async Task DeleteEncryptedData()
        {
            try
            {
                var database = GetSQLiteConnection();
                await database.ExecuteAsync("delete from DbKeyVaultBase");
            }
            catch (Exception e)
            {
                LogCrash(e, 3);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
            }
        }

        /// <summary>
        /// Empties six tables one statement at a time. Each statement has its own try, so a failure
        /// in one table does not stop the rest, and the result is false if any of them failed. The
        /// to-delete account table is not cleared, and the tables stay in place, so the connection
        /// remains usable. GetSQLiteConnection runs outside every try, so a setup failure is thrown
        /// to the caller.
        /// </summary>
        public async Task<bool> DeleteDatabase()
        {
            var database = GetSQLiteConnection();
            var error = false;
            try
            {
                await database.ExecuteAsync("delete from DbKeyValuePair");
            }
            catch (Exception)
            {
                error = true;
            }
            try
            {
                await database.ExecuteAsync("delete from DbAccountItem");
            }
            catch (Exception)
            {
                error = true;
            }
            try
            {
                await database.ExecuteAsync("delete from PreferenceItem");
            }
            catch (Exception)
            {
                error = true;
            }
            try
            {
                await database.ExecuteAsync("delete from DbPolicyItem");
            }
            catch (Exception)
            {
                error = true;
            }
            try
            {
                await database.ExecuteAsync("delete from DbKeyVaultBase");
            }
            catch (Exception)
            {
                error = true;
            }
            try
            {
                await database.ExecuteAsync("delete from DbLoginNotificationItem");
            }
            catch (Exception)
            {
                error = true;
            }

            return !error;
        }

        /// <summary>
        /// CallerMemberName fills methodName with the calling method's name, so crash reports show
        /// which method failed. With no analytics service nothing is sent.
        /// </summary>
        private void LogCrash(Exception ex, int level, [CallerMemberName] string methodName = null)
        {
            _analyticsService?.LogCrash(ex, methodName);
        }
    }
}
