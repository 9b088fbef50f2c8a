using System;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// Build and host settings of the app. The APIHost key of FileStream.ini, when set, is the
    /// base URL of the cloud service in place of the host named here.
    /// </summary>
    public class Config
    {
        public const bool IsResellerVersion = false;

        public static string BasicHost = "www.cloudservice.example";
        public static string BasicHostVosibiz = "www.cloudservice-business.example";

        /// <summary>
        /// A host the user pointed at a plain-http address; GetResellerInfo keeps the scheme, so
        /// the production host stays https.
        /// </summary>
        public static bool IsTestHost
        {
            get { return (WebDAVConfigHelper.Singleleton.GetValue("APIHost") ?? "").StartsWith("http://", StringComparison.OrdinalIgnoreCase); }
        }

        public static string SecureUrlBase
        {
            get
            {
                string apiHost = WebDAVConfigHelper.Singleleton.GetValue("APIHost");
                return string.IsNullOrEmpty(apiHost) ? "https://" + BasicHost : apiHost.TrimEnd('/');
            }
        }

        /// <summary>
        /// The folder the app shares with the service: FileStream.ini, logs and caches.
        /// </summary>
        public static string ProgramDataDir()
        {
            return FileCaceUtil.GetBaseDirectory();
        }
    }
}
