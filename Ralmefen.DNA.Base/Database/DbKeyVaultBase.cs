/*
 * Stores one token value as a SQLite row keyed by its own Guid. AccountId is not a key, so one
 * account can own several rows.
 */
using System;
using SQLite;
namespace Ralmefen.DNA.Base.Database
{
    public class DbKeyVaultBase
    {
        [PrimaryKey]
        public Guid Id { get; set; }
        public Guid AccountId { get; set; }
        public string TokenId { get; set; }
        public string Value { get; set; }
        public string AuthenticationMethod { get; set; }
    }
}
