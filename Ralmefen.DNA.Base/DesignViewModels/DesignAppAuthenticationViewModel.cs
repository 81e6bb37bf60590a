/*
 * Design-time view model whose constructor fills a LoginRequest with a fixed app name, icon key,
 * location and IP address so login-approval screens render in previews.
 */
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Base.DesignViewModels
{
    public class DesignAppAuthenticationViewModel
    {
		public LoginRequest LoginRequest { get; private set; }

		public DesignAppAuthenticationViewModel()
        {
			LoginRequest = new LoginRequest()
			{
				AppName = "Ralmefen Exchange Mail",
				AppIcon = "qr_code_icon",
				GeoLocation = "Sample Park, Example Town, United Kingdom",
				IpAddress = "192.168.1.2"
			};
		}
    }
}
