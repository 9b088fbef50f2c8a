/*
 * A file-backed key=value store: every GetValue and SetValue rereads the whole file under one
 * static lock, and SetValue rewrites it completely, so nothing is cached between calls. The file
 * path is static and shared by all instances. The first construction sets it to FileStream.ini in
 * the shared base folder, unless SetAppConfigFile has already set it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// The key=value store in FileStream.ini that the app and the service share. Every read and
    /// write goes to the file, so each side sees the other's writes.
    /// </summary>
    public class AppConfig
    {
        private static readonly object fileLock = new object();
        private static string configFile;

        public AppConfig()
        {
            // Only the first instance sets the default; later ones keep whatever path is already
            // set.
            if (configFile == null)
                configFile = Path.Combine(FileCaceUtil.GetBaseDirectory(), "FileStream.ini");
        }

        public void SetAppConfigFile(string file)
        {
            // Affects every instance, since the field is static.
            configFile = file;
        }

        private Dictionary<string, string> Read()
        {
            // Keys compare case-insensitively; a line without '=' or starting with '=' is skipped,
            // and a later duplicate key wins.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(configFile))
                return values;
            foreach (string line in File.ReadAllLines(configFile, Encoding.UTF8))
            {
                int index = line.IndexOf('=');
                if (index > 0)
                    values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
            }
            return values;
        }

        public string GetValue(string key)
        {
            lock (fileLock)
            {
                string value;
                // A missing key yields "" rather than null.
                return Read().TryGetValue(key, out value) ? value : "";
            }
        }

        public void SetValue(string key, string value)
        {
            lock (fileLock)
            {
                Dictionary<string, string> values = Read();
                // null is stored as "", and the rewrite drops skipped lines and repeated keys.
                values[key] = value ?? "";
                FileCaceUtil.CreateFolderByFile(configFile);
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in values)
                    sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
                File.WriteAllText(configFile, sb.ToString(), new UTF8Encoding(false));
            }
        }
    }

    /// <summary>
    /// The app's name for the same store as AppConfig.
    /// </summary>
    public class WebDAVConfigHelper : AppConfig
    {
        public static WebDAVConfigHelper Singleleton
        {
            get { return Singleton<WebDAVConfigHelper>.Instance; }
        }

        public bool EnableNewCacheEngine
        {
            get { return StringUtil.StrToBool(GetValue("EnableSyncCacheEngine")); }
        }
    }

    public enum AutoUpdateStatus
    {
        NOUPDATE = 100,
        UPDATE = 101
    }
}
