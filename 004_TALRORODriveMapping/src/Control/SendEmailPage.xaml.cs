/*
 * Pre-fills the recipient, subject and body and, on Send, hands them to the cloud service through
 * AsyncRun while a loading overlay shows. The callback then reports success and closes the window,
 * or reports the failure and leaves the mail open for another try.
 */
using System.Windows;
using TALRORO.DriveMapping.Code;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// A mail to edit and send through the cloud service, e.g. the logs to support.
    /// </summary>
    public partial class SendEmailPage : WindowBase
    {
        public SendEmailPage(string recipient, string subject, string content)
        {
            _enableMin = false;
            InitializeComponent();
            txtRecipient.Text = recipient;
            txtSubject.Text = subject;
            txtContent.Text = content;
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            // The texts are copied into locals before AsyncRun, so the work delegate never touches
            // the text boxes; only the recipient is trimmed.
            string recipient = txtRecipient.Text.Trim(), subject = txtSubject.Text, content = txtContent.Text;
            // Send stays disabled until the callback runs, so one click sends one mail.
            btnSend.IsEnabled = false;
            ShowLoading(GetResString("MsgSendingEmail"), true, null);
            AsyncUI.AsyncRun(() =>
            {
                return APIUtil.Instance.SendEmailToServer(recipient, subject, content);
            }, (result) =>
            {
                HideLoading();
                btnSend.IsEnabled = true;
                if (result != null && result.Result)
                {
                    CustomMsgBox.Show(GetResString("MsgSendEmailSuccess"), this);
                    Close();
                }
                else
                    CustomMsgBox.Show(result == null || string.IsNullOrEmpty(result.Description) ? GetResString("MsgSendEmailFailed") : result.Description, this);
            });
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
