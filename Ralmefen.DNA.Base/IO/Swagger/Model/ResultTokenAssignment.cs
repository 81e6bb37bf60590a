namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    using Newtonsoft.Json;
    

    /// <summary>
    /// Defines ResultTokenAssignment
    /// </summary>
    [DataContract]
    public class ResultTokenAssignment
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultTokenAssignment" /> class.
        /// </summary>
        /// <param name="Error">Error.</param>
        /// <param name="Result">Result.</param>
        /// <param name="Message">Message.</param>
        public ResultTokenAssignment(int? Error = null, TokenAssignment Result = null, string Message = null)
        {
            // This type has no parameterless constructor, but every parameter is optional, so it
            // can still be built with no arguments.
            this.Error = Error;
            // Values are stored unchecked; any member left null is left out of the JSON, and the
            // token assignment object is kept by reference.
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
        public TokenAssignment Result { get; set; }

        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
