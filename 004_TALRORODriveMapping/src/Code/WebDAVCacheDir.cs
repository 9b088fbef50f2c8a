using TALRORO.Common.Util;

namespace TALRORO.API
{
    public class WebDAVCacheDir
    {
        /// <summary>
        /// The root of the app's caches and data: the folder shared with the service.
        /// </summary>
        public static string GetCacheRootPath()
        {
            return FileCaceUtil.GetBaseDirectory();
        }
    }
}
