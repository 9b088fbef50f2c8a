/*
 * Prepares process-wide state at startup: it starts the WellaNoSystem app, points the settings
 * reader at settings.ini beside the executable, and creates the Log folder under the cache base
 * directory before logging starts there. It then loads FileStream.ini as the app config and raises
 * the thread pool minimums and the HTTP connection limit to 128.
 */
using System;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.FileStreamCore.File;
using System.IO;
using System.Threading;
using System.Net;

namespace TALRORO.FileStreamCore
{
    public class Bootstrap
    {
        public static void Boot()
        {
            WellaNoSystem.Instance.IsShuttingDown = true;
            WellaNoSystem.Instance.StartApp("", "www.cloudservice.example", "YOUR_CLIENT_ID", "10", false, true);

            DictUtil.SettingsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini");
            DictUtil.SetSettingsFilePath();
            string logFolderPath = FileCaceUtil.GetBaseDirectory() + Path.DirectorySeparatorChar + "Log";
            if (!Directory.Exists(logFolderPath))
                FileSystemUtil.CreateDirectoryRecursively(logFolderPath);
            LogUtil.SetLogRoot(logFolderPath);
            LogUtil.IsEnabled = true;
            // 5 * 1024 * 1024 = 5,242,880, used as the log trim length.
            LogUtil.MaxLogTrimLength = 5 * 1024 * 1024;
            LogUtil.Start();

            string configFile = FileCaceUtil.GetBaseDirectory() + Path.DirectorySeparatorChar + "FileStream.ini";
            Singleton<AppConfig>.Instance.SetAppConfigFile(configFile);

            ThreadPool.SetMinThreads(128, 128);
            System.Net.ServicePointManager.DefaultConnectionLimit= 128;
        }
    }
}
