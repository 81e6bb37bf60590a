using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// Device policy options mapped from the server JSON; the names in the attributes are the wire
    /// contract.
    /// </summary>
    public class DevicePassOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DevicePassOptions" /> class.
        /// </summary>
        public DevicePassOptions()
        {

        }

        /// <summary>
        /// Gets or Sets LockToDomain
        /// </summary>
        [JsonProperty("lockToDomain")]
        public bool LockToDomain { get; set; }

        /// <summary>
        /// Gets or Sets GracePeriod
        /// </summary>
        [JsonProperty("gracePeriod")]
        public long GracePeriod { get; set; }

        /// <summary>
        /// Gets or Sets AutoUpdate
        /// </summary>
        [JsonProperty("autoUpdate")]
        public bool AutoUpdate { get; set; }

        /// <summary>
        /// Gets or Sets ContactInfo
        /// </summary>
        [JsonProperty("contactInfo")]
        public string ContactInfo { get; set; }

        /// <summary>
        /// Gets or Sets CheckComputerName
        /// </summary>
        [JsonProperty("checkComputerName")]
        public bool CheckComputerName { get; set; }

        /// <summary>
        /// Gets or Sets CertificatesThumbprint
        /// </summary>
        [JsonProperty("certificatesThumbprint")]
        public string CertificatesThumbprint { get; set; }

        /// <summary>
        /// Gets or Sets TokenLifeTime
        /// </summary>
        [JsonProperty("tokenLifeTime")]
        public long TokenLifeTime { get; set; }

        /// <summary>
        /// Gets or Sets Threshold
        /// </summary>
        [JsonProperty("threshold")]
        public double Threshold { get; set; }

        /// <summary>
        /// Gets or Sets CertificateOption
        /// </summary>
        [JsonProperty("certificateOption")]
        public string CertificateOption { get; set; }

        /// <summary>
        /// Gets or Sets MaxProfiles
        /// </summary>
        [JsonProperty("maxProfiles")]
        public long MaxProfiles { get; set; }

        /// <summary>
        /// Gets or Sets CheckDeviceFilter
        /// </summary>
        [JsonProperty("checkDeviceFilter")]
        public bool CheckDeviceFilter { get; set; }

        /// <summary>
        /// Gets or Sets DeviceFilter
        /// </summary>
        [JsonProperty("deviceFilter")]
        public string DeviceFilter { get; set; }
    
        /// <summary>
        /// Gets or Sets DeviceRegistration
        /// </summary>
        [JsonProperty("deviceRegistration")]
        public string DeviceRegistration { get; set; }

        /// <summary>
        /// Gets or Sets IncludeDeviceInfo
        /// </summary>
        [JsonProperty("includeDeviceInfo")]
        public bool IncludeDeviceInfo { get; set; }

        /// <summary>
        /// Gets or Sets GracePeriodFirstTokenOnly
        /// </summary>
        [JsonProperty("gracePeriodFirstTokenOnly")]
        public bool GracePeriodFirstTokenOnly { get; set; }

        /// <summary>
        /// Gets or Sets CheckUserCertificate
        /// </summary>
        [JsonProperty("checkUserCertificate")]
        public bool CheckUserCertificate { get; set; }

        /// <summary>
        /// Gets or Sets UseActiveXOnlyInIE
        /// </summary>
        [JsonProperty("useActiveXOnlyInIE")]
        public bool UseActiveXOnlyInIe { get; set; }

        /// <summary>
        /// Gets or Sets GracePeriodNotification
        /// </summary>
        [JsonProperty("gracePeriodNotification")]
        public bool GracePeriodNotification { get; set; }

        /// <summary>
        /// Gets or Sets Activate
        /// </summary>
        [JsonProperty("activate")]
        public string Activate { get; set; }

        /// <summary>
        /// Gets or Sets CheckCa
        /// </summary>
        [JsonProperty("checkCA")]
        public bool CheckCa { get; set; }

        /// <summary>
        /// Gets or Sets TokenLimit
        /// </summary>
        [JsonProperty("tokenLimit")]
        public long TokenLimit { get; set; }

        /// <summary>
        /// Gets or Sets ComputerNameFilter
        /// </summary>
        [JsonProperty("computerNameFilter")]
        public string ComputerNameFilter { get; set; }

        /// <summary>
        /// Gets or Sets DeviceAccess
        /// </summary>
        [JsonProperty("deviceAccess")]
        public string DeviceAccess { get; set; }

        /// <summary>
        /// Gets or Sets RequestActivationCode
        /// </summary>
        [JsonProperty("requestActivationCode")]
        public bool RequestActivationCode { get; set; }
    }
}
