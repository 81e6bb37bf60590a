namespace IO.Swagger.Model
{
    // Server models the view models name (in using aliases) and read no member of.
    public class AccessCardAssignment { }
    public class AuthMethodsList { }
    public class Fido2PreAuthResponse { }
    public class LogonIdentity { }
    public class OTPTokenAssignment { }
    public class OtpResponse { }
    public class PolicyCandidates { }
    public class QnATokenAssignment { }
    public class VerifyRequest { }
}

namespace IO.Swagger.Model.FingerprintToken
{
    using System.Runtime.Serialization;

    /// <summary>
    /// One finger of a fingerprint token and the scans trained for it so far.
    /// </summary>
    [DataContract]
    public class Finger
    {
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "trainingCount", EmitDefaultValue = false)]
        public int TrainingCount { get; set; }
    }
}

namespace IO.Swagger.Api
{
}

namespace Ralmefen.DNA.Client.dualshieldswaggerclient.Api
{
}

namespace Ralmefen.DNA.Client.dualshieldswaggerclient.Client
{
}

namespace Ralmefen.DNA.Client.dualshieldswaggerclient.Model
{
    using IO.Swagger.Model;

    /// <summary>
    /// A token assignment offered through one message channel to one recipient (built on the client).
    /// </summary>
    public class TokenChannel
    {
        public TokenAssignment TokenAssignment { get; set; }
        public string Recipient { get; set; }
        public string MessageChannel { get; set; }

        /// <summary>
        /// The assignment is inactive and waits for an activation code.
        /// </summary>
        public bool IsActivationRequired => TokenAssignment?.Status == "INACTIVE" && TokenAssignment.SafeNeedActivation;
    }
}
