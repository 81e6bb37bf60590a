/*
 * Result carriers. FidoDeviceResult pairs a device result string with a status and error text, and
 * FidoRegistrationResult maps the registrationData and clientData JSON fields.
 */
using Newtonsoft.Json;
namespace Ralmefen.DNA.Common
{
    public class FidoDeviceResult
    {
        public string DeviceResult { get; set; }
        public FidoResultStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class FidoRegistrationResult
    {
        [JsonProperty("registrationData")]
        public string RegistrationData { get; set; }

        [JsonProperty("clientData")]
        public string ClientData { get; set; }

    }

}
