using System;
using System.Windows;
using TALRORO.DriveMapping.Code;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.DriveMapping
{
    /// <summary>
    /// Shows the cloud service's device page, where the user verifies this device. When it
    /// closes, ResultCallback gets whether the device is now verified (APIVerifyDevice).
    /// </summary>
    public partial class WebBrowserPage : BrowserWindowBase
    {
        public Action<FuncResult<bool>> ResultCallback { get; set; }

        public WebBrowserPage()
        {
            InitializeComponent();
            this.dn = browser;
            this.SetEventHandler();
        }

        public void SetLoadingURL(string url)
        {
            // The page opens once the window has loaded: its loading overlay needs a shown owner.
            this.Loaded += (sender, e) => this.RedirectTo(url);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            FuncResult<bool> result = APIUtil.Instance.APIVerifyDevice() ?? new FuncResult<bool>();
            if (ResultCallback != null)
                ResultCallback(result);
        }

        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
