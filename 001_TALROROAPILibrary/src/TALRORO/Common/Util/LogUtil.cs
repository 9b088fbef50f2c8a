/*
 * Messages are written only after Start, while IsEnabled is true and a log root is set, and each
 * line is stamped with the local time. Writes happen under one lock, and I/O errors while writing
 * are swallowed. Trace bypasses all of this and goes straight to System.Diagnostics.
 */
using System;
using System.IO;
using System.Text;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Writes info.log and err.log in the log root while started and enabled. A file longer than
    /// MaxLogTrimLength keeps its newer half.
    /// </summary>
    public class LogUtil
    {
        private static readonly object logLock = new object();
        private static string logRoot;
        private static bool started;

        public static bool IsEnabled { get; set; }
        public static long MaxLogTrimLength { get; set; }

        public static void SetLogRoot(string root)
        {
            logRoot = root;
        }

        public static void Start()
        {
            started = true;
        }

        public static void Stop()
        {
            started = false;
        }

        public static void LogInfo(string message)
        {
            Write("info.log", message);
        }

        public static void LogError(string message)
        {
            Write("err.log", message);
        }

        public static void LogError(Exception ex)
        {
            // The whole exception text, stack trace included, goes to err.log.
            Write("err.log", ex.ToString());
        }

        public static void Trace(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }

        private static void Write(string fileName, string message)
        {
            // Checked before taking the lock, so a disabled logger returns at once.
            if (!started || !IsEnabled || string.IsNullOrEmpty(logRoot))
                return;
            lock (logLock)
            {
                try
                {
                    string path = Path.Combine(logRoot, fileName);
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine, new UTF8Encoding(false));
                    FileInfo fi = new FileInfo(path);
                    // Trimming is off when MaxLogTrimLength is 0 or less.
                    if (MaxLogTrimLength > 0 && fi.Length > MaxLogTrimLength)
                    {
                        byte[] all = File.ReadAllBytes(path);
                        // E.g. with MaxLogTrimLength 1000, a 1050-byte file keeps only its last
                        // 500 bytes.
                        int keep = (int)(MaxLogTrimLength / 2);
                        byte[] tail = new byte[keep];
                        Array.Copy(all, all.Length - keep, tail, 0, keep);
                        File.WriteAllBytes(path, tail);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
