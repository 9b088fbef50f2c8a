using System;
using System.IO;

namespace TALRORO.Common.Util
{
    public class FileCaceUtil
    {
        /// <summary>
        /// The folder shared by the service and the app: FileStream.ini, the logs and the caches.
        /// </summary>
        public static string GetBaseDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WellaNo", "WebDAVcache");
        }

        public static void CreateFolderByFile(string filePath)
        {
            string folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }
    }
}
