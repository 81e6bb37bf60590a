/*
 * Session id and base URL read from JSON, with a basic validity check.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class AccountRegisterData
    {
        [JsonProperty("sessionId")] public string SessionId { get; set; }

        [JsonProperty("baseUrl")] public string BaseUrl { get; set; }

        public bool Validate()
        {
            if (string.IsNullOrEmpty(SessionId) || string.IsNullOrEmpty(BaseUrl)) return false;
            return BaseUrl.Contains("http");
        }
    }
}
