using System;
using SQLite;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// Per-account defaults (JSON text in DefaultValues), one row per account in table PreferenceItem.
    /// </summary>
    public class PreferenceItem
    {
        [PrimaryKey]
        public Guid AccountId { get; set; }

        public string DefaultValues { get; set; }
    }
}
