/*
 * Persists one registered account as a row in a SQLite table through the library's attribute
 * mapping. Identity and display fields, server addresses, tokens, device details and sync flags
 * are all flat columns. Every value is a string, bool, long or Guid, so each maps to a plain
 * column with no nested objects.
 */
using System;
using SQLite;

namespace Ralmefen.DNA.Base.Database
{  
    public class DbAccountItem
    {
        /// <summary>
        /// AccountId is the primary key, so a second row with the same Guid cannot sit beside the
        /// first.
        /// </summary>
        [PrimaryKey]
        public Guid AccountId { get; set; }
        public  string AccountName { get; set; } 
        public  string ServerUserId { get; set; } 
        public  string SenderId { get; set; } 
        public  string DcsUrl { get; set; } 
        public  string BaseUrl { get; set; } 
        public  string Email { get; set; }
        public  string LoginId { get; set; } 
        public  string ImageUrl { get; set; } 
        public  string BackgroundColor { get; set; } 
        public  string Description { get; set; } 
        public  string ServerUrls { get; set; } 
        public  string DomainId { get; set; } 
        public  string DNARegistrationId { get; set; } 
        public  string AccessToken { get; set; } 
        public  string RefreshToken { get; set; } 
        public bool IsSupportOTP { get; set; }
        /// <summary>
        /// Times are stored as long values; their unit is set by the code that writes them.
        /// </summary>
        public long LastUpdatedTime { get; set; }
        public long CreatedTime { get; set; }
        public long TokenUpdatedTime { get; set; }
        public bool UpdatedWithServer { get; set; }
        public  string PushToken { get; set; } 
        public  string DomainName { get; set; } 
        public  string DNAVersion { get; set; }
        public  string Platform { get; set; } 
        public  string PlatformVersion { get; set; }
        public  string DeviceName { get; set; }
        public bool PolicyMergeRequired { get; set; }
        
    }
}
