namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    using Newtonsoft.Json;
    

    /// <summary>
    /// Defines ResultChallenge
    /// </summary>
    [DataContract]
    public class ResultChallenge
    {
        /// <summary>
        /// The parameterless constructor gives the JSON deserializer a way to create the object
        /// before it fills the properties from the "error", "result" and "message" keys.
        /// </summary>
        public ResultChallenge() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultChallenge" /> class.
        /// </summary>
        /// <param name="Error">Error.</param>
        /// <param name="Result">Result.</param>
        /// <param name="Message">Message.</param>
        public ResultChallenge(int? Error = null, Challenge Result = null, string Message = null)
        {
            // Each argument is stored as given with no check, so a null Error, Result or Message
            // stays null and that key is left out of serialized JSON.
            this.Error = Error;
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
        public Challenge Result { get; set; }

        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
