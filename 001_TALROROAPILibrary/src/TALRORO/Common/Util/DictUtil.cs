/*
 * Two lookup tiers: settings holds the settings file and is reloaded each time SetSettingsFilePath
 * runs, while files caches each resource file by path on first use. GetValue reads settings only,
 * unless asked to search the resources too. GetResource searches the API file, the default API
 * file, the config file and the default config file in that order and returns the first hit. Paths
 * must be set before use, because each file is read once and its cached contents are never
 * reloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Reads key=value text files: the program's settings.ini, and the resource files of texts
    /// (Resource.txt for the app, APIContent.txt for the API.* messages). When nothing has set the
    /// resource files, they are found beside this library in Resources/en-us.
    /// </summary>
    public class DictUtil
    {
        /// <summary>
        /// Resolved once, from the library's CodeBase location, when the class is first used.
        /// </summary>
        private static readonly string defaultResDir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(DictUtil).Assembly.CodeBase).LocalPath), "Resources", "en-us");
        private static Dictionary<string, string> settings = new Dictionary<string, string>();
        private static readonly Dictionary<string, Dictionary<string, string>> files = new Dictionary<string, Dictionary<string, string>>();

        public static string SettingsFilePath { private get; set; }
        public static string ConfigResourcefile { private get; set; }
        public static string APIResourceFile { private get; set; }
        public static string DefaultConfigResourcefile { private get; set; }
        public static string DefaultAPIResourceFile { private get; set; }

        /// <summary>
        /// Replaces settings with the file at SettingsFilePath; before this runs, settings is empty
        /// and every settings lookup misses.
        /// </summary>
        public static void SetSettingsFilePath()
        {
            settings = Load(SettingsFilePath);
        }

        private static Dictionary<string, string> Load(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return values;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int index = line.IndexOf('=');
                // Lines starting with '#' are comments; keys compare case-insensitively and a
                // later duplicate key wins.
                if (index > 0 && !line.StartsWith("#"))
                    values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
            }
            return values;
        }

        private static string Find(string key, params string[] paths)
        {
            foreach (string path in paths)
            {
                Dictionary<string, string> values;
                lock (files)
                {
                    // An unset path is skipped; a missing file is cached as empty, so creating the
                    // file later has no effect.
                    if (string.IsNullOrEmpty(path))
                        continue;
                    if (!files.TryGetValue(path, out values))
                        files[path] = values = Load(path);
                }
                string value;
                if (values.TryGetValue(key, out value))
                    return value;
            }
            return null;
        }

        public static string GetValue(string key)
        {
            return GetValue(key, true);
        }

        /// <summary>
        /// A value from settings.ini; with settingsOnly false, the resource texts are asked next.
        /// </summary>
        public static string GetValue(string key, bool settingsOnly)
        {
            string value;
            if (settings.TryGetValue(key, out value))
                return value;
            // null comes back only in settings-only mode; otherwise a miss ends as "" from
            // GetResource.
            return settingsOnly ? null : GetResource(key);
        }

        public static T GetValueWithDefault<T>(string key, T defaultValue)
        {
            string value = GetValue(key, false);
            // Because GetResource gives "" for a miss, an absent key also returns defaultValue.
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            try
            {
                // E.g. "30" with an int default gives 30, while "abc" throws inside ChangeType and
                // gives the default.
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// The text of a resource key, or "" when no resource file holds it.
        /// </summary>
        public static string GetResource(string key)
        {
            return Find(key, APIResourceFile, DefaultAPIResourceFile ?? Path.Combine(defaultResDir, "APIContent.txt"),
                ConfigResourcefile, DefaultConfigResourcefile ?? Path.Combine(defaultResDir, "Resource.txt")) ?? "";
        }
    }
}
