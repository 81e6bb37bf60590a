namespace IO.Swagger.Model
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Ralmefen.DNA.Base.Models;

    /// <summary>
    /// A token assigned to the user. Token is the token itself (id, uid, product, description).
    /// </summary>
    [DataContract]
    public class TokenAssignment
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "tokenAssignmentId", EmitDefaultValue = false)]
        public string TokenAssignmentId { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }

        [DataMember(Name = "tokenStatus", EmitDefaultValue = false)]
        public string TokenStatus { get; set; }

        [DataMember(Name = "tokenAssignmentStatus", EmitDefaultValue = false)]
        public string TokenAssignmentStatus { get; set; }

        [DataMember(Name = "recipient", EmitDefaultValue = false)]
        public string Recipient { get; set; }

        [DataMember(Name = "description", EmitDefaultValue = false)]
        public string Description { get; set; }

        [DataMember(Name = "needActivation", EmitDefaultValue = false)]
        public bool? NeedActivation { get; set; }

        /// <summary>
        /// NeedActivation with a missing value read as false.
        /// </summary>
        public bool SafeNeedActivation => NeedActivation.GetValueOrDefault();

        [DataMember(Name = "token", EmitDefaultValue = false)]
        public Token Token { get; set; }

        /// <summary>
        /// The token as the sign-in page's token picker shows it: its description, else its uid.
        /// </summary>
        public string UITokenAssingmentDescription => Token?.Description ?? Description ?? Token?.Uid;
    }

    /// <summary>
    /// A message channel (SMS, e-mail, ...) and the token assignments it can deliver to.
    /// </summary>
    [DataContract]
    public class AvailableMsgChannel
    {
        [DataMember(Name = "messageChannel", EmitDefaultValue = false)]
        public MessageChannelEnum? MessageChannel { get; set; }

        [DataMember(Name = "tokenAssignmentList", EmitDefaultValue = false)]
        public List<TokenAssignment> TokenAssignmentList { get; set; }
    }

    [DataContract]
    public class Challenge
    {
        [DataMember(Name = "code", EmitDefaultValue = false)]
        public string Code { get; set; }
    }

    [DataContract]
    public class Question
    {
        [DataMember(Name = "question", EmitDefaultValue = false)]
        public string _Question { get; set; }
    }

    /// <summary>
    /// FIDO pre-registration/pre-authentication answer. AuthenticateRequestData is JSON text
    /// (FidoChallangeData for U2F, Fido2.AuthenticationData for FIDO2), RegisterRequestData the
    /// JSON of Fido2.RegistrationData.
    /// </summary>
    [DataContract]
    public class U2F
    {
        [DataMember(Name = "registerRequestId", EmitDefaultValue = false)]
        public string RegisterRequestId { get; set; }

        [DataMember(Name = "registerRequestData", EmitDefaultValue = false)]
        public string RegisterRequestData { get; set; }

        [DataMember(Name = "authRequestId", EmitDefaultValue = false)]
        public string AuthRequestId { get; set; }

        [DataMember(Name = "authenticateRequestData", EmitDefaultValue = false)]
        public string AuthenticateRequestData { get; set; }

        [DataMember(Name = "keyPinInfo", EmitDefaultValue = false)]
        public List<object> KeyPinInfo { get; set; }
    }

    [DataContract]
    public class User
    {
    }

    [DataContract]
    public class DasProduct
    {
        [DataMember(Name = "manufacturerCode", EmitDefaultValue = false)]
        public string ManufacturerCode { get; set; }

        [DataMember(Name = "productCode", EmitDefaultValue = false)]
        public string ProductCode { get; set; }

        [DataMember(Name = "method", EmitDefaultValue = false)]
        public string Method { get; set; }
    }

    [DataContract]
    public class RegistrationDevice
    {
        [DataMember(Name = "tokenAssignmentId", EmitDefaultValue = false)]
        public string TokenAssignmentId { get; set; }

        [DataMember(Name = "deviceId", EmitDefaultValue = false)]
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// Check/train state of a face token: Progress pictures of Training are taken.
    /// </summary>
    [DataContract]
    public class TypeSense
    {
        [DataMember(Name = "training", EmitDefaultValue = false)]
        public int Training { get; set; }

        [DataMember(Name = "progress", EmitDefaultValue = false)]
        public int Progress { get; set; }
    }

    [DataContract]
    public class TypeImgRecSense
    {
        [DataMember(Name = "questions", EmitDefaultValue = false)]
        public List<object> Questions { get; set; }
    }
}
