/*
 * Four string fields describing a channel: id, name, value and type.
 */
using System;

namespace Ralmefen.DNA.Base.Models
{
    public class AuthenticationTypeChannel
    {
        public String Id { get; set; }
        public String Name { get; set; }
        public String Value { get; set; }
        public String Type { get; set; }
    }


}
