using System.Globalization;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Base.Services
{
    /// <summary>
    /// Static access to the app's texts for view models, views and services. On first use it
    /// takes the registered ITextService and loads the texts of the UI language (English when
    /// that language has no resource file).
    /// </summary>
    public static class TextProvider
    {
        private static readonly object SetupLock = new object();
        private static ITextService _textService;

        private static ITextService TextService
        {
            get
            {
                if (_textService == null)
                {
                    lock (SetupLock)
                    {
                        if (_textService == null)
                        {
                            var textService = BaseAppNavigation.Resolve<ITextService>();
                            // Run off the caller's context: a UI thread blocked here could not
                            // resume the file reads.
                            Task.Run(() => textService.Setup(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)).GetAwaiter().GetResult();
                            _textService = textService;
                        }
                    }
                }
                return _textService;
            }
        }

        /// <summary>
        /// The text for key; an unknown key gives the key itself.
        /// </summary>
        public static string GetValue(string key)
        {
            return TextService.GetText(key);
        }

        /// <summary>
        /// A progress message key of a device service, in its mobile or desktop wording when the
        /// texts have one (key_mobile, key_desktop), else its plain text.
        /// </summary>
        public static string GetValueForMessage(string message, bool isMobile)
        {
            var key = message + (isMobile ? "_mobile" : "_desktop");
            var text = GetValue(key);
            return text == key ? GetValue(message) : text;
        }

        /// <summary>
        /// The text for a transport failure code of DNARestResponse. An unknown code gives
        /// message, or a general error text when message is empty.
        /// </summary>
        public static string GetNetworkErrorMessage(int code, string message)
        {
            switch (code)
            {
                case DNARestConstants.AuthenticationError:
                    return GetValue("network_authentication_error");
                case DNARestConstants.NotFoundError:
                    return GetValue("network_not_found_error");
                case DNARestConstants.NetworkError:
                    return GetValue("network_connection_error");
                case DNARestConstants.ServerError:
                    return GetValue("network_server_error");
                case DNARestConstants.NoContent:
                    return GetValue("network_no_content_error");
                case DNARestConstants.DeserializeError:
                    return GetValue("network_invalid_response_error");
                case DNARestConstants.Timeout:
                    return GetValue("network_timeout_error");
                default:
                    return string.IsNullOrEmpty(message) ? GetValue("network_unknown_error") : message;
            }
        }

        /// <summary>
        /// The text for a server error code, after "Server error {code}: ". A code without a text
        /// of its own keeps defaultMessage; a null code gives defaultMessage alone.
        /// </summary>
        public static string GetServerErrorMessage(int? code, string defaultMessage)
        {
            return ServerErrorHelper.GetMessage(TextService, code, defaultMessage, string.Format(GetValue("server_error_code"), code));
        }

        /// <summary>
        /// The text for a server error code alone, with no prefix.
        /// </summary>
        public static string GetServerErrorMessageOnly(int code)
        {
            // ServerErrorHelper joins prefix and text with ": "; with an empty prefix only that
            // separator is cut off.
            return ServerErrorHelper.GetMessage(TextService, code, GetValue("server_error_unknown"), string.Empty).Substring(2);
        }
    }
}
