/*
 * Creates HTTP handlers that follow redirects and keep cookies, giving each handler its own new
 * cookie container.
 */
using System.Net;
using System.Net.Http;
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public class ClientHandlerFactory : IClientHandlerFactory
    {
        public HttpMessageHandler GetHttpMessageHandler()
        {
            return new HttpClientHandler
            {
                AllowAutoRedirect = true, UseCookies = true, CookieContainer = new CookieContainer()
            };
        }
    }
}
