/*
 * A registration id paired with its account. The socket service puts each RegistrationId into its
 * target query.
 */
using System;

namespace Ralmefen.DNA.Common.Models
{
    public class SimpleSocketConnectionModel
    {
        public string RegistrationId { get; set; }
        public Guid AccountId { get; set; }
    }
}
