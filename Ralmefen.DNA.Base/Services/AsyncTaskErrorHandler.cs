/*
 * Subscribes once, in the constructor, to the process-wide unobserved task exception event and
 * passes each such exception on to ExceptionCallback.
 */
using System;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.Base.Services
{
    /// <summary>
    /// Hands exceptions of fire-and-forget tasks (never awaited) to the view model's callback.
    /// </summary>
    public class AsyncTaskErrorHandler : IAsyncTaskErrorHandler
    {
        public Action<Exception> ExceptionCallback { get; set; }

        public AsyncTaskErrorHandler()
        {
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // With no callback set, the exception is left unobserved.
            if (ExceptionCallback == null)
            {
                return;
            }

            e.SetObserved();
            // When the AggregateException has an inner exception, that first inner one is passed
            // instead of the wrapper.
            ExceptionCallback(e.Exception.InnerException ?? e.Exception);
        }
    }
}
