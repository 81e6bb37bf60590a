/*
 * Request body that carries only a session id under "sessionId".
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class AccountRegisterRequest
    {
        [JsonProperty("sessionId")] public string SessionId { get; set; }
    }
}
