using System.Windows.Input;

namespace Ralmefen.DNA.Client.Wpf.Commands
{
    /// <summary>
    /// Window hide command
    /// </summary>
    public class HideWindowCommand : CommandBase<HideWindowCommand>
    {
        public override void Execute(object parameter)
        {
            GetTaskbarWindow(parameter).Hide();
            // The requery updates commands whose CanExecute depends on visibility, such as
            // ShowWindowCommand.
            CommandManager.InvalidateRequerySuggested();
        }

        public override bool CanExecute(object parameter)
        {
            //Check whether the target window is set to visible.
            var window = GetTaskbarWindow(parameter);
            return window != null && window.IsVisible;
        }
    }
}
