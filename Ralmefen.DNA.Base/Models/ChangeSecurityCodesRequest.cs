/*
 * Carries an event type, token id and serial, an error code and message, a minimum length, the
 * account id and a flag for going back afterwards.
 */
using System;

namespace Ralmefen.DNA.Base.Models
{
    public class ChangeSecurityCodesRequest
    {
        public String EventType { get; set; }
        public string TokenId { get; set; }
        public string TokenSerial { get; set; }
        public int ErrorCode { get; set; }
        public string Message { get; set; }
        public int MinRequiredLength { get; set; }
        public Guid AccountId { get; set; }
        public bool IsBackAfterComplete { get; set; }
    }
}
