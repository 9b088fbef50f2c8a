/*
 * Drives a modal options dialog whose tabs are pairs of content grid and button panel, shown one
 * pair at a time by index. The constructor builds those parallel lists, binds view models, selects
 * the starting tab, fills the cache and log folder display and starts four background log reads.
 * Handlers cover profile refresh, a two-step password change, session-based web links, cache
 * clearing, log viewing and mailing, update checks and subst drive conversion. The log loaders
 * fill serviceLog, serviceErr, uiLog and uiErr for the mail handler, and the update check fills
 * download for the second click on the same button.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using System.Diagnostics;
using System.Reflection;
using TALRORO.Common;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.Control;
using TALRORO.DriveMapping.ViewModel;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.API;
using TALRORO.APILibrary.MOD;
using Microsoft.Win32;
using System.Windows.Forms;
using TALRORO.Common.Util;
using System.Threading;

namespace TALRORO.DriveMapping
{
    using TALRORO.DriveMapping.Code;

    public partial class WinSettings : WindowBase
    {
        /// <summary>
        /// Parallel with _listSPanel: index i in both lists is tab i, and
        /// ControlTabHeaderButton_SelectedEvent uses the header's numeric Tag as that index, so the
        /// three orders must stay in step.
        /// </summary>
        private List<Grid> _listGrid;
        private List<StackPanel> _listSPanel;
        private static string _version;
        private static string _build;
        /// <summary>
        /// Re-entry guard for loadLog. The loaders only queue background work, so the flag is
        /// cleared as soon as all four are queued, not when their reads finish.
        /// </summary>
        private bool isloadLoging = false;
        /// <summary>
        /// Reads the assembly version once per process. _build reads like "Version 2.1 " plus the
        /// VersionBuild resource text plus the build number. Any exception is swallowed, which
        /// leaves both fields null.
        /// </summary>
        static WinSettings()
        {
            try {
                Version ver = Assembly.GetExecutingAssembly().GetName().Version; 
                _version = ResManager.GetResString("Version");
                _build = "Version " + ver.Major.ToString() + "." + ver.Minor.ToString() + " " + ResManager.GetResString("VersionBuild") + " " + ver.Build.ToString();
            }
            catch (System.Exception ex)
            { }
        }

        /// <summary>
        /// Running assembly version, used for the title line and as the baseline in
        /// btnUpdate_Click's version comparison.
        /// </summary>
        Version ver = Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Index of the tab now shown. It starts at -1 so the first selection never matches and
        /// always runs.
        /// </summary>
        int record = -1;
        /// <summary>
        /// Size threshold for the log text boxes: text of at least twice this length is cut to its
        /// last 131072 characters before display.
        /// </summary>
        int sizeFlag = 131072;
        /// <summary>
        /// Size threshold for mailed logs: text of at least twice this length is cut to its last
        /// 524288 characters.
        /// </summary>
        int sendSizeLimit = 524288;
        /// <summary>
        /// The four log buffers are filled by the load callbacks and joined by btnSendEmail_Click.
        /// They stay empty until those callbacks have run.
        /// </summary>
        string serviceLog = "";
        string serviceErr = "";
        string uiLog = "";
        string uiErr = "";
        /// <summary>
        /// URL of a newer build. btnUpdate_Click sets it when it finds a newer version and opens it
        /// when the button is clicked again in the UPDATE state.
        /// </summary>
        string download = "";

        /// <summary>
        /// tag is the child index in spHeader of the header to select first. Any exception during
        /// setup is logged, and the window still opens.
        /// </summary>
        public WinSettings(int tag)
        {
            this.InitializeComponent();
            _enableMin = false;
            try
            {
                this.Tag = (int)CustomMsgBox.TagValue.Setting;
                this.Title = "Options";
                tbUpdateTips.Text = String.Format("{0} {1}.{2}.{3}", GetResString("SysTitle"), ver.Major, ver.Minor, ver.Build);
                // Both lists must be built before SetTabHeader, because the tab handler indexes
                // into them by tab number.
                _listGrid = new List<Grid>() { this.gridMyProfile, this.gridAccountBlance, this.gridChangePassword, this.gridSubscription, this.gridSystemOptions, this.gridGroupAccount,gridEventLog, gridUpdate, gridAdvanceMapping };
                _listSPanel = new List<StackPanel>() { this.gridMyAccountBtn, this.gridAccountBlanceBtn, this.gridChangePasswordBtn, this.gridSubscriptionBtn, this.gridSystemOptionsBtn, this.gridGroupAccountBtn,gridEventLogBtn, gridUpdateBtn, gridAdvanceMappingBtn };

                StaticView.InitialAll(gridMyAccount_Loaded, gridSettings_Loaded);

                // tag is used directly as an index into spHeader.Children. An out-of-range value,
                // or a child that is not a ControlTabHeaderButton, throws, and the catch below
                // logs it.
                SetTabHeader(tag);
                // Must run before anything that reads hlCacheDir.NavigateUri, such as the size
                // scan and btnClearCache_Click.
                InitCacheInfo();

                loadLog();
            }
            catch (System.Exception ex)
            {
                TALRORO.Common.Util.LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Builds the cache path from the engine's root, derives the Log and UILog siblings, wires
        /// the hyperlinks, starts a size scan and shows the configured maximum cache size in
        /// megabytes.
        /// </summary>
        private void InitCacheInfo()
        {
            long customerID = Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID;
            // The engine's cache, the folder that ProxyServer's CLEARDB empties.
            string cacheDir = TALRORO.API.WebDAVCacheDir.GetCacheRootPath() + "\\Cache";
            if (StaticView.vmSettings.EnableSyncCacheEngine)
            {
                // With the sync engine on, the customer segment is moved under LocalCache. For
                // customer 123, "...\123\Cache" becomes "...\LocalCache\123\Cache". Replace
                // changes every "\123" in the path, not only the first.
                cacheDir = cacheDir.Replace("\\" + customerID.ToString(), "\\LocalCache\\" + customerID.ToString());
            }

            tbCacheDir.Text = cacheDir;
            tbCacheDir.ToolTip = cacheDir;
            // new Uri needs an absolute path here, so a relative cache root throws out of this
            // method.
            hlCacheDir.NavigateUri = new Uri(cacheDir);

            // The log folders are siblings of the cache folder. For "C:\R\123\Cache", everything
            // up to the last backslash is kept, which gives "C:\R\123\Log" and, below,
            // "C:\R\123\UILog".
            tbLogDir.Text = cacheDir.Substring(0, cacheDir.LastIndexOf("\\")) + "\\Log";
            tbLogDir.ToolTip = tbLogDir.Text;
            hlLogDir.NavigateUri = new Uri(tbLogDir.Text);

            tbUILogDir.Text = cacheDir.Substring(0, cacheDir.LastIndexOf("\\")) + "\\UILog";
            tbUILogDir.ToolTip = tbUILogDir.Text;
            hlUILogDir.NavigateUri = new Uri(tbUILogDir.Text);

            calculateCacheFolderSize();

            // MaximumCacheSize is stored in bytes. A missing or zero value falls back to 5 GiB,
            // which is 5368709120 bytes.
            long value = TALRORO.Common.Util.StringUtil.StrToLong(WebDAVConfigHelper.Singleleton.GetValue("MaximumCacheSize"), 0);
            if (value == 0)
                value = 5L * 1024L * 1024L * 1024L;
            // Shown in whole megabytes by integer division. The fallback 5368709120 displays as
            // 5120.
            tbMaxCacheSize.Text = (value / 1024 / 1024).ToString() ?? "";
        }

        /// <summary>
        /// Opens the dialog modally over parentWindow and returns ShowDialog's result.
        /// btnClose_Click needs the Owner set here.
        /// </summary>
        public static bool? Show(int tag, System.Windows.Window parentWindow)
        {
            WinSettings win = new WinSettings(tag);
            win.Owner = parentWindow;
            win.Activate();
            return win.ShowDialog();
        }

        private void SetTabHeader(int tabIndex)
        {
            (spHeader.Children[tabIndex] as Control.ControlTabHeaderButton).IsSelected = true;
        }

        /// <summary>
        /// Parses the header's Tag as a tab index and ignores it if that tab is already shown.
        /// Otherwise it records the index, restyles the chosen tab, shows its grid and panel, and
        /// collapses every other pair. Exceptions are swallowed, so a bad Tag leaves the tabs as
        /// they were.
        /// </summary>
        private void ControlTabHeaderButton_SelectedEvent(object sender, EventArgs e)
        {
            try
            {
                int current = StringUtil.StrToInt((sender as Control.ControlTabHeaderButton).Tag);
                if (record == current)
                    return;
                record = current;
                for (int i = 0; i < _listGrid.Count; i++)
                {
                    if (i == current)
                    {
                        GetSuitableStyleForGrid(i);
                        _listGrid[i].Visibility = Visibility.Visible;
                        _listSPanel[i].Visibility = Visibility.Visible;
                    }
                    else
                    {
                        _listGrid[i].Visibility = Visibility.Collapsed;
                        _listSPanel[i].Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (System.Exception ex)
            { }
        }

        /// <summary>
        /// Adjusts a tab to the current customer before it is shown. Tabs 0 and 1 refresh the
        /// profile, tab 3 sets the subscription wording, and tab 5 decides the group buttons. Other
        /// indexes only read the customer fields.
        /// </summary>
        private void GetSuitableStyleForGrid(int i)
        {
            // The arguments are unused by btnRefresh_Click, so passing nulls is enough.
            if (i == 0 || i == 1) btnRefresh_Click(null, null);

            string type = Singleton<WebDAVSystem>.Instance.CurrentCustomer.UserTypeFullDescription;
            string groupName = Singleton<WebDAVSystem>.Instance.CurrentCustomer.GroupNameBelongsTo;
            string username = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username;

            if (i == 3)
            {
                // The user type is matched by exact string. Any other text, including null, counts
                // as a free user and gets the subscribe wording.
                if (type == "Paid User" || type == "Paid Group Administrator" || type == "Paid Sub Group Administrator")
                {
                    btnSubscribe.Content = TALRORO.DriveMapping.Code.ResManager.GetResString("btnUpgrade");
                    if (type == "Paid User")
                    {
                        tbSubscriptionDes.Text = TALRORO.DriveMapping.Code.ResManager.GetResString("DescriptionSubscriptionForGeneralPaidUser");
                    }
                    if (type == "Paid Group Administrator")
                    {
                        tbSubscriptionDes.Text = TALRORO.DriveMapping.Code.ResManager.GetResString("DescriptionSubscriptionForGroupPaidUser");
                    }
                    if (type == "Paid Sub Group Administrator")
                    {
                        tbSubscriptionDes.Text = TALRORO.DriveMapping.Code.ResManager.GetResString("DescriptionSubscriptionForSubGroupPaidUser");
                    }
                }
                else
                {
                    tbSubscriptionDes.Text = TALRORO.DriveMapping.Code.ResManager.GetResString("DescriptionSubscriptionForFreeServiceUser");
                    btnSubscribe.Content = TALRORO.DriveMapping.Code.ResManager.GetResString("btnSubscribe");
                }
            }

            // Tab 5 decision, checked in order. Both paid administrator types see the admin tool,
            // which is enabled only for the top-level one. A Paid User with no group sees the free
            // upgrade button, and a Paid User in a group sees the admin tool. Every other type
            // sees the upgrade button only when groupName equals username, and sees neither button
            // otherwise.
            if (i == 5)
            {
                if (type == "Paid Group Administrator" || type == "Paid Sub Group Administrator")
                {
                    btnFreeUpgradeToGroupAccount.Visibility = Visibility.Collapsed;
                    btnLaunchGroupAdminTool.Visibility = Visibility.Visible;

                    if (type == "Paid Group Administrator")
                    {
                        btnLaunchGroupAdminTool.IsEnabled = true;
                    }
                    if (type == "Paid Sub Group Administrator")
                    {
                        btnLaunchGroupAdminTool.IsEnabled = false;
                    }
                }
                else if (string.IsNullOrEmpty(groupName) && type == "Paid User")
                {
                    btnFreeUpgradeToGroupAccount.Visibility = Visibility.Visible;
                    btnLaunchGroupAdminTool.Visibility = Visibility.Collapsed;
                }
                else if (!string.IsNullOrEmpty(groupName) && type == "Paid User")
                {
                    btnFreeUpgradeToGroupAccount.Visibility = Visibility.Collapsed;
                    btnLaunchGroupAdminTool.Visibility = Visibility.Visible;

                }
                else if (groupName != username)
                {
                    btnFreeUpgradeToGroupAccount.Visibility = Visibility.Collapsed;
                    btnLaunchGroupAdminTool.Visibility = Visibility.Collapsed;
                }
                else
                {
                    btnFreeUpgradeToGroupAccount.Visibility = Visibility.Visible;
                    btnLaunchGroupAdminTool.Visibility = Visibility.Collapsed;
                }                
            }
        }

        /// <summary>
        /// Deferred through the dispatcher, so the bindings are set after the current UI work
        /// finishes. A failure is shown to the user rather than logged.
        /// </summary>
        private void gridMyAccount_Loaded(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new DelegateDispatcher(() =>
            {
                try
                {
                    gridMyProfile.DataContext = Singleton<WebDAVSystem>.Instance.CurrentCustomer;
                    gridAccountBlance.DataContext = StaticView.vmBasicInfo.Balance;
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }));
        }

        /// <summary>
        /// All three settings grids bind to the same shared vmSettings instance, so a change made
        /// in one grid is seen in the others.
        /// </summary>
        private void gridSettings_Loaded(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new DelegateDispatcher(() =>
            {
                try
                {
                    gridSystemOptions.DataContext = StaticView.vmSettings;
                    gridEventLog.DataContext = StaticView.vmSettings;
                    gridAdvanceMapping.DataContext = StaticView.vmSettings;
                }
                catch (System.Exception ex)
                { }
            }));
        }

        /// <summary>
        /// Saves options in three steps. It writes or removes the per-user Run entry that launches
        /// MapDrive.exe with the "autorun" argument, stores the cache limit, and then, in finally,
        /// always saves the view-model settings and reports the result, even if the first steps
        /// failed.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string filePath = System.AppDomain.CurrentDomain.BaseDirectory + "MapDrive.exe";
            RegistryKey key = Registry.CurrentUser;
            // CreateSubKey opens the Run key, creating it if missing, with write access. Both keys
            // are closed in finally.
            RegistryKey software = key.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");

            try
            {
                try
                {
                    if (cbxEnableAutoRun.IsChecked.Value)
                    {
                        software.SetValue("DriveMappingTool", "\"" + filePath + "\" autorun");
                    }
                    else
                    {
                        // DeleteValue throws when no entry exists. The empty catch makes
                        // unchecking harmless in that case.
                        software.DeleteValue("DriveMappingTool");
                    }
                }
                catch { }

                try
                {
                    // The entered limit is in megabytes. For example, 2048 is stored as 2147483648
                    // bytes, and zero or negative input is stored as 5 GiB.
                    long maxCacheSize = StringUtil.StrToLong(tbMaxCacheSize.Text);
                    if (maxCacheSize > 0)
                        maxCacheSize = maxCacheSize * 1024L * 1024L;
                    else
                        maxCacheSize = 5L * 1024L * 1024L * 1024L;
                    WebDAVConfigHelper.Singleleton.SetValue("MaximumCacheSize", maxCacheSize.ToString());

                    // Re-running InitCacheInfo refreshes the displayed limit and restarts the size
                    // scan.
                    this.InitCacheInfo();
                }
                catch { }
            }
            catch (System.Exception ex)
            { }
            finally
            {
                software.Close();
                key.Close();
                // Int64.Parse has no fallback here. It relies on txtSynchronizeTime_TextChanged
                // keeping the text a whole number from 1 to 10000.
                StaticView.vmSettings.SaveData(cbxEnableAutoRun.IsChecked.Value,
                                    cbxEnableSubst.IsChecked.Value,  
                                    tsbEnableAutoLock.IsTurnOn,
                                    cbxEnableShellExtension.IsChecked.Value,
                                    cbxEnableSynchronize.IsChecked.Value,
                                    Int64.Parse(txtSynchronizeTime.Text),                                    
                                    cbxSyncCacheEngine.IsChecked.Value
                                    );
                // The confirmation wording depends on the IsInstallShellExtensionSuccess flag in
                // the config.
                if (StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsInstallShellExtensionSuccess")))
                    CustomMsgBox.Show(GetResString("SaveSettingsSuccess"), this);
                else
                    CustomMsgBox.Show(GetResString("SaveSettingsNeedPermission"), this);
            }
        }

        /// <summary>
        /// Blanks both account grids, then fetches the profile and the balance in the background.
        /// The loading overlay is shown only when the window is visible, because this also runs
        /// during construction when the tab is first selected.
        /// </summary>
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (this.IsVisible)
                this.ShowLoading(GetResString("btnRefresh") + "...", true);
            gridMyProfile.DataContext = null;
            gridAccountBlance.DataContext = null;

            AsyncUI.AsyncRun<bool>(() =>
            {
                Singleton<APIUtil>.Instance.ApiGetMyProfile();
                StaticView.vmBasicInfo.LoadData();
                return true;
            }, (bool res) =>
            {
                HideLoading();
            });
        }

        private void btnDeposit_Click(object sender, RoutedEventArgs e)
        {
            CustomMsgBox.Show(GetResString("msgWinsettingstr"), this);

            // Opens the site's auto-logon page in the default browser. The page is given the
            // current session ID and the page to redirect to.
            Uri uri = new Uri(String.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/secure/Deposit.aspx", Singleton<WebDAVSystem>.Instance.SessionID));
            System.Diagnostics.Process.Start(uri.AbsoluteUri);
        }

        /// <summary>
        /// Changes the password in two chained background calls: first verify the current password,
        /// then, only if it matches, send the new one. Each call waits at most 10000 ms for its
        /// callback. On a timeout the fresh FuncResult's Result is returned as it stands, and the
        /// failure path runs whenever that is not true.
        /// </summary>
        private void btnSaveChange_Click(object sender, RoutedEventArgs e)
        {
            if (CheckPasswordState() == false)
                return;

            string oldPassword = txtCurrentPassword.Password;
            string newPassword = txtNewPassword.Password;
            // This object carries the username and the old password into APIChangePassword in the
            // second step.
            ICustomers customer = new TALRORO.WindowsPhoneDataEntities.MOD.Customers(); ;
            customer.Username = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username;
            WellaNoSystem.Instance.Customer = new TALRORO.WindowsPhoneDataEntities.MOD.Customers();
            customer.Password = oldPassword;
            // The button is re-enabled at the end of the outer callback, right after the second
            // call has been queued rather than after it completes.
            btnSaveChange.IsEnabled = false;
            ShowLoading(GetResString("btnSaveChange") + "...", true);
            // Reseller builds point WellaNoSystem at a fixed host for the password calls; the
            // inner callback restores the reseller's own host afterwards.
            if (Config.IsResellerVersion)
            {
                WellaNoSystem.Instance.Host = "www.filecloud.example";
            }
            AsyncUI.AsyncRun<bool>(() =>
            {
                FuncResult<bool> result = new FuncResult<bool>();
                // Turns the callback-style API into a blocking call inside the background
                // delegate. Set is called from ActionCallback, and WaitOne gives up after 10
                // seconds.
                System.Threading.ManualResetEvent mre = new ManualResetEvent(false);
                APIBase<bool> api = new API_ComparePassword(oldPassword, TALRORO.Common.Enums.EnumPasswordType.WEBDAV);
                api.ActionCallback += new Action<FuncResult<bool>>((FuncResult<bool> exeResult) =>
                {
                    result.Result = exeResult.Result;
                    mre.Set();
                });
                api.SendRequestToServer();
                mre.WaitOne(10000);
                return result.Result;
            }, (bool result) =>
            {
                HideLoading();
                if (result == true)
                {
                    ShowLoading(GetResString("ChangePassword"), true);
                    AsyncUI.AsyncRun<bool>(() =>
                    {
                        FuncResult<bool> resultReturn = new FuncResult<bool>();
                        ManualResetEvent mre = new ManualResetEvent(false);
                        APIBase<bool> changePasswordAPI = new APIChangePassword(newPassword, customer);
                        changePasswordAPI.ActionCallback += new Action<FuncResult<bool>>((FuncResult<bool> exeResult) =>
                        {
                            resultReturn.Result = exeResult.Result;
                            mre.Set();
                        });
                        changePasswordAPI.SendRequestToServer();
                        mre.WaitOne(10000);
                        return resultReturn.Result;
                    }, (bool result2) =>
                    {
                        HideLoading();
                        if (result2 == true)
                        {
                            // Only a confirmed change updates the stored credential, which is kept
                            // through EncryptCustomString rather than as plain text.
                            WebDAVConfigHelper.Singleleton.SetValue("Password", TALRORO.Common.Util.StringUtil.EncryptCustomString(newPassword));
                            CustomMsgBox.Show(GetResString("ChangePWDSuccess"), this);
                        }
                        else
                        {
                            CustomMsgBox.Show(GetResString("ChangePWDFailed"), this);
                        }
                        // The three password boxes are cleared whether the change succeeded or
                        // failed.
                        this.txtCurrentPassword.Password = string.Empty;
                        this.txtNewPassword.Password = string.Empty;
                        this.txtConfirmNewPassword.Password = string.Empty;
                        if (Config.IsResellerVersion)
                        {
                            WellaNoSystem.Instance.Host = Singleton<WebDAVSystem>.Instance.resellerInfo.WebSiteHost;
                        }
                    });
                }
                else
                {
                    CustomMsgBox.Show(GetResString("ChangePWDCurPWDWrong"), this);
                    if (Config.IsResellerVersion)
                    {
                        WellaNoSystem.Instance.Host = Singleton<WebDAVSystem>.Instance.resellerInfo.WebSiteHost;
                    }
                }
                btnSaveChange.IsEnabled = true;
            });
        }

        /// <summary>
        /// Validates the password boxes in a fixed order: current, new, confirmation, then match.
        /// Only the first failure is shown. The match test is an exact ordinal comparison, so case
        /// and spaces count.
        /// </summary>
        private bool CheckPasswordState()
        {
            if (string.IsNullOrEmpty(txtCurrentPassword.Password))
            {
                CustomMsgBox.Show(GetResString("ChangePWDEnterCurPWD"), this);
                return false;
            }
            if (string.IsNullOrEmpty(txtNewPassword.Password))
            {
                CustomMsgBox.Show(GetResString("ChangePWDEnterNewPWD"), this);
                return false;
            }
            if (string.IsNullOrEmpty(txtConfirmNewPassword.Password))
            {
                CustomMsgBox.Show(GetResString("ChangePWDEnterCFMPWD"), this);
                return false;
            }
            if (txtNewPassword.Password != txtConfirmNewPassword.Password)
            {
                CustomMsgBox.Show(GetResString("ChangePWDNotMatch"), this);
                return false;
            }
            return true;
        }

        private void btnSubscribe_Click(object sender, RoutedEventArgs e)
        {
            CustomMsgBox.Show(GetResString("msgWinsettingstr"), this);
            // Same auto-logon scheme as btnDeposit_Click, here redirecting to the subscription
            // page with fixed query parameters.
            Uri uri = new Uri(String.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/Secure/Subscribe.aspx?srcID=394500&refID=46162", Singleton<WebDAVSystem>.Instance.SessionID));
            System.Diagnostics.Process.Start(uri.AbsoluteUri);
        }

        private void btnFreeUpgradeToGroupAccount_Click(object sender, RoutedEventArgs e)
        {
            CustomMsgBox.Show(GetResString("msgWinsettingstr"), this);
            // Differs from the other links: it goes through the /api path, and its redirect target
            // is an absolute URL on the same host.
            Uri uri = new Uri(String.Format(APIUtil.api_host + "/api/secure/autologon.aspx?sesID={0}&gotoURL=" + APIUtil.api_host + "/secure/Subscribe.aspx", Singleton<WebDAVSystem>.Instance.SessionID));
            System.Diagnostics.Process.Start(uri.AbsoluteUri);
        }

        private void btnLaunchGroupAdminTool_Click(object sender, RoutedEventArgs e)
        {
            Uri uri = new Uri(String.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/Desktop.aspx", Singleton<WebDAVSystem>.Instance.SessionID));
            System.Diagnostics.Process.Start(uri.AbsoluteUri);
        }

        private void tbLockList_MouseLeftButtonUp(object sender, RoutedEventArgs e)
        {
            Uri uri = new Uri(String.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/file/locklist.aspx", Singleton<WebDAVSystem>.Instance.SessionID));
            System.Diagnostics.Process.Start(uri.AbsoluteUri);
        }

        /// <summary>
        /// Owner is set only by Show, so a window created any other way has no owner to reactivate.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Owner.Activate();
            this.Close();
        }

        /// <summary>
        /// Opens the linked folder in the shell only if it exists. Otherwise e.Handled stays false
        /// and the navigation is left to its default handling.
        /// </summary>
        private void Hyperlink_OpenCacheFolder(object sender, RequestNavigateEventArgs e)
        {
            DirectoryInfo folder = new DirectoryInfo(e.Uri.LocalPath);
            if (folder.Exists)
            {
                Process.Start(new ProcessStartInfo(e.Uri.LocalPath));
                e.Handled = true;
            }
        }

        /// <summary>
        /// After a yes answer, disables the button and the window, asks the proxy service to run
        /// CLEARDB in the background, and then re-enables everything. An empty string means
        /// success, which re-enables the button and rescans the folder size. Any other string is
        /// shown as the error, and the button stays disabled.
        /// </summary>
        private void btnClearCache_Click(object sender, RoutedEventArgs e)
        {
            if (CustomMsgBox.ShowYesOrNo(GetResString("sysClearCacheDeleteConfirm"), this,"","",0) == true)
            {
                string cacheFolder = hlCacheDir.NavigateUri.LocalPath;
                long caceSize = 0;
                btnClearCache.IsEnabled = false;
                HideLoading();
                ShowLoading(GetResString("sysClearCacheDeleting"), true);
                this.IsEnabled = false;
                AsyncUI.AsyncRun<string>(() =>
                {
                    try { }
                    catch (System.Exception ex)
                    {
                        return ex.Message;
                    }
                    ProxyServer.ExecRemoteMethod("CLEARDB", "");
                    return "";
                }, (result) =>
                {
                    this.IsEnabled = true;
                    HideLoading();
                    if (string.IsNullOrEmpty(result))
                    {
                        btnClearCache.IsEnabled = true;
                        CustomMsgBox.Show(GetResString("sysClearCacheDeleteFnished"), this);
                        calculateCacheFolderSize();
                    }
                    else
                        CustomMsgBox.Show(result, this);
                });
            }
        }

        /// <summary>
        /// Shows "0KB" at once for a missing folder. Otherwise it scans in the background and
        /// formats the byte count with integer division. For example, 3500000 bytes shows as "3MB",
        /// because 3500000 / 1048576 is 3.
        /// </summary>
        private void calculateCacheFolderSize()
        {
            string rootPath = hlCacheDir.NavigateUri.LocalPath;
            System.IO.DirectoryInfo info = new System.IO.DirectoryInfo(rootPath);
            if (info.Exists == false)
            {
                this.tbCacheSize.Text = "0KB";
                return;
            }
            tbCacheSize.Text = "Scanning...";
            AsyncUI.AsyncRun<long>(() =>
            {
                long size = calculaeFolderSize(rootPath);
                return size;
            }, (size) =>
            {
                if (size == 0)
                {
                    tbCacheSize.Text = "0KB";
                }
                else if (size < 1024)
                {
                    tbCacheSize.Text = (size).ToString() + "B";
                }
                else if (size < 1024 * 1024)
                {
                    tbCacheSize.Text = (size / 1024).ToString() + "KB";
                }
                else if (size < 1024 * 1024 * 1024)
                {
                    tbCacheSize.Text = (size / (1024 * 1024)).ToString() + "MB";
                }
                else if (size < ((long)1024 * 1024 * 1024 * 1024))
                {
                    tbCacheSize.Text = (size / (1024 * 1024 * 1024)).ToString() + "GB";
                }
                else
                {
                    tbCacheSize.Text = (size).ToString() + "B";
                }
            });
        }

        /// <summary>
        /// Adds up file lengths recursively. Any exception, such as access being denied, stops only
        /// the current level and returns what it has added so far, so the total can come out low.
        /// </summary>
        private long calculaeFolderSize(string folderpath)
        {
            long size = 0;
            try
            {
                string[] files = System.IO.Directory.GetFiles(folderpath);
                if (files != null && files.Length > 0)
                {
                    foreach (string file in files)
                    {
                        FileInfo info = new FileInfo(file);
                        if (info.Exists == true)
                        {
                            size = size + info.Length;
                        }
                    }
                }

                string[] folders = System.IO.Directory.GetDirectories(folderpath);
                if (folders != null && folders.Length > 0)
                {
                    foreach (string folder in folders)
                    {
                        size = size + calculaeFolderSize(folder);
                    }
                }
            }
            catch { }
            return size;
        }

        /// <summary>
        /// After a yes answer, deletes info.log and err.log from both the service Log folder and
        /// the UILog folder. On any exception it falls back to removing both whole folders through
        /// an elevated command. The four text boxes show the empty placeholders either way.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            if (CustomMsgBox.ShowYesOrNo(GetResString("MsgClearLogAsk"), this,"","",0) == true)
            {
                string logPath = GetLogPath();
                string logvpath = GetLogPath("UILog");
                try
                {

                    string[] logFilePath =
                        {
                            "\\info.log",
                            "\\err.log"
                        };

                    foreach (string fileName in logFilePath)
                    {
                        // File.Delete does not throw for a missing file, so only locked files,
                        // access errors or a bad path reach the fallback.
                        File.Delete(logPath + fileName);
                        File.Delete(logvpath + fileName);
                    }
                }
                catch (Exception ex)
                {
                    string result = CMDDelete("\"" + logPath + "\" \"" + logvpath + "\"");
                    if (!string.IsNullOrEmpty(result))
                    {
                        TALRORO.Common.Util.LogUtil.LogError("\"" + logPath + "\" \"" + logvpath + "\" --- " + result);
                    }
                }

                txtInfoLog.Text = "No Information";
                txtErrorLog.Text = "No Error";
                txtUIInfoLog.Text = "No Information";
                txtUIErrorLog.Text = "No Error";
            }
        }

        /// <summary>
        /// Runs "RD /S /Q" on the quoted paths it is given, which removes them and everything
        /// inside without prompting. The "runas" verb asks for elevation and works only with
        /// UseShellExecute set to true. It returns an empty string on exit code 0 and a permission
        /// message otherwise.
        /// </summary>
        private string CMDDelete(string path)
        {
            Process process = new Process();
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.Arguments = "/c RD /S /Q " + path;
            process.StartInfo.Verb = "runas";
            try
            {
                process.Start();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // The elevation prompt was declined.
                return "You do not have permission to delete the file";
            }
            // Blocks the UI thread until cmd exits.
            process.WaitForExit();
            int result = process.ExitCode;
            if (result != 0)
            {
                return "You do not have permission to delete the file";
            }
            return "";
        }

        private void btnReload_Click(object sender, RoutedEventArgs e)
        {
            loadLog();
        }

        /// <summary>
        /// Resets the four text boxes and mail buffers, then queues the four background reads. Each
        /// read fills its own text box and buffer when it finishes.
        /// </summary>
        private void loadLog()
        {
            if (isloadLoging)
                return;
            isloadLoging = true;
            txtErrorLog.Text = "";
            txtInfoLog.Text = "";
            txtUIErrorLog.Text = "";
            txtUIInfoLog.Text = "";
            serviceLog = "";
            serviceErr = "";
            uiLog = "";
            uiErr = "";
            try
            {
                txtInfoLog.Text = "Loading...";
                txtErrorLog.Text = "Loading...";
                txtUIErrorLog.Text = "Loading...";
                txtUIInfoLog.Text = "Loading...";
                loadServiceLog();
                loadServiceErr();
                loadUILog();
                loadUIErr();

            }
            catch (Exception sd)
            {
                TALRORO.Common.Util.LogUtil.LogError(sd);
            }
            finally
            {
                isloadLoging = false;
            }
        }

        /// <summary>
        /// Reads the tail of the service info log and decodes it as ASCII. Non-ASCII bytes become
        /// '?', so a character stored as three such bytes becomes "???", which the Replace removes.
        /// A missing or empty file shows "No Information".
        /// </summary>
        private void loadServiceLog()
        {
            AsyncUI.AsyncRun<string>(() =>
            {
                string logPath = GetLogPath();
                string fileName = "\\info.log";
                byte[] result = getBtyes(logPath + fileName);
                if (result == null)
                    result = new byte[0];
                string r = Encoding.ASCII.GetString(result);
                if (string.IsNullOrEmpty(r))
                    r = "No Information";
                return r;
            },
            (result) =>
            {
                long size = result.Length;

                // Integer division means the text is cut only at twice sizeFlag. A
                // 200000-character log (quotient 1) is shown whole. A 300000-character log
                // (quotient 2) shows its last 131072 characters.
                int numOfeset = Convert.ToInt32(size / sizeFlag);
                if (numOfeset > 1)
                {
                    txtInfoLog.Text = result.Substring(Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                }
                else
                    txtInfoLog.Text = result.Replace("???", "");

                // Same rule for mailing: 1100000 characters divided by 524288 gives 2, so only the
                // last 524288 are kept, while 1000000 gives 1 and is kept whole. Unlike the
                // display copy, the "???" runs are kept.
                int num = Convert.ToInt32(size / sendSizeLimit);
                if (num > 1)
                    serviceLog = result.Substring(Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                else
                    serviceLog = result;
            });

        }

        /// <summary>
        /// Same pipeline as loadServiceLog for err.log, with "No Error" as the placeholder. It
        /// feeds txtErrorLog and serviceErr.
        /// </summary>
        private void loadServiceErr()
        {
            AsyncUI.AsyncRun<string>(() =>
            {
                string logPath = GetLogPath();
                string fileName = "\\err.log";
                byte[] result = getBtyes(logPath + fileName);
                if (result == null)
                    result = new byte[0];
                string r = Encoding.ASCII.GetString(result);
                if (string.IsNullOrEmpty(r))
                    r = "No Error";
                return r;
            },
            (result) =>
            {
                long size = result.Length;

                int numOfeset = Convert.ToInt32(size / sizeFlag);
                if (numOfeset > 1)
                {
                    txtErrorLog.Text = result.Substring(Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                }
                else
                    txtErrorLog.Text = result.Replace("???", "");

                int num = Convert.ToInt32(size / sendSizeLimit);
                if (num > 1)
                    serviceErr = result.Substring(Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                else
                    serviceErr = result;
            });

        }

        /// <summary>
        /// Same pipeline for info.log in the UILog folder. It feeds txtUIInfoLog and uiLog.
        /// </summary>
        private void loadUILog()
        {
            AsyncUI.AsyncRun<string>(() =>
            {
                string logPath = GetLogPath("UILog");
                string fileName = "\\info.log";
                byte[] result = getBtyes(logPath + fileName);
                if (result == null)
                    result = new byte[0];
                string r = Encoding.ASCII.GetString(result);
                if (string.IsNullOrEmpty(r))
                    r = "No Information";
                return r;
            },
            (result) =>
            {
                long size = result.Length;

                int numOfeset = Convert.ToInt32(size / sizeFlag);
                if (numOfeset > 1)
                {
                    txtUIInfoLog.Text = result.Substring(Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                }
                else
                    txtUIInfoLog.Text = result.Replace("???", "");

                int num = Convert.ToInt32(size / sendSizeLimit);
                if (num > 1)
                    uiLog = result.Substring(Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                else
                    uiLog = result;
            });
        }

        /// <summary>
        /// Same pipeline for err.log in the UILog folder. It feeds txtUIErrorLog and uiErr.
        /// </summary>
        private void loadUIErr()
        {
            AsyncUI.AsyncRun<string>(() =>
            {
                string logPath = GetLogPath("UILog");
                string fileName = "\\err.log";
                byte[] result = getBtyes(logPath + fileName);
                if (result == null)
                    result = new byte[0];
                string r = Encoding.ASCII.GetString(result);
                if (string.IsNullOrEmpty(r))
                    r = "No Error";
                return r;
            },
            (result) =>
            {
                long size = result.Length;

                int numOfeset = Convert.ToInt32(size / sizeFlag);
                if (numOfeset > 1)
                {
                    txtUIErrorLog.Text = result.Substring(Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                }
                else
                    txtUIErrorLog.Text = result.Replace("???", "");
                int num = Convert.ToInt32(size / sendSizeLimit);
                if (num > 1)
                    uiErr = result.Substring(Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                else
                    uiErr = result;
            });
        }

        /// <summary>
        /// Returns a file's contents, or for files over 5242880 bytes only the tail from the first
        /// line break found in the last 5242880 bytes. For example, a 6000000-byte file is scanned
        /// from offset 757120 until CR is followed by LF. The sharing flags allow reading while
        /// another process writes or deletes the file. Any error returns null, which callers treat
        /// as empty.
        /// </summary>
        private byte[] getBtyes(string filepath)
        {
            Stream sr = null;
            try
            {
                sr = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                long offeset = 0;
                long length = sr.Length;
                if (length > 5242880)
                {
                    offeset = length - 5242880;
                    sr.Seek(offeset, SeekOrigin.Begin);
                    // The offset is advanced once per byte read, so after the break it points just
                    // past the LF.
                    while (offeset < length)
                    {
                        int readByte = sr.ReadByte();
                        offeset++;
                        if ((ushort)readByte == 13)
                        {
                            readByte = sr.ReadByte();
                            offeset++;
                            if ((ushort)readByte == 10)
                            {
                                break;
                            }
                        }
                    }
                }
                // The buffer holds everything from offeset to the end of the file.
                byte[] buffer = new byte[length - offeset];
                sr.Read(buffer, 0, buffer.Length);
                return buffer;
            }
            catch (Exception dd)
            {
                return null;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                    sr.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds a log folder under the machine-wide application data folder, creating each
        /// missing level. An empty argument gives the Log folder, and any non-empty value gives
        /// UILog.
        /// </summary>
        private string GetLogPath(string cases = "")
        {
            string commonPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string workingDirectory = Path.Combine(commonPath, "WellaNo");
            if (!Directory.Exists(workingDirectory))
                Directory.CreateDirectory(workingDirectory);
            workingDirectory = Path.Combine(workingDirectory, "WebDAVcache");
            if (!Directory.Exists(workingDirectory))
                Directory.CreateDirectory(workingDirectory);
            if (string.IsNullOrEmpty(cases))
                workingDirectory = Path.Combine(workingDirectory, "Log");
            else
                workingDirectory = Path.Combine(workingDirectory, "UILog");
            if (!Directory.Exists(workingDirectory))
                Directory.CreateDirectory(workingDirectory);
            return workingDirectory;
        }

        /// <summary>
        /// Saves the choice, then turns file logging on and starts it. The IsChecked test skips
        /// work if the event fires while the box is not in fact checked.
        /// </summary>
        private void chbEventLog_Checked(object sender, RoutedEventArgs e)
        {
            if (chbEventLog.IsChecked == true)
            {
                StaticView.vmSettings.SaveData((bool)chbEventLog.IsChecked);
                LogUtil.IsEnabled = true;
                LogUtil.Start();
            }
        }

        /// <summary>
        /// Mirror of the checked handler: it saves false, then disables and stops logging.
        /// </summary>
        private void chbEventLog_Unchecked(object sender, RoutedEventArgs e)
        {
            if (chbEventLog.IsChecked == false)
            {
                StaticView.vmSettings.SaveData((bool)chbEventLog.IsChecked);
                LogUtil.IsEnabled = false;
                LogUtil.Stop();
            }
        }

        /// <summary>
        /// Builds a mail of the four captured log buffers and opens the send dialog. A non-empty
        /// supportEmail setting overrides the built-in receiver and warns that this is test mode.
        /// Any failure is logged, not shown.
        /// </summary>
        private void btnSendEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string receiver = "support@filecloud.example";
                string supportEmail = DictUtil.GetValueWithDefault("supportEmail", "");
                if (!string.IsNullOrEmpty(supportEmail))
                {
                    receiver = supportEmail;
                    System.Windows.MessageBox.Show("You are in test mode, your logs will send to your test email (" + supportEmail + ")!\rIf you want to quit test mode, just remove the 'supportEmail' in your settings.");
                }
                string subject = "WebDAV Drive Mapping Event Log  --" + WebDAVConfigHelper.Singleleton.GetValue("Username");
                string content = "This is the event log of " + WebDAVConfigHelper.Singleleton.GetValue("Username");
                content = content + "\r\n------------------Service Info log-----------------------------\r\n" + serviceLog + "\r\n------------------Service Error log-----------------------------\r\n" + serviceErr + "\r\n------------------UI info log---------------------------- -\r\n" + uiLog + "\r\n------------------UI Error log-----------------------------\r\n" + uiErr;
                // Collapses blank lines left between sections: "\r\n\n\r\n" becomes "\r\n" first,
                // then any "\n\n" becomes "\n".
                content = content.Replace("\r\n\n\r\n", "\r\n").Replace("\n\n", "\n");
                SendEmailPage win = new SendEmailPage(receiver, subject, content);
                win.Owner = this;
                win.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                win.ShowDialog();

            }
            catch (Exception ex)
            {
                TALRORO.Common.Util.LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Keeps the field a whole number from 1 to 10000. Unparseable text such as "abc" reads as
        /// 0 and becomes "1", and "20000" becomes "10000".
        /// </summary>
        private void txtSynchronizeTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            int time = TALRORO.Common.Util.StringUtil.StrToInt(txtSynchronizeTime.Text, 0);
            txtSynchronizeTime.Text = time.ToString();
            if (time < 1)
                txtSynchronizeTime.Text = "1";
            if (time > 10000)
                txtSynchronizeTime.Text = "10000";
        }

        /// <summary>
        /// Works as a two-state button through its Tag. In NOUPDATE it asks the server for the
        /// latest build, and in UPDATE it opens the download link it found.
        /// </summary>
        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (btnUpdate.Tag.ToString().Equals(((int)TALRORO.Common.Util.AutoUpdateStatus.NOUPDATE).ToString()))
            {
                HideLoading();
                this.ShowLoading("Loading...", true);
                AsyncUI.AsyncRun<FuncResult<WebDAVUpdateModel>>(() =>
                {
                    return Singleton<APIUtil>.Instance.APIUpdateDMT((int)TALRORO.Common.Enums.SystemPlatform.Windows, "latest");
                },
                (result) =>
                {
                    HideLoading();
                    if (result.Result)
                    {
                        try
                        {
                            // Only a three-part version is compared. The server's version is newer
                            // if its major, minor or build number is higher in that order. For
                            // example, 2.3.10 against "2.4.0" offers the download, while "2.3"
                            // only shows the current version. A non-numeric part makes int.Parse
                            // throw, which the catch turns into the current-version text.
                            string[] version = result.ObjValue.Version.Split('.');
                            if (version.Count() == 3)
                            {
                                Uri uri = new Uri(result.ObjValue.DownloadUrl);
                                // Only http and https links are accepted as a download target,
                                // since the link is later passed straight to Process.Start.
                                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                                {
                                    TALRORO.Common.Util.LogUtil.LogError("Unsupported update download URL scheme: " + uri.Scheme);
                                    tbUpdateTips.Text = string.Format(GetResString("VersionNum"), ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString());
                                }
                                else if (ver.Major < int.Parse(version[0]))
                                {
                                    download = uri.AbsoluteUri;
                                    tbUpdateTips.Text = string.Format(GetResString("VersionMsg"), result.ObjValue.Version);
                                    btnUpdate.Tag = (int)TALRORO.Common.Util.AutoUpdateStatus.UPDATE;
                                    btnUpdate.Content = "Download";
                                }
                                else if (ver.Major == int.Parse(version[0]) && ver.Minor < int.Parse(version[1]))
                                {
                                    download = uri.AbsoluteUri;
                                    tbUpdateTips.Text = string.Format(GetResString("VersionMsg"), result.ObjValue.Version);
                                    btnUpdate.Tag = (int)TALRORO.Common.Util.AutoUpdateStatus.UPDATE;
                                    btnUpdate.Content = "Download";

                                }
                                else if (ver.Major == int.Parse(version[0]) && ver.Minor == int.Parse(version[1]) && ver.Build < int.Parse(version[2]))
                                {
                                    download = uri.AbsoluteUri;
                                    tbUpdateTips.Text = string.Format(GetResString("VersionMsg"), result.ObjValue.Version);
                                    btnUpdate.Tag = (int)TALRORO.Common.Util.AutoUpdateStatus.UPDATE;
                                    btnUpdate.Content = "Download";
                                }
                                else
                                    tbUpdateTips.Text = string.Format(GetResString("VersionNum"), ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString());
                            }
                            else
                                tbUpdateTips.Text = string.Format(GetResString("VersionNum"), ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString());
                        }
                        catch (Exception ex)
                        {
                            TALRORO.Common.Util.LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
                            tbUpdateTips.Text = string.Format(GetResString("VersionNum"), ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString());
                        }

                    }
                    else
                        tbUpdateTips.Text = string.Format(GetResString("VersionNum"), ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString());
                });
                // Logged as soon as the check is queued, not when its result arrives.
                TALRORO.Common.Util.LogUtil.LogInfo("Manually check update at " + DateTime.Now.ToString());
            }
            else if (btnUpdate.Tag.ToString().Equals(((int)TALRORO.Common.Util.AutoUpdateStatus.UPDATE).ToString()))
            {
                Process.Start(download);
            }
        }

        private void btnFeedBack_Click(object sender, RoutedEventArgs e)
        {
            // Built from the shared system host and session ID, so reseller builds point at
            // whichever host is current.
            string uri = String.Format(@"Https://{0}/mobileapp/feedback/feedback.aspx?sesID={1}&Client=DMT", TALRORO.Common.WellaNoSystem.Instance.Host, TALRORO.Common.WellaNoSystem.Instance.SessionID);
            System.Diagnostics.Process.Start(uri);
        }

        /// <summary>
        /// A sender Tag of "0" opens the UILog folder, and any other value opens the service Log
        /// folder. The folder opens only if it exists.
        /// </summary>
        private void tbSysLogFolder_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TextBlock tb = sender as TextBlock;
            Uri uri;
            if (tb.Tag.ToString() == "0")
            {
                uri = hlUILogDir.NavigateUri;
            }
            else
            {

                uri = hlLogDir.NavigateUri;
            }
            DirectoryInfo folder = new DirectoryInfo(uri.LocalPath);
            if (folder.Exists)
            {
                Process.Start(new ProcessStartInfo(uri.LocalPath));
                e.Handled = true;
            }
        }

        private void cbxEnableSubst_Checked(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// After a yes answer, sets IsSubst to true in the config and the view model before
        /// converting. The flag therefore stays set even if conversion fails. The returned list
        /// names the drives that failed: for two names A and B, the message reads "Failed to
        /// convert A, B, please convert again."
        /// </summary>
        private void btnConvertToSubstDrive_Click(object sender, RoutedEventArgs e)
        {
            if (CustomMsgBox.ShowYesOrNo(GetResString("ConvertToSubstDriveConfirmStr"), this, "YES", "NO", 0) == true)
            {
                WebDAVConfigHelper.Singleleton.SetValue("IsSubst", "true");
                StaticView.vmSettings.IsEnableSubst = true;
                ShowLoading(GetResString("ConvertToSubstDriveAnimationStr"), true);
                AsyncUI.AsyncRun<List<string>>(() =>
                {
                    return Code.WebDAV.Windows.WindowsWebDAV.ConvertToSubstDrives();
                }, (List<string> res) =>
                {
                    HideLoading();
                    if (res != null && res.Count > 0)
                    {
                        string message = "";
                        foreach(string s in res)
                        {
                            if (string.IsNullOrEmpty(message))
                                message += s;
                            else
                                message += ", " + s;
                        }
                        CustomMsgBox.Show("Failed to convert " + message + ", please convert again." , this);
                        

                    }

                });
                
            }
        }

        /// <summary>
        /// Same flow as btnConvertToSubstDrive_Click, but calls RepairSubstDrives and disables its
        /// button until the result arrives. An empty or null list counts as full success and shows
        /// nothing.
        /// </summary>
        private void btnRepairSubstDrive_Click(object sender, RoutedEventArgs e)
        {
            if (CustomMsgBox.ShowYesOrNo(GetResString("RepairSubstDriveConfirmStr"), this, "YES", "NO", 0) == true)
            {
                WebDAVConfigHelper.Singleleton.SetValue("IsSubst", "true");
                StaticView.vmSettings.IsEnableSubst = true;
                this.btnRepairSubstDrive.IsEnabled = false;
                ShowLoading(GetResString("RepairSubstDriveAnimationStr"), true);
                AsyncUI.AsyncRun<List<string>>(() =>
                {
                    return Code.WebDAV.Windows.WindowsWebDAV.RepairSubstDrives();
                }, (List<string> res) =>
                {
                    this.btnRepairSubstDrive.IsEnabled = true;
                    HideLoading();
                    if (res != null && res.Count > 0)
                    {
                        string message = "";
                        foreach (string s in res)
                        {
                            if (string.IsNullOrEmpty(message))
                                message += s;
                            else
                                message += ", " + s;
                        }
                        CustomMsgBox.Show("Failed to repair " + message + ", please repair them again.", this);


                    }

                });
            }
        }
    }
}
