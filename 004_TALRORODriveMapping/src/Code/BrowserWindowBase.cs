using System;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// A window around a web page: dn is its browser, RedirectTo opens a page in it, and
    /// SetEventHandler shows the loading overlay while a page loads.
    /// </summary>
    public class BrowserWindowBase : WindowBase
    {
        protected WebBrowser dn;

        protected void RedirectTo(string url)
        {
            dn.Navigate(new Uri(url));
        }

        protected void SetEventHandler()
        {
            dn.Navigating += (sender, e) => ShowLoading(GetResString("MsgLoading"), false, null);
            dn.LoadCompleted += (sender, e) => HideLoading();
            dn.Navigated += (sender, e) => HideLoading();
        }
    }
}
