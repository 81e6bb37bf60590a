/*
 * Carries a single URL read from the JSON key "url".
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class AccounrQRCodeDCS
    {
        [JsonProperty("url")] public string Url { set; get; }

    }
}
