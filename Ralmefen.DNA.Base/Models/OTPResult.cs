/*
 * Data contracts for a result read from a path. FirebaseResult pairs that path with an OTPResult
 * holding a status code, context id, verify status, message, its own path and a timestamp. Only
 * members marked DataMember are serialized.
 */
using System.Runtime.Serialization;

namespace Ralmefen.DNA.Base.Models
{
    [DataContract]
    public class FirebaseResult
    {
        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public OTPResult Data { get; set; }
    }

    [DataContract]
    public class OTPResult
    {
        [DataMember]
        public int Code { get; set; }

        [DataMember]
        public string ContextId { get; set; }

        [DataMember]
        public string DnaVerifyStatus { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public long Timestamp { get; set; }
    }
}
