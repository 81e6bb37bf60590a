/*
 * Closes the window resolved from the command parameter, and is enabled only when a window
 * resolves.
 */
using System.Windows.Input;

namespace Ralmefen.DNA.Client.Wpf.Commands
{
    /// <summary>
    /// Window closes command
    /// </summary>
    public class CloseWindowCommand : CommandBase<CloseWindowCommand>
    {
        public override void Execute(object parameter)
        {
            GetTaskbarWindow(parameter).Close();
            // Prompts WPF to re-evaluate CanExecute so that bound controls update their enabled
            // state.
            CommandManager.InvalidateRequerySuggested();
        }

        public override bool CanExecute(object parameter)
        {
            return GetTaskbarWindow(parameter) != null;
        }
    }
}
