namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    using Newtonsoft.Json;
    


    using System.Collections.Generic;

    /// <summary>
    /// Defines ResultListQuestion
    /// </summary>
    [DataContract]
    public class ResultListQuestion
    {
        /// <summary>
        /// The parameterless constructor lets the JSON deserializer create the wrapper before it
        /// reads the "error", "result" and "message" keys into the properties.
        /// </summary>
        public ResultListQuestion() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultListQuestion" /> class.
        /// </summary>
        /// <param name="Error">Error.</param>
        /// <param name="Result">Result.</param>
        /// <param name="Message">Message.</param>
        public ResultListQuestion(int? Error = null, List<Question> Result = null, string Message = null)
        {
            // No validation happens here; a null list and an empty list are both accepted, and
            // only the null one is left out when written.
            this.Error = Error;
            // The caller's list instance is kept, so adding to it afterwards also changes the
            // serialized result.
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
        public List<Question> Result { get; set; }

        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
