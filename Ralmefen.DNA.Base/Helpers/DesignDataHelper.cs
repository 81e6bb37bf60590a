/*
 * Builds fixed data for design-time views. Each method creates a new list or object per call, so
 * callers can change the result without affecting later calls. GetAuthenticationTypes pairs
 * swagger auth-method enum values with display names, the two channel methods each return three
 * channels with Ids "1" to "3", and GetSampleGridCode parses an embedded JSON response with
 * Newtonsoft to produce a GridCode.
 */
using System.Collections.Generic;

namespace Ralmefen.DNA.Base.Helpers
{
    public class DesignDataHelper
    {
        /// <summary>
        /// String identifiers for authentication types, kept apart from the swagger enum values
        /// that GetAuthenticationTypes uses.
        /// </summary>
        public const string AuthTypeFingerprint = "fingerprint";
        public const string AuthTypeDeviceFingerprint = "device_fingerprint";
        public const string AuthTypeGridCard = "grid_card";
        public const string AuthTypeGridOnScreen = "grid_onscreen";
        public const string AuthTypeStaticPassword = "static_password";
        public const string AuthTypeOTP = "otp";
        public const string AuthTypeOnDemandPassword = "on_demand";

        /// <summary>
        /// Returns seven methods in a fixed order, device fingerprint first and on-demand password
        /// last; callers that show the list as-is get this order.
        /// </summary>
        public static List<IO.Swagger.Model.AuthMethodObj> GetAuthenticationTypes()
        {
            List<IO.Swagger.Model.AuthMethodObj> returnValue = new List<IO.Swagger.Model.AuthMethodObj>();

            // WINAUTH is shown to the user as "Device Fingerprint", so the display text does not
            // follow the enum name.
            returnValue.Add(new IO.Swagger.Model.AuthMethodObj
            {
                Name = IO.Swagger.Model.AuthMethodEnum.WINAUTH,
                DisplayName = "Device Fingerprint"

            });

			returnValue.Add(new IO.Swagger.Model.AuthMethodObj
			{
				Name = IO.Swagger.Model.AuthMethodEnum.FPR,
				DisplayName = "Fingerprint"
            });

            returnValue.Add(new IO.Swagger.Model.AuthMethodObj
            {
                Name = IO.Swagger.Model.AuthMethodEnum.GRID,
                DisplayName = "Grid Card"
            });

            returnValue.Add(new IO.Swagger.Model.AuthMethodObj
            {
                Name = IO.Swagger.Model.AuthMethodEnum.GRIDoS,
                DisplayName = "Grid On Screen"
            });

            returnValue.Add(new IO.Swagger.Model.AuthMethodObj
            {
                Name = IO.Swagger.Model.AuthMethodEnum.SPASS,
                DisplayName = "Static Password"
            });

			returnValue.Add(new IO.Swagger.Model.AuthMethodObj
			{
				Name = IO.Swagger.Model.AuthMethodEnum.OTP,
				DisplayName = "One Time Password"
            });

			returnValue.Add(new IO.Swagger.Model.AuthMethodObj
			{
				Name = IO.Swagger.Model.AuthMethodEnum.OTPoD,
				DisplayName = "On Demand Password"
            });

            return returnValue;
        }

        /// <summary>
        /// Returns three channels whose Ids are the strings "1", "2" and "3" and whose names are
        /// plain numeric strings.
        /// </summary>
        public static List<Models.AuthenticationTypeChannel> GetAuthenticationTypeChannels()
        {
            List<Models.AuthenticationTypeChannel> returnValue = new List<Models.AuthenticationTypeChannel>();

            returnValue.Add(new Models.AuthenticationTypeChannel
            {
                Id = "1",
				Name = "1000001"
            });

            returnValue.Add(new Models.AuthenticationTypeChannel
            {
                Id = "2",
				Name = "1000002"
            });

			returnValue.Add(new Models.AuthenticationTypeChannel
			{
				Id = "3",
				Name = "1000003"
			});

			return returnValue;
        }

        /// <summary>
        /// Same three Ids as GetAuthenticationTypeChannels, but each name adds a channel kind and a
        /// partial contact after a hyphen, for checking longer labels.
        /// </summary>
        public static List<Models.AuthenticationTypeChannel> GetAuthenticationTypeChannelsTwo()
        {
            List<Models.AuthenticationTypeChannel> returnValue = new List<Models.AuthenticationTypeChannel>();

			returnValue.Add(new Models.AuthenticationTypeChannel
			{
                Id = "1",
                Name = "1000006-mobile ***874"
			});

			returnValue.Add(new Models.AuthenticationTypeChannel
			{
                Id = "2",
                Name = "1000002-email **a@gmail.com"
			});

			returnValue.Add(new Models.AuthenticationTypeChannel
			{
                Id = "3",
                Name = "1000003-mobile ***319"
			});

			return returnValue;
        }

        /// <summary>
        /// Parses the JSON text on every call rather than caching the result, then returns only the
        /// GridCode under Result; the envelope fields are discarded.
        /// </summary>
        public static Models.GridCode GetSampleGridCode()
        {
            string sampleData = "{\"error\":0,\"result\":{\"id\":\"#i#_ChallengeCode_1566\",\"reference\":\"f016ac75-adb7-4915-a477-d560d88f4269\",\"expires\":\"2019-01-08T11:04:14Z\",\"gridCode\":{\"codes\":[\"77xah575ge0jeaeru26sub\",\"xc847bjdzskxj1v18rdu6x\",\"6pcnmgcvwst90c1k3jatse\",\"wfxrrt805rvuhdx5hs4ag1\",\"8vjp4mt425rw2h7xmn8xgn\",\"e70dv3h8rfg7ggd11nnd9g\",\"fh3vgdp6wxnuppuperkcw2\",\"08ucuy1srtz75dex6mahz8\",\"9c7aw5wd23axn5re4v28h4\",\"tpjcgm7exvtsbn4cgympgn\"],\"rows\":10,\"cols\":22,\"cellSize\":1,\"indices\":\"ABCDEFGHJKMNPRSTUVWXYZ\",\"wrap\":true},\"starts\":\"2019-01-07T11:04:14Z\",\"code\":\"{\\\"grid\\\":[\\\"77xah575ge0jeaeru26sub\\\",\\\"xc847bjdzskxj1v18rdu6x\\\",\\\"6pcnmgcvwst90c1k3jatse\\\",\\\"wfxrrt805rvuhdx5hs4ag1\\\",\\\"8vjp4mt425rw2h7xmn8xgn\\\",\\\"e70dv3h8rfg7ggd11nnd9g\\\",\\\"fh3vgdp6wxnuppuperkcw2\\\",\\\"08ucuy1srtz75dex6mahz8\\\",\\\"9c7aw5wd23axn5re4v28h4\\\",\\\"tpjcgm7exvtsbn4cgympgn\\\"],\\\"rows\\\":10,\\\"cols\\\":22,\\\"cellSize\\\":1,\\\"indiecs\\\":\\\"ABCDEFGHJKMNPRSTUVWXYZ\\\",\\\"wrap\\\":true}\"},\"message\":\"\"}";
            var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.GridDataResult>(sampleData);
            // If the JSON is edited so that result is missing, obj.Result is null and this line
            // throws NullReferenceException.
            return obj.Result.GridCode;
        }
    }
}
