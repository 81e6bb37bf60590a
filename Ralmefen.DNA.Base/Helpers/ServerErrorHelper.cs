/*
 * Turns a numeric server error code into a localized message through the text service, and names
 * four of those codes as public constants. The one static method switches on the code, replaces
 * the caller's default text with the localized text when the code is recognized, and then puts the
 * merge message in front. The constants also serve as case labels in that switch, so they and the
 * mapping stay in step.
 */
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.Base.Helpers
{
    public class ServerErrorHelper
    {
        /// <summary>
        /// Changing any of these four values also changes which code selects which text, because
        /// the switch below uses them as case labels.
        /// </summary>
        public const int RegistrationSessionExpired = 556;
        public const int TokenAssignmentNotFound = 166;
		public const int TokenAlreadyActivated = 613;
		public const int TokenAlreadyRenewed = 614;

		/// <summary>
		/// Maps a server error code to a localized text. A null code returns defaultMessage alone.
		/// Otherwise the result is "mergeMessage: text", and an unknown code keeps defaultMessage
		/// as that text.
		/// </summary>
		public static string GetMessage(ITextService textService, int? code, string defaultMessage, string mergeMessage)
        {
            // A null code skips both the lookup and the prefix, so mergeMessage is ignored and
            // defaultMessage comes back unchanged.
            if(!code.HasValue)
            {
                return defaultMessage;
            }

            // This is always true here, because the null case has already returned above.
            if (code.HasValue)
			{
				// The nullable code is compared against constant int labels. For example, code 138
				// selects the "das_incorrect_pin" text, while a code that matches no label falls
				// through to default. The text service is only called when a case matches.
				switch (code)
				{
                    //User Exceptions
                    case 33:
						defaultMessage = textService.GetText("das_user_account_disabled");
                        break;
					case 130:
						defaultMessage = textService.GetText("das_user_not_found");
						break;
					case 134:
						defaultMessage = textService.GetText("das_user_acc_expired");
						break;
					case 135:
						defaultMessage = textService.GetText("das_user_locked");
						break;
                    case 136:
                        defaultMessage = textService.GetText("das_user_disabled");
                        break;
                    case 137:
                        defaultMessage = textService.GetText("das_user_inactive");
                        break;
                    case 138:
                        defaultMessage = textService.GetText("das_incorrect_pin");
                        break;
                    case 139:
                        defaultMessage = textService.GetText("das_invalid_pin");
                        break;
                    case 143:
                        defaultMessage = textService.GetText("das_pin_expired");
                        break;
                    case 168:
                        defaultMessage = textService.GetText("das_token_assignment_disabled");
                        break;
					case 144:
						defaultMessage = textService.GetText("das_pin_already_used");
						break;
					// Literal and named labels are mixed in this switch. Two labels with the same
					// value would not compile, so each code maps to exactly one text key.
					case TokenAssignmentNotFound:
						defaultMessage = textService.GetText("das_token_asgin_not_found");
						break;
					case 180:
						defaultMessage = textService.GetText("das_activation_code_not_found");
						break;
					case 181:
						defaultMessage = textService.GetText("das_activation_code_error");
						break;
					case 182:
						defaultMessage = textService.GetText("das_activation_code_expired");
						break;
					case 185:
						defaultMessage = textService.GetText("das_activation_code_not_started");
						break;
					case 194:
						defaultMessage = textService.GetText("das_invalid_challenge_code");
						break;
					case 195:
						defaultMessage = textService.GetText("das_challenge_code_expired");
						break;
					case 250:
						defaultMessage = textService.GetText("das_logon_step_not_found");
						break;
					case 251:
						defaultMessage = textService.GetText("das_logon_step_mismatch");
						break;
					case 252:
						defaultMessage = textService.GetText("das_logon_procedure_not_found");
						break;
					case 310:
						defaultMessage = textService.GetText("das_qna_not_found");
						break;
					case 311:
						defaultMessage = textService.GetText("das_question_not_found");
						break;
					case 362:
						defaultMessage = textService.GetText("das_msg_channel_not_found");
						break;
					//Authentication errors
					case 400:
						defaultMessage = textService.GetText("das_not_logged_in");
						break;
					case 401:
						defaultMessage = textService.GetText("das_incorrect_credentials");
						break;
					case 402:
						defaultMessage = textService.GetText("das_credential_error");
						break;
					case 403:
						defaultMessage = textService.GetText("das_otp_out_of_sync");
						break;
					case 404:
						defaultMessage = textService.GetText("das_otp_already_used");
						break;
					case 406:
						defaultMessage = textService.GetText("das_password_expired");
						break;
					case 407:
						defaultMessage = textService.GetText("das_invalid_password");
						break;
					case 454:
						defaultMessage = textService.GetText("das_device_not_found");
						break;
					case 532:
						defaultMessage = textService.GetText("das_pin_missing");
						break;
					//Registration & Authentication Service
					case 554:
						defaultMessage = textService.GetText("das_dna_not_found");
						break;
                    // This label is the RegistrationSessionExpired constant declared above (556),
                    // so it falls between the literal 554 and 557 cases.
                    case ServerErrorHelper.RegistrationSessionExpired:
						defaultMessage = textService.GetText("das_reg_session_expired");
						break;
					case 557:
						defaultMessage = textService.GetText("das_reg_session_not_found");
						break;
					case 558:
						defaultMessage = textService.GetText("das_auth_session_not_found");
						break;
					case 559:
						defaultMessage = textService.GetText("das_auth_session_expired");
						break;
					case 560:
						defaultMessage = textService.GetText("das_dna_reg_mismatch");
						break;
					case 561:
						defaultMessage = textService.GetText("das_dna_auth_session_error");
						break;
					case 562:
						defaultMessage = textService.GetText("das_dna_auth_signature_error");
						break;
					case 574:
						defaultMessage = textService.GetText("das_dna_reg_not_found_on_server");
						break;
					case TokenAlreadyActivated:
						defaultMessage = textService.GetText("das_token_already_activated");
						break;
					case TokenAlreadyRenewed:
						defaultMessage = textService.GetText("das_token_already_renewed");
						break;
					// An unknown code, such as 999, keeps the caller's defaultMessage as the text.
					// It still gets the mergeMessage prefix below.
					default:
						break;
				}
			}

			// The non-null path always returns the prefixed form. For example, mergeMessage "Login
			// failed" with code 401 gives "Login failed: " followed by the incorrect-credentials
			// text. A null mergeMessage concatenates as empty, which leaves ": " followed by the
			// text.
			return mergeMessage + ": " + defaultMessage;
		}
    }
}
