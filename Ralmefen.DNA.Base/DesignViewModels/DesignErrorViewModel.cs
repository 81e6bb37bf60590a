/*
 * Design-time view model for the error screen: the constructor builds an ErrorModel with a title,
 * detail text and a NotImplementedException, and ExceptionMessage reads that exception through
 * ExceptionUtil.GetMessage, passing null when the model is unset.
 */
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common;
using System;

namespace Ralmefen.DNA.Base.DesignViewModels
{
    public class DesignErrorViewModel
    {
        public ErrorModel ErrorMessageModel { get; private set; }

        public string ExceptionMessage
        {
            get
            {
                return ExceptionUtil.GetMessage(ErrorMessageModel?.Exception);
            }
        }

        public DesignErrorViewModel()
        {
            ErrorMessageModel = new ErrorModel()
            {
                Title = "Error",
                DetailMessage = "This is sample error message for UI test",
                Exception = new NotImplementedException("This is not implemented exception message")
            };
        }
    }
}
