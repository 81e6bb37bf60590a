/*
 * Declares four JSON bodies, each mapping its properties to fixed camelCase keys. They are a FIDO
 * register response with pin, a FIDO2 credential JSON with its request id and pin, a device print
 * with device id, and an access-card uid with pin.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class FidoRegistrationToken
    {
        [JsonProperty(PropertyName = "registerResponse")]
        public string RegisterResponse { get; set; }

        [JsonProperty(PropertyName = "pin")]
        public string Pin { get; set; }
    }

    public class Fido2RegistrationToken
    {
        /// <summary>
        /// The credential is already a serialized JSON string, so it is nested as an escaped string
        /// value rather than as an object.
        /// </summary>
        [JsonProperty(PropertyName = "publicKeyCredentialJson")]
        public string PublicKeyCredentialJson { get; set; }

        [JsonProperty(PropertyName = "registerRequestId")]
        public string RegisterRequestId { get; set; }

        [JsonProperty(PropertyName = "pin")]
        public string Pin { get; set; }
    }

    public class DeviceRegistrationToken
    {
        [JsonProperty(PropertyName = "devicePrint")]
        public string DevicePrint { get; set; }

        [JsonProperty(PropertyName = "deviceId")]
        public string DeviceId { get; set; }
    }

    public class AccessCardRegistrationToken
    {
        [JsonProperty(PropertyName = "uid")]
        public string Uid { get; set; }

        [JsonProperty(PropertyName = "pin")]
        public string Pin { get; set; }
    }
}
