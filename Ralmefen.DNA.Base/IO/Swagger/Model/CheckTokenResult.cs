namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    using Newtonsoft.Json;
    

    /// <summary>
    /// Defines CheckTokenResult
    /// </summary>
    [DataContract]
    public class CheckTokenResult<T>
    {
         /// <summary>
         /// The parameterless constructor is required by the JSON deserializer, because T has no
         /// constraint and the serializer has to fill Result after the object is created.
         /// </summary>
         public CheckTokenResult() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="CheckTokenResult{T}" /> class.
        /// </summary>
        /// <param name="Error">Error.</param>
        /// <param name="Result">Result.</param>
        /// <param name="Message">Message.</param>
        public CheckTokenResult(int? Error = null, T Result = default(T), string Message = null)
        {
            // For a value type T, a default result such as zero is still written to JSON, because
            // EmitDefaultValue drops only the default value of the declared type.
            this.Error = Error;
            // Result defaults to default(T), which is null for a reference T and zero or empty for
            // a value type T.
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
        public T Result { get; set; }

        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
