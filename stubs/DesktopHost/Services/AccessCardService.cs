// Stand-in for the WPF head's AccessCardService (001 Services/AccessCardService.cs), which reads a contactless
// card's UID through PC/SC. The reader here is a software one: the card id is read from the file DNA_ACCESS_CARD
// (or accesscard.txt in the data folder) when present, else typed in; both callback arguments get the hex id.
using System;
using System.IO;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class AccessCardService : IAccessCardService
    {
        private readonly ILoggerService _loggerService;
        private object _question;

        public AccessCardService(ILoggerService loggerService)
        {
            _loggerService = loggerService;
        }

        public void GetNFCCardId(Action<string, string> readNfcIdCallback)
        {
            var file = Environment.GetEnvironmentVariable("DNA_ACCESS_CARD") ?? HostSettings.File("accesscard.txt");
            if (File.Exists(file))
            {
                var id = File.ReadAllText(file).Trim().ToUpperInvariant();
                _loggerService.Info(1, "ACCESSCARD", "card read from " + file);
                Task.Run(() => readNfcIdCallback(id, id));
                return;
            }
            _question = HostSettings.Renderer.AskText("card reader: hold a card to it (card id, hex)", id =>
            {
                id = id?.Trim().ToUpperInvariant();
                Task.Run(() => readNfcIdCallback(id, id));
            });
        }

        public void StopNFCListening() => HostSettings.Renderer?.Withdraw(_question);
    }
}
