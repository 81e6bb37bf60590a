/*
 * Declares a view model with no members of its own; it only passes the logger, styles and platform
 * service to BaseViewModel under the name "PasswordsManageVM".
 */
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Base.Enums;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Services;

namespace Ralmefen.DNA.Base.ViewModels
{
    public class PasswordsMangeViewModel : BaseViewModel
    {
        public PasswordsMangeViewModel(ILoggerService loggerService, IAppStyles appStyles,
                                       IPlatformService platformService) : base(loggerService, appStyles, platformService, "PasswordsManageVM")
        {
        }
    }
}
