/*
 * HTTP contract whose get, post and delete calls each take a base URL, API path, token and
 * cancellation token. Each returns a DNARestResponse that carries a code, an error message and
 * typed data.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Common.Interfaces
{
    public interface IRestService
    {
        Task<DNARestResponse<T>> Get<T>(string baseUrl, string api, List<KeyValuePair<string, string>> queryParameters,
            string token, CancellationToken cancellationToken);

        /// <summary>
        /// Post and Delete require a reference type for T, while Get accepts any type.
        /// </summary>
        Task<DNARestResponse<T>> Post<T>(string baseUrl, string api, object obj, string token,
            CancellationToken cancellationToken) where T : class;

        Task<DNARestResponse<T>> Delete<T>(string baseUrl, string api, object obj, string token,
            CancellationToken cancellationToken) where T : class;
    }
}
