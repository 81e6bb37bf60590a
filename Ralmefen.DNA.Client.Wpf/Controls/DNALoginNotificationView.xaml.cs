using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using H.NotifyIcon;
using Ralmefen.DNA.Common.Models;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Ralmefen.DNA.Client.Wpf.Controls
{
    /// <summary>
    /// Interaction logic for DNALoginNotificationView.xaml
    /// </summary>
    public partial class DNALoginNotificationView : UserControl
    {

        private System.Action<LoginRequest> _dialogClickCallback;
        private LoginRequest _loginRequest;

        /// <summary>
        /// The callback runs only on Proceed. Cancel and closing just fade the balloon out.
        /// </summary>
        public DNALoginNotificationView(string title, string message, LoginRequest loginRequest, System.Action<LoginRequest> dialogClickCallback)
        {
            InitializeComponent();
            _loginRequest = loginRequest;
            _dialogClickCallback = dialogClickCallback;
            TitleTxt.Text = title;
            MessageTxt.Text = message;
            // The closing handler holds the popup open so the FadeOut storyboard can play.
            // OnFadeOutCompleted then closes it.
            TaskbarIcon.AddBalloonClosingHandler(this, OnBalloonClosing);
        }


        /// <summary>
        /// By subscribing to the <see cref="TaskbarIcon.BalloonClosingEvent"/> 
        /// and setting the "Handled" property to true, we suppress the popup 
        /// from being closed in order to display the custom fade-out animation.
        /// </summary>
        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            e.Handled = true; //suppresses the popup from being closed immediately
        }

        /// <summary>
        /// The user has clicked the popup's close button. Initiate fadeout.
        /// By handling this event ourselves, we can initiate fadeout and
        /// delay the actual closing of the popup.
        /// </summary>
        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
        }

        /// <summary>
        /// The fadeout animation has completed. Close the popup now.
        /// </summary>
        private void OnFadeOutCompleted(object sender, System.EventArgs e)
        {
            ((Popup)Parent).IsOpen = false;
        }

        private void ProceedClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // The callback runs before the balloon starts closing, so if it throws, the balloon
            // stays open.
            _dialogClickCallback.Invoke(_loginRequest);
            var taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
        }

        private void CancelClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            taskbarIcon.CloseBalloon();
        }
    }
}
