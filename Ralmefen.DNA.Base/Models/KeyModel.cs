/*
 * Plain holder that ties a key value and an authentication method to an account id and a token id.
 */
using System;

namespace Ralmefen.DNA.Base.Models
{
    public class KeyModel
    {
        public Guid Id { get; set; }

        public Guid AccountId { get; set; }

        public string TokenId { get; set; }

        public string Value { get; set; }

        public string AuthenticationMethod { get; set; }
    }
}
