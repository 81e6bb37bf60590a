using System.Net.Http;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// The platform's HTTP handler for the REST services.
    /// </summary>
    public interface IClientHandlerFactory
    {
        HttpMessageHandler GetHttpMessageHandler();
    }
}
