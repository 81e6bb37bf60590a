/*
 * Provides design-time sample data for a login verification screen. The login request carries an
 * app name, an icon, a location and an IP address. The selected account has a name, a login id and
 * a background colour, and all its other fields keep their defaults.
 */
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Base.DesignViewModels
{
    public class DesignVerificationViewModel
    {
        public LoginRequest LoginRequest { get; set; }
        public AccountItem SelectedAccount { get; set; }

        public DesignVerificationViewModel()
        {
            LoginRequest  = new LoginRequest()
            {
                AppName = "Ralmefen Exchange Mail" ,
                AppIcon= "http://www.micromail.com/product_images/micromail.com/MS0001_M.jpg" ,GeoLocation = "Bletchley Park, Milton Kayens, United Kingdom",
                IpAddress = "192.168.1.2",
            };

            SelectedAccount = new AccountItem() { AccountName = "Google Login", LoginId= "sample.user@mail.example" ,BackgroundColor = "#d32f2f"};
        }
    }
}
