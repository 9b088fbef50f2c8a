/*
 * Runs a multi-tab window for account, subscription, system-option, event-log, update and
 * advanced-mapping tasks. Nine grid panels pair by index with nine button panels, and a header
 * button's numeric Tag chooses which pair is visible. Construction selects the opening tab, fills
 * the cache and log folder boxes, and starts four log reads. Slow work goes through
 * AsyncUI.AsyncRun, which pairs a work delegate with a completion delegate that updates the
 * controls. State shared across calls includes the loaded log tails kept for the support email,
 * btnUpdate's Tag used as a check-or-download switch, and WellaNoSystem's Host, which is swapped
 * for the duration of a password change.
 */
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.ViewModel;
using TALRORO.WindowsPhoneDataEntities.MOD;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
namespace TALRORO.DriveMapping
{
    using TALRORO.DriveMapping.Code;

    public partial class WinEventLog : WindowBase
    {
        #region Contructor

        /// <summary>
        /// _listGrid and _listSPanel are parallel lists. Entry i of each belongs to the same tab,
        /// and a header button's Tag number is the index into both. The two lists must therefore
        /// keep the same order and length (nine entries, 0 to 8) as the header buttons' tags.
        /// </summary>
        private List<Grid> _listGrid;
        private List<StackPanel> _listSPanel;

        /// <summary>
        /// Version of the running assembly. It is shown in the update tip and compared part by part
        /// with the server's latest version in btnUpdate_Click.
        /// </summary>
        private Version ver = Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// Starts at -1, so the first tab selection always proceeds. Selecting the tab that is
        /// already shown returns at once without restyling it.
        /// </summary>
        private int record = -1;  //用于改变tab样式.

        private static string _version;
        private static string _build;
        
        /// <summary>
        /// Dispatcher.BeginInvoke takes a Delegate, so the lambdas in the two Loaded callbacks are
        /// wrapped in this parameterless delegate type.
        /// </summary>
        public delegate void DelegateDispatcher();
        
