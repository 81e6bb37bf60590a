/*
 * Shows an error page built from an ErrorModel and offers a command that leaves it by navigating
 * to MasterViewModel.
 */
using System.Windows.Input;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.ViewModels
{
    public class ErrorViewModel : BaseViewModel
    {
        public ErrorModel ErrorMessageModel
        {
            get; private set;
        }
        public string ExceptionMessage
        {
            get
            {
                // A null model passes a null exception to ExceptionUtil.GetMessage, which decides
                // the resulting text.
                return ExceptionUtil.GetMessage(ErrorMessageModel?.Exception);
            }
        }
        public ICommand ClosePageCommand
        {
            get;
            private set;
        }
        public ErrorViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, ErrorModel errorMessage) : base(loggerService, appStyles, platformService, "ErrorVM")
        {
            ErrorMessageModel = errorMessage;
            ClosePageCommand = new ActionCommand(async () =>
            {
               await platformService.NavigateToAsync(typeof(MasterViewModel));
            });
        }
    }
}
