/*
 * Keeps the drive-mapping settings in a key/value store that is loaded from an ini-style file in
 * the user's roaming application data folder, and writes the whole store back whenever a value is
 * set. Initilize resolves the file path, loads the file once, then watches it so that outside
 * edits reload the store. ReadConfig turns parsed WebDAVSettings entries into pipe-joined strings
 * per key, and SaveConfig writes those keys out as "Key = value" lines. Both run under the static
 * m_Locker, and SaveConfig turns the watcher off while it writes so that its own write does not
 * trigger a reload.
 */
using System.IO;
using TALRORO.Common.Util;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System;

namespace TALRORO.DriveMapping.Code
{
    public class WebDAVSettingsConfigHelper : Singleton<WebDAVSettingsConfigHelper>
    {
        #region 属性
        /// <summary>
        /// Key names used in the store and as the left side of each line SaveConfig writes;
        /// USERNAME is neither written by SaveConfig nor filled by ReadConfig.
        /// </summary>
        public const string DEFAULTPATHSTOMAP = "DefaultPathsToMap";
        public const string MAPDEFAULTDRIVESAUTOMATICALLY = "MapDefaultDrivesAutomatically";
        public const string USERNAME = "Username";
        public const string HISTORY = "MyHistory";
        public const string USERPATHSTOMAP = "UserPathsToMap";
        public const string MAPUSERDRIVESAUTOMATICALLY = "MapUserDrivesAutomatically";
        public const string CONTINUEMAPDEFAULTDRIVES = "ContinueMapDefaultDrives";

        /// <summary>
        /// Holds the current values; keys that were never set read as "" (see WebDAVSettingsDic).
        /// </summary>
        private WebDAVSettingsDic WebDAVSettingsData = new WebDAVSettingsDic();
        private string path;
        private FileSystemWatcher fs =null;
        #endregion 属性

        protected override void Initilize()
        {
            // Item1 is the full file path, Item2 the folder and Item3 the file name, which become
            // the watcher's folder and filter.
            Tuple<string, string, string> o = InitPath();
            path = o.Item1;

            // The first load runs before the watcher exists; ReadConfig uses only its own local
            // stream, so the null field does not matter here.
            ReadConfig();
            fs = new FileSystemWatcher(o.Item2, o.Item3);
            // Watcher events are raised on other threads, so the handler and every accessor share
            // m_Locker.
            fs.EnableRaisingEvents = true;
            fs.Changed += new FileSystemEventHandler(Fs_Changed);
            fs.Created += new FileSystemEventHandler(Fs_Changed);
            // RenamedEventArgs derives from FileSystemEventArgs, so the same handler also serves a
            // file renamed to the watched name.
            fs.Renamed += new RenamedEventHandler(Fs_Changed);
            // Deleting the file leaves the in-memory values as they were, and the next SaveConfig
            // creates the file again.
            fs.Deleted += new FileSystemEventHandler(delegate { });
        }

        /// <summary>
        /// Static so the path can be worked out without the singleton; both folder levels are
        /// created when missing.
        /// </summary>
        public static Tuple<string, string, string> InitPath()
        {
            string s_CommomAppdata = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string s_AppFolder = Path.Combine(s_CommomAppdata, "WellaNo");
            if (!Directory.Exists(s_AppFolder))
                Directory.CreateDirectory(s_AppFolder);
            s_AppFolder = Path.Combine(s_AppFolder, "WebDAV");
            if (!Directory.Exists(s_AppFolder))
                Directory.CreateDirectory(s_AppFolder);
            string fileName = "WebDAVSettings.ini";
            return Tuple.Create<string, string, string>(Path.Combine(s_AppFolder, fileName), s_AppFolder, fileName);
        }
        void Fs_Changed(object sender, FileSystemEventArgs e)
        {
            ReadConfig();
        }
       
        public string GetValue(string key)
        {
            // Under the same lock as the watcher's reload, which rewrites the dictionary.
            lock (m_Locker)
            {
                // A key that was never set returns "" and is added to the store as a side effect.
                return WebDAVSettingsData[key];
            }
        }

