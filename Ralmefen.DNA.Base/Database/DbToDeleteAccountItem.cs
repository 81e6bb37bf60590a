/*
 * A SQLite row keyed by AccountId, so one row per account, keeping its name, server URLs,
 * registration id and creation time.
 */
using SQLite;
using System;

namespace Ralmefen.DNA.Base.Database
{
    public class DbToDeleteAccountItem
    {
        [PrimaryKey]
        public Guid AccountId { get; set; }
        public string AccountName { get; set; }
        public string SmartServerUrls { get; set; }
        public string DNARegistrationId { get; set; }
        public long CreatedTime { get; set; }
    }
}
