using System;
using System.Windows;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public partial class DeviceService
    {
        /// <summary>
        /// Steps back from the app to what the user came from: the window is minimised.
        /// </summary>
        public void Back()
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// A desktop receives no SMS, so the callback is never called; the code is typed in.
        /// </summary>
        public void StartSmsListener(Action<string> smsReceivedCallback)
        {
        }
    }
}
