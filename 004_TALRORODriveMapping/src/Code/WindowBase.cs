/*
 * Base window for the application's windows. It applies the BaseWindowStyle resource, titles
 * itself with the SysTitle resource plus the entry assembly's version, and once loaded wires up
 * the title-bar buttons from BaseWindowControlTemplate. Derived windows set the protected _enable
 * flags before Loaded to hide buttons, turn off dragging or require exit confirmation. It keeps at
 * most one MaskingBox loading overlay, recentered after each drag, and hooks the window procedure
 * so that message 74 restores and shows the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

using TALRORO.DriveMapping.Control;
using TALRORO.DriveMapping.Code;
using TALRORO.Common.Util;
using System.Reflection;
using System.Windows.Threading;

namespace TALRORO.DriveMapping.Code
{
    public class WindowBase : Window
    {
        #region 属性

        /// <summary>
        /// When set, a confirmed close runs this handler instead of Close. The handler must then
        /// close the window or exit itself if that is wanted.
        /// </summary>
        protected EventHandler DoSomethingBeforeExit;

        protected bool _enableAbout = false;
        protected bool _enableClose = true;
        protected bool _enableMin = true;
        protected bool _enableDragMove = true;
        protected bool _enableNeedConfirmClose = false;
        protected bool _closeWindow = false;
        /// <summary>
        /// Remembered overlay visibility, so a box that ShowLoading creates after
        /// ChangeLoadingVisible(false) starts collapsed.
        /// </summary>
        private bool isVisible = true;
        private System.Threading.CancellationToken cancelToken;


        #endregion 属性

        #region 构造函数

        public WindowBase()
        {
            InitializeTheme();
            InitializeStyle();

            // Template parts exist only once the style's template is applied, so the button wiring
            // waits for Loaded. _enable flags changed after that point have no effect on the
            // buttons.
            this.Loaded += (d, e) =>
            {
                InitializeEvent();
            };
        }
        #endregion 构造函数

        #region Override

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetEntryAssembly();
            string version = asm.GetName().Version.ToString(4);
            Title = GetResString("SysTitle") + " V" + version;
        }

        protected void ShowLoading(String msg, bool isNeedActivate = true, System.Threading.CancellationTokenSource cts = null)
        {
            // While the window is minimized the request is dropped, not queued, and no box
            // appears.
            if (WindowState == WindowState.Minimized)
                return;
            if (isNeedActivate && WindowState != WindowState.Minimized)
                Activate();
            // Closing any previous box first keeps at most one overlay open for this window.
            HideLoading();
            msgBox = new MaskingBox();
            msgBox.Message = msg;
            msgBox.Owner = this;
            msgBox.TokenOfCancellation = cts;
            msgBox.ShowWindow();
            msgBox.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Updates the open box in place. If no box is open, it opens one through ShowLoading, so a
        /// minimized window still gets no box.
        /// </summary>
        protected void ChangeLoadingText(String msg, bool isNeedActivate = false, System.Threading.CancellationTokenSource cts = null)
        {

            if (msgBox != null)
            {
                if (isNeedActivate && WindowState != WindowState.Minimized)
                    Activate();
                msgBox.Message = msg;
                msgBox.TokenOfCancellation = cts;
            }
            else
                ShowLoading(msg, isNeedActivate, cts);
        }

        protected void ChangeLoadingVisible(bool isvisible)
        {
            if (msgBox != null)
            {
                if (isvisible)
                    WindowState = System.Windows.WindowState.Normal;
                try
                {
                    msgBox.Visibility = isvisible ? Visibility.Visible : Visibility.Collapsed;
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex.Message + " --- " + ex.StackTrace);
                }
            }
            isVisible = isvisible;
        }


        private void SetPostion()
        {
            if (msgBox != null)
            {
                // Centers the box over the window. For example, a window at Left 100 with Width
                // 800 and a box of Width 300 gives a box Left of 100 + 400 − 150 = 350.
                msgBox.Left = Left + (this.Width / 2 - msgBox.Width / 2);
                msgBox.Top = Top + (this.Height / 2 - msgBox.Height / 2);
            }

        }

        protected void HideLoading()
        {
            if (msgBox != null)
            {
                msgBox.HideWindow();
                // Clearing the field is how ShowLoading, ChangeLoadingText and the drag handler
                // tell that no box is open.
                msgBox = null;
            }
        }

        private TALRORO.DriveMapping.Control.MaskingBox msgBox = null;

        protected virtual void ShowAbout()
        {
            About.Show(this);
        }

        protected virtual void MinWin()
        {
            this.WindowState = WindowState.Minimized;
        }

        #endregion Override

        #region Button

        public System.Windows.Controls.Button YesButton { get; set; }

        public System.Windows.Controls.Button NoButton { get; set; }

        #endregion //Button
        #region 事件

        private void InitializeEvent()
        {
           ControlTemplate controlTemplate = (ControlTemplate)System.Windows.Application.Current.Resources["BaseWindowControlTemplate"];
            // FindName looks up the named parts in this window's applied template. The casts
            // require the template to define every one of these names with these types.
            TextBlock tbTitle = (TextBlock)controlTemplate.FindName("tbTitle", this);
            tbTitle.Text = this.Title;

            Border borderTitle = (Border)controlTemplate.FindName("borderTitle", this);
            Button btnAbout = (Button)controlTemplate.FindName("btnAbout", this);
            Button btnClose = (Button)controlTemplate.FindName("btnClose", this);
            Button btnMin = (Button)controlTemplate.FindName("btnMin", this);
            YesButton = (Button)controlTemplate.FindName("btnYes", this);
            NoButton = (Button)controlTemplate.FindName("btnNo", this);

            if (!_enableClose)
            {
                btnClose.Visibility = Visibility.Collapsed;
            }

            if (!_enableMin)
            {
                btnMin.Visibility = Visibility.Collapsed;
            }

            // The About button is hidden regardless of _enableAbout, though its click handler is
            // still attached.
            btnAbout.Visibility = Visibility.Collapsed;


            btnAbout.Click += (d, e) =>
            {
                ShowAbout();
            };

            btnMin.Click += (d, e) =>
            {
                MinWin();
            };

            btnClose.Click += (d, e) =>
            {
                // With confirmation on, a No answer or a dismissed dialog (res false or null)
                // leaves the window open.
                if (this._enableNeedConfirmClose)
                {
                    bool? res = CustomMsgBox.ShowYesOrNo(GetResString("MsgDoYouWantToExit"), this, "", "");
                    if (res == true)
                    {
                        if (this.DoSomethingBeforeExit != null)
                        {
                            this.DoSomethingBeforeExit(null, null);
                        }
                        else
                        {
                            this.Close();
                        }
                    }
                }
                else
                {
                    this.Close();
                }
            };

            if (_enableDragMove)
            {
                borderTitle.MouseMove += new MouseEventHandler((object sender, MouseEventArgs e) =>
                {
                    // DragMove returns only when the mouse button is released. The overlay is a
                    // separate window, so it is recentered after the drag ends.
                    if (e.LeftButton == MouseButtonState.Pressed)
                    {
                        DragMove();
                        if (msgBox != null)
                        {
                            SetPostion();
                        }
                    }
                });
            }
        }



        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook needs the native window handle, which exists only from OnSourceInitialized
            // onward.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(WndProc);
            }
        }

        private IntPtr WndProc(System.IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // On message 74 the window is activated, shown, restored and put back on the
                // taskbar. handled stays false, so WPF still processes the message as well.
                case 74:
                    {
                        Activate();
                        Show();
                        WindowState = System.Windows.WindowState.Normal;
                        ShowInTaskbar = true;

                        break;
                    }
                default:
                    {
                        break;
                    }
            }
            return hwnd;
        }
        #endregion 事件

        #region override

        public System.Windows.Controls.Canvas GridContent { get; set; }

        #endregion override

        #region MethordHelper

        private void InitializeStyle()
        {
            this.Style = (Style)System.Windows.Application.Current.Resources["BaseWindowStyle"];
        }

        private void InitializeTheme()
        {
        }

        private bool _allowSizeToContent = false;
        public bool AllowSizeToContent
        {
            get
            {
                return _allowSizeToContent;
            }
            set
            {
                // True makes WPF size the window to fit its content in both width and height;
                // false sets SizeToContent back to Manual.
                this.SizeToContent = value ? System.Windows.SizeToContent.WidthAndHeight : System.Windows.SizeToContent.Manual;
                _allowSizeToContent = value;
            }
        }

        /// <summary>
        /// Static, so resource text can be fetched without a window instance; every lookup goes
        /// through ResManager.
        /// </summary>
        public static String GetResString(String key)
        {
            return ResManager.GetResString(key);
        }



        #endregion MethordHelper
    }
}
