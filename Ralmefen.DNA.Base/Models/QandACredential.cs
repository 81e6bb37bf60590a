/*
 * Question-and-answer credential whose answers go as a "qnas" list of SimpleQandAItem entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class QandACredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("qnas")]
        public List<SimpleQandAItem> QnAs { get; set; }
    }
}
