using System;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// Hands exceptions of fire-and-forget tasks to the callback the current view model sets.
    /// </summary>
    public interface IAsyncTaskErrorHandler
    {
        Action<Exception> ExceptionCallback { get; set; }
    }
}
