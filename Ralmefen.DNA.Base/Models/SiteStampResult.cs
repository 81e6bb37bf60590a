/*
 * Models the site stamp query response: a total count and an array of rows. Each row has an id, a
 * description, a signature and an embedded image. The image carries its own id, description, data,
 * thumbnail and format.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// Response for the Site Stamp query
    /// </summary>
    public class SiteStampResult
    {
        [JsonProperty("total")]
        public long Total { get; set; }

        [JsonProperty("rows")]
        public SiteStampRow[] Rows { get; set; }

        /// <summary>
        /// SafeMode, Dna and Thumbnail are declared as object, so Newtonsoft keeps whatever JSON
        /// arrives without a typed model, for example as a JObject or a primitive.
        /// </summary>
        [JsonProperty("safeMode")]
        public object SafeMode { get; set; }

        [JsonProperty("dna")]
        public object Dna { get; set; }
    }

    public class SiteStampRow
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("signature")]
        public string Signature { get; set; }

        [JsonProperty("image")]
        public SiteStampImage Image { get; set; }
    }

    public class SiteStampImage
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("thumbnail")]
        public object Thumbnail { get; set; }

        [JsonProperty("format")]
        public string Format { get; set; }
    }
}
