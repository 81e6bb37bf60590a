/*
 * Describes a keystroke token product as Newtonsoft.Json reads it: codes, names, policy category
 * and model as strings, plus a nested method object of which only the name key is mapped. Other
 * JSON keys are skipped under the default settings.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class KeystrokeTokenProduct
    {
        [JsonProperty("productCode")]
        public string ProductCode { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("policyCategoryName")]
        public string PolicyCategoryName { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("method")]
        public ProductMethod Method { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class ProductMethod
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
