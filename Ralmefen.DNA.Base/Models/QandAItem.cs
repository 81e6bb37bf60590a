/*
 * Question and answer pairs read from JSON. The richer item also carries an Id and a command for
 * UI binding.
 */
using System.Windows.Input;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class QandAItem
    {
        /// <summary>
        /// Has no JsonProperty, so Json.NET uses the default member name "Id".
        /// </summary>
        public string Id { get; set; }
        [JsonProperty("question")] public string Question { get; set; }

        [JsonProperty("answer")] public string Answer { get; set; }
        public ICommand MainAction { get; set; }
    }

    /// <summary>
    /// Holds only the two JSON-mapped fields, with no id or command.
    /// </summary>
    public class SimpleQandAItem
    {
        [JsonProperty("question")]
        public string Question { get; set; }

        [JsonProperty("answer")]
        public string Answer { get; set; }
    }

}
