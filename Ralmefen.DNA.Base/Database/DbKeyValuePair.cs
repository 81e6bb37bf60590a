/*
 * Stores a string value under a unique string key as a SQLite row, with creation and expiry times
 * and an expiry flag.
 */
using SQLite;
namespace Ralmefen.DNA.Base.Database
{    
    public class DbKeyValuePair
    {
        [PrimaryKey]
        public string Key { get; set; }
        public string Value { get; set; }
        public long CreatedTime { get; set; }
        public long ExpiryTime { get; set; }
        public bool IsExpire { get; set; }
    }
}
