namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    using Newtonsoft.Json;
    


    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Defines ResultPolicy
    /// </summary>
    [DataContract]
    public class ResultPolicy
    {
        /// <summary>
        /// The parameterless constructor lets the JSON deserializer create the wrapper and then
        /// fill Result from the "result" key.
        /// </summary>
        public ResultPolicy() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultPolicy" /> class.
        /// </summary>
        /// <param name="Error">Error.</param>
        /// <param name="Result">Result.</param>
        /// <param name="Message">Message.</param>
        public ResultPolicy(int? Error = null, JObject Result = null, string Message = null)
        {
            // Result is held as an untyped JObject, so its keys are not checked here, and a null
            // Result is left out of serialized JSON.
            this.Error = Error;
            // The same JObject instance is kept, so later edits by the caller also change this
            // wrapper's result.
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
        public JObject Result { get; set; }

        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
