using System;
using System.Windows.Input;

namespace Ralmefen.DNA.Base.Util
{
    /// <summary>
    /// Command that runs an action; it can always execute.
    /// </summary>
    public class ActionCommand : ICommand
    {
        private readonly Action _action;

        public ActionCommand(Action action)
        {
            _action = action;
        }

        // Always executable, so there is never a change to announce.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _action?.Invoke();
    }

    /// <summary>
    /// Command that hands its parameter to an action; it can always execute.
    /// </summary>
    public class ActionParamCommand : ICommand
    {
        private readonly Action<object> _action;

        public ActionParamCommand(Action<object> action)
        {
            _action = action;
        }

        // Always executable, so there is never a change to announce.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _action?.Invoke(parameter);
    }
}
