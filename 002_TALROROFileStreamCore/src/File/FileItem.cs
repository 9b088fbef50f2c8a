using System;
using System.IO;
using TALRORO.Common.Util;
using TALRORO.FileStreamCore.Monitor;

namespace TALRORO.FileStreamCore.File
{
    /// <summary>
    /// A file of a sync task. Its local and cloud paths each follow from the other through the
    /// task's roots, whichever was set: "/cloud/sub/a.txt" under the cloud root "/cloud" is
    /// "sub/a.txt" under the local root. The cache holds the downloaded copy.
    /// </summary>
    public class FileItem
    {
        private string localFilePath;
        private string cloudFilePath;

        public MonitorTask MTask { get; set; }

        public string LocalFilePath
        {
            get
            {
                if (localFilePath != null || MTask == null)
                    return localFilePath;
                return Path.Combine(MTask.LocalRootFolder, RelativePath(cloudFilePath, MTask.CloudRootFolder, '/').Replace('/', Path.DirectorySeparatorChar));
            }
            set { localFilePath = value; cloudFilePath = null; }
        }

        public string CloudFilePath
        {
            get
            {
                if (cloudFilePath != null || MTask == null)
                    return cloudFilePath;
                string relative = RelativePath(localFilePath, MTask.LocalRootFolder, Path.DirectorySeparatorChar).Replace('\\', '/');
                return MTask.CloudRootFolder.TrimEnd('/') + "/" + relative;
            }
            set { cloudFilePath = value; localFilePath = null; }
        }

        private static string RelativePath(string path, string root, char separator)
        {
            root = root.TrimEnd(separator);
            if (path.StartsWith(root + separator, StringComparison.OrdinalIgnoreCase))
                return path.Substring(root.Length + 1);
            return path.TrimStart(separator);
        }

        /// <summary>
        /// The cached copy: Cache/&lt;TaskID&gt;/&lt;cloud path&gt; in the service's base folder.
        /// </summary>
        public string CacheFilePath
        {
            get
            {
                string cloud = CloudFilePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                return Path.Combine(FileCaceUtil.GetBaseDirectory(), "Cache", MTask.TaskID ?? "", cloud);
            }
        }

        public FileInfo GetCacheFileInfo()
        {
            return new FileInfo(CacheFilePath);
        }

        /// <summary>
        /// The file that holds the bytes from offset on, named "&lt;cache name&gt;_&lt;offset&gt;.diff".
        /// </summary>
        public string GetDiffFilePath(long offset)
        {
            return CacheFilePath + "_" + offset + ".diff";
        }
    }

    public class LocalFileItem : FileItem
    {
    }
}
