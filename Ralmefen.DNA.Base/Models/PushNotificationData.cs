using System.Linq;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// Describes a push delivered to the device, with its type and the platform it arrived on.
    /// </summary>
    public class PushNotificationData
    {
        /// <summary>
        /// Identifier of this push as sent by the server.
        /// </summary>
        public string PushId { get; set; }
        /// <summary>
        /// PN type submitted from DNA Server. WebRequestGet or WebRequestPost
        /// </summary>
        public PushType PushType { get; set; }

        /// <summary>
        /// IOS or Android device type
        /// </summary>
        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// Submited push id. Only used by IOS to defer submit
        /// </summary>
        public string SubmitedPushId { get; set; }
    }
}
