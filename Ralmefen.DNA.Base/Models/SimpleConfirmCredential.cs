/*
 * Confirmation credential whose only added field is an action string.
 */
using System;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class SimpleConfirmCredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("action")]
        public string Action { get; set; }
    }
}
