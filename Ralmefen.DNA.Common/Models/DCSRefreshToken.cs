/*
 * JSON shape of a token refresh reply: an integer error plus a result holding an access token, a
 * refresh token and a dcsUrl.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Common.Models
{
    public class DCSRefreshToken
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("dcsUrl")]
        public string DcsUrl { get; set; }

    }

    public class DCSRefreshTokenResponse
    {
        [JsonProperty("error")]
        public int Error { get; set; }

        [JsonProperty("result")]
        public DCSRefreshToken Result { get; set; }
    }
}
