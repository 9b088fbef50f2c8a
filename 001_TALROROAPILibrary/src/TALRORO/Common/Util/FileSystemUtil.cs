using System.IO;

namespace TALRORO.Common.Util
{
    public class FileSystemUtil
    {
        public static void CreateDirectoryRecursively(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Deletes the file when it is there; a read-only file is made writable first.
        /// </summary>
        public static void DeleteFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;
            File.SetAttributes(filePath, FileAttributes.Normal);
            File.Delete(filePath);
        }

        /// <summary>
        /// The last part of a local or cloud path, after the last '\' or '/'.
        /// </summary>
        public static string GetFileNameFromPath(string path)
        {
            int index = path.LastIndexOfAny(new char[] { '\\', '/' });
            return index < 0 ? path : path.Substring(index + 1);
        }

        /// <summary>
        /// The name without what follows the last separator, e.g. "a.b_10.tmp" with "." gives
        /// "a.b_10".
        /// </summary>
        public static string GetFileNameWithoutExtension(string fileName, string separator)
        {
            int index = fileName.LastIndexOf(separator);
            return index <= 0 ? fileName : fileName.Substring(0, index);
        }

        public static string GetParnetFolderPath(string path)
        {
            int index = path.TrimEnd('\\', '/').LastIndexOfAny(new char[] { '\\', '/' });
            return index < 0 ? "" : path.Substring(0, index);
        }
    }
}