        static WinEventLog()
        {
            // Runs once for the type and fills the two static version texts. Any failure, such as
            // a missing resource, is swallowed and leaves them null. For an assembly version of
            // 3.2.145, _build reads "Version 3.2 ", then the VersionBuild resource, then " 145".
            try
            {
                Version cVersion = Assembly.GetExecutingAssembly().GetName().Version;
                _version = ResManager.GetResString("Version");
                _build = "Version " + cVersion.Major.ToString() + "." + cVersion.Minor.ToString() + " " + ResManager.GetResString("VersionBuild") + " " + cVersion.Build.ToString();
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// The most characters a log text box displays: 131072 = 128 × 1024. The logs are decoded
        /// as ASCII, so one byte is one character and the limit counts bytes as well.
        /// </summary>
        int sizeFlag = 131072;

        /// <summary>
        /// The largest tail, 512 × 1024 = 524288 characters, kept for the email body.
        /// </summary>
        int sendSizeLimit = 1024 * 512;

        /// <summary>
        /// serviceLog and serviceErr hold the text that btnSendEmail_Click puts in the mail body.
        /// loadLog empties them, and the load completions refill them.
        /// </summary>
        string serviceLog = "";

        string serviceErr = "";

        /// <summary>
        /// uiLog and uiErr are filled the same way from the files read through GetLogPath("UILog").
        /// </summary>
        string uiLog = "";

        string uiErr = "";

        public WinEventLog(int tag)
        {
            InitializeComponent();
            _enableMin = false;

            try
            {
                // The window's own Tag is fixed at 9. The tag argument only picks the tab that
                // opens first.
                Tag = 9;
                this.Title = "Event Log";

                // Shows the SysTitle resource and the running version, for example "Title
                // 3.2.145", until an update check replaces the text.
                tbUpdateTips.Text = string.Format("{0} {1}.{2}.{3}", GetResString("SysTitle"), ver.Major, ver.Minor, ver.Build);

                // Both lists are built before SetTabHeader runs, because
                // ControlTabHeaderButton_SelectedEvent indexes them by the button's Tag.
                _listGrid = new List<Grid>() { gridMyProfile, gridAccountBlance,gridChangePassword, gridSubscription, gridSystemOptions, gridGroupAccount, gridEventLog,gridUpdate,gridAdvanceMapping };
                _listSPanel = new List<StackPanel>() { gridMyAccountBtn, gridAccountBlanceBtn, gridChangePasswordBtn, gridSubscriptionBtn, gridSystemOptionsBtn, gridGroupAccountBtn, gridEventLogBtn,gridUpdateBtn,gridAdvanceMappingBtn };
                // Hands StaticView the two callbacks that set the account and settings panels'
                // DataContext from its view models.
                StaticView.InitialAll(gridMyAccount_Loaded, gridSettings_Loaded);
                // Any exception from here on, such as a tag outside spHeader's children, is
                // swallowed by the catch below. The window then opens in whatever state had been
                // reached.
                SetTabHeader(tag);
                InitCacheInfo();
                loadLog();
            }
            catch (Exception) { }
        }

        private void InitCacheInfo()
        {
            long lngCustomerID = Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID;
            string strCachePath = "";
            // A single log folder path fills the cache box, the service-log box and the UI-log
            // box. Each hyperlink gets that path as a file URI, and its LocalPath is read back
            // when the link is used.
            strCachePath = GetLogPath();
            this.tbCacheDir.Text = strCachePath;
            this.tbCacheDir.ToolTip = strCachePath;
            this.hlCacheDir.NavigateUri = new Uri(strCachePath);


            //Log handler
            this.tbLogDir.Text = strCachePath;
            this.tbLogDir.ToolTip = this.tbLogDir.Text;
            this.hlLogDir.NavigateUri = new Uri(this.tbLogDir.Text);

            this.tbUILogDir.Text = strCachePath;
            this.tbUILogDir.ToolTip = this.tbUILogDir.Text;
            this.hlUILogDir.NavigateUri = new Uri(this.tbUILogDir.Text);
            // Reads its root from hlCacheDir.NavigateUri, so this call must stay after that URI is
            // assigned above.
            this.calculateCacheFolderSize();

            // MaximumCacheSize is stored in bytes. A missing, unparsable or zero value falls back
            // to 5 GiB. The box shows megabytes: 5368709120 / 1024 / 1024 = 5120. btnSave_Click
            // multiplies the value back to bytes.
            long lngMaximumCacheSize = TALRORO.Common.Util.StringUtil.StrToLong(WebDAVConfigHelper.Singleleton.GetValue("MaximumCacheSize"), 0);
            if (lngMaximumCacheSize == 0)
                lngMaximumCacheSize = 5 * 1024 * 1024 * 1024L;
            this.tbMaxCacheSize.Text = (lngMaximumCacheSize / 1024 / 1024).ToString();
        }


        public static bool? Show(int tag, Window parentWindow)
        {
            // Opens a WinSettings window at the given tab, owned by parentWindow and shown
            // modally, and returns its dialog result.
            WinSettings w2 = new WinSettings(tag);
            w2.Owner = parentWindow;
            w2.Activate();
            return w2.ShowDialog();
        }
        #endregion

        /// <summary>
        /// tabIndex indexes spHeader's children directly, so it must name a child that is a
        /// ControlTabHeaderButton. Setting IsSelected on that button is what brings its tab into
        /// view.
        /// </summary>
        private void SetTabHeader(int tabIndex)
        {
            (spHeader.Children[tabIndex] as TALRORO.DriveMapping.Control.ControlTabHeaderButton).IsSelected = true;
        }

        #region UI

        private void ControlTabHeaderButton_SelectedEvent(object sender, EventArgs e)
        {
            try
            {
                // The button's Tag is converted to a number. That number is both the tab's index
                // in the two lists and the value compared with record.
                int tagNum = StringUtil.StrToInt((sender as TALRORO.DriveMapping.Control.ControlTabHeaderButton).Tag);
                if (record == tagNum) return;
                record = tagNum;

                // Only the pair at tagNum is styled and shown, and every other pair collapses. A
                // number outside 0 to 8 therefore leaves every panel hidden.
                for (int i = 0; i < _listGrid.Count; i++)
                {
                    if (i == tagNum)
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
            catch (Exception) { }
        }

        /// <summary>
        /// Adjusts tab content using the tab index and the current customer's user type and group.
        /// Tabs 0 and 1 reload profile data, tab 3 sets the subscription text and button caption,
        /// and tab 5 sets the group buttons. Other tabs are left as they are.
        /// </summary>
        private void GetSuitableStyleForGrid(int i)
        {
            // btnRefresh_Click does not read its arguments, so passing null for both is accepted.
            if (i == 0 || i == 1)
                btnRefresh_Click(null, null);
            string fDecs = Singleton<WebDAVSystem>.Instance.CurrentCustomer.UserTypeFullDescription;
            string groupNameBelongsTo = Singleton<WebDAVSystem>.Instance.CurrentCustomer.GroupNameBelongsTo;
            string username = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username;
            if (i == 3)
            {
                // The three paid types get the upgrade caption and a description chosen by type.
                // Any other description, null included, takes the free-user text and the subscribe
                // caption.
                if (fDecs == "Paid User" || fDecs == "Paid Group Administrator" || fDecs == "Paid Sub Group Administrator")
                {
                    this.btnSubscribe.Content = ResManager.GetResString("btnUpgrade");
                   
                    if (fDecs == "Paid User")
                    {
                        this.tbSubscriptionDes.Text = ResManager.GetResString("DescriptionSubscriptionForGeneralPaidUser");
                    }
                    if (fDecs == "Paid Group Administrator")
                    {
                        this.tbSubscriptionDes.Text = ResManager.GetResString("DescriptionSubscriptionForGroupPaidUser");
                    }
                    if (fDecs == "Paid Sub Group Administrator")
                    {
                        this.tbSubscriptionDes.Text = ResManager.GetResString("DescriptionSubscriptionForSubGroupPaidUser");
                    }
                }
                else
                {
                    this.tbSubscriptionDes.Text = ResManager.GetResString("DescriptionSubscriptionForFreeServiceUser");
                    this.btnSubscribe.Content = ResManager.GetResString("btnSubscribe");

                }
            }
            if (i == 5)
            {
                // The two admin types see the launch-tool button, which is enabled only for the
                // top-level group administrator.
                if (fDecs == "Paid Group Administrator" || fDecs == "Paid Sub Group Administrator")
                {
                    this.btnFreeUpgradeToGroupAccount.Visibility = Visibility.Collapsed;
                    this.btnLaunchGroupAdminTool.Visibility = Visibility.Visible;
                    if (fDecs == "Paid Group Administrator")
                    {
                        this.btnLaunchGroupAdminTool.IsEnabled = true;
                    }
                    if (fDecs == "Paid Sub Group Administrator")
                    {
                        this.btnLaunchGroupAdminTool.IsEnabled = false;
                    }
                }
                else if (string.IsNullOrEmpty(groupNameBelongsTo) && fDecs == "Paid User")
                {
                    this.btnFreeUpgradeToGroupAccount.Visibility = Visibility.Visible;
                    this.btnLaunchGroupAdminTool.Visibility = Visibility.Collapsed;
                }
                else if (!string.IsNullOrEmpty(groupNameBelongsTo) && fDecs == "Paid User")
                {
                    this.btnFreeUpgradeToGroupAccount.Visibility = Visibility.Collapsed;
                    this.btnLaunchGroupAdminTool.Visibility = Visibility.Visible;
                }
                else if (groupNameBelongsTo != username)
                {
                    this.btnFreeUpgradeToGroupAccount.Visibility = Visibility.Collapsed;
                    this.btnLaunchGroupAdminTool.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.btnFreeUpgradeToGroupAccount.Visibility = Visibility.Visible;
                    this.btnLaunchGroupAdminTool.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void gridMyAccount_Loaded(object sender, EventArgs e)
        {
            // The binding is queued on the window's dispatcher, so it runs on the UI thread once
            // the current work ends. Errors are shown in a message box.
            this.Dispatcher.BeginInvoke(new DelegateDispatcher(() =>
            {
                try
                {
                    //load My Account
                    gridMyProfile.DataContext = Singleton<WebDAVSystem>.Instance.CurrentCustomer;
                    gridAccountBlance.DataContext = StaticView.vmBasicInfo.Balance;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }));
        }

        private void gridSettings_Loaded(object sender, EventArgs e)
        {
            // All three panels bind to the same settings view model instance, so a value changed
            // through one panel's bindings shows in the others.
            this.Dispatcher.BeginInvoke(new DelegateDispatcher(() =>
            {
                try
                {
                    //load Settings
                    gridSystemOptions.DataContext = StaticView.vmSettings;
                    gridEventLog.DataContext = StaticView.vmSettings;
                    gridAdvanceMapping.DataContext = StaticView.vmSettings;
                }
                catch (Exception) { }
            }));
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // During construction the window is not visible yet, so a refresh triggered by
            // SetTabHeader runs without the loading overlay.
            if (this.IsVisible)
                ShowLoading(WindowBase.GetResString("btnRefresh") + "...", true, null);
            // Both account panels drop their DataContext before the reload begins.
            gridMyProfile.DataContext = null;
            gridAccountBlance.DataContext = null;
            // The work delegate calls the profile API and then reloads the basic-info view model.
            // The completion only hides the overlay.
            AsyncUI.AsyncRun<bool>(() =>
            {
                Singleton<APIUtil>.Instance.ApiGetMyProfile();
                StaticView.vmBasicInfo.LoadData();
                return true;
            },
           (result) =>
           {
               HideLoading();
           });

        }

        private void btnDeposit_Click(object sender, RoutedEventArgs e)
        {
            Control.CustomMsgBox.Show(WindowBase.GetResString("msgWinsettingstr"), this);
            // The autologon page receives the session ID and a gotoURL for the deposit page.
            // Process.Start with the address opens it in the system's default handler.
            Uri url = new Uri(string.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/secure/Deposit.aspx", Singleton<WebDAVSystem>.Instance.SessionID));
            System.Diagnostics.Process.Start(url.AbsoluteUri);
        }

        private void btnSaveChange_Click(object sender, RoutedEventArgs e)
        {
            // All four field checks must pass before any server call is made.
            if (CheckPasswordState())
            {

                string oldPassword = this.txtCurrentPassword.Password;
                string newPassword = this.txtNewPassword.Password;
                // customer carries the username and, at this point, the entered current password.
                // It goes to APIChangePassword together with the new password.
                ICustomers customer = new TALRORO.WindowsPhoneDataEntities.MOD.Customers();
                customer.Username = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username;
                WellaNoSystem.Instance.Customer = new TALRORO.WindowsPhoneDataEntities.MOD.Customers();
                customer.Password = oldPassword;

                //check == success == change
                //check == fail    == exit, show msg
                btnSaveChange.IsEnabled = false;

                ShowLoading(WindowBase.GetResString("btnSaveChange") + "...", true, null);
                // The reseller build points the host at a fixed address for the change. It is set
                // back to the reseller's own host once the check fails or the change call returns.
                if (Config.IsResellerVersion)
                {
                    WellaNoSystem.Instance.Host = "www.filestream-host.example";
                }
                // Step one asks the server to compare the entered current password. Step two, the
                // change itself, runs only when that comparison returns true.
                AsyncUI.AsyncRun<bool>(() =>
                {
                    FuncResult<bool> result = new FuncResult<bool>();
                    // The API reports back through ActionCallback, and this event lets the work
                    // delegate block until the callback fires. WaitOne(10000) stops waiting after
                    // 10 seconds and result.Result is returned as it stands.
                    ManualResetEvent mre = new ManualResetEvent(false);
                    APIBase<bool> wapi = new API_ComparePassword(oldPassword, TALRORO.Common.Enums.EnumPasswordType.FlashDrive);
                    wapi.ActionCallback += (exeResult) =>
                    {
                        result.Result = exeResult.Result;
                        mre.Set();
                    };

                    wapi.SendRequestToServer();

                    mre.WaitOne(10000);

                    return result.Result;
                },
                (result) =>
                {
                    HideLoading();
                    if (result)
                    {
                        // The second step follows the same wait-for-callback pattern, with its own
                        // event and result holder.
                        ShowLoading(GetResString("ChangePassword"), true, null);
                        AsyncUI.AsyncRun<bool>(() =>
                        {
                            FuncResult<bool> resultReturn = new FuncResult<bool>();
                            ManualResetEvent mre = new ManualResetEvent(false);
                            APIBase<bool> wapi = new APIChangePassword(newPassword, customer);
                            wapi.ActionCallback += (exeResult) =>
                            {
                                resultReturn.Result = exeResult.Result;
                                mre.Set();
                            };

                            wapi.SendRequestToServer();

                            mre.WaitOne(10000);
                            return resultReturn.Result;
                        },
                        (result2) =>
                        {
                            HideLoading();
                            if (result2)
                            {
                                // On success the config keeps the new password in encrypted form,
                                // so the stored credential matches the one on the server.
                                WebDAVConfigHelper.Singleleton.SetValue("Password", TALRORO.Common.Util.StringUtil.EncryptCustomString(newPassword));
                                Control.CustomMsgBox.Show(WindowBase.GetResString("ChangePWDSuccess"), this);
                            }
                            else
                            {
                                Control.CustomMsgBox.Show(WindowBase.GetResString("ChangePWDFailed"), this);
                            }
                            // All three password boxes are cleared whether the change succeeded or
                            // not.
                            txtCurrentPassword.Password = string.Empty;
                            txtNewPassword.Password = string.Empty;
                            txtConfirmNewPassword.Password = string.Empty;
                            if (Config.IsResellerVersion)
                            {
                                WellaNoSystem.Instance.Host = Singleton<WebDAVSystem>.Instance.resellerInfo.WebSiteHost;
                            }
                        });
                    }
                    else
                    {
                        Control.CustomMsgBox.Show(WindowBase.GetResString("ChangePWDCurPWDWrong"), this);
                        if (Config.IsResellerVersion)
                        {
                            WellaNoSystem.Instance.Host = Singleton<WebDAVSystem>.Instance.resellerInfo.WebSiteHost;
                        }
                    }
                    btnSaveChange.IsEnabled = true;
                });
            }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, so only one message shows:
        /// empty current password, empty new password, empty confirmation, then mismatch. Nothing
        /// here compares the new password with the current one.
        /// </summary>
        private bool CheckPasswordState()
        {
            if (string.IsNullOrEmpty(txtCurrentPassword.Password))
            {
                Control.CustomMsgBox.Show(WindowBase.GetResString("ChangePWDEnterCurPWD"), this);
                return false;
            }
            else if (string.IsNullOrEmpty(txtNewPassword.Password))
            {
                Control.CustomMsgBox.Show(WindowBase.GetResString("ChangePWDEnterNewPWD"), this);
                return false;
            }
            else if (string.IsNullOrEmpty(txtConfirmNewPassword.Password))
            {
                Control.CustomMsgBox.Show(WindowBase.GetResString("ChangePWDEnterCFMPWD"), this);
                return false;
            }
            else if (txtNewPassword.Password != txtConfirmNewPassword.Password)
            {
                Control.CustomMsgBox.Show(WindowBase.GetResString("ChangePWDNotMatch"), this);
                return false;
            }
            return true;
        }

        private void btnSubscribe_Click(object sender, RoutedEventArgs e)
        {
            Control.CustomMsgBox.Show(WindowBase.GetResString("msgWinsettingstr"), this);

            // Same autologon pattern, aimed at the subscribe page with fixed query values.
            Uri url = new Uri(string.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/Secure/Subscribe.aspx?srcID=394500&refID=46162", Singleton<WebDAVSystem>.Instance.SessionID));
            System.Diagnostics.Process.Start(url.AbsoluteUri);
        }

        private void btnFreeUpgradeToGroupAccount_Click(object sender, RoutedEventArgs e)
        {
            Control.CustomMsgBox.Show(WindowBase.GetResString("msgWinsettingstr"), this);
            // Unlike the other links, this one uses /api/secure/autologon.aspx and passes gotoURL
            // as a full address built from api_host.
            Uri url = new Uri(string.Format(APIUtil.api_host + "/api/secure/autologon.aspx?sesID={0}&gotoURL=" + APIUtil.api_host + "/secure/Subscribe.aspx", Singleton<WebDAVSystem>.Instance.SessionID));
            System.Diagnostics.Process.Start(url.AbsoluteUri);
        }

        private void btnLaunchGroupAdminTool_Click(object sender, RoutedEventArgs e)
        {
            Uri url = new Uri(string.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/Desktop.aspx", Singleton<WebDAVSystem>.Instance.SessionID));
            System.Diagnostics.Process.Start(url.AbsoluteUri);
        }

        private void tbLockList_MouseLeftButtonUp(object sender, RoutedEventArgs e)
        {
            Uri url = new Uri(string.Format(APIUtil.api_host + "/secure/autologon.aspx?sesID={0}&gotoURL=/file/locklist.aspx", Singleton<WebDAVSystem>.Instance.SessionID));
            System.Diagnostics.Process.Start(url.AbsoluteUri);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_OpenCacheFolder(object sender, RequestNavigateEventArgs e)
        {
            // Opens the folder only if it exists. Otherwise the event is left unhandled.
            DirectoryInfo dirInfo = new DirectoryInfo(e.Uri.LocalPath);
            if (dirInfo.Exists)
            {
                Process.Start(new ProcessStartInfo(e.Uri.LocalPath));
                e.Handled = true;
            }
        }

        private void btnClearCache_Click(object sender, RoutedEventArgs e)
        {
            if (Control.CustomMsgBox.ShowYesOrNo(WindowBase.GetResString("sysClearCacheDeleteConfirm"), this).Value)
            {
                string cachePath = this.hlCacheDir.NavigateUri.LocalPath;
                long CacheFolderSize = 0;

                this.btnClearCache.IsEnabled = false;
                this.HideLoading();
                this.ShowLoading(WindowBase.GetResString("sysClearCacheDeleting"), true);
                // The whole window is disabled while the cache is cleared, and the completion
                // enables it again.
                this.IsEnabled = false;
                AsyncUI.AsyncRun<string>
                    (
                    () =>
                    {
                        try
                        {
                            // The clearing is done by the proxy server through its "CLEARDB"
                            // remote method. This window deletes no files itself.
                            Code.WebDAV.ProxyServer.ExecRemoteMethod("CLEARDB", "");
                        }
                        catch (Exception ex)
                        {
                            // The error text travels back as the result, and an empty string means
                            // success.
                            return ex.Message;
                        }
                        return "";
                    },
                    (result) =>
                    {
                        this.IsEnabled = true;
                        this.HideLoading();
                        // On success the button is re-enabled and the folder is rescanned. On
                        // failure only the message is shown.
                        if (string.IsNullOrEmpty(result))
                        {
                            this.btnClearCache.IsEnabled = true;
                            Control.CustomMsgBox.Show(WindowBase.GetResString("sysClearCacheDeleteFnished"), this);

                            calculateCacheFolderSize();
                        }
                        else
                            Control.CustomMsgBox.Show(result, this);
                    }
                    );
            }
        }

        private void calculateCacheFolderSize()
        {
            string rootPath = this.hlCacheDir.NavigateUri.LocalPath;
            DirectoryInfo cachePathRoot = new DirectoryInfo(rootPath);
            // A missing folder shows "0KB" without starting a scan.
            if (!cachePathRoot.Exists)
            {
                this.tbCacheSize.Text = "0KB";
                return;
            }
            // Placeholder text shown until the background total arrives.
            this.tbCacheSize.Text = "Scanning...";
            AsyncUI.AsyncRun<long>(
                () =>
                {
                    long size = this.calculaeFolderSize(rootPath);
                    return size;
                },
                (size) =>
                {
                    // Units step by 1024 using integer division, so values are truncated. For
                    // example, 1,500,000 bytes gives 1,500,000 / 1,048,576 = 1, shown as "1MB".
                    // Sizes of 1 TiB (1,099,511,627,776 bytes) or more are shown as a raw byte
                    // count.
                    if (size == 0)
                    {
                        this.tbCacheSize.Text = "0KB";
                    }
                    else if (size < 1024)
                    {
                        this.tbCacheSize.Text = size.ToString() + "B";
                    }
                    else if (size < 1048576)
                    {
                        this.tbCacheSize.Text = (size / 1024).ToString() + "KB";
                    }
                    else if (size < 1073741824)
                    {
                        this.tbCacheSize.Text = (size / 1048576).ToString() + "MB";
                    }
                    else if (size < 1099511627776L)
                    {
                        this.tbCacheSize.Text = (size / 1073741824).ToString() + "GB";
                    }
                    else
                    {
                        this.tbCacheSize.Text = size.ToString() + "B";
                    }
                });
        }

        /// <summary>
        /// Adds up file lengths in folderpath and, recursively, in every subfolder. An exception,
        /// such as access denied on a directory, ends counting at that level and returns what had
        /// been added so far. The total can therefore be smaller than the folder's real size.
        /// </summary>
        private long calculaeFolderSize(string folderpath)
        {
            long size = 0;
            try
            {
                string[] files = Directory.GetFiles(folderpath);
                if (files != null && files.Length > 0)
                {
                    foreach (string strCachePath in files)
                    {
                        FileInfo cachedFile = new FileInfo(strCachePath);
                        if (cachedFile.Exists)
                        {
                            size = size + cachedFile.Length;
                        }
                    }
                }
                string[] folders = Directory.GetDirectories(folderpath);
                if (folders != null && folders.Length > 0)
                {
                    foreach (string strFolder in folders)
                    {
                        size = size + this.calculaeFolderSize(strFolder);
                    }
                }
            }
            catch
            {
            }

            return size;
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            bool? resClear = Control.CustomMsgBox.ShowYesOrNo(WindowBase.GetResString("MsgClearLogAsk"), this);
            if (resClear.Value)
            {
                string dir = GetLogPath();
                string dirUI = GetLogPath("UILog");
                try
                {
                    // The names start with a backslash because GetLogPath returns folder paths
                    // with no trailing separator.
                    string[] logs = new string[2] { "\\info.log", "\\err.log" };

                    foreach (string s in logs)
                    {
                        // File.Delete does not fail on a missing file, so an absent log is not an
                        // error. A locked or denied file throws and sends control to the fallback.
                        File.Delete(dir + s);
                        File.Delete(dirUI + s);
                    }
                }
                catch (Exception)
                {
                    // The fallback passes both quoted folders to CMDDelete. Its rd /s /q removes
                    // each whole folder and everything in it, not only the two log files.
                    string deleteFailedStr = CMDDelete("\"" + dir + "\" \"" + dirUI + "\"");
                    if (!string.IsNullOrEmpty(deleteFailedStr))
                    {
                        LogUtil.LogError("\"" + dir + "\" \"" + dirUI + "\"" + " --- " + deleteFailedStr);
                    }
                }
                // The four boxes are reset whether the deletion worked or not.
                txtInfoLog.Text = "No Information";
                txtErrorLog.Text = "No Error";
                txtUIInfoLog.Text = "No Information";
                txtUIErrorLog.Text = "No Error";
            }
        }

        /// <summary>
        /// Runs cmd.exe with rd /s /q on the given path list. UseShellExecute must be true for the
        /// "runas" verb, which asks Windows for elevation. The method waits for the command to end
        /// and returns "" on exit code 0, or a permission message otherwise. Callers treat any
        /// non-empty return as a failure.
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
            process.WaitForExit();
            int val = process.ExitCode;
            if (val != 0)
            {
                return "You do not have permission to delete the file";
            }
            return "";
        }

        private void btnReload_Click(object sender, RoutedEventArgs e)
        {
            loadLog();
        }

        private bool isloadLoging = false;

        private void loadLog()
        {
            // The flag covers only the starting of the four reads. The finally block clears it as
            // soon as they are queued, and each read then fills its own box and field whenever it
            // completes.
            if (isloadLoging)
                return;
            isloadLoging = true;
            this.txtErrorLog.Text = "";
            this.txtInfoLog.Text = "";

            this.txtUIErrorLog.Text = "";
            this.txtUIInfoLog.Text = "";

            serviceLog = "";
            serviceErr = "";

            uiLog = "";
            uiErr = "";
            try
            {
                // "Loading..." stays in each box until that read's completion replaces it.
                txtInfoLog.Text = "Loading...";
                txtErrorLog.Text = "Loading...";
                txtUIErrorLog.Text = "Loading...";
                txtUIInfoLog.Text = "Loading...";
                loadServiceLog();
                loadServiceErr();

                loadUILog();
                loadUIErr();
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            finally { isloadLoging = false; }
        }

        /// <summary>
        /// Reads the tail of the service info log. A null from getBtyes, meaning the file was
        /// missing or unreadable, becomes an empty buffer and then the "No Information"
        /// placeholder. ASCII decoding turns every byte above 0x7F into '?'.
        /// </summary>
        private void loadServiceLog()
        {
            AsyncUI.AsyncRun<string>
            (
                () =>
                {
                    string dir = GetLogPath();
                    string filename = @"\info.log";
                    byte[] content = getBtyes(dir + filename);
                    if (content == null)
                        content = new byte[0];
                    string s = ASCIIEncoding.ASCII.GetString(content);
                    if (string.IsNullOrEmpty(s))
                        s = "No Information";
                    return s;
                },
                (result) =>
                {
                    // j counts whole 131072-character blocks. Only when there are two or more,
                    // meaning the length is at least 262144, is the text cut to its last 131072
                    // characters. For example, 300,000 characters gives j = 2 and the last 131,072
                    // are shown, while 200,000 gives j = 1 and all are shown. Runs of "???" are
                    // removed from what is shown.
                    long text_result_size = (long)result.Length;
                    int j = System.Convert.ToInt32(text_result_size / sizeFlag);
                    if (j > 1)
                    {
                        this.txtInfoLog.Text = result.Substring(System.Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                    }
                    else
                        this.txtInfoLog.Text = result.Replace("???", "");

                    // The emailed copy follows the same rule with 524288: the text is cut to its
                    // tail only at 1,048,576 characters or more, and the "???" runs stay in.
                    int k = System.Convert.ToInt32(text_result_size / sendSizeLimit);
                    if (k > 1)
                        this.serviceLog = result.Substring(System.Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                    else
                        this.serviceLog = result;
                }
            );
        }
        /// <summary>
        /// Works like loadServiceLog, but on err.log with the "No Error" placeholder, and fills
        /// txtErrorLog and serviceErr.
        /// </summary>
        private void loadServiceErr()
        {
            AsyncUI.AsyncRun<string>
            (
                () =>
                {
                    string dir = GetLogPath();
                    string filename = @"\err.log";
                    byte[] content = getBtyes(dir + filename);
                    if (content == null)
                        content = new byte[0];
                    string s = ASCIIEncoding.ASCII.GetString(content);
                    if (string.IsNullOrEmpty(s))
                        s = "No Error";
                    return s;
                },
                (result) =>
                {
                    long text_result_size = (long)result.Length;
                    int j = System.Convert.ToInt32(text_result_size / sizeFlag);
                    if (j > 1)
                    {
                        this.txtErrorLog.Text = result.Substring(System.Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                    }
                    else
                        this.txtErrorLog.Text = result.Replace("???", "");

                    int k = System.Convert.ToInt32(text_result_size / sendSizeLimit);
                    if (k > 1)
                        this.serviceErr = result.Substring(System.Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                    else
                        this.serviceErr = result;
                }
            );
        }


        /// <summary>
        /// UI-log counterpart of loadServiceLog, filling txtUIInfoLog and uiLog from info.log in
        /// the folder given for "UILog".
        /// </summary>
        private void loadUILog()
        {
            AsyncUI.AsyncRun<string>
                (
                    () =>
                    {
                        string dir = GetLogPath("UILog");
                        string filename = @"\info.log";
                        byte[] content = getBtyes(dir + filename);
                        if (content == null)
                            content = new byte[0];
                        string s = ASCIIEncoding.ASCII.GetString(content);
                        if (string.IsNullOrEmpty(s))
                            s = "No Information";
                        return s;
                    },
                    (result) =>
                    {
                        long text_result_size = (long)result.Length;
                        int j = System.Convert.ToInt32(text_result_size / sizeFlag);
                        if (j > 1)
                        {
                            this.txtUIInfoLog.Text = result.Substring(System.Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                        }
                        else
                            this.txtUIInfoLog.Text = result.Replace("???", "");

                        int k = System.Convert.ToInt32(text_result_size / sendSizeLimit);
                        if (k > 1)
                            this.uiLog = result.Substring(System.Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                        else
                            this.uiLog = result;
                    }
                );
        }
        /// <summary>
        /// UI-log counterpart of loadServiceErr, filling txtUIErrorLog and uiErr from err.log.
        /// </summary>
        private void loadUIErr()
        {
            AsyncUI.AsyncRun<string>
                (
                    () =>
                    {
                        string dir = GetLogPath("UILog");
                        string filename = @"\err.log";
                        byte[] content = getBtyes(dir + filename);
                        if (content == null)
                            content = new byte[0];
                        string s = ASCIIEncoding.ASCII.GetString(content);
                        if (string.IsNullOrEmpty(s))
                            s = "No Error";
                        return s;
                    },
                    (result) =>
                    {
                        long text_result_size = (long)result.Length;
                        int j = System.Convert.ToInt32(text_result_size / sizeFlag);
                        if (j > 1)
                        {
                            this.txtUIErrorLog.Text = result.Substring(System.Convert.ToInt32(result.Length - sizeFlag), sizeFlag).Replace("???", "");
                        }
                        else
                            this.txtUIErrorLog.Text = result.Replace("???", "");

                        int k = System.Convert.ToInt32(text_result_size / sendSizeLimit);
                        if (k > 1)
                            this.uiErr = result.Substring(System.Convert.ToInt32(result.Length - sendSizeLimit), sendSizeLimit);
                        else
                            this.uiErr = result;
                    }
                );
        }

        /// <summary>
        /// Opens the file with FileShare.ReadWrite | FileShare.Delete, so it can be read while a
        /// logger still writes to it. Returns null on any failure, including a missing file.
        /// </summary>
        private byte[] getBtyes(string filepath)
        {

            Stream st = null;
            try
            {
                st = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                long index_load = 0;
                long text_length = st.Length;
                // Files over 5 MB (5,242,880 bytes) are read only from their last part. For a
                // 6,000,000-byte file, reading starts at 757,120 and moves forward to just past
                // the next CR LF, so the text begins on a whole line. A CR not followed by LF is
                // passed over together with the byte after it, and the scan goes on.
                if (text_length > 1024 * 1024 * 5)
                {
                    index_load = text_length - 1024 * 1024 * 5;
                    st.Seek(index_load, SeekOrigin.Begin);
                    while (index_load < text_length)
                    {
                        int t = st.ReadByte();
                        index_load++;
                        if (t == 0x0D)
                        {
                            t = st.ReadByte();
                            index_load++;
                            if (t == 0x0A)
                            {
                                break;
                            }
                        }
                    }
                }
                // The buffer holds everything from index_load to the end of the file.
                byte[] result = new byte[text_length - index_load];
                // A single Read call fills the buffer from the current position to the end of the
                // file.
                st.Read(result, 0, result.Length);
                return result;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // The stream is closed on every path, including when null is returned.
                if (st != null)
                {
                    st.Close(); st.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the Log folder under Config.ProgramDataDir(), creating it when absent, so
        /// callers can append file names without checking that it exists.
        /// </summary>
        private string GetLogPath(string cases = "")
        {
            string path = Config.ProgramDataDir();
            path = Path.Combine(path, "Log");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return path;
        }
        #endregion

        /// <summary>
        /// The IsChecked test limits this to a real check. The setting is saved before logging
        /// starts.
        /// </summary>
        /// <summary>
        /// Saves the system options as WinSettings does: the start at Windows logon, the cache
        /// limit in bytes (the box holds megabytes), then the settings through the view model.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreateSubKey opens the per-user Run key, creating it when absent. When the box
                // is checked, a "DriveMappingTool" value is written with the quoted MapDrive.exe
                // path from the application base directory plus an autorun argument. When it is
                // unchecked, that value is removed, and passing false means no exception if it is
                // not there.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (cbxEnableAutoRun.IsChecked.Value)
                        run.SetValue("DriveMappingTool", "\"" + System.AppDomain.CurrentDomain.BaseDirectory + "MapDrive.exe\" autorun");
                    else
                        run.DeleteValue("DriveMappingTool", false);
                }
                // The box holds megabytes. Zero, a negative number or unparsable text saves 5 GiB
                // instead. For example, 2048 is saved as 2,147,483,648 bytes.
                long maxCacheSize = TALRORO.Common.Util.StringUtil.StrToLong(tbMaxCacheSize.Text, 0);
                maxCacheSize = maxCacheSize > 0 ? maxCacheSize * 1024L * 1024L : 5L * 1024L * 1024L * 1024L;
                WebDAVConfigHelper.Singleleton.SetValue("MaximumCacheSize", maxCacheSize.ToString());
            }
            catch (Exception ex)
            {
                // A registry or config failure is logged, and the settings save below still runs.
                LogUtil.LogError(ex);
            }
            // This line sits outside the try block, so Int64.Parse throws on non-numeric text.
            // txtSynchronizeTime_TextChanged keeps that box numeric.
            StaticView.vmSettings.SaveData(cbxEnableAutoRun.IsChecked.Value, cbxEnableSubst.IsChecked.Value, tsbEnableAutoLock.IsTurnOn,
                cbxEnableShellExtension.IsChecked.Value, cbxEnableSynchronize.IsChecked.Value, Int64.Parse(txtSynchronizeTime.Text), cbxSyncCacheEngine.IsChecked.Value);
            // The message shown depends on the IsInstallShellExtensionSuccess config flag, not on
            // the outcome of the save above.
            if (TALRORO.Common.Util.StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsInstallShellExtensionSuccess")))
                Control.CustomMsgBox.Show(GetResString("SaveSettingsSuccess"), this);
            else
                Control.CustomMsgBox.Show(GetResString("SaveSettingsNeedPermission"), this);
        }

        private void chbEventLog_Checked(object sender, RoutedEventArgs e)
        {
            if (this.chbEventLog.IsChecked == true)
            {
                StaticView.vmSettings.SaveData((bool)this.chbEventLog.IsChecked);
                // LogUtil's flag is set before Start is called.
                LogUtil.IsEnabled = true;
                LogUtil.Start();
            }
        }

        private void chbEventLog_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.chbEventLog.IsChecked == false)
            {
                // Mirrors the checked handler: saves false, clears IsEnabled, then stops logging.
                StaticView.vmSettings.SaveData((bool)this.chbEventLog.IsChecked);
                LogUtil.IsEnabled = false;
                LogUtil.Stop();
            }
        }

        private void btnSendEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This is the default recipient. A non-empty "supportEmail" entry replaces it, and
                // a notice box says so.
                string recipient = "support@filestream-host.example";
                string supportEmail = DictUtil.GetValueWithDefault<string>("supportEmail", "");
                if (!string.IsNullOrEmpty(supportEmail))
                {
                    recipient = supportEmail;
                    MessageBox.Show("You are in test mode, your logs will send to your test email (" + supportEmail + ")!\r" +
                        "If you want to quit test mode, just remove the 'supportEmail' in your settings.");
                }
                // The subject and the opening line both carry the Username value from AppConfig.
                string subject = "Live File Stream  --" + TALRORO.Common.Util.Singleton<AppConfig>.Instance.GetValue("Username");
                string restxt = "This is the event log of " + TALRORO.Common.Util.Singleton<AppConfig>.Instance.GetValue("Username");
                // Only the service info and error tails go into the body, each capped at 524,288
                // characters by the load completions.
                restxt += "\r\n------------------Info log-----------------------------\r\n" + this.serviceLog +
                    "\r\n------------------Error log-----------------------------\r\n" + this.serviceErr;
                // The first Replace turns "\r\n\n\r\n" into a single "\r\n". The second turns each
                // "\n\n" into "\n", so "a\n\nb" becomes "a\nb".
                restxt = restxt.Replace("\r\n\n\r\n", "\r\n").Replace("\n\n", "\n");
                // The send page opens modally, centred on this window.
                Control.SendEmailPage sendpage = new Control.SendEmailPage(recipient, subject, restxt);
                sendpage.Owner = this;
                sendpage.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                sendpage.ShowDialog();
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex.Message + "---" + ex.StackTrace);
            }
        }
        #region NumberOnly
        private void txtSynchronizeTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The parsed number, named version, is written back and then clamped to the range 1 to
            // 10000. Non-numeric text parses to 0 and becomes "1", "20000" becomes "10000", and
            // "007" becomes "7". This is what keeps the box parseable for Int64.Parse in
            // btnSave_Click.
            int version = TALRORO.Common.Util.StringUtil.StrToInt(this.txtSynchronizeTime.Text, 0);
            this.txtSynchronizeTime.Text = version.ToString();
            if (version < 1)
                this.txtSynchronizeTime.Text = "1";
            if (version > 10000)
                this.txtSynchronizeTime.Text = "10000";
        }
        #endregion

        #region Update
        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The Tag works as state: "100" means check and "101" means download. A found update
            // sets the Tag to the int 101, whose ToString is "101", so the next click starts the
            // download.
            if (btnUpdate.Tag.ToString().Equals("100"))
            {
                HideLoading();
                ShowLoading("Loading...", true);
                AsyncUI.AsyncRun<FuncResult<TALRORO.APILibrary.MOD.WebDAVUpdateModel>>(
                    () =>
                    {
                        // Asks the API for the latest release. A false Result leaves the current
                        // version shown.
                        return Singleton<APIUtil>.Instance.APIUpdateDMT(1, "latest");
                    }, (result) =>
                    {
                        HideLoading();
                        if (result.Result)
                        {
                            try
                            {
                                // The server version must split into exactly three dot-separated
                                // parts. Anything else shows the current version.
                                string[] versions = result.ObjValue.Version.Split(new char[] { '.' });
                                if (versions.Count() == 3)
                                {
                                    Uri webUri = new Uri(result.ObjValue.DownloadUrl);
                                    string major = versions[0];
                                    string minor = versions[1];
                                    string build = versions[2];
                                    // The versions are compared by major, then minor, then build.
                                    // Running 2.3.10 against a server "2.4.0" gives equal majors
                                    // and minor 3 < 4, so the download is offered. Against
                                    // "2.3.9", build 10 is not below 9, so the current version is
                                    // shown. A non-numeric part makes int.Parse throw, which the
                                    // catch handles.
                                    if (ver.Major < int.Parse(major))
                                    {
                                        download = webUri.AbsoluteUri;
                                        tbUpdateTips.Text = string.Format(GetResString("VersionMsg"), result.ObjValue.Version);
                                        btnUpdate.Tag = 101;
                                        btnUpdate.Content = "Download";
                                    }
                                    else if (ver.Major == int.Parse(major) && ver.Minor < int.Parse(minor))
                                    {
                                        download = webUri.AbsoluteUri;
                                        tbUpdateTips.Text = string.Format(GetResString("VersionMsg"), result.ObjValue.Version);
                                        btnUpdate.Tag = 101;
                                        btnUpdate.Content = "Download";
                                    }
                                    else if (ver.Major == int.Parse(major) && ver.Minor == int.Parse(minor) && ver.Build < int.Parse(build))
                                    {
                                        download = webUri.AbsoluteUri;
                                        tbUpdateTips.Text = string.Format(GetResString("VersionMsg"), result.ObjValue.Version);
                                        btnUpdate.Tag = 101;
                                        btnUpdate.Content = "Download";
                                    }
                                    else
                                        tbUpdateTips.Text = string.Format(GetResString("VersionNum"), ver.Major + "." + ver.Minor + "." + ver.Build);
                                }
                                else
                                    tbUpdateTips.Text = string.Format(GetResString("VersionNum"), ver.Major + "." + ver.Minor + "." + ver.Build);
                            }
                            catch (Exception exp)
                            {
                                LogUtil.LogError(exp.Message + "---" + exp.StackTrace);
                                tbUpdateTips.Text = string.Format(GetResString("VersionNum"), ver.Major + "." + ver.Minor + "." + ver.Build);
                            }
                        }
                        else
                            tbUpdateTips.Text = string.Format(GetResString("VersionNum"), ver.Major + "." + ver.Minor + "." + ver.Build);
                    });


                // This line logs the time of the click. It runs right after the request is queued,
                // before any reply has arrived.
                LogUtil.LogInfo("Manually check update at " + DateTime.Now.ToString());
            }
            else if (btnUpdate.Tag.ToString().Equals("101"))
            {
                // download holds the address stored when a newer version was found.
                Process.Start(download);
            }
        }
        private string download = "";
        #endregion

        #region FeedBack
        private void btnFeedBack_Click(object sender, RoutedEventArgs e)
        {
            // Host and SessionID are read from WellaNoSystem at click time.
            string url = string.Format("Https://{0}/mobileapp/feedback/feedback.aspx?sesID={1}&Client=DMT", WellaNoSystem.Instance.Host, WellaNoSystem.Instance.SessionID);
            Process.Start(url);
        }
        #endregion

        #region HyperLink
        private void tbSysLogFolder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            TextBlock tb = sender as TextBlock;
            Uri webUri;
            // A Tag of "0" opens the UI log folder, and any other Tag opens the service log
            // folder. InitCacheInfo gives both links the same path.
            if (tb.Tag.ToString() == "0")
            {
                webUri = this.hlUILogDir.NavigateUri;
            }
            else
            {
                webUri = this.hlLogDir.NavigateUri;
            }
            DirectoryInfo dirInfo = new DirectoryInfo(webUri.LocalPath);
            if (dirInfo.Exists)
            {
                Process.Start(new ProcessStartInfo(webUri.LocalPath));
                e.Handled = true;
            }
        }
        #endregion


        #region Advance Mapping
        private void cbxEnableSubst_Checked(object sender, RoutedEventArgs e)
        {
        }
        private void btnConvertToSubstDrive_Click(object sender, RoutedEventArgs e)
        {
            // The config and the view model switch to subst mode before the conversion starts, and
            // they stay switched whatever the outcome.
            if (Control.CustomMsgBox.ShowYesOrNo(WindowBase.GetResString("ConvertToSubstDriveConfirmStr"), this, "YES", "NO", 0).Value)
            {
                WebDAVConfigHelper.Singleleton.SetValue("IsSubst", "true");
                StaticView.vmSettings.IsEnableSubst = true;

                this.ShowLoading(WindowBase.GetResString("ConvertToSubstDriveAnimationStr"), true);
                AsyncUI.AsyncRun<List<string>>
                (
                    () =>
                    {
                        // Returns the entries that could not be converted. Null or an empty list
                        // means nothing is reported.
                        return Code.WebDAV.Windows.WindowsWebDAV.ConvertToSubstDrives();
                    },
                    (res) =>
                    {
                        this.HideLoading();
                        if (res != null && res.Count > 0)
                        {
                            // Joins the failed entries with ", ": ["A", "B", "C"] gives "A, B, C".
                            string ls = "";
                            foreach (string s in res)
                            {
                                if (string.IsNullOrEmpty(ls))
                                    ls += s;
                                else
                                    ls += ", " + s;
                            }
                            Control.CustomMsgBox.Show("Failed to convert " + ls + ", please convert again.", this);
                        }
                    }
                );
            }
        }
        private void btnRepairSubstDrive_Click(object sender, RoutedEventArgs e)
        {
            if (Control.CustomMsgBox.ShowYesOrNo(WindowBase.GetResString("RepairSubstDriveConfirmStr"), this, "YES", "NO", 0).Value)
            {
                WebDAVConfigHelper.Singleleton.SetValue("IsSubst", "true");
                StaticView.vmSettings.IsEnableSubst = true;
                // The button stays disabled until the repair's completion re-enables it.
                btnRepairSubstDrive.IsEnabled = false;

                this.ShowLoading(WindowBase.GetResString("RepairSubstDriveAnimationStr"), true);
                AsyncUI.AsyncRun<List<string>>
                (
                    () =>
                    {
                        return Code.WebDAV.Windows.WindowsWebDAV.RepairSubstDrives();
                    },
                    (res) =>
                    {
                        btnRepairSubstDrive.IsEnabled = true;
                        this.HideLoading();
                        if (res != null && res.Count > 0)
                        {
                            string ls = "";
                            foreach (string s in res)
                            {
                                if (string.IsNullOrEmpty(ls))
                                    ls += s;
                                else
                                    ls += ", " + s;
                            }
                            Control.CustomMsgBox.Show("Failed to repair " + ls + ", please repair them again.", this);
                        }
                    }
                );
            }
        }
        #endregion

        /// <summary>
        /// Deletes the service info and error logs through FileSystemUtil, reloads the views, and
        /// then shows the confirmation.
        /// </summary>
        private void tbClearLog_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bool? resClear = Control.CustomMsgBox.ShowYesOrNo("Are you sure you want to delete the log files?", this, "YES", "NO", 0);
            if (resClear.Value)
            {
                string dir = GetLogPath();

                string file1 = dir + @"\info.log";
                string file2 = dir + @"\err.log";
                FileSystemUtil.DeleteFile(file1);
                FileSystemUtil.DeleteFile(file2);

                // The reload re-reads the folder, and files that no longer exist bring up the "No
                // Information" and "No Error" placeholders.
                loadLog();

                Control.CustomMsgBox.Show("The log files have been deleted successfully.", this);
            }
        }
    }
}
