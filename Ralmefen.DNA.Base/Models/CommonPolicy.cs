/*
 * Policy whose options deserialize from the "options" key as CommonPolicyOption.
 */
using IO.Swagger.Model;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class CommonPolicy : Policy<CommonPolicyOption>
    {
        [JsonProperty("options")] public override CommonPolicyOption Options { get; set; }
    }
}
