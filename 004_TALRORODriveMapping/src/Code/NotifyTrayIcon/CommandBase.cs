using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace TALRORO.DriveMapping.Code.NotifyTrayIcon
{
    /// <summary>
    /// A tray menu command; T's single instance is what a menu item binds to.
    /// </summary>
    public abstract class CommandBase<T> : ICommand where T : class, ICommand, new()
    {
        private static readonly T command = new T();

        public static T Command
        {
            get { return command; }
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public abstract void Execute(object parameter);

        public virtual bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// The window the command works on: the parameter when it is a window, else the app's
        /// main window.
        /// </summary>
        protected Window GetTaskbarWindow(object parameter)
        {
            Window window = parameter as Window;
            if (window != null)
                return window;
            return Application.Current == null ? null : Application.Current.MainWindow ?? Application.Current.Windows.OfType<Window>().FirstOrDefault();
        }
    }
}
