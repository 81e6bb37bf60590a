using System;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.Util
{
    /// <summary>
    /// Command whose work is a task (MvvmHelpers' IAsyncCommand under this namespace).
    /// </summary>
    public interface IAsyncCommand : MvvmHelpers.Interfaces.IAsyncCommand
    {
    }

    /// <summary>
    /// MvvmHelpers' AsyncCommand under this namespace.
    /// </summary>
    public class AsyncCommand : MvvmHelpers.Commands.AsyncCommand, IAsyncCommand
    {
        public AsyncCommand(Func<Task> execute, Func<object, bool> canExecute = null, Action<Exception> onException = null, bool continueOnCapturedContext = false)
            : base(execute, canExecute, onException, continueOnCapturedContext)
        {
        }
    }
}
