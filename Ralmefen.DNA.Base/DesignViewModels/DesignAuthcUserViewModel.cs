/*
 * Design-time view model for the login-name screen: the constructor sets an application name, a
 * login name and an error message, and turns every visibility and enabled flag on with full button
 * opacity (1.0), so all parts of the view show in previews.
 */
namespace Ralmefen.DNA.Base.DesignViewModels
{
	public class DesignAuthcUserViewModel
	{

		public string ApplicationName { get; set; }
		public string LoginName { get; set; }
		public bool IsEnabledVerifyButton { get; set; }

		public float OpacityVerifyButton { get; set; }

		public bool IsVisibleBody { get; set; }

		public bool IsVisibleFooter { get; set; }

		public bool IsEnabledLoginNameEntry { get; set; }

		public string ErrorMessage { get; set; }

		public DesignAuthcUserViewModel()
		{
			ApplicationName = "Sales Force";
			LoginName = "Alex.Morgan";
			IsEnabledVerifyButton = true;
			OpacityVerifyButton = 1.0f;
			IsVisibleBody = true;
			IsVisibleFooter = true;
			IsEnabledLoginNameEntry = true;
			ErrorMessage = "Sample Error Message";
		}
	}
}
