/*
 * Models the JSON sent to register a device and account and the reply that comes back. The request
 * combines a session id, a nested user object holding only an id, a nested dna object with device
 * and app details, and the access and refresh tokens. The reply holds an int error code and a
 * result with the assigned id, registration id and a nested "dcs" object. Keys not sent by the
 * server leave properties null or 0, so callers must check Result before reading it.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class DNARegisterAccountRequest
    {
        /// <summary>
        /// Same "sessionId" key as the other registration request models.
        /// </summary>
        [JsonProperty("sessionId")] public string SessionId { get; set; }

        [JsonProperty("user")] public DNARegisterAccountUser User { get; set; }

        /// <summary>
        /// Serialized under the short key "dna".
        /// </summary>
        [JsonProperty("dna")] public DNARegisterAccount Dna { get; set; }

        /// <summary>
        /// Both tokens travel in the request body next to the session id.
        /// </summary>
        [JsonProperty("accessToken")] public string AccessToken { get; set; }

        [JsonProperty("refreshToken")] public string RefreshToken { get; set; }

    }

    #region DNA Registration Request
    
    /// <summary>
    /// Represent the inner dna object
    /// </summary>
    public class DNARegisterAccount
    {

        [JsonProperty("description")] public string Description { get; set; }


        /// <summary>
        /// Sent as "pnRegistrationId", kept apart from the "registrationId" key below.
        /// </summary>
        [JsonProperty("pnRegistrationId")] public string PnRegistrationId { get; set; }

        /// <summary>
        /// The property is named DNARegistrationId but is sent under the key "registrationId".
        /// </summary>
        [JsonProperty("registrationId")] public string DNARegistrationId { get; set; }

        [JsonProperty("appVersion")] public string AppVersion { get; set; }

        /// <summary>
        /// Sent as "uuid"; its format is whatever the caller sets.
        /// </summary>
        [JsonProperty("uuid")] public string Uuid { get; set; }


        [JsonProperty("type")] public string Type { get; set; }

        [JsonProperty("platform")] public string Platform { get; set; }

        [JsonProperty("platformVersion")] public string PlatformVersion { get; set; }


        /// <summary>
        /// Type, deviceType, deviceModel, deviceName, deviceFriendlyName and deviceBrand are all
        /// free strings.
        /// </summary>
        [JsonProperty("deviceType")] public string DeviceType { get; set; }

        [JsonProperty("deviceModel")] public string DeviceModel { get; set; }

        [JsonProperty("deviceName")] public string DeviceName { get; set; }


        [JsonProperty("deviceFriendlyName")] public string DeviceFriendlyName { get; set; }

        [JsonProperty("deviceBrand")] public string DeviceBrand { get; set; }


    }

    /// <summary>
    /// Inner object to define user id 
    /// </summary>
    public class DNARegisterAccountUser
    {
        /// <summary>
        /// The only user field sent, under "id".
        /// </summary>
        [JsonProperty("id")] public string Id { get; set; }
    }

    #endregion

    #region DNA Registration Response

    /// <summary>
    /// Represent the overall response
    /// </summary>
    public class DNARegisterResponse
    {
        /// <summary>
        /// An int code; 0 when the key is missing.
        /// </summary>
        [JsonProperty("error")] public int Error { get; set; }

        /// <summary>
        /// Null when the reply has no "result" key.
        /// </summary>
        [JsonProperty("result")] public DNARegisterResponseResult Result { get; set; }
    }

    /// <summary>
    /// Inner object to define the dna result where the ID/registration are located
    /// </summary>
    public class DNARegisterResponseResult
    {
        [JsonProperty("id")] public string Id { get; set; }

        /// <summary>
        /// Read from "registrationId", the same key the request uses for its registration id.
        /// </summary>
        [JsonProperty("registrationId")] public string RegistrationId { get; set; }
        
        /// <summary>
        /// Deserialized from the nested "dcs" object of the result.
        /// </summary>
        [JsonProperty("dcs")] public DcsResponse DcsResponse { get; set; }

    }

    #endregion
}
