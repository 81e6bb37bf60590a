/*
 * Filters the authentication methods offered for the current platform and drives three method
 * screens: question and answer, simple confirmation and site stamp. ClearLogonMethodsForPlatfrom
 * prunes AuthenticationTypes in two passes and, if nothing is left, disables method selection with
 * an error. The async UI methods set busy and visibility flags, fetch data through
 * _authenticationService, and report failures through ErrorMessage or
 * DisplayErrorForAuthMethodInitiate. On success they fill properties and enable the verify button.
 * The credential getters then build request objects from _selectedAuthMethod,
 * _selectedTokenAssignment and, for question and answer, the answers held in QandAItemList, which
 * UpdateUIForQandAAsyncUI must have filled first.
 */
using System.Net;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common.Fido2;
using Credential = IO.Swagger.Model.Credential;
using Ralmefen.DNA.Common.Models;
using Ralmefen.DNA.Common.Services;
using Ralmefen.DNA.Common.Utility;
using Ralmefen.DNA.Base.Interfaces;
using IO.Swagger.Model;
using Newtonsoft.Json.Linq;
using Ralmefen.DNA.Base.ViewModels.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralmefen.DNA.Base.ViewModels
{
	/// <summary>
	/// App authentication view model.
	/// </summary>
	public partial class AppAuthenticationViewModel : BaseViewModel
	{
		/// <summary>
		/// Clears the logon methods for platfrom.
		/// </summary>
		private void ClearLogonMethodsForPlatfrom()
        {
            // This first pass runs on every platform. ToList materializes the matches before any
            // Remove call, so the query is not being enumerated while AuthenticationTypes changes.
            var removedItems = AuthenticationTypes.Where(i => i.Name == AuthMethodEnum.AUTHZ_CODE ||
                                                      i.Name == AuthMethodEnum.CERT ||
                                                      i.Name == AuthMethodEnum.FDDNA ||
                                                      i.Name == AuthMethodEnum.IEEE_802_1X ||
                                                      i.Name == AuthMethodEnum.MAC_ADDRESS ||
                                                      i.Name == AuthMethodEnum.OOBA ||
                                                      i.Name == AuthMethodEnum.OOBA_CALL ||
                                                      i.Name == AuthMethodEnum.OOBA_SMS ||
                                                      i.Name == AuthMethodEnum.SCOOKIE ||
                                                      i.Name == AuthMethodEnum.VPR ||
                                                      i.Name == AuthMethodEnum.MOBDNA ||
                                                      i.Name == AuthMethodEnum.DEVICE_CERT ||
                                                      i.Name == AuthMethodEnum.WINAUTH || 
                                                      i.Name == AuthMethodEnum.TOKEN_PIN).ToList();
			if (removedItems?.Count > 0)
			{
				foreach (var item in removedItems)
				{
					AuthenticationTypes.Remove(item);
				}
			}

			// At most one platform branch runs, checked in this order, and it adds to the first
			// pass. For example, on Android a list holding OOBA, KSBIO and PCDNA keeps only PCDNA:
			// OOBA goes in the first pass and KSBIO in this one.
			if (PlatformService.IsIOS())
			{

                var removedIosItems = AuthenticationTypes.Where(i => i.Name == AuthMethodEnum.ACCESS_CARD ||
                                                      i.Name == AuthMethodEnum.FGP ||
                                                      i.Name == AuthMethodEnum.KSBIO ||
                                                      i.Name == AuthMethodEnum.U2F).ToList();
				if (removedIosItems?.Count > 0)
				{
					foreach (var item in removedIosItems)
					{
						AuthenticationTypes.Remove(item);
					}
				}
			}
			else if (PlatformService.IsAndroid())
			{
				var removedAndroidItems = AuthenticationTypes.Where(i => i.Name == AuthMethodEnum.KSBIO||
                                                             i.Name == AuthMethodEnum.FGP).ToList();

				if (removedAndroidItems?.Count > 0)
				{
					foreach (var item in removedAndroidItems)
					{
						AuthenticationTypes.Remove(item);
					}
				}
			}
			else if (PlatformService.IsMac())
			{
				var removedMacItems = AuthenticationTypes.Where(i => i.Name == AuthMethodEnum.FGP).ToList();
				if (removedMacItems?.Count > 0)
				{
					foreach (var item in removedMacItems)
					{
						AuthenticationTypes.Remove(item);
					}
				}
			}
            else if (PlatformService.IsUWP())
            {
                var removedMacItems = AuthenticationTypes.Where(i => i.Name == AuthMethodEnum.U2F ||
                                                                   i.Name == AuthMethodEnum.FGP).ToList();
                if (removedMacItems?.Count > 0)
                {
                    foreach (var item in removedMacItems)
                    {
                        AuthenticationTypes.Remove(item);
                    }
                }
            }
			else if (PlatformService.IsGTK())
			{
				// GTK removes the largest platform set, including PCDNA and LOCAL_AUTH, which no
				// other branch removes.
				var removedPlatformesItems = AuthenticationTypes.Where(i => i.Name == AuthMethodEnum.PCDNA ||
																	   i.Name == AuthMethodEnum.LOCAL_AUTH ||
																	   i.Name == AuthMethodEnum.KSBIO ||
																	   i.Name == AuthMethodEnum.U2F ||
																	   i.Name == AuthMethodEnum.FGP ||
																	   i.Name == AuthMethodEnum.ACCESS_CARD).ToList();

				if (removedPlatformesItems?.Count > 0)
				{
					foreach (var item in removedPlatformesItems)
					{
						AuthenticationTypes.Remove(item);
					}
				}
			}
			else if (PlatformService.IsWPF())
			{

			}
            
            // The list is empty when every offered method fell into the removed sets. For example,
            // a list holding only CERT and FGP on a Mac empties here. The methods are then hidden,
            // selection is turned off and a localized error is shown.
            if (AuthenticationTypes.Count == 0)
            {
                HideAuthMethods(nameof(ClearLogonMethodsForPlatfrom));
                IsAuthMethodEnabled = false;
                ErrorMessage = TextProvider.GetValue("no_supported_authmethods");
                ElementVisibilityChangeCallback.Invoke(1, false);
            }
        }
		/// <summary>
		/// Gets or sets the question and answer item list.
		/// </summary>
		/// <value>The question and answer item list.</value>
		public List<QandAItem> QandAItemList { get; set; }
 
		/// <summary>
		/// Updates the ui for Q and A async ui.
		/// </summary>
		private async Task UpdateUIForQandAAsyncUI()
		{
			// The Q&A area and busy state are shown before the request. ConfigureAwait(true)
			// resumes on the captured context, so the property updates below run where the view
			// expects them.
			IsQandAVisible = true;
			IsBusy = true;
			ElementVisibilityChangeCallback?.Invoke(2, true);
            var getQandAResponse = await _authenticationService.GetQandAAsync().ConfigureAwait(true);
            // A non-OK HTTP code returns early with IsBusy cleared. IsQandAVisible stays true and
            // the verify button is not enabled.
            if (getQandAResponse.Code != (int)HttpStatusCode.OK)
            {
                ErrorMessage = TextProvider.GetNetworkErrorMessage(getQandAResponse.Code, getQandAResponse.ErrorMessage);
                IsBusy = false;
                return;
            }

            // An OK transport response can still carry a null body or a nonzero application error
            // code. The server's message is appended to the localized failure text.
            if (getQandAResponse.Data is null ||
                getQandAResponse.Data.Error != 0)
            {
                ErrorMessage = TextProvider.GetServerErrorMessage(getQandAResponse.Data?.Error, TextProvider.GetValue("failed_to_get_correct_data") + ":" + getQandAResponse.Data?.Message);
                IsBusy = false;
                return;
            }
            // Ids are 1-based positions in server order, so three questions get Ids "1", "2" and
            // "3". Every item's MainAction is ContinueWithLoginCommand.
            int index = 0;
			QandAItemList = new List<QandAItem>();
			foreach (Question item in getQandAResponse.Data.Result)
			{
				index++;
				QandAItemList.Add(new QandAItem() { Question = item._Question, Id = index.ToString(), MainAction = ContinueWithLoginCommand });
			}
			IsBusy = false;
			// The verify button is enabled only after the list is fully built.
			ElementVisibilityChangeCallback?.Invoke(3, true);
			IsEnabledVerifyButton = true;
		}

		/// <summary>
		/// Determines whether this instance is valid qn a answers.
		/// </summary>
		/// <returns><c>true</c> if this instance is valid qn a answers; otherwise, <c>false</c>.</returns>
		public bool IsValidQnAAnswers()
		{
			// Requires QandAItemList to have been assigned. The result is true when every item has
			// a non-empty answer, which also holds for an empty list.
			return !QandAItemList.Any(i => string.IsNullOrEmpty(i.Answer));
		}
        /// <summary>
        /// Gets the qn a credentials.
        /// </summary>
        /// <returns>The qn a credentials.</returns>
        private Credential GetQnACredentials()
		{
			// A null result tells the caller not to submit. The verify button is re-enabled so the
			// user can fill in the missing answers and retry.
			if (!IsValidQnAAnswers())
			{
				ErrorMessage = TextProvider.GetValue("all_answers_required");
				IsEnabledVerifyButton = true;
				return null;
			}
			// Each question is paired with its answer in list order, and _credential travels as
			// Otp alongside them.
			return new QandACredential
			{
				TokenAssignmentId = _selectedTokenAssignment?.Id,
				AuthMethod = _selectedAuthMethod.Name,
				Otp = _credential,
				QnAs = QandAItemList.Select(i => new SimpleQandAItem{
					Answer = i.Answer,
					Question = i.Question 
				}).ToList()
			};
		}

		/// <summary>
		/// Updates the ui for simple confirmation.
		/// </summary>
		private void UpdateUIForSimpleConfirmation()
		{
			GuideMessage = TextProvider.GetValue("logon_confirm_guide_text");
			IsEnabledVerifyButton = true;
			ElementVisibilityChangeCallback?.Invoke(2, true);
		}

		/// <summary>
		/// Gets the simple confirm credentials.
		/// </summary>
		/// <returns>The simple confirm credentials.</returns>
		private Credential GetSimpleConfirmCredentials()
		{
			// Needs no user input: the credential always carries the fixed "APPROVE" action.
			return new SimpleConfirmCredential
			{
				TokenAssignmentId = _selectedTokenAssignment?.Id,
				AuthMethod = _selectedAuthMethod.Name,
				Action = "APPROVE"
			};
		}
		/// <summary>
		/// Gets or sets the sitestamp URL.
		/// </summary>
		/// <value>The sitestamp URL.</value>
		public string SitestampUrl{ get; set; }
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="T:Ralmefen.DNA.Base.ViewModels.AppAuthenticationViewModel"/>
		/// site stamp enlarge mode.      
		/// </summary>		
		///  <value><c>true</c> if site stamp enlarge mode; otherwise, <c>false</c>.</value>
		public bool SiteStampEnlargeMode
		{
			get
			{
				return _siteStampEnlargeMode;
			}
			set
			{
				// The change notification is raised on every set, even when the value is
				// unchanged.
				_siteStampEnlargeMode = value;
				OnPropertyChanged(nameof(SiteStampEnlargeMode));
			}
		}


		/// <summary>
		/// Gets the size of the image.
		/// </summary>
		/// <returns>The image size.</returns>
		/// <param name="bytes">Bytes.</param>
		public (int width, int height) GetImageSize(byte[] bytes)
		{
			// Delegates to the device service, which returns the image dimensions as a (width,
			// height) pair.
			return _deviceService.GetWidthAndHeightFromImageSource(bytes);
		}
		/// <summary>
		/// Gets or sets the sitestamp signature.
		/// </summary>
		/// <value>The sitestamp signature.</value>
		public string SitestampSignature { get; set; }
 
		/// <summary>
		/// Updates the ui for stitestamp.
		/// </summary>
		private async Task UpdateUIForSitestampAsyncUI()
		{
			// The step index 2 is used for both the visibility callback here and the error
			// displays below.
			IsSitestampVisible = true;
			IsBusy = true;
			ElementVisibilityChangeCallback?.Invoke(2, true);

			try 
			{
				var response = await _authenticationService.GetSitestampAsync().ConfigureAwait(true);
				// A missing result counts as a failure. The HTTP code decides between a network
				// message and a server message, and both are shown through
				// DisplayErrorForAuthMethodInitiate.
				if (response.Data?._Result == null)
				{
					if (response.Code != (int)HttpStatusCode.OK)
					{
						ErrorMessage = TextProvider.GetNetworkErrorMessage(response.Code, response.ErrorMessage);
					}
					else
					{
						ErrorMessage = TextProvider.GetServerErrorMessage(response.Data?.Error, TextProvider.GetValue("sitestamp_failed"));
					}
					DisplayErrorForAuthMethodInitiate(2, ErrorMessage);
					return;
				}

				// If _Result is not a JObject, the cast throws. The catch block below then reports
				// sitestamp_failed.
				var temp = ((JObject)response.Data._Result).ToObject<SiteStampResult>();
				if (temp.Rows == null)
				{
					DisplayErrorForAuthMethodInitiate(2, TextProvider.GetValue("sitestamp_failed"));
					return;
				}
				// Zero rows means no site stamp is set up. The verify button is still enabled, so
				// the user can continue despite the message.
				if (temp.Rows.Length == 0)
				{
					IsEnabledVerifyButton = true;
					DisplayErrorForAuthMethodInitiate(2, TextProvider.GetValue("sitestamp_not_setuped"));
					return;
				}
				// Only the first row's image data and signature are used.
				SitestampUrl = temp.Rows[0].Image.Data;
				SitestampSignature = temp.Rows[0].Signature;
				GuideMessage = TextProvider.GetValue("sitestamp_message");
				IsEnabledVerifyButton = true;
				ElementVisibilityChangeCallback?.Invoke(3, true);
			}
			catch (Exception ex)
			{
				// Any exception from the request or the parsing is logged and shown as a generic
				// site stamp failure.
				LoggerService.Error(Tag, ex);
				DisplayErrorForAuthMethodInitiate(2, TextProvider.GetValue("sitestamp_failed"));
			}
			finally
			{
				// Runs on every path, including the early returns, so the busy indicator is always
				// cleared.
				IsBusy = false;
			}
		}

		/// <summary>
		/// Changes the site stamp enlarge mode.
		/// </summary>
		private void ChangeSiteStampEnlargeMode()
		{
			// Does nothing unless the site stamp screen is shown. Otherwise each call toggles
			// SiteStampEnlargeMode.
			if (!IsSitestampVisible)
				return;
			if (SiteStampEnlargeMode)
			{
				SiteStampEnlargeMode = false;
				return;
			}
			SiteStampEnlargeMode = true;
			// Only when entering enlarged mode is a change notification raised for
			// SitestampSignature, so bindings re-read the signature.
			OnPropertyChanged(nameof(SitestampSignature));
		}
	}
}
