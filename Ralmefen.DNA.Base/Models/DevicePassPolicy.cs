using IO.Swagger.Model;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// Device token policy whose options are typed as DevicePassOptions.
    /// </summary>
    public class DevicePassPolicy : Policy<DevicePassOptions>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DevicePassPolicy" /> class.
        /// </summary>
        /// <param name="Name">Name.</param>
        /// <param name="DisplayName">DisplayName.</param>
        /// <param name="Description">Description.</param>
        /// <param name="Enabled">Enabled.</param>
        /// <param name="IsTemplate">IsTemplate (default to false).</param>
        /// <param name="IsProduct">IsProduct (default to false).</param>
        /// <param name="IsTopLevel">IsTopLevel (default to false).</param>
        /// <param name="Inherited">Inherited (default to false).</param>
        public DevicePassPolicy(string Name = null, string DisplayName = null, string Description = null, bool? Enabled = null, bool? IsTemplate = null, bool? IsProduct = null, bool? IsTopLevel = null, bool? Inherited = null)
            : base(Name, DisplayName, Description, Enabled, IsTemplate, IsProduct, IsTopLevel, Inherited)
        {

        }

        /// <summary>
        /// Gets or Sets Options
        /// </summary>
        [JsonProperty("options")]
        public override DevicePassOptions Options { get; set; }


    }
}
