/*
 * Integer result codes for REST responses.
 */
namespace Ralmefen.DNA.Common.Models
{
    public class DNARestConstants
    {
        /// <summary>
        /// 401, 404, 500 and 502 use the HTTP status numbers.
        /// </summary>
        public const int AuthenticationError = 401;
        public const int NotFoundError = 404;
        public const int NetworkError = 502;
        public const int UnknownError = 505;
        public const int ServerError = 500;
        /// <summary>
        /// Codes from 50001 up lie outside the HTTP status range.
        /// </summary>
        public const int NoContent = 50001;
        public const int DeserializeError = 50002;
        public const int ArguementNull = 50003;
        public const int Timeout = 50004;
        public const int ResponseSucess = 200;
    }
}
