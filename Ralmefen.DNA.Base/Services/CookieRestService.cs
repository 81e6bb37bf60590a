using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Base.Services
{
    /// <summary>
    /// RestService for the sign-in (SSO) calls: the logon's sid goes with each call as header "sid",
    /// and the session cookies the server sets are kept by the handler and sent back until
    /// ClearCookies. Every call rides on that session, so serverSessionRequest adds nothing more.
    /// </summary>
    public class CookieRestService : RestService, ICookieRestService
    {
        public CookieRestService(IClientHandlerFactory clientHandlerFactory) : base(clientHandlerFactory)
        {
        }

        public Task<DNARestResponse<T>> Get<T>(string baseUrl, string api, List<KeyValuePair<string, string>> queryParameters,
            string token, CancellationToken cancellationToken, string sid)
        {
            return SendAsync<T>(HttpMethod.Get, baseUrl, api, queryParameters, null, token, sid, cancellationToken);
        }

        public Task<DNARestResponse<T>> Post<T>(string baseUrl, string api, List<KeyValuePair<string, string>> queryParameters, object obj,
            string token, CancellationToken cancellationToken, string sid, bool serverSessionRequest = false)
        {
            return SendAsync<T>(HttpMethod.Post, baseUrl, api, queryParameters, obj, token, sid, cancellationToken);
        }

        /// <summary>
        /// A new handler (with an empty cookie container) replaces the old one.
        /// </summary>
        public void ClearCookies()
        {
            Client = NewClient();
        }
    }
}
