using System;
using System.Threading.Tasks;
using System.Windows;

namespace TALRORO.DriveMapping.Code
{
    public class AsyncUI
    {
        /// <summary>
        /// Runs work on the thread pool, then hands its result to callback on the UI thread.
        /// </summary>
        public static void AsyncRun<T>(Func<T> work, Action<T> callback)
        {
            System.Windows.Threading.Dispatcher dispatcher = Application.Current != null ? Application.Current.Dispatcher : System.Windows.Threading.Dispatcher.CurrentDispatcher;
            Task.Factory.StartNew(work).ContinueWith(t =>
            {
                T result = t.IsFaulted ? default(T) : t.Result;
                if (t.IsFaulted)
                    TALRORO.Common.Util.LogUtil.LogError(t.Exception.GetBaseException());
                dispatcher.BeginInvoke(callback, result);
            });
        }
    }
}
