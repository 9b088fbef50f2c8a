/*
 * Drives the WPF logon window and its built-in sign-up panel, persisting credentials through the
 * AppConfig singleton with the password stored via StringUtil.EncryptCustomString. On load, the
 * saved username and decrypted password fill the fields, and on a first load both being present
 * triggers an automatic logon. A logon runs APIUtil.Logon off the UI thread through
 * AsyncUI.AsyncRun. When the result carries status 69, its description is opened in a
 * WebBrowserPage dialog whose verdict comes back through Recieve. Success stores the credentials
 * and session ID, opens TaskManager and closes this window. Sign-up validates the form, then
 * blocks a background call for up to 10 seconds waiting for the server callback, and
 * btnReturn_Click moves the new account back into the logon fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Control;
using TALRORO.DriveMapping.Code.WebDAV;
using System.Threading;
using TALRORO.APILibrary.API;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.Windows.Input;
using System.ComponentModel;

namespace TALRORO.DriveMapping
{
    #region BindingClass

    /// <summary>
    /// Holds the two logon check-box flags for data binding; Logon keeps one static instance shared
    /// by every Logon window.
    /// </summary>
    public class BindingClass : INotifyPropertyChanged
    {
        private bool _isAutoLogon;
        public bool IsAutoLogonBinding
        {
            get { return this._isAutoLogon; }
            // Raises PropertyChanged on every set, even when the value does not change.
            set { this._isAutoLogon = value; this.NotifyPropertyChange("IsAutoLogonBinding"); }
        }

        private bool _isRememberLogonInfo;
        public bool IsRememberLogonInfoBinding
        {
            get { return this._isRememberLogonInfo; }
            set { this._isRememberLogonInfo = value; this.NotifyPropertyChange("IsRememberLogonInfoBinding"); }
        }

        // 这个地方一定要实现这个接口，当你改变成员值时通知UI改变，否则绑定的控件不会自动改变显示
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Skips raising the event when no control has subscribed.
        /// </summary>
        private void NotifyPropertyChange(string propertyName)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    #endregion

    public partial class Logon : WindowBase
    {
        /// <summary>
        /// Auto-logon in WinLogon_Loaded happens only while this is true; the parameterless
        /// constructor always sets it.
        /// </summary>
        private bool _isFirstLoad;

        // Note: use to keep the isAutoRun in memory, avoid read configuration keep file in IO visit.
        bool isAutoRun = SetAutorunWhenReboot.IsAutoRunWhenReboot;

        // Note: intial the logon binding class, keep setting in memory
        private static BindingClass bindingClass = new BindingClass();

        /// <summary>
        /// Shows the loading indicator when the window returns to Normal and hides it when the
        /// window is minimized or maximized. This constructor alone hooks StateChanged.
        /// </summary>
        public Logon()
        {
            ResManager.SetDefaultDict(this);
            this._enableAbout = true;
            InitializeComponent();
            // if the pro define to distinguish the function, could do it in here.
            if (Config.IsResellerVersion)
            {
                navigateTextBlock.Visibility = Visibility.Hidden;
            }

            this._isFirstLoad = true;

            StateChanged += (sender, e) =>
            {
                if (this.WindowState == WindowState.Normal)
                    ChangeLoadingVisible(true);
                else
                    ChangeLoadingVisible(false);
            };
        }

        /// <summary>
        /// Lets the caller pass false to suppress auto-logon. This constructor does not hook the
        /// StateChanged handler.
        /// </summary>
        public Logon(bool isFirstLoad)
        {
            ResManager.SetDefaultDict(this);
            this._enableAbout = true;
            InitializeComponent();
            // if the pro define to distinguish the function, could do it in here.
            if (Config.IsResellerVersion)
            {
                navigateTextBlock.Visibility = Visibility.Hidden;
            }

            this._isFirstLoad = isFirstLoad;
        }

        /// <summary>
        /// Puts the window back in the taskbar on each activation, undoing the hiding done in
        /// WinLogon_Loaded for a minimized autorun start.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            ShowInTaskbar = true;
        }

        /// <summary>
        /// window loaded function, the widow binding property and initial function will be processed in this function
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void WinLogon_Loaded(object sender, RoutedEventArgs e)
        {
            // isAutoRun was read once when the window was constructed, so a setting change made
            // after that is not seen here.
            if (this.isAutoRun)
            {
                // Note: when the pc reboot and start 
                this.WindowState = WindowState.Minimized;
            }

            // Note: intial the logon binding class, keep setting in memory
            this.DataContext = bindingClass;
            // Both flags are forced to true on every load; because bindingClass is static, this
            // also overwrites values set by an earlier Logon window.
            bindingClass.IsAutoLogonBinding = true;
            bindingClass.IsRememberLogonInfoBinding = true;
            String username = TALRORO.Common.Util.Singleton<AppConfig>.Instance.GetValue("Username");
            String encryptPassword = TALRORO.Common.Util.Singleton<AppConfig>.Instance.GetValue("Password");
            txtUsername.Text = TALRORO.Common.Util.Singleton<AppConfig>.Instance.GetValue("Username");
            // The stored password is encrypted, so it is decrypted before being placed in the box.
            txtPassword.Password = StringUtil.DecryptCustomString(encryptPassword);

            // Note: Auto logon function body
            if (!String.IsNullOrEmpty(txtUsername.Text) && !String.IsNullOrEmpty(txtPassword.Password))
            {
                // Auto-logon needs both a stored username and a stored password that decrypts to a
                // non-empty value, and runs only on a first load.
                if (this._isFirstLoad)
                {
                    if (this.WindowState == WindowState.Minimized)
                    {
                        // A minimized autorun logon stays out of the taskbar until the window is
                        // activated.
                        this.ShowInTaskbar = false;  
                    }
                    // A null sender marks the call as coming from code, not a click.
                    this.btnLogon_Click(null, null);
                }
            }

        }

        /// <summary>
        /// Function: Using click the button to start the authentication progress
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnLogon_Click(object sender, RoutedEventArgs e)
        {
            // Both values are trimmed, so input made only of spaces counts as empty.
            String username = txtUsername.Text.Trim();
            String password = txtPassword.Password.Trim();

            string exceptionDescription = "";

            // Judge if the username is empty
            if (String.IsNullOrEmpty(username))
            {
                // Messages build up: with both fields empty the text is the username message, a
                // line break, then the password message; with only the password empty it starts
                // with a line break.
                exceptionDescription = GetResString("LogonErrorUsernameRequired") ?? "";
            }

            // Judge if the password is empty
            if (String.IsNullOrEmpty(password))
            {
                exceptionDescription = exceptionDescription + "\r\n" + GetResString("LogonErrorPasswordRequired");
            }

            if (!String.IsNullOrEmpty(exceptionDescription))
            {
                CustomMsgBox.Show(exceptionDescription, this);
            }
            else
            {
                // The button stays disabled while the request runs and is enabled again only on
                // failure, because on success the window closes.
                btnLogon.IsEnabled = false;

                LogonByUserNameAndPassword(username, password);
            }
        }

        /// <summary>
        /// Swaps the logon panel for the sign-up panel inside the same window.
        /// </summary>
        private void btnSignUp_Click(object sender, RoutedEventArgs e)
        {
            logonGrid.Visibility = Visibility.Collapsed;
            logonBtnGrid.Visibility = Visibility.Collapsed;
            signUpGrid.Visibility = Visibility.Visible;
            signUpBtnGrid.Visibility = Visibility.Visible;

        }

        private void btnSubmit_Click(object sender, RoutedEventArgs e)
        {
            String userName = tbUserName.Text.Trim();
            String password = pbPassword.Password.Trim();
            String email = tbEmail.Text.Trim();

            // Judge if the username is empty
            if (String.IsNullOrEmpty(userName))
            {
                CustomMsgBox.Show(GetResString("MsgUsernameNeeded"), this);
                return;
            }

            // Judge if the username is valid by regular expression 
            string userNameRegex = @"^[a-zA-Z0-9_]*$";
            var generalNameRegex = new System.Text.RegularExpressions.Regex(userNameRegex);
            bool isUserMatched = generalNameRegex.IsMatch(userName);
            if (!isUserMatched)
            {
                CustomMsgBox.Show(GetResString("MsgUsernameInvalid"), this);
                return;
            }


            // Judge if the email is empty
            if (String.IsNullOrEmpty(email))
            {
                CustomMsgBox.Show(GetResString("MsgEmailNeeded"), this);
                return;
            }

            // Judge if the email is valid by regular expression 
            string emailRegex = @"^\w+([\.-]?\w+)*@\w+([\.-]?\w+)*(\.\w{2,3})+$";
            var emailReg = new System.Text.RegularExpressions.Regex(emailRegex);
            bool isMatched = emailReg.IsMatch(email);
            if (!isMatched)
            {
                CustomMsgBox.Show(GetResString("MsgEmailInvalid"), this);
                return;
            }

            // Reject email addresses of the service's own domain
            string emailRegex2 = @"@wellano.com";
            // Regex.Match returns an empty match when nothing is found, and its ToString is then
            // empty, so any non-empty text means the pattern occurs somewhere in the address.
            string Match = System.Text.RegularExpressions.Regex.Match(email, emailRegex2).ToString();
            if (!String.IsNullOrEmpty(Match))
            {
                CustomMsgBox.Show(GetResString("MsgEmailInvalid"), this);
                return;
            }

            // Judge if the password is empty
            if (String.IsNullOrEmpty(password))
            {
                CustomMsgBox.Show(GetResString("MsgPasswordNeeded"), this);
                return;
            }

            // Judge if the pbPassword and pbConfirm are same
            if (!password.Equals(pbConfirm.Password.Trim()))
            {
                CustomMsgBox.Show(GetResString("MsgPasswordNotEqualToConform"), this);
                return;
            }

            ShowLoading(GetResString("SignUpProcessing"), true, null);

            // Using the asynchronously
            AsyncUI.AsyncRun(() =>
            {
                return this.APISignUpNewUser(userName, password, email);

            }, (result) =>
            {
                HideLoading();

                // Both the literal token and its localized resource text count as the same
                // outcome. The literal gets the activation message, and the resource text is shown
                // as it stands.
                if (result == "NeedConfirm" || result == DictUtil.GetResource("API.NeedConfirm"))
                {
                    if (result != "NeedConfirm")
                        CustomMsgBox.Show(DictUtil.GetResource("API.NeedConfirm"), this);
                    else
                        CustomMsgBox.Show(GetResString("MsgAccountNeedActivation"), this);
                    // A non-null sender takes the branch in btnReturn_Click that saves the
                    // username with an empty password, so no logon is attempted yet.
                    this.btnReturn_Click(this, null);
                }
                else if (result == "NoNeedConfirm" || result == DictUtil.GetResource("API.NotLogOn"))
                {
                    CustomMsgBox.Show(GetResString("MsgSignUpSuccess"), this);
                    // A null sender saves the encrypted password and logs on at once.
                    this.btnReturn_Click(null, null);
                }
                else if (!String.IsNullOrEmpty(result))
                {
                    CustomMsgBox.Show(result, this);
                }
                else
                {
                    // An empty result also occurs when no callback arrives within the 10-second
                    // wait, because description stays empty.
                    CustomMsgBox.Show("unkown error!", this);
                }
            });
        }

        /// <summary>
        /// Called on the background thread, it blocks until ActionCallback sets the event or 10
        /// seconds pass. If the callback fires after 3 seconds, its Description is returned; if
        /// none fires in time, an empty string is returned.
        /// </summary>
        private string APISignUpNewUser(string name, string password, string email)
        {
            string description = string.Empty;

            ManualResetEvent _taskAbortEvent = new ManualResetEvent(false);

            APIBase<bool> api = new APISignup(name, password, email, "", "");
            api.ActionCallback += (exeResult) =>
            {
                description = exeResult.Description;
                _taskAbortEvent.Set();
            };
            api.SendRequestToServer();

            // The wait's return value is ignored, so a timeout is seen only as an empty
            // description.
            _taskAbortEvent.WaitOne(10 * 1000);

            return description;
        }

        /// <summary>
        /// Restores the logon panel and clears all four sign-up inputs, including when it is called
        /// from btnReturn_Click.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            logonGrid.Visibility = Visibility.Visible;
            logonBtnGrid.Visibility = Visibility.Visible;
            signUpGrid.Visibility = Visibility.Collapsed;
            signUpBtnGrid.Visibility = Visibility.Collapsed;

            this.tbUserName.Clear();
            this.tbEmail.Clear();
            this.pbPassword.Clear();
            this.pbConfirm.Clear();

        }

        private void btnReturn_Click(object sender, RoutedEventArgs e)
        {
            // first need public the retrun name and password publicly.
            if (sender == null)
            {
                // The sign-up values are copied into config and into the logon fields before
                // btnCancel_Click clears the sign-up boxes; btnLogon_Click then reads the copied
                // logon fields.
                TALRORO.Common.Util.Singleton<AppConfig>.Instance.SetValue("Username", this.tbUserName.Text.Trim());
                TALRORO.Common.Util.Singleton<AppConfig>.Instance.SetValue("Password", StringUtil.EncryptCustomString(this.pbPassword.Password.Trim()));

                this.txtUsername.Text = this.tbUserName.Text.Trim();
                this.txtPassword.Password = this.pbPassword.Password.Trim();

                // void any null problem, firstly do the cancel function then do logon function.
                this.btnCancel_Click(null, null);
                this.btnLogon_Click(null, null);
            }
            else
            {
                TALRORO.Common.Util.Singleton<AppConfig>.Instance.SetValue("Username", this.tbUserName.Text.Trim());
                // Storing an empty password keeps WinLogon_Loaded and IsSignUpNeedConfirm_changed
                // from attempting a logon with it.
                TALRORO.Common.Util.Singleton<AppConfig>.Instance.SetValue("Password", "");

                this.txtUsername.Text = this.tbUserName.Text.Trim();
                this.txtPassword.Clear();

                // void any null problem, firstly do the cancel function then do logon function.
                this.btnCancel_Click(null, null);
            }
        }

        /// <summary>
        /// Function: Access to use username/password to authticate
        /// </summary>
        public void LogonByUserNameAndPassword(string username, string password)
        {
            // The loading overlay is hidden in the completion handler, whatever the outcome.
            ShowLoading(GetResString("LogonLogging"), true, null);

            AsyncUI.AsyncRun(() =>
            {
                return Code.Singleton<APIUtil>.Instance.Logon(username, password, false);

            }, (result) =>
            {
                this.HideLoading();

                // For status 69, Description is treated as a URL and loaded in a modal browser
                // dialog, and the dialog's verdict replaces Description.
                if (result.StatusCode == 69)
                {
                    WebBrowserPage w = new WebBrowserPage();
                    w.Owner = this;
                    w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    w.ResultCallback = Recieve;
                    w.SetLoadingURL(result.Description);
                    // ShowDialog blocks until the dialog closes, so _result is read afterwards and
                    // holds whatever Recieve last stored.
                    w.ShowDialog();

                    if (this._result.Result)
                    {
                        // Clearing Description routes the flow to the success path below.
                        result.Description = "";
                    }
                    else
                    {
                        if (String.IsNullOrEmpty(this._result.Description))
                        {
                            // A failure with no text of its own gets a standard resource message,
                            // so the flow still takes the failure path.
                            result.Description = DictUtil.GetResource("API.VerifyDeviceStatusCode2");
                        }
                        else
                            result.Description = this._result.Description;
                    }
                }

                // A non-empty Description is the failure signal for both normal and status-69
                // results.
                if (!String.IsNullOrEmpty(result.Description))
                {
                    CustomMsgBox.Show(result.Description, this);
                    this.btnLogon.IsEnabled = true;
                }
                else
                {
                    this.DoActionAfterAuthentication(username, password);
                }
            });
        }

        /// <summary>
        /// Written by the WebBrowserPage callback and read after that dialog closes; the field is
        /// kept between logon attempts.
        /// </summary>
        private FuncResult<bool> _result = new FuncResult<bool>();

        /// <summary>
        /// Passed to WebBrowserPage as ResultCallback and only stores the result it receives.
        /// </summary>
        private void Recieve(FuncResult<bool> result)
        {
            this._result = result;
        }

        /// <summary>
        /// Function: do Something after the authticate success.
        /// </summary>
        private void DoActionAfterAuthentication(String username, String password)
        {
            //Store sestion ID while logon succeeded.
            TALRORO.Common.Util.Singleton<AppConfig>.Instance.SetValue("Username", username);
            // The password is saved encrypted, matching the decryption in WinLogon_Loaded and
            // IsSignUpNeedConfirm_changed.
            TALRORO.Common.Util.Singleton<AppConfig>.Instance.SetValue("Password", StringUtil.EncryptCustomString(password));
            TALRORO.Common.Util.Singleton<AppConfig>.Instance.SetValue("SessionID", Code.Singleton<WebDAVSystem>.Instance.SessionID);

            // TaskManager opens at this window's position and stays minimized when this window was
            // minimized, so an autorun logon stays in the background.
            TaskManager task = new TaskManager();
            task.Left = this.Left;
            task.Top = this.Top;
            if (this.WindowState == WindowState.Minimized)
                task.WindowState = WindowState.Minimized;
            task.Show();

            this.Close();
        }

        #region text control region
        /// <summary>
        /// Enter in the logon inputs starts a logon, as the Logon button does.
        /// </summary>
        private void InputBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.btnLogon_Click(null, null);

            }
        }

        private void input_keydown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in the sign-up fields submits the form, as the Submit button does.
                this.btnSubmit_Click(null, null);
            }
        }

        #endregion

        /// <summary>
        /// Opens the forgot-password page in the default web browser
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void hyperlink0_Click(object sender, RoutedEventArgs e)
        {
            // The URL is built from APIUtil.api_host plus the path constant and opened by the
            // shell's default handler.
            System.Diagnostics.Process.Start(APIUtil.api_host + APIURLsPool.API_FogotPassword);
        }

        /// <summary>
        /// Nullable so that its initial null state is distinct from both sign-up outcomes.
        /// </summary>
        public Boolean? IsSignUpNeedConfirm
        {
            get { return (Boolean?)GetValue(IsSignUpNeedConfirmProperty); }
            set { SetValue(IsSignUpNeedConfirmProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IsSignUpNeedConfirm.  This enables animation, styling, binding, etc...
        // It starts unset (null), so the first sign-up's outcome, false or true, is a change.
        public static readonly DependencyProperty IsSignUpNeedConfirmProperty =
            DependencyProperty.Register("IsSignUpNeedConfirm", typeof(Boolean?), typeof(WindowBase), new PropertyMetadata(null, IsSignUpNeedConfirm_changed));

        /// <summary>
        /// WPF calls this only when the value actually changes. If a password is stored, the saved
        /// credentials are filled in and a logon starts at once; otherwise only the username is
        /// filled in and the password box is cleared.
        /// </summary>
        private static void IsSignUpNeedConfirm_changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The property is registered on WindowBase, so other window types can raise this
            // callback, and the cast skips them.
            Logon obj = d as Logon;
            if (obj != null)
            {
                if (TALRORO.Common.Util.Singleton<AppConfig>.Instance.GetValue("Password") != "")
                {
                    obj.txtUsername.Text = TALRORO.Common.Util.Singleton<AppConfig>.Instance.GetValue("Username");
                    obj.txtPassword.Password = StringUtil.DecryptCustomString(TALRORO.Common.Util.Singleton<AppConfig>.Instance.GetValue("Password"));

                    obj.btnLogon_Click(null, null);
                }
                else
                {
                    obj.txtUsername.Text = TALRORO.Common.Util.Singleton<AppConfig>.Instance.GetValue("Username");
                    obj.txtPassword.Password = "";
                }
            }
        }

        #region check box function
        private void cbxLogonAutoChecked_Changed(object sender, RoutedEventArgs e)
        {

        }

        private void cbxRememberInfoChecked_Changed(object sender, RoutedEventArgs e)
        {


        }
        #endregion
        /// <summary>
        /// Restores a minimized window before activating it, since activating alone leaves it
        /// minimized.
        /// </summary>
        private void ActivateWindow()
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            this.Activate();
        }

        /// <summary>
        /// Opens the SignUp window; its result comes back through IsSignUpNeedConfirm.
        /// </summary>
        private void hlSignUp_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal and receives this window so it can report back through
            // IsSignUpNeedConfirm.
            SignUp signUp = new SignUp(this);
            signUp.Owner = this;
            signUp.ShowDialog();
        }

        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SSOLogon sso = new SSOLogon();
            sso.Owner = this;

            // The logon window closes only when the SSO dialog returns true; a cancel or false
            // leaves it open.
            if (sso.ShowDialog() == true)
            {
                this.Close();
            }
        }
    }
}
