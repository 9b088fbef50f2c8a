using System;
using System.Threading;

namespace TALRORO.Common.Util
{
    public class ThreadUtil
    {
        /// <summary>
        /// Sleeps for ms milliseconds, waking early once wakeEarly (may be null) returns true or
        /// the app shuts down.
        /// </summary>
        public static void Sleep(int ms, Func<bool> wakeEarly)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                if ((wakeEarly != null && wakeEarly()) || WellaNoSystem.Instance.IsShuttingDown)
                    return;
                Thread.Sleep(Math.Max(1, Math.Min(100, (int)(end - DateTime.Now).TotalMilliseconds)));
            }
        }
    }
}
