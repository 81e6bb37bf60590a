namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    using Newtonsoft.Json;
    

    /// <summary>
    /// Defines ResultUser
    /// </summary>
    [DataContract]
    public class ResultUser
    {
         /// <summary>
         /// Needed for deserialization: the serializer creates the wrapper first and then assigns
         /// the user from the "result" key.
         /// </summary>
         public ResultUser() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultUser" /> class.
        /// </summary>
        /// <param name="Error">Error.</param>
        /// <param name="Result">Result.</param>
        /// <param name="Message">Message.</param>
        public ResultUser(int? Error = null, User Result = null, string Message = null)
        {
            // Nothing is checked here, and a null Error, Result or Message means that key is left
            // out of the serialized JSON.
            this.Error = Error;
            // The User instance is kept by reference, so the caller and this wrapper share it.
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
        public User Result { get; set; }

        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
