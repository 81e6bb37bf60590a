/*
 * Stored key/value entry with creation time, expiry time and an expire flag.
 */
namespace Ralmefen.DNA.Common.Models
{
    public class KeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public long CreatedTime { get; set; }
        public long ExpiryTime { get; set; }
        public bool IsExpire { get; set; }
    }
}
