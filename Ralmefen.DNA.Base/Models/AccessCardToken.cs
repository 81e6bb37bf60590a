/*
 * Carries a card uid and pin, serialized by Newtonsoft.Json under the lowercase keys uid and pin.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class AccessCardToken
    {
        [JsonProperty(PropertyName = "uid")]
        public string Uid { get; set; }

        [JsonProperty(PropertyName = "pin")]
        public string Pin { get; set; }
    }
}
