/*
 * Reads the app version once at construction, so the shown string stays fixed for the page's life.
 * The single command passes the browser opening to the platform service and awaits it inside the
 * command's async lambda.
 */
using System.Windows.Input;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// The About page: the app version and the vendor's web page.
    /// </summary>
    public class AboutDNAViewModel : BaseViewModel
    {
        public string AppVersionString { get; private set; }

        public ICommand OpenRalmefenWebCommand { get; private set; }

        public AboutDNAViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, IDeviceService deviceService)
            : base(loggerService, appStyles, platformService, "AboutDNAVM")
        {
            AppVersionString = deviceService.GetAppVersion();
            OpenRalmefenWebCommand = new ActionCommand(async () => { await PlatformService.OpenInBrowser("http://www.vendor.example"); });
        }
    }
}
