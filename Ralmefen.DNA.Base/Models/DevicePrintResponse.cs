/*
 * Outcome holding content, a success flag and an error message.
 */
namespace Ralmefen.DNA.Base.Models
{
    public class DevicePrintResponse
    {
        public string Content { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }

    }
}
