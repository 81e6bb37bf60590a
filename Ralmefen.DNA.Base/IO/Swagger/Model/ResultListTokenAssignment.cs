namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    using Newtonsoft.Json;
    


    using System.Collections.Generic;

    /// <summary>
    /// Defines ResultListTokenAssignment
    /// </summary>
    [DataContract]
    public class ResultListTokenAssignment
    {
        /// <summary>
        /// Needed for deserialization: the serializer creates an empty wrapper and then assigns
        /// Error, Result and Message from the response.
        /// </summary>
        public ResultListTokenAssignment() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultListTokenAssignment" /> class.
        /// </summary>
        /// <param name="Error">Error.</param>
        /// <param name="Result">Result.</param>
        /// <param name="Message">Message.</param>
        public ResultListTokenAssignment(int? Error = null, List<TokenAssignment> Result = null, string Message = null)
        {
            // Arguments are stored without checks; because of EmitDefaultValue = false, any member
            // left null is dropped from the JSON output.
            this.Error = Error;
            // The same list reference is kept, so mutating it later changes what this object
            // holds, and an empty list still serializes as an empty array.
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
        public List<TokenAssignment> Result { get; set; }

        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
