/*
 * Groups the PIN rule values (minimum length, sequence, similarity, allowed characters and
 * history) into one request object.
 */
namespace Ralmefen.DNA.Base.Models
{
    public class PinValidationRequest
    {
        public int MinPinLength { get; set; }

        public int PinSequence { get; set; }

        public int Similarity { get; set; }

        public string PinCharacters { get; set; }

        public int PinHistory { get; set; }
    }
}
