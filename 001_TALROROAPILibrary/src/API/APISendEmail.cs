/*
 * Builds the mail fields into one parameter string and hands it to BeginSendRequest as a separate
 * argument, rather than appending it to the session URL as the listing and delete requests do.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Has the service send a mail from the logged-on account, e.g. the logs to support.
    /// </summary>
    public class APISendEmail : APIBase<bool>
    {
        private string toEmail;
        private string subject;
        private string body;
        private string appName;
        /// <summary>
        /// A string sent as is, not a bool.
        /// </summary>
        private string isHtml;

        public APISendEmail(string toEmail, string subject, string body, string appName, string isHtml)
        {
            this.toEmail = toEmail;
            this.subject = subject;
            this.body = body;
            this.appName = appName;
            this.isHtml = isHtml;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_SendEmail, false);
            string param = string.Format("to={0}&subject={1}&body={2}&app={3}&isHtml={4}",
                UriUtil.EscapeDataString(toEmail, subject, body, appName, isHtml));
            // The three nulls leave out upload files, an output stream and progress reporting.
            BeginSendRequest(url, param, null, null, null);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            // Any reply that reaches value parsing counts as sent; no reply key is read.
            fres.ObjValue = true;
        }
    }
}
