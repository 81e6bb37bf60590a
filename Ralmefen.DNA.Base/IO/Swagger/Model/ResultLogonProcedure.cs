namespace IO.Swagger.Model
{
    using System.Runtime.Serialization;

    using Newtonsoft.Json;
    



    /// <summary>
    /// Defines ResultLogonProcedure
    /// </summary>
    [DataContract]
    public class ResultLogonProcedure
    {
        /// <summary>
        /// The parameterless constructor gives the JSON deserializer an instance to fill from the
        /// "error", "result" and "message" keys.
        /// </summary>
        public ResultLogonProcedure() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultLogonProcedure" /> class.
        /// </summary>
        /// <param name="Error">Error.</param>
        /// <param name="Result">Result.</param>
        /// <param name="Message">Message.</param>
        public ResultLogonProcedure(int? Error = null, LogonProcedure Result = null, string Message = null)
        {
            // A null Error is not written out, so a response without an "error" key reads back
            // with Error as null rather than as zero.
            this.Error = Error;
            // The logon procedure object is kept by reference, and a null one means no "result"
            // key appears in serialized JSON.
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
        public LogonProcedure Result { get; set; }

        /// <summary>
        /// Gets or Sets Message
        /// </summary>
        [DataMember(Name = "message", EmitDefaultValue = false)]
        public string Message { get; set; }
    }
}
