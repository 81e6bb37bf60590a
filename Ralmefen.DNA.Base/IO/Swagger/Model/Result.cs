/*
 * Response envelopes holding an error code, a message and a result, untyped in Result and a
 * nullable bool in ResultBoolean.
 */
namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Envelope with an untyped result.
    /// </summary>
    [DataContract]
    public class Result
    {
        [DataMember(Name = "error", EmitDefaultValue = false)]
        public int? Error { get; set; }

        /// <summary>
        /// Named _Result because C# forbids a member named like its enclosing class; the wire name
        /// stays result.
        /// </summary>
        [DataMember(Name = "result", EmitDefaultValue = false)]
        public object _Result { get; set; }

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }

    [DataContract]
    public class ResultBoolean
    {
        [DataMember(Name = "error", EmitDefaultValue = false)]
        public int? Error { get; set; }

        [DataMember(Name = "result", EmitDefaultValue = false)]
        public bool? Result { get; set; }

        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
