using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace Ralmefen.DNA.Client.Wpf.Commands
{
    /// <summary>
    /// Base of the tray commands. As a markup extension, XAML names a command as {commands:ShowWindowCommand}, and
    /// every use shares one instance.
    /// </summary>
    public abstract class CommandBase<T> : MarkupExtension, ICommand where T : class, ICommand, new()
    {
        private static T _command;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _command ?? (_command = new T());
        }

        public abstract void Execute(object parameter);

        public virtual bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The window the command acts on: the parameter when it is a window, else the window holding the parameter,
        /// else the application's main window (the tray icon belongs to no window).
        /// </summary>
        protected Window GetTaskbarWindow(object commandParameter)
        {
            if (commandParameter is Window window)
            {
                return window;
            }
            var element = commandParameter as DependencyObject;
            return (element == null ? null : Window.GetWindow(element)) ?? Application.Current?.MainWindow;
        }
    }
}
