namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    using Newtonsoft.Json;
    

    /// <summary>
    /// Defines ResultU2F
    /// </summary>
    [DataContract]
    public class ResultU2F
    {
        /// <summary>
        /// The parameterless constructor lets the JSON deserializer create the wrapper before it
        /// reads the security key data from the "result" key.
        /// </summary>
        public ResultU2F() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultU2F" /> class.
        /// </summary>
        /// <param name="Error">Error.</param>
        /// <param name="Result">Result.</param>
        /// <param name="Message">Message.</param>
        public ResultU2F(int? Error = null, U2F Result = null, string Message = null)
        {
            // Arguments are stored with no checks, and any member left null is left out when the
            // object is written to JSON.
            this.Error = Error;
            // The U2F object is kept by reference, so the caller and this wrapper share the same
            // instance.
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
        public U2F Result { get; set; }

        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
