/*
 * Registers a new account from a username, email and password form, then returns to the parent
 * Logon window. btnSignUp_Click validates the fields in order and stops at the first failure with
 * a message. It then runs APISignUpNewUser through AsyncUI.AsyncRun, which blocks until the server
 * replies or ten seconds pass. The description string that comes back selects the outcome, and the
 * two success outcomes close the form through btnReturn_Click. That handler stores the credentials
 * and tells Logon whether confirmation is still needed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.Threading;
using System.Text.RegularExpressions;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Control;

namespace TALRORO.DriveMapping
{
    public partial class SignUp : WindowBase
    {
        /// <summary>
        /// Runs once, before the first SignUp is created, and starts WellaNoSystem only when it has
        /// no Host yet.
        /// </summary>
        static SignUp() {
            if (WellaNoSystem.Instance.Host == null) {
                WellaNoSystem.Instance.StartApp("", "www.wellano.com", "YOUR_APP_ID", "10", false, true); 
            }
        }

        /// <summary>
        /// Cast to Logon in btnReturn_Click, so it must be a Logon for the flag assignment there to
        /// succeed.
        /// </summary>
        private object _parentWindow;
        public SignUp(WindowBase parent)
        {
            InitializeComponent();
            this.Title = WindowBase.GetResString("TitleSignUp"); 
            this._parentWindow = parent;
        }

        private void SignUp_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void input_keydown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter behaves like clicking the sign-up button; the handler does not use its
                // sender or event arguments.
                this.btnSignUp_Click(null, null);
            }
        }

        private void btnSignUp_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in this order: username, email and password must be non-empty, then the
            // two passwords must match, then the username and email formats are checked.
            if (string.IsNullOrEmpty(this.tbUserName.Text.Trim()))
            {
                CustomMsgBox.Show(WindowBase.GetResString("MsgUsernameNeeded"), this); 
                return; 
            }
            if (string.IsNullOrEmpty(this.tbEmail.Text.Trim()))
            {
                CustomMsgBox.Show(WindowBase.GetResString("MsgEmailNeeded"), this);
                return;
            }
            if (string.IsNullOrEmpty(this.pbPassword.Password.Trim()))
            {
                CustomMsgBox.Show(WindowBase.GetResString("MsgPasswordNeeded"), this);
                return;
            }
            // Both values are trimmed before comparing, so "abc " and "abc" count as equal.
            if (this.pbPassword.Password.Trim() != this.pbConfirm.Password.Trim())
            {
                CustomMsgBox.Show(WindowBase.GetResString("MsgPasswordNotEqualToConform"), this); 
                return;
            }

            string userName = this.tbUserName.Text.Trim();
            string password = this.pbPassword.Password.Trim();
            string email = this.tbEmail.Text.Trim();
            //用户名中只可使用字母、数字以及下划线(_)
            string strReg = @"^[a-zA-Z0-9_]*$";
            Regex reg = new Regex(strReg);
            // Only letters, digits and underscores pass; the pattern would also match an empty
            // string, but an empty name was already rejected above.
            bool ret = reg.IsMatch(this.tbUserName.Text.Trim());
            if (ret == false)
            {
                CustomMsgBox.Show(WindowBase.GetResString("MsgUsernameInvalid"), this); 
                return;
            }

            //检查Email的有效性           
            string strReg1 = @"^\w+([\.-]?\w+)*@\w+([\.-]?\w+)*(\.\w{2,3})+$";
            Regex mrex = new Regex(strReg1);
            bool b = mrex.IsMatch(this.tbEmail.Text.Trim());
            if (b == false)
            {
                CustomMsgBox.Show(WindowBase.GetResString("MsgEmailInvalid"), this); 
                return;
            }

            // Any address matching "@wellano.com" is rejected with the same invalid-email message.
            if (!string.IsNullOrEmpty(Regex.Match(this.tbEmail.Text.Trim(), "@wellano.com").ToString()))
            {
                CustomMsgBox.Show(WindowBase.GetResString("MsgEmailInvalid"), this); 
                return;
            }

            // The loading overlay stays up until the result handler calls HideLoading.
            this.ShowLoading(WindowBase.GetResString("SignUpProcessing"), true, null);

            AsyncUI.AsyncRun(() =>
            {
                return this.APISignUpNewUser(userName, password, email);
            }, (result) =>
            {
                this.HideLoading();
               
    
                // The result is compared both with fixed codes and with localized resource text,
                // because the server description may arrive in either form.
                if (result == "NeedConfirm" || result == DictUtil.GetResource("API.NeedConfirm"))
                {
                    this.btnSignUp.Visibility = Visibility.Hidden;
                    if (result != "NeedConfirm")
                        CustomMsgBox.Show(DictUtil.GetResource("API.NeedConfirm"), this);
                    else
                        CustomMsgBox.Show(WindowBase.GetResString("MsgAccountNeedActivation"), this); 
                    this.btnReturn.Visibility = Visibility.Visible;
                    // A non-null sender takes the confirmation branch of btnReturn_Click.
                    btnReturn_Click(this, null); 
                }
                else if (result == "NoNeedConfirm" || result == DictUtil.GetResource("API.NotLogOn"))
                {
                    this.btnSignUp.Visibility = Visibility.Hidden;
                    CustomMsgBox.Show(WindowBase.GetResString("MsgSignUpSuccess"), this);
                    
                    this.btnReturn.Visibility = Visibility.Visible;
                    // A null sender takes the branch that stores the encrypted password and marks
                    // no confirmation needed.
                    btnReturn_Click(null, null); 
                }
                else if (!string.IsNullOrEmpty(result))
                {
                    CustomMsgBox.Show(result, this);
                }
                else
                {
                    // An empty result, such as after the ten-second wait runs out, ends here.
                    CustomMsgBox.Show("unkown error!", this);
                }
            });
        }


        private string APISignUpNewUser(string name, string password, string email)
        {
            string description = string.Empty;
            // The callback sets this event, and WaitOne below blocks the calling thread until it
            // is set.
            ManualResetEvent waitOperationEvent = new ManualResetEvent(false);
            APIBase<bool> signUp = new APISignup(name, password, email, "", ""); 
            signUp.ActionCallback += new Action<FuncResult<bool>>((FuncResult<bool> exeResult) =>
            {
                description = exeResult.Description;
                waitOperationEvent.Set();
            });

            signUp.SendRequestToServer();

            // If no reply arrives within 10 seconds, description is still empty when it is
            // returned.
            waitOperationEvent.WaitOne(10 * 1000);

            return description;
        }

        private void btnReturn_Click(object sender, RoutedEventArgs e)
        {
            // The sender tells the two outcomes apart. With null, the username and encrypted
            // password are saved and no confirmation is needed. Otherwise the password is saved
            // blank and Logon is told confirmation is pending.
            if (sender == null)
            {
                WebDAVConfigHelper.Singleleton.SetValue("Username", this.tbUserName.Text.Trim());
                WebDAVConfigHelper.Singleleton.SetValue("Password", StringUtil.EncryptCustomString(this.pbPassword.Password.Trim()));
                (_parentWindow as Logon).IsSignUpNeedConfirm = false;
            }
            else
            {
                WebDAVConfigHelper.Singleleton.SetValue("UserName", this.tbUserName.Text.Trim());
                WebDAVConfigHelper.Singleleton.SetValue("Password", "");
                (_parentWindow as Logon).IsSignUpNeedConfirm = true; 
            }
            this.Close(); 
        }
    }
}
