/*
 * Policy whose options deserialize from "options" as FingerprintPolicyOptions.
 */
using IO.Swagger.Model;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class FingerprintPolicy : Policy<FingerprintPolicyOptions>
    {
        [JsonProperty("options")] public override FingerprintPolicyOptions Options { get; set; }
    }
}
