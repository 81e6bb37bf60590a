/*
 * Holds a url with an access token and a refresh token, mapped from the JSON keys url, accessToken
 * and refreshToken; it only stores what the deserializer sets.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class DcsResponse
    {
        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }

        [JsonProperty(PropertyName = "accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty(PropertyName = "refreshToken")]
        public string RefreshToken { get; set; }
    }
}
