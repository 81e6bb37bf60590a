using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// This is used to issue a Keystorke token
    /// </summary>
    public class PasswordCredential : IO.Swagger.Model.Credential
    {
        /// <summary>
        /// Issuing the token needs the login name next to the typed text and the password.
        /// </summary>
        [JsonProperty("loginName")]
        public string LoginName { get; set; }

        [JsonProperty("typeText")]

        public string TypeText { get; set; }

        [JsonProperty("staticPass")]
        public string StaticPass { get; set; }

    }
}
