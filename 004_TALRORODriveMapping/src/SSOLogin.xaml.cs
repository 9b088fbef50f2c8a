/*
 * Signs the user in through a web page shown in an embedded browser and turns the page's script
 * callback into an application session. When the window loads, it sizes the browser, installs an
 * ObjectForScriptingHelper so page script can call notify, and navigates to the sign-in page.
 * Refresh repeats that navigation. A successful notify stores the session, opens TaskManager and
 * closes this window with a true dialog result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Automation;
using TALRORO.DriveMapping.Code;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using TALRORO.Common;
using TALRORO.Common.Util;
using System.Runtime;

namespace TALRORO.DriveMapping
{
    public partial class SSOLogon : BrowserWindowBase
    {
        public SSOLogon()
        {
            InitializeComponent();           
            // From here on dn and browserSSO are the same control, so the Navigated handler
            // attached through dn fires for this window's browser.
            this.dn = browserSSO;
            this.dn.Navigated += new NavigatedEventHandler(this.Wbr_Navigated); 
           
        }

        private void Wbr_Navigated(object sender, NavigationEventArgs e)
        {
            
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
        } 


        private void GotoLogonPage() { 
             // Appending the current tick count means no two loads request an identical URL,
             // including loads triggered by Refresh.
             this.RedirectTo(APIUtil.api_host + "/secure/software-signin.aspx?t=" + DateTime.Now.Ticks.ToString());            
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            
        }       
      

        private void BrowserWindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            this.browserSSO.Margin = new Thickness(0, 0, 0, 0);
            this.browserSSO.Width = this.Width - 5;
            // For a 800x600 window with a 40-high bottom area, the browser becomes 795 wide and
            // 600 - 40 - 32 = 528 high.
            this.browserSSO.Height = this.Height - this.bottomArea.Height - 32;
           
            ObjectForScriptingHelper scripting = new ObjectForScriptingHelper(this);//创建自定义操作JavaScript类的实例
            // The scripting object is installed before GotoLogonPage runs, so it is already in
            // place when the page first loads.
            this.browserSSO.ObjectForScripting = scripting;//将自己定义的包含JavaScript的类传递给WebBrowser的ObjectFor‐Scripting属性，这样脚本就可以调用主机程序包的类 

            this.SetEventHandler(); 

            this.GotoLogonPage();  

           

        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            this.GotoLogonPage();  
        }

        protected void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }

    #region 功能类
    /// <summary>
    /// 供WebBrowser控件中的网页脚本回调的宿主对象，登录页通过notify方法把登录结果传回程序。
    /// </summary>
    [ComVisible(true)]//声明程序集（assembly）中的单个托管类型对 COM 可见。在托管需使用COM组件与之交互的动态链接，该应用程序集最好把引出的类公开为com可见。
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    //将托管类型中类、方法或工厂的代码访问安全性 (CAS) 权限设置为 FullTrust。用这个属性确保主机应用程序允许脚本调用托管程序集方法。
    public class ObjectForScriptingHelper
    {
        private Window win; 
        public ObjectForScriptingHelper(Window w)
        {
            this.win = w; 
        }

        /// <summary>
        /// 接收来自支持scripting对象的客户端回调notify方法的事件通知
        /// </summary>
        public void notify(string jsscript)
        {
            // Only a string with exactly three '|'-separated parts is handled, and the first part
            // is not read. For example, "x|alice|s1" sets the session ID to "s1"; any other part
            // count leaves all state untouched and keeps the window open.
            string[] jsRetValue = StringUtil.StrToStrArray(jsscript, '|');
            if (jsRetValue.Length == 3)
            {
                string userName = jsRetValue[1];
                string sessionId = jsRetValue[2];
                WebDAVSystem.Instance.SessionID = sessionId;
                WellaNoSystem.Instance.SessionID = sessionId;
                // A fresh Customer is in place before ApiGetMyProfile is called, and the Username
                // and Password saved below are read from it after that call.
                WebDAVSystem.Instance.CurrentCustomer = new Customer();
                APIUtil.Instance.SetSesID(sessionId);
                APIUtil.Instance.ApiGetMyProfile();

                WebDAVConfigHelper.Singleleton.SetValue("SessionID", WebDAVSystem.Instance.SessionID);
                WebDAVConfigHelper.Singleleton.SetValue("Username", WebDAVSystem.Instance.CurrentCustomer.Username);
                WebDAVConfigHelper.Singleleton.SetValue("Password", StringUtil.EncryptCustomString(WebDAVSystem.Instance.CurrentCustomer.Password));
                WebDAVConfigHelper.Singleleton.SetValue("IsAutoLogon", "false");

                TaskManager tm = new TaskManager();
                // The next window opens at this window's position and starts minimized if this one
                // is minimized.
                tm.Top = win.Top; 
                tm.Left = win.Left;
                if (win.WindowState == System.Windows.WindowState.Minimized)
                {
                    tm.WindowState = System.Windows.WindowState.Minimized;
                }

                tm.Show();
                // Setting DialogResult requires this window to have been opened with ShowDialog;
                // the caller then receives true.
                win.DialogResult = true;
                win.Close();
            }
        }      
    }
    #endregion
}
