/*
 * Result of a REST call: a code, an error message and the typed data.
 */
namespace Ralmefen.DNA.Common.Models
{
    public class DNARestResponse<T>
    {
        public int Code { get; set; }
        public string ErrorMessage { get; set; }
        public T Data { get; set; }
    }
}
