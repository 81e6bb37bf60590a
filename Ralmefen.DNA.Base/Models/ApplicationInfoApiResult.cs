/*
 * Maps an API reply with an int error code, a message and a result object. The result carries a
 * safe-mode flag and an array of applications, each with an id, name, logo URL and two feature
 * flags. Missing JSON keys leave the C# defaults: 0, false or null.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class ApplicationInfoApiResult
    {
        [JsonProperty("error")] public int Error { get; set; }

        [JsonProperty("result")] public ApplicationResult Result { get; set; }

        [JsonProperty("message")] public string Message { get; set; }
    }

    public class ApplicationResult
    {
        [JsonProperty("safeMode")] public bool SafeMode { get; set; }

        /// <summary>
        /// Null when the "applications" key is absent from the reply.
        /// </summary>
        [JsonProperty("applications")] public ApplicationInfo[] Applications { get; set; }
    }

    public class ApplicationInfo
    {
        [JsonProperty("id")] public string Id { get; set; }

        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("avoidUserExhaustiveEnable")]
        public bool AvoidUserExhaustiveEnable { get; set; }

        [JsonProperty("logoUrl")] public string LogoUrl { get; set; }

        [JsonProperty("socialLoginEnable")] public bool SocialLoginEnable { get; set; }
    }
}
