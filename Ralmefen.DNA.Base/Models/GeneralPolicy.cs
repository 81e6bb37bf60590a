/*
 * Maps a general policy whose options hold only contact info and four PIN rules, read from the
 * camelCase JSON keys; unlike the other policy classes it declares no constructor of its own.
 */
using IO.Swagger.Model;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class GeneralPolicy : Policy<GeneralPolicyOptions>
    {
        [JsonProperty("options")]
        public override GeneralPolicyOptions Options { get; set; }
    }

    public class GeneralPolicyOptions
    {
        [JsonProperty("contactInfo")]
        public string ContactInfo { get; set; }

        [JsonProperty("pinLength")]
        public int PinLength { get; set; }

        [JsonProperty("pinCharacters")]
        public string PinCharacters { get; set; }

        [JsonProperty("pinSequence")]
        public int PinSequence { get; set; }

        [JsonProperty("similarity")]
        public int Similarity { get; set; }
    }
}
