/*
 * Request bundle holding an account id and preference, an authorisation-code flag, and a delegate
 * that is called to get the token assignment id.
 */
using System;

namespace Ralmefen.DNA.Base.Models
{
    public class MessageSendVMRequest
    {
        public AccountPreference AccountPreference { get; set; }

        public Guid AccountId { get; set; }

        public bool IsAuthorisationCode { get; set; }

        public Func<string> GetTokenAssignmentId { get; set; }
    }
}
