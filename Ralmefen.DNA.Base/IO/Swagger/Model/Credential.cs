namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    /// <summary>
    /// One credential of a verify request. Each kind of credential (Ralmefen.DNA.Base.Models.*Credential)
    /// adds its own members to these.
    /// </summary>
    [DataContract]
    public class Credential
    {
        /// <summary>
        /// Gets or Sets AuthMethod
        /// </summary>
        [DataMember(Name = "authMethod", EmitDefaultValue = false)]
        public AuthMethodEnum? AuthMethod { get; set; }

        /// <summary>
        /// Gets or Sets TokenAssignmentId
        /// </summary>
        [DataMember(Name = "tokenAssignmentId", EmitDefaultValue = false)]
        public string TokenAssignmentId { get; set; }

        /// <summary>
        /// Gets or Sets Otp
        /// </summary>
        [DataMember(Name = "otp", EmitDefaultValue = false)]
        public string Otp { get; set; }

        /// <summary>
        /// Gets or Sets Jwt
        /// </summary>
        [DataMember(Name = "jwt", EmitDefaultValue = false)]
        public string Jwt { get; set; }
    }
}
