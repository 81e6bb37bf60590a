/*
 * Turns JSON strings into account-registration data or a LoginRequest, returning null rather than
 * throwing for empty, invalid or incomplete input.
 */
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Models;
using Newtonsoft.Json;
using System;

namespace Ralmefen.DNA.Base.Helpers
{
    public class QRCodeHelper
    {
		public static AccountRegisterData GetAccountItemFromString(string json)
		{
			if (string.IsNullOrEmpty(json))
			{
				return null;
			}

			try
			{
				var item = JsonConvert.DeserializeObject<AccountRegisterData>(json);
				if (item == null || !item.Validate())
				{
					return null;
				}

				// Trim removes every leading and trailing single quote, so "'abc''" becomes "abc";
				// quotes inside the value stay.
				item.BaseUrl = item.BaseUrl.Trim(new char[] { '\'' });
				item.SessionId = item.SessionId.Trim(new char[] { '\'' });

                return item;
			}
			catch
			{
				return null;
			}
		}

		public static LoginRequest GetLoginRequestFromString(string json)
		{
			if (string.IsNullOrEmpty(json))
			{
				return null;
			}

			try
			{
				var item = JsonConvert.DeserializeObject<LoginNotification>(json);
				if (item == null || string.IsNullOrEmpty(item.App) || string.IsNullOrEmpty(item.Sid) || string.IsNullOrEmpty(item.Sso))
				{
					return null;
				}

				// UserId is copied without a check and may be empty; ReceivedAtUTC records the
				// time of parsing, not of sending.
				return new LoginRequest()
				{
					AppName = item.App,
                    Sid = item.Sid,
					SsoUrl = item.Sso,
					UserId = item.UserId,
					ReceivedAtUTC = DateTimeOffset.UtcNow
				};
			}
			catch
			{
				return null;
			}
		}
    }
}
