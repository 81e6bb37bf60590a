using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// Models a StringResource
    /// </summary>
    public class StringResource
    {
        /// <summary>
        /// Unique key in assembly for storing string resources. E.g. if
        /// assembly is en-us for example typically object oriented view model fully
        /// qualified name will be used.
        /// </summary>
        [JsonProperty("key")]
        public string Key { get; set; }

        /// <summary>
        /// Value is language dependent display value of StringResource
        /// </summary>
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
