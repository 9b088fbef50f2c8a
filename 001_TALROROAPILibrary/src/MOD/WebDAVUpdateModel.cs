/*
 * A bindable pair of a version string and a download URL. Each setter goes through the inherited
 * SetProperty rather than assigning its field directly.
 */
using System;
using System.Windows;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.MOD
{
    public class WebDAVUpdateModel : BindableBase
    {
        private string version;
        public string Version
        {
            get
            {
                return version;
            }
            set
            {
                SetProperty(ref version, value);
            }
        }

        private string downloadUrl;
        public string DownloadUrl
        {
            get
            {
                return downloadUrl;
            }
            set
            {
                SetProperty(ref downloadUrl, value);
            }
        }
    }
}
