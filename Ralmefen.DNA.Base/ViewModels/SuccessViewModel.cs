/*
 * Shows a success message with a seconds countdown, then navigates to MasterViewModel when a
 * one-second timer runs out or when ClosePageCommand runs. The constructor fills in the message,
 * and Init must be called to start the countdown. Both paths stop, dispose and clear the shared
 * _timer.
 */
namespace Ralmefen.DNA.Base.ViewModels
{
    using System;
	using System.Windows.Input;
    using Interfaces;
    using Models;
    using Util;
    using Services;
    using Ralmefen.DNA.Common.Interfaces;
    using Timer = System.Timers.Timer;

	public class SuccessViewModel : BaseViewModel
    {
        private const int CountdownTime = 3;

        private string _detailMessage;
        private Timer _timer;
        private int _secondsLeft;

        public SuccessModel SuccessModel { get; private set; }
        public ICommand ClosePageCommand { get; private set; }
        
        public SuccessViewModel(ILoggerService loggerService,
            IPlatformService platformService,
            IAppStyles appStyles,
            SuccessModel successModel)
            : base(loggerService, appStyles, platformService, "SuccessVM")
        {
            SuccessModel = successModel;
            _secondsLeft = CountdownTime;
            DetailMessage = string.Format(TextProvider.GetValue("authentication_success_message"), _secondsLeft);
            ClosePageCommand = new ActionCommand(async () =>
            {
                // Clearing the timer here keeps a later tick from navigating a second time after
                // the user closes the page.
                _timer?.Stop();
                _timer?.Dispose();
                _timer = null;
                await platformService.NavigateToAsync(typeof(MasterViewModel), null, false);
            });
        }

        public string DetailMessage 
        {
            get { return _detailMessage; }
            set
            {
                _detailMessage = value;
                OnPropertyChanged(nameof(DetailMessage));
            }
        }

        public void Init()
        {
            _timer = new Timer(1000);
            _timer.Elapsed += (sender, e) =>
            {
                // With CountdownTime 3, ticks show 2, 1 and 0, and the fourth tick navigates,
                // about four seconds after Init.
                if (_secondsLeft <= 0)
                {
                    _timer.Stop();
                    _timer.Dispose();
                    _timer = null;
                    // Elapsed runs on a thread-pool thread, so navigation and message updates are
                    // posted to the main thread.
                    PlatformService.BeginInvokeOnMainThread(async () => await PlatformService.NavigateToAsync(typeof(MasterViewModel), null, false));
                    return;
                }

                _secondsLeft--;
                PlatformService.BeginInvokeOnMainThread(() => DetailMessage = string.Format(TextProvider.GetValue("authentication_success_message"), _secondsLeft));
            };
            _timer.Enabled = true;
            _timer.Start();
        }
    }
}
