// Stand-in for the WPF head's DialogService (001 Services/DialogService.cs): its MessageBox becomes a notice under
// the printed page.
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class DialogService : IDialogService
    {
        public void RemoveNotificatoin()
        {
        }

        public void ShowAlertDialog(string title, string message) => HostSettings.Renderer?.Notice($"{title}: {message}");
    }
}
