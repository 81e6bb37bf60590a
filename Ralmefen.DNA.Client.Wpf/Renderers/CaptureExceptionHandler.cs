/*
 * Logs each exception passed to it under the "CaptureError" tag and returns true, so the
 * dispatcher treats the exception as handled.
 */
using Ralmefen.DNA.Common.Interfaces;
using System;
using System.ServiceModel.Dispatcher;

namespace Ralmefen.DNA.Client.Wpf.Renderers
{
    public class CaptureExceptionHandler : ExceptionHandler
    {
        private ILoggerService _loggerService;

        public CaptureExceptionHandler(ILoggerService loggerService)
        {
            _loggerService = loggerService;
        }
        public override bool HandleException(Exception exception)
        {
            _loggerService.Error("CaptureError", exception);
            return true;
        }
    }
}
