/*
 * Finds the folder of localized text resources and wires it into WPFLocalizeExtension and
 * DictUtil. Init picks the culture and the dictionary name, SetDefaultDict fixes the resource file
 * paths, and GetResString reads values through keys built by GetResFullKey.
 * DownloadResellerResource fetches reseller files into a machine-wide cache. GetResBaseDir prefers
 * that cached folder for the current reseller site when it holds files, so downloaded resources
 * only take effect in paths resolved after the download.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Net;
using WPFLocalizeExtension.Engine;
using WPFLocalizeExtension.Extensions;
using WPFLocalizeExtension.Providers;

using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code
{
    public class ResManager
    {

        /// <summary>
        /// Returns a folder path with no trailing separator, to which callers append
        /// "\Resource.txt". With defaultResFile it is always the bundled "en-us" folder. Otherwise
        /// the reseller site's cached folder is used if it exists and holds files, or else the
        /// bundled folder named after the UI culture, e.g. "Resources\zh-CN".
        /// </summary>
        public static string GetResBaseDir(bool defaultResFile = false)
        {
            string resBaseDir = AppDomain.CurrentDomain.BaseDirectory;
            resBaseDir += @"Resources\";

            if (defaultResFile)
            {
                return resBaseDir + "en-us";
            }

            if (Singleton<WebDAVSystem>.Instance.resellerInfo != null &&
                !string.IsNullOrEmpty(Singleton<WebDAVSystem>.Instance.resellerInfo.SiteID))
            {
                var tmpResDir = dmpTmpPathBase + @"Resources\" + Singleton<WebDAVSystem>.Instance.resellerInfo.SiteID;
                if (Directory.Exists(tmpResDir) && Directory.GetFiles(tmpResDir).Length > 0)
                {
                    resBaseDir = tmpResDir;
                }
                else
                {
                    resBaseDir += CultureInfo.CurrentUICulture.Name;
                }
            }
            else
            {
                resBaseDir += CultureInfo.CurrentUICulture.Name;
            }
            return resBaseDir; 
        }

        /// <summary>
        /// Sets the custom provider and turns off caching on the given element, then points
        /// DictUtil at the current files and the en-us fallback files. The paths are computed once
        /// here, so a reseller download that finishes later is not used until this runs again.
        /// </summary>
        public static void SetDefaultDict(DependencyObject dObj)
        {
            LocalizeDictionary.SetDefaultProvider(dObj, new CustomResourceProvider());
            LocalizeDictionary.SetDisableCache(dObj, true);
            DictUtil.ConfigResourcefile = GetResBaseDir() + "\\Resource.txt";
            DictUtil.APIResourceFile = GetResBaseDir() + "\\APIContent.txt";
            DictUtil.DefaultConfigResourcefile = GetResBaseDir(true) + "\\Resource.txt";
            DictUtil.DefaultAPIResourceFile = GetResBaseDir(true) + "\\APIContent.txt";
        }


        /// <summary>
        /// Dictionary name that goes into every key from GetResFullKey; it stays "TextResx" until
        /// Init changes it.
        /// </summary>
        private static string resDictFile = "TextResx";

        /// <summary>
        /// Only zh-cn and es-es keep the UI culture and get their own dictionary; any other culture
        /// falls back to en-us with the default dictionary. The reseller check comes after the
        /// switch, so a reseller build always uses "TextResx_reseller" whatever the culture.
        /// </summary>
        public static void Init()
        {
            var defaultCult = new CultureInfo("en-us");
            switch (CultureInfo.CurrentUICulture.Name.ToLower())
            {
                case "zh-cn":
                    defaultCult = CultureInfo.CurrentUICulture;
                    resDictFile = "TextResx.zh-cn";
                    break;
                case "es-es":
                    defaultCult = CultureInfo.CurrentUICulture;
                    resDictFile = "TextResx.es-es";
                    break;
            }
            LocalizeDictionary.Instance.Culture = defaultCult;

            if (Config.IsResellerVersion)
            {
                resDictFile = "TextResx_reseller";
            }
        }

        /// <summary>
        /// An exception from the lookup is shown in a message box and an empty string is returned.
        /// Init must run first, or the default dictionary name is used.
        /// </summary>
        public static string GetResString(string key)
        {
            try
            {
                return LocExtension.GetLocalizedValue<string>(GetResFullKey(key));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Example: key "Title" with the default dictionary gives "LiveFileStream:TextResx:Title".
        /// </summary>
        public static string GetResFullKey(string key)
        {
            return "LiveFileStream:" + resDictFile + ":" + key;
        }


        /// <summary>
        /// Machine-wide cache root under common application data; GetResBaseDir looks for reseller
        /// folders here and DownloadResellerResource writes into it.
        /// </summary>
        static string dmpTmpPathBase = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\DriveHQ\WebDAVcache\";
        /// <summary>
        /// Runs only when the reseller's current version differs from the "ResellerVersion" stored
        /// in config. Each entry maps a relative local path (the key) to a remote address (the
        /// value).
        /// </summary>
        public static void DownloadResellerResource()
        {
            if (Singleton<WebDAVSystem>.Instance.resellerInfo != null
                && Singleton<WebDAVSystem>.Instance.resellerInfo.DictResources != null
                && Singleton<WebDAVSystem>.Instance.resellerInfo.CurrentVersion !=
                    TALRORO.Common.Util.Singleton<WebDAVConfigHelper>.Instance.GetValue("ResellerVersion"))
            {
                bool failed = false;
                foreach (var kv in Singleton<WebDAVSystem>.Instance.resellerInfo.DictResources)
                {
                    var remoteFile = kv.Value;
                    var localFile = kv.Key + ".tmp";
                    // The leading backslash is removed because Path.Combine returns the second
                    // path alone when it is rooted, which would skip the cache folder.
                    if (localFile.StartsWith("\\"))
                        localFile = localFile.Substring(1);
                    localFile = Path.Combine(dmpTmpPathBase, localFile);
                    try
                    {
                        var localDir = FileSystemUtil.GetParnetFolderPath(localFile);
                        if (!Directory.Exists(localDir))
                        {
                            FileSystemUtil.CreateDirectoryRecursively(localDir);
                        }
                        // Downloads to a ".tmp" file first, so an interrupted download leaves the
                        // existing resource file untouched.
                        using (WebClient client = new WebClient())
                            client.DownloadFile(remoteFile, localFile);

                        FileInfo localFi = new FileInfo(localFile);
                        // An empty download is deleted and skipped; it does not mark the run as
                        // failed, so the version can still be recorded.
                        if (localFi.Exists && localFi.Length <= 0)
                        {
                            File.Delete(localFile);
                            LogUtil.LogError("Remote size is 0, deleted; " + remoteFile);
                            continue;
                        }

                        // Drops the four-character ".tmp" suffix, then deletes any existing target
                        // first, since File.Move throws when the destination exists.
                        string toFileName = localFile.Substring(0, localFile.Length - 4);
                        if (File.Exists(toFileName))
                            File.Delete(toFileName);
                        File.Move(localFile, toFileName);
                        LogUtil.LogInfo("Downloaded reseller custom resources " + remoteFile);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex);
                        LogUtil.LogError("Remote File=" + remoteFile + "; local file=" + localFile);
                        failed = true;
                    }
                }

                // A failed download leaves the version unrecorded, so the next start tries again.
                if (!failed)
                    TALRORO.Common.Util.Singleton<WebDAVConfigHelper>.Instance.SetValue("ResellerVersion",
                        Singleton<WebDAVSystem>.Instance.resellerInfo.CurrentVersion);
                // Logged whether or not every file succeeded.
                LogUtil.LogInfo("Reseller resource version "
                    + Singleton<WebDAVSystem>.Instance.resellerInfo.CurrentVersion);
            }

        }
    }
}
