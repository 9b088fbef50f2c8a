/*
 * Hides the window obtained from the command parameter, then asks WPF to re-query every command's
 * CanExecute.
 */
using System.Windows.Input;
using System.Windows;

namespace TALRORO.DriveMapping.Code.NotifyTrayIcon
{
    public class HideWindowCommand : CommandBase<HideWindowCommand>
    {
        public override void Execute(object parameter)
        {
            GetTaskbarWindow(parameter).Hide();

            // make sure any registered events are handled
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Returns false when no window comes back or the window is already hidden, so bound
        /// controls offer Hide only while the window is showing.
        /// </summary>
        public override bool CanExecute(object parameter)
        {
            Window window = GetTaskbarWindow(parameter);
            return window != null && window.IsVisible;
        }
    }
}
