/*
 * Holds a success title and detail message, the counterpart of ErrorModel.
 */
namespace Ralmefen.DNA.Base.Models
{
    public class SuccessModel
    {
        public string Title { get; set; }

        public string DetailMessage { get; set; }
    }
}
