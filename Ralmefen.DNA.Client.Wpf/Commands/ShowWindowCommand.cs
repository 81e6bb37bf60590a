/*
 * Brings the window resolved from the command parameter to the front: it shows the window if
 * hidden, restores it if minimized, then activates and focuses it. The command is enabled only
 * while that window is hidden.
 */
using System.Windows;
using System.Windows.Input;

namespace Ralmefen.DNA.Client.Wpf.Commands
{
    public class ShowWindowCommand : CommandBase<ShowWindowCommand>
    {
        public override void Execute(object parameter)
        {
            var window = GetTaskbarWindow(parameter);

            if (!window.IsVisible)
            {
                window.Show();
            }

            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
            // Setting Topmost to true and then false raises the window above the others without
            // leaving it pinned on top.
            window.Topmost = true;  // important
            window.Topmost = false; // important
            window.Focus();         // important

            CommandManager.InvalidateRequerySuggested();
        }

        public override bool CanExecute(object parameter)
        {
            //Check whether the target window is hidden.
            var window = GetTaskbarWindow(parameter);
            return window != null && !window.IsVisible;
        }
    }
}
