/*
 * Drives a page that either sets a PIN on a FIDO2 key or resets the key, as the request's
 * ResetRequired flag chooses, using the PIN typed into an embedded PIN-validation view model.
 * Submitting from that view model or from the submit command runs one device call at a time. On
 * success the new PIN is stored on the platform service, a success alert shows and the page
 * closes. When setting a PIN and the key reports that a reset is required, the user can confirm,
 * which switches the request to reset mode and submits again.
 */
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Fido2;
using Ralmefen.DNA.Common.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ralmefen.DNA.Base.ViewModels.Common
{
	public class Fido2ResetDeviceViewModel : BaseViewModel
	{
		public class RequestModel
		{
			public string SelectedKeyPath { get; set; }
			/// <summary>
			/// True means the page resets the key and false means it sets a PIN; it can change to
			/// true at run time once the user accepts a required reset.
			/// </summary>
			public bool ResetRequired { get; set; }
		}

		public PinValidationViewModel PinValidationViewModel { get; private set; }
		public ICommand SubmitActionCommand { get; set; }
		public ICommand CancelActionCommand { get; set; }
		public string GuideMessage { get; set; }
		public string SubmitButtonText { get; set; }
		/// <summary>
		/// Non-null only while a device call is in progress; ResetFidoToken uses it as a re-entry
		/// guard and nulls it again in its finally block.
		/// </summary>
		private CancellationTokenSource _fidoTaskCancellationTokenSource;
		private readonly RequestModel _request;
		private readonly IFidoU2fService _fidoU2fService;

		public Fido2ResetDeviceViewModel(ILoggerService loggerService, IFidoU2fService fidoU2fService, IAppStyles appStyles, IPlatformService platformService, RequestModel request)
			: base(loggerService, appStyles, platformService, "Fido2ResetDeviceVM")
		{
			_fidoU2fService = fidoU2fService;
			_request = request;
			SubmitButtonText = request.ResetRequired ? TextProvider.GetValue("reset") : TextProvider.GetValue("set_pin");
			Title = request.ResetRequired ? TextProvider.GetValue("reset_fido2_key") : TextProvider.GetValue("set_pin_fido2");
			GuideMessage = request.ResetRequired ? TextProvider.GetValue("reset_fido2_key_guide") : TextProvider.GetValue("set_fido2_pin_guide");

			// Only a minimum length of one is demanded and the other checks get zero; SubmitAction
			// is also passed as the validation callback, so confirming the PIN there starts the
			// device call.
			this.PinValidationViewModel = new PinValidationViewModel(loggerService, appStyles, platformService, new PinValidationRequest
			{
				MinPinLength = 1,
				PinHistory = 0,
				PinSequence = 0,
				Similarity = 0,
			}, SubmitAction);
			SubmitActionCommand = new AsyncCommand(SubmitAction, null, null);
			CancelActionCommand = new AsyncCommand(CancelAction, null, null);
		}

		public void Load()
		{
			// Clears any PIN left from an earlier run, so Fido2NewPIN only holds a value once this
			// page has succeeded.
			PlatformService.Fido2NewPIN = null;
		}

		private async Task CancelAction()
		{
			await PlatformService.NavigateFromAsync().ConfigureAwait(true);
		}

		private async Task SubmitAction()
		{
			await ResetFidoToken().ConfigureAwait(true);
		}

		private async Task ResetFidoToken()
		{
			// A second submit while a call is pending returns at once instead of starting another
			// device operation.
			if (_fidoTaskCancellationTokenSource != null)
			{
				return;
			}
			try
			{
				_fidoTaskCancellationTokenSource = new CancellationTokenSource();
				IsBusy = true;

				DisplayMessage(TextProvider.GetValue("please_touch_key_when_light_blink"), false);

				SetPinServiceResult result;
				if (_request.ResetRequired)
				{
					result = await _fidoU2fService.Fido2ResetDevice(this.PinValidationViewModel.Pin.Value, _request.SelectedKeyPath, 60, message => { }, _fidoTaskCancellationTokenSource.Token).ConfigureAwait(true);
				}
				else
				{
					result = await _fidoU2fService.Fido2SetPIN(this.PinValidationViewModel.Pin.Value, _request.SelectedKeyPath, 60, message => { }, _fidoTaskCancellationTokenSource.Token).ConfigureAwait(true);
				}

				if (_fidoTaskCancellationTokenSource.IsCancellationRequested)
				{
					return;
				}
				_fidoTaskCancellationTokenSource?.Cancel();
				if (result.ErrorCode != 0)
				{
					if (result.ErrorCode == Fido2Constants.NotAllowed)
					{
						ErrorMessage = TextProvider.GetValue("please_try_again_after_unplug_the_fidokey_and_replug");
						return;
					}
					else if (!_request.ResetRequired && result.ErrorCode == Fido2Constants.ResetRequired)
					{
						// Declining keeps PIN mode and shows an error; confirming switches the
						// request and the page texts to reset mode and submits again with the same
						// PIN.
						PlatformService.DisplayYesNo(TextProvider.GetValue("reset_required"), TextProvider.GetValue("require_reset_to_set_new_pin_warn_of_data_loss"), async confirmed =>
						{
							if (!confirmed)
							{
								ErrorMessage = TextProvider.GetValue("reset_required");
								return;
							}
							_request.ResetRequired = true;
							SubmitButtonText = TextProvider.GetValue("reset");
							GuideMessage = TextProvider.GetValue("reset_fido2_key_guide");
							await SubmitAction().ConfigureAwait(true);
						}, "Yes", "No");
					}
					else
					{
						ErrorMessage = TextProvider.GetValue("please_try_again_after_unplug_the_fidokey_and_replug");
					}
					return;
				}
				// Stored only after the device call reported no error.
				PlatformService.Fido2NewPIN = PinValidationViewModel.Pin.Value;
				await PlatformService.DisplayAlert(TextProvider.GetValue("success"), _request.ResetRequired ? TextProvider.GetValue("fido2_reset_success") : TextProvider.GetValue("fido2_pin_set_success")).ConfigureAwait(true);
				await PlatformService.NavigateFromAsync().ConfigureAwait(true);
			}
			catch (Exception e)
			{
				// Exceptions are only logged, with no ErrorMessage set; the finally block still
				// clears the guard and the busy flag.
				LoggerService.Error(Tag, e);
			}
			finally
			{
				_fidoTaskCancellationTokenSource = null;
				IsBusy = false;
			}
		}
	}
}
