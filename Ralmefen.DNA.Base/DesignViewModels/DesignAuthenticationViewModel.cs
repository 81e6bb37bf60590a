/*
 * Design-time view model for the authentication screen whose constructor sets a status message
 * with a dark hex text color, a login name, and both method icons visible at once so each can be
 * laid out in previews.
 */
namespace Ralmefen.DNA.Base.DesignViewModels
{
	public class DesignAuthenticationViewModel
	{
		public string ErrorMessage { get; set; }

		public string MessageColor { get; set; }

		public string LoginName { get; set; }

        public bool IsVisibleAuthcMethodIncorrectIcon { get; set; }

        public bool IsVisibleAuthcMethodCorrectIcon { get; set; }

		public DesignAuthenticationViewModel()
        {
            ErrorMessage = "Have Sent OTP to 07*******78@**********.com";
            MessageColor = "#333333";

            LoginName = "Alex.Morgan";
            IsVisibleAuthcMethodIncorrectIcon = true;
            IsVisibleAuthcMethodCorrectIcon = true;

        }
    }
}
