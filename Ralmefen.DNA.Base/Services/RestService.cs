/*
 * Get, Post and Delete all go through SendAsync, each with a fixed choice of query, body and sid.
 * CookieRestService reuses SendAsync with a sid and replaces Client through NewClient. SendAsync
 * checks in order: an empty baseUrl, the HTTP status, an empty body, then JSON parsing. It maps
 * cancellation, HttpRequestException and any other exception to their own codes. Every call of an
 * instance shares one HttpClient until it is replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Base.Services
{
    /// <summary>
    /// JSON over HTTP for the registration and channel (DCS) calls. The handler comes from the
    /// platform's IClientHandlerFactory. Every outcome is a DNARestResponse: Code 200 with Data on
    /// success, else the HTTP status or one of the DNARestConstants codes with ErrorMessage.
    /// </summary>
    public class RestService : IRestService
    {
        /// <summary>
        /// Kept so that NewClient can ask for a fresh handler each time a client is built.
        /// </summary>
        private readonly IClientHandlerFactory _clientHandlerFactory;
        /// <summary>
        /// Protected so a subclass can swap it; CookieRestService does this in ClearCookies to drop
        /// its cookies.
        /// </summary>
        protected HttpClient Client;

        public RestService(IClientHandlerFactory clientHandlerFactory)
        {
            _clientHandlerFactory = clientHandlerFactory;
            Client = NewClient();
        }

        protected HttpClient NewClient()
        {
            return new HttpClient(_clientHandlerFactory.GetHttpMessageHandler());
        }

        public Task<DNARestResponse<T>> Get<T>(string baseUrl, string api, List<KeyValuePair<string, string>> queryParameters,
            string token, CancellationToken cancellationToken)
        {
            // A GET sends no body and no sid.
            return SendAsync<T>(HttpMethod.Get, baseUrl, api, queryParameters, null, token, null, cancellationToken);
        }

        public Task<DNARestResponse<T>> Post<T>(string baseUrl, string api, object obj, string token,
            CancellationToken cancellationToken) where T : class
        {
            // Post and Delete send obj as a JSON body with no query and no sid.
            return SendAsync<T>(HttpMethod.Post, baseUrl, api, null, obj, token, null, cancellationToken);
        }

        public Task<DNARestResponse<T>> Delete<T>(string baseUrl, string api, object obj, string token,
            CancellationToken cancellationToken) where T : class
        {
            return SendAsync<T>(HttpMethod.Delete, baseUrl, api, null, obj, token, null, cancellationToken);
        }

        /// <summary>
        /// URL = baseUrl + "/" + api, then the query pairs (null values left out). The body goes as
        /// JSON, the token as "Authorization: Bearer", the sid as header "sid".
        /// </summary>
        protected async Task<DNARestResponse<T>> SendAsync<T>(HttpMethod method, string baseUrl, string api,
            List<KeyValuePair<string, string>> query, object body, string token, string sid, CancellationToken cancellationToken)
        {
            var response = new DNARestResponse<T>();
            // Checked first, so an empty address returns ArguementNull instead of failing inside
            // GetUrl.
            if (string.IsNullOrEmpty(baseUrl))
            {
                response.Code = DNARestConstants.ArguementNull;
                response.ErrorMessage = "baseUrl is empty";
                return response;
            }

            try
            {
                var request = new HttpRequestMessage(method, GetUrl(baseUrl, api, query));
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }

                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                if (!string.IsNullOrEmpty(sid))
                {
                    request.Headers.Add("sid", sid);
                }

                // The body is read as text before the status is checked, so an error body can
                // become ErrorMessage.
                using (var httpResponse = await Client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    var content = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        response.Code = (int)httpResponse.StatusCode;
                        // Example: a 404 with an empty body gives Code 404 and ErrorMessage taken
                        // from ReasonPhrase, such as "Not Found".
                        response.ErrorMessage = string.IsNullOrEmpty(content) ? httpResponse.ReasonPhrase : content;
                        return response;
                    }

                    // A whitespace-only body counts as empty, so a 204 or an empty 200 ends as
                    // NoContent rather than success with null Data.
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        response.Code = DNARestConstants.NoContent;
                        response.ErrorMessage = "no content";
                        return response;
                    }

                    try
                    {
                        // A body that is the JSON literal null deserializes without error, giving
                        // ResponseSucess with null Data.
                        response.Data = JsonConvert.DeserializeObject<T>(content);
                        response.Code = DNARestConstants.ResponseSucess;
                    }
                    catch (JsonException e)
                    {
                        response.Code = DNARestConstants.DeserializeError;
                        response.ErrorMessage = e.Message;
                    }
                }
            }
            catch (OperationCanceledException e)
            {
                // Cancelled by the caller or timed out in HttpClient.
                response.Code = DNARestConstants.Timeout;
                response.ErrorMessage = e.Message;
            }
            catch (HttpRequestException e)
            {
                response.Code = DNARestConstants.NetworkError;
                response.ErrorMessage = e.GetMessage();
            }
            catch (Exception e)
            {
                // Anything else, such as a malformed URL rejected by HttpRequestMessage, becomes
                // UnknownError, so failures come back as a response instead of being thrown.
                response.Code = DNARestConstants.UnknownError;
                response.ErrorMessage = e.GetMessage();
            }

            return response;
        }

        private static string GetUrl(string baseUrl, string api, List<KeyValuePair<string, string>> query)
        {
            var url = baseUrl.TrimEnd('/') + "/" + (api ?? string.Empty).TrimStart('/');
            // Keys and values are percent-escaped; pairs whose value is null are dropped, while an
            // empty value stays as "key=".
            var pairs = query?.Where(i => i.Value != null).Select(i => Uri.EscapeDataString(i.Key) + "=" + Uri.EscapeDataString(i.Value)).ToList();
            if (pairs == null || pairs.Count == 0)
            {
                return url;
            }

            // An api that already holds a query gets "&": "v1/x?a=1" with pair b=2 gives
            // ".../v1/x?a=1&b=2".
            return url + (url.Contains("?") ? "&" : "?") + string.Join("&", pairs);
        }
    }
}