        public void SetValue(string key, string value)
        {
            // The lock is reentrant, so SaveConfig taking m_Locker again on the same thread does
            // not block.
            lock (m_Locker)
            {
                WebDAVSettingsData[key] = value;
                SaveConfig();
            }
        }

        /// <summary>
        /// Static, so all instances and the watcher callbacks share one lock.
        /// </summary>
        static object m_Locker = new object();
        private void SaveConfig()
        {
            lock (m_Locker)
            {
                // Without this, writing the file would raise Changed and re-read the file that was
                // just written.
                fs.EnableRaisingEvents = false;
                try
                {
                    // Empty values are written as empty, except that the two map-automatically
                    // flags fall back to "False" and ContinueMapDefaultDrives falls back to
                    // "True".
                    string s_DefaultData = WebDAVSettingsData[DEFAULTPATHSTOMAP] != "" ? WebDAVSettingsData[DEFAULTPATHSTOMAP] : "";
                    string s_MapDefault = WebDAVSettingsData[MAPDEFAULTDRIVESAUTOMATICALLY] != "" ? WebDAVSettingsData[MAPDEFAULTDRIVESAUTOMATICALLY] : "False";
                    string s_Histroy = WebDAVSettingsData[HISTORY] != "" ? WebDAVSettingsData[HISTORY] : "";
                    string s_UserData = WebDAVSettingsData[USERPATHSTOMAP] != "" ? WebDAVSettingsData[USERPATHSTOMAP] : "";
                    string s_MapUser = WebDAVSettingsData[MAPUSERDRIVESAUTOMATICALLY] != "" ? WebDAVSettingsData[MAPUSERDRIVESAUTOMATICALLY] : "False";
                    string s_ContinueMapDefaultDrives = WebDAVSettingsData[CONTINUEMAPDEFAULTDRIVES] != "" ? WebDAVSettingsData[CONTINUEMAPDEFAULTDRIVES] : "True";

                    // Replaces the whole file; the lines always come in this fixed order, with a
                    // blank line after the default-drive pair.
                    StreamWriter sw = new StreamWriter(path);
                    sw.WriteLine("{0} = {1}", DEFAULTPATHSTOMAP, s_DefaultData);
                    sw.WriteLine("{0} = {1}", MAPDEFAULTDRIVESAUTOMATICALLY, s_MapDefault);
                    sw.WriteLine("");
                    sw.WriteLine("{0} = {1}", HISTORY, s_Histroy);
                    sw.WriteLine("{0} = {1}", USERPATHSTOMAP, s_UserData);
                    sw.WriteLine("{0} = {1}", MAPUSERDRIVESAUTOMATICALLY, s_MapUser);
                    sw.WriteLine("{0} = {1}", CONTINUEMAPDEFAULTDRIVES, s_ContinueMapDefaultDrives);

                    sw.Close();
                }
                catch (Exception exp)
                {
                    // A failed write is logged and shown to the user, while the in-memory value
                    // stays set.
                    LogUtil.LogError(exp);
                    WriteLogTmp(exp.Message + " " + exp.StackTrace + " SaveConfig");
                    MessageBox.Show(exp.Message);
                }
                WriteLogTmp(path + " SaveConfig");
                // Comes after the catch, so a failed write does not leave the watcher off.
                fs.EnableRaisingEvents = true;
            }
        }
        private void WriteLogTmp(string err)
        {
        }
        private void ReadConfig()
        {
            lock (m_Locker)
            {
                // With no file the store is left unchanged (empty at startup), so every key reads
                // "".
                if (File.Exists(path))
                {
                    try
                    {
                        // FileShare.ReadWrite lets the read succeed while another process still
                        // has the file open for writing; this local stream named fs hides the
                        // watcher field inside the block.
                        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            // An empty file keeps the previous values instead of clearing them.
                            if (fs.Length == 0)
                            {
                                return;
                            }
                            string s_MapDefaultDrives = "";
                            // Defaults for when the file has no matching entries: the
                            // default-drive flag starts as "false" and the others as "".
                            string s_MapDefault = "false";
                            string s_Username = "";
                            string s_MapUserDrives = "";
                            string s_MapUser = "";
                            string s_Continue = "";

                            StreamReader sw = new StreamReader(fs);
                            string readStr = sw.ReadToEnd();
                            sw.Close();

                            WebDAVSettings wdSettings = new WebDAVSettings();
                            wdSettings.Parse(readStr);
                            // History entries feed the user keys; every other type feeds the
                            // default keys.
                            foreach (WebDAVSettings wd in wdSettings.DefaultPathsToMap)
                            {
                                switch (wd.UserType)
                                {
                                    case DriveMappingSettingUser.History:
                                        // Each name gets a trailing comma, so "a" and "b" become
                                        // "a,b,", whether they come from one entry or from two.
                                        for (int i = 0; i < wd.User.Count(); i++)
                                        {
                                            if (wd.User.Count() == 1)
                                            {
                                                s_Username += wd.User[i] + ",";
                                            }
                                            else
                                            {
                                                s_Username = s_Username + wd.User[i] + ",";
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(s_MapUserDrives)) s_MapUserDrives += "|";
                                        // Each drive becomes "RemotePath:Drive_Letter:DriveName",
                                        // joined by "|"; paths r1 and r2, letters X and Y, names
                                        // n1 and n2 give "r1:X:n1|r2:Y:n2".
                                        s_MapUserDrives += string.Format("{0}:{1}:{2}", wd.RemotePath, wd.Drive_Letter, wd.DriveName);
                                        // These two flags are set only when at least one History
                                        // entry exists; otherwise they stay "" and SaveConfig
                                        // writes them as "False" and "True".
                                        s_MapUser = "False";
                                        s_Continue = "True";
                                        break;
                                    case DriveMappingSettingUser.Admin:
                                    case DriveMappingSettingUser.User:
                                    default:
                                        if (!string.IsNullOrEmpty(s_MapDefaultDrives)) s_MapDefaultDrives += "|";
                                        s_MapDefaultDrives += string.Format("{0}:{1}:{2}", wd.RemotePath, wd.Drive_Letter, wd.DriveName);
                                        // The value is overwritten for each entry, so the last
                                        // non-History entry decides the flag.
                                        s_MapDefault = wd.MapDefaultDrivesAutomatically.ToString();
                                        break;
                                }
                            }
                            // The store is updated only after the whole parse, so an exception
                            // above leaves all previous values in place.
                            WebDAVSettingsData[DEFAULTPATHSTOMAP] = s_MapDefaultDrives;
                            WebDAVSettingsData[MAPDEFAULTDRIVESAUTOMATICALLY]  = s_MapDefault;
                            WebDAVSettingsData[HISTORY] = s_Username;
                            WebDAVSettingsData[USERPATHSTOMAP] = s_MapUserDrives;
                            WebDAVSettingsData[MAPUSERDRIVESAUTOMATICALLY] = s_MapUser;
                            WebDAVSettingsData[CONTINUEMAPDEFAULTDRIVES] = s_Continue;
                        }
                    }
                    catch (Exception exp)
                    {
                        // Read errors are only logged; unlike SaveConfig, no message is shown.
                        LogUtil.LogError(exp);
                        WriteLogTmp(exp.Message + " " + exp.StackTrace + " Reading");
                    }
                }
                WriteLogTmp(path + " Reading");
            }
        }
    }

    /// <summary>
    /// Dictionary wrapper whose indexer never throws on a missing key.
    /// </summary>
    class WebDAVSettingsDic
    {
        Dictionary<string, string> container = new Dictionary<string, string>();
        public string this[string key]
        {
            get
            {
                // A missing key is inserted with "" on its first read, so later reads and
                // SaveConfig see the same empty value.
                string value = "";
                if (container.ContainsKey(key))
                {
                    value = container[key];
                }
                else container.Add(key, value);
                return value;
            }
            set
            {
                // Adds or replaces, so setting a key twice keeps only the last value.
                if (container.ContainsKey(key)) container[key] = value;
                else container.Add(key, value);
            }
        }
    }
}
