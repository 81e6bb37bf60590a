/*
 * Holds fixed sample values for an OTP verification screen at design time. These are the message,
 * the app and user labels and a six-digit code. Its flags show the code entry and an enabled,
 * fully opaque verify button, and hide the close button.
 */
using System;

namespace Ralmefen.DNA.Base.DesignViewModels
{
    public class DesignOtpViewModel
    {
        public string Message { get; set; }
        public string ApplicationName { get; set; } 
        public string UserName { get; set; }
        public bool IsVisibleUserName { get; set; }
        public bool IsVisibleAppName { get; set; }
        public bool IsVisibleOTPEntry { get; set; }
        public string OTP { get; set; }
        public bool IsEnabledVerifyButton { get; set; }
        public bool IsVisibleVerifyButton { get; set; }
        public float OpacityVerifyButton { get; set; }
        public bool IsVisibleCloseButton { get; set; }
        public string TextVerifyButton { get; set; }

        /// <summary>
        /// All values are set once here. The class raises no change notifications, so a bound view
        /// will not see later edits to these properties.
        /// </summary>
        public DesignOtpViewModel()
        {
            Message = "Sample Message";
            ApplicationName = "Self-Service Console";
            UserName = "Jhon.Doe";
            IsVisibleUserName = true;
            IsVisibleAppName = true;
            IsVisibleOTPEntry = true;
            OTP = "231245";
            IsEnabledVerifyButton = true;
            IsVisibleVerifyButton = true;
            OpacityVerifyButton = 1;
            IsVisibleCloseButton = false;
            TextVerifyButton = "Verify";
        }
    }
}
