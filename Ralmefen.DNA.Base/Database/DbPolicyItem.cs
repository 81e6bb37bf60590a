/*
 * Stores policy text as a SQLite row keyed by Guid, together with an account name, a local flag,
 * and creation and update times.
 */
using System;
using Newtonsoft.Json;
using SQLite;
namespace Ralmefen.DNA.Base.Database
{
    public class DbPolicyItem
    {
        [PrimaryKey]
        public Guid Id { get; set; }
        public string AccountName { get; set; }
        public bool IsLocal { get; set; }
        public string PolicyString { get; set; }
        public long CreatedTime { get; set; }
        public long LastUpdatedTime { get; set; }
    }
}
