namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    using Newtonsoft.Json;
    

    /// <summary>
    /// Defines ResultObject
    /// </summary>
    [DataContract]
    public class ResultObject
    {
        /// <summary>
        /// Needed for deserialization: the serializer creates an empty wrapper before reading
        /// Result, which is typed only as object.
        /// </summary>
        public ResultObject() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultObject" /> class.
        /// </summary>
        /// <param name="Error">Error.</param>
        /// <param name="Result">Result.</param>
        /// <param name="Message">Message.</param>
        public ResultObject(int? Error = null, object Result = null, string Message = null)
        {
            // Any value is accepted as Result; what comes back after a JSON round trip depends on
            // the serializer, not on the type that was passed in.
            this.Error = Error;
            // Null Error, Result or Message members are dropped from the output because of
            // EmitDefaultValue = false.
            this.Result = Result;
            this.Message = Message;
        }

        /// <summary>
        /// Gets or Sets Error
        /// </summary>
        [DataMember(Name = "error", EmitDefaultValue = false)]
        public int? Error { get; set; }

        /// <summary>
        /// Gets or Sets Result
        /// </summary>
        [DataMember(Name = "result", EmitDefaultValue = false)]
        public object Result { get; set; }

        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
