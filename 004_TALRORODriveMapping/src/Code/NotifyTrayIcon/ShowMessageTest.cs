/*
 * A command that can run in every case and shows a fixed test message box when run.
 */
using System;
using System.Windows.Input;
using System.Windows;

namespace TALRORO.DriveMapping.Code.NotifyTrayIcon
{
    public class ShowMessageTest : ICommand
    {
        public void Execute(object parameter)
        {
            MessageBox.Show("Test!");
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Nothing here raises CanExecuteChanged, because CanExecute returns true in every case.
        /// </summary>
        public event EventHandler CanExecuteChanged;
    }
}
