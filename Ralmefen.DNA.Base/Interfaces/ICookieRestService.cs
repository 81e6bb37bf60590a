using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// REST calls that keep the server's session cookies between calls, and send the logon sid.
    /// </summary>
    public interface ICookieRestService
    {
        Task<DNARestResponse<T>> Get<T>(string baseUrl, string api, List<KeyValuePair<string, string>> queryParameters,
            string token, CancellationToken cancellationToken, string sid);

        Task<DNARestResponse<T>> Post<T>(string baseUrl, string api, List<KeyValuePair<string, string>> queryParameters, object obj,
            string token, CancellationToken cancellationToken, string sid, bool serverSessionRequest = false);

        void ClearCookies();
    }
}
