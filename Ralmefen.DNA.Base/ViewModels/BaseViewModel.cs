/*
 * Provides the shared base for view models: bindable busy, title, message-text and message-color
 * state, a logging tag, and helpers that route alerts, yes/no prompts and navigation through
 * IPlatformService. Change notification is raised either through SetProperty, which skips
 * unchanged values, or through explicit OnPropertyChanged calls. ErrorMessage couples the text
 * with error visibility and the error color. DisplayMessage writes the backing fields directly,
 * showing neutral or success text without changing visibility.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Repository;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.ViewModels
{
    public class BaseViewModel : SimpleBaseViewModel
    {
        private string title = string.Empty;
        public readonly ILoggerService LoggerService;
        protected readonly IAppStyles AppStyles;

        private bool isBusy;
        private string _errorMessage;
        private string _messageColor;
        private bool _isErrorMessageVisible;

        /// <summary>
        /// Fixed by the constructor and passed with every log call, so all entries from one view
        /// model share a prefix.
        /// </summary>
        protected string Tag { get; private set; }
    
        public bool IsBusy
        {
            get => isBusy;
            set => SetProperty(ref isBusy, value);
        }

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            // The setter notifies even when the value is unchanged; non-empty text sets visibility
            // and the error color, while null or empty text only hides the message and keeps the
            // last color.
            set {
                _errorMessage = value;
                OnPropertyChanged("ErrorMessage");
                if (!string.IsNullOrEmpty(value))
                {
                    IsErrorMessageVisible = true;
                    MessageColor = AppStyles.AppErrorTextColor;
                }
                else
                    IsErrorMessageVisible = false;
            }
        }

        public string MessageColor
        {
            get { return _messageColor; }
            set
            {
                _messageColor = value;
                OnPropertyChanged("MessageColor");
            }
        }

        public IPlatformService PlatformService { get; }


        public bool IsErrorMessageVisible
        {
            get { return _isErrorMessageVisible; }
            set {
                _isErrorMessageVisible = value;
                OnPropertyChanged("IsErrorMessageVisible");
            }
        }

        protected Task DisplayAlert(string title, string message)
        {
            return PlatformService.DisplayAlert(title, message);
        }

        protected void DisplayYesNo(string title, string message, Action<bool> resultCallback, string yesText = null, string noText = null)
        {
            // Null button captions fall back to the localized yes and no texts before the platform
            // prompt is shown.
            yesText = yesText ?? TextProvider.GetValue("yes");
            noText = noText ?? TextProvider.GetValue("no");
            PlatformService.DisplayYesNo(title, message, resultCallback, yesText, noText);
        }

        public BaseViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, string tag)
        {
            LoggerService = loggerService;
            AppStyles = appStyles;
            PlatformService = platformService;
            Tag = tag;
        }

        public ICommand BackCommand
        {
            get
            {
                // A new command object is built on each read of BackCommand; a failed navigation
                // is passed to OnExceptionAsyncUI rather than thrown to the caller.
                return new ActionCommand(async () =>
                {
                    try
                    {
                        await PlatformService.NavigateFromAsync();
                    }
                    catch (Exception e)
                    {
                        await OnExceptionAsyncUI(e);
                    }
                });
            }
        }

        /// <summary>
        /// Log debug message with the view model's tag
        /// </summary>
        protected void Debug(string message)
        {
            LoggerService.Debug(Tag, message);
        }

        protected void DisplayMessage(string message, bool isSucess = false)
        {
            // Writing the fields instead of the properties bypasses the ErrorMessage setter, so
            // IsErrorMessageVisible keeps its current value; for example, isSucess true gives
            // AppSuccessTextColor and false gives AppTextColor.
            _errorMessage = message;
            _messageColor = isSucess? AppStyles.AppSuccessTextColor : AppStyles.AppTextColor;
            OnPropertyChanged("ErrorMessage");
            OnPropertyChanged("MessageColor");
        }

        protected Task OnExceptionAsyncUI(Exception e)
        {
            // The message and the stack trace are logged as separate entries before navigating to
            // ErrorViewModel with an ErrorModel titled "Error".
            LoggerService.Error(Tag, e.Message);
            LoggerService.Error(Tag, e.StackTrace);

            return PlatformService.NavigateToAsync(typeof(ErrorViewModel),
                new ErrorModel() { Exception = e, DetailMessage = e.Message, Title = "Error" }, false);
        }

        protected void ShowErrorMessage(string message)
        {
            ErrorMessage = message;
            // For empty text the setter has just hidden the message, and this line makes it
            // visible again, so ShowErrorMessage("") ends with IsErrorMessageVisible true.
            IsErrorMessageVisible = true;
        }

        protected bool SetProperty<T>(ref T backingStore, T value,
                                   [CallerMemberName]string propertyName = "",
                                   Action onChanged = null)
        {
            // Equality uses the default comparer for T, so setting IsBusy to true twice returns
            // false on the second call and raises no event; when the value changes, onChanged runs
            // before the notification.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
