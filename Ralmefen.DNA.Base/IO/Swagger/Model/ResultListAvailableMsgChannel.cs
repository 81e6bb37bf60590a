namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    using Newtonsoft.Json;
    


    using System.Collections.Generic;

    /// <summary>
    /// Defines ResultListAvailableMsgChannel
    /// </summary>
    [DataContract]
    public class ResultListAvailableMsgChannel
    {
        /// <summary>
        /// Needed for deserialization: the serializer builds an empty instance first and then sets
        /// Error, Result and Message from the response keys.
        /// </summary>
        public ResultListAvailableMsgChannel() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultListAvailableMsgChannel" /> class.
        /// </summary>
        /// <param name="Error">Error.</param>
        /// <param name="Result">Result.</param>
        /// <param name="Message">Message.</param>
        public ResultListAvailableMsgChannel(int? Error = null, List<AvailableMsgChannel> Result = null, string Message = null)
        {
            // The list is stored by reference, not copied, so later changes by the caller show up
            // in this object.
            this.Error = Error;
            // A null list is left out of the JSON, while an empty list is written as an empty
            // array; readers should treat both as no channels.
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
        public List<AvailableMsgChannel> Result { get; set; }

        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
