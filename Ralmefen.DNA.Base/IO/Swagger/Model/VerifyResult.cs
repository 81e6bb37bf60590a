namespace IO.Swagger.Model
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Outcome of a logon call: success, or the logon procedure with the steps still to do.
    /// </summary>
    [DataContract]
    public class VerifyResult
    {
        [DataMember(Name = "logonSuccess", EmitDefaultValue = false)]
        public bool? LogonSuccess { get; set; }

        [DataMember(Name = "logonProcedure", EmitDefaultValue = false)]
        public LogonProcedure LogonProcedure { get; set; }

        [DataMember(Name = "tokenAssignmentId", EmitDefaultValue = false)]
        public string TokenAssignmentId { get; set; }

        [DataMember(Name = "tokenSerial", EmitDefaultValue = false)]
        public string TokenSerial { get; set; }

        [DataMember(Name = "externalError", EmitDefaultValue = false)]
        public ExternalError ExternalError { get; set; }

        [DataMember(Name = "details", EmitDefaultValue = false)]
        public List<VerifyResultDetail> Details { get; set; }
    }

    /// <summary>
    /// A server error code reported for one credential of the verify.
    /// </summary>
    [DataContract]
    public class VerifyResultDetail
    {
        [DataMember(Name = "error", EmitDefaultValue = false)]
        public int? Error { get; set; }
    }

    /// <summary>
    /// Error reported by an external token server during a verify.
    /// </summary>
    [DataContract]
    public class ExternalError
    {
        [DataMember(Name = "extError", EmitDefaultValue = false)]
        public int ExtError { get; set; }

        [DataMember(Name = "extMessage", EmitDefaultValue = false)]
        public string ExtMessage { get; set; }

        [DataMember(Name = "tokenId", EmitDefaultValue = false)]
        public string TokenId { get; set; }

        [DataMember(Name = "tokenSerial", EmitDefaultValue = false)]
        public string TokenSerial { get; set; }
    }

    /// <summary>
    /// The steps of a logon; CurrentStep counts from 1.
    /// </summary>
    [DataContract]
    public class LogonProcedure
    {
        [DataMember(Name = "currentStep", EmitDefaultValue = false)]
        public int? CurrentStep { get; set; }

        [DataMember(Name = "totalSteps", EmitDefaultValue = false)]
        public int? TotalSteps { get; set; }

        [DataMember(Name = "logonStepList", EmitDefaultValue = false)]
        public List<LogonStep> LogonStepList { get; set; }
    }

    /// <summary>
    /// One logon step: the methods that can satisfy it.
    /// </summary>
    [DataContract]
    public class LogonStep
    {
        [DataMember(Name = "authMethodList", EmitDefaultValue = false)]
        public List<AuthMethodObj> AuthMethodList { get; set; }

        [DataMember(Name = "challengeResponse", EmitDefaultValue = false)]
        public bool? ChallengeResponse { get; set; }
    }

    [DataContract]
    public class AuthMethodObj
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public AuthMethodEnum? Name { get; set; }

        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName { get; set; }
    }
}
