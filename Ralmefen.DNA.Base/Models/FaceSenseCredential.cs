using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// This is used to validate face sense

    /// </summary>
    public class FaceSenseCredential : IO.Swagger.Model.Credential
    {
        /// <summary>
        /// Detect the face?
        /// </summary>
        [JsonProperty("detectFace")]
        public bool DetectFace { get; set; }

        /// <summary>
        /// A single face sample; registration sends several through Images instead.
        /// </summary>
        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("pin")]
        public string Pin { get; set; }
    }

    /// <summary>
    /// This is used only for register face sense
    /// The parameters are also different. see page 37 and 39
    /// </summary>
    public class FaceSenseRegisterCredential : IO.Swagger.Model.Credential
    {
        /// <summary>
        /// Registration carries a list of images, while sign-in carries a single "data" string.
        /// </summary>
        [JsonProperty("detectFace")]
        public bool DetectFace { get; set; }

        [JsonProperty("images")]
        public List<FaceSenseImage> Images { get; set; }

        [JsonProperty("pin")]
        public string Pin { get; set; }

    }

    /// <summary>
    /// Wrapper needed because each image is serialized as an object with a "data" field.
    /// </summary>
    public class FaceSenseImage
    {
        [JsonProperty("data")]
        public string Data { get; set; }
    }
}
