/*
 * Sends the new account's details without a session, since none exists yet, with the fields passed
 * as the separate parameter argument instead of in the URL. On success ObjValue is always true,
 * and the outcome that matters is in Description, taken from RETURN_NEEDCONFIRM.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Creates an account. On success Description says whether the account must be confirmed
    /// before it can log on: "NeedConfirm" or "NoNeedConfirm".
    /// </summary>
    public class APISignup : APIBase<bool>
    {
        private string username;
        private string password;
        private string email;
        private string firstName;
        private string lastName;

        public APISignup(string username, string password, string email, string firstName, string lastName)
        {
            this.username = username;
            this.password = password;
            this.email = email;
            this.firstName = firstName;
            this.lastName = lastName;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrl(APIURLsPool.API_Signup, false);
            string param = string.Format("username={0}&password={1}&email={2}&firstname={3}&lastname={4}",
                UriUtil.EscapeDataString(username, password, email, firstName, lastName));
            // As in APISendEmail, the nulls mean no files, no output stream and no progress.
            BeginSendRequest(url, param, null, null, null);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            string needConfirm;
            mapResults.TryGetValue("RETURN_NEEDCONFIRM", out needConfirm);
            fres.ObjValue = true;
            // A RETURN_NEEDCONFIRM value that StrToBool reads as true gives "NeedConfirm"; any
            // other value gives "NoNeedConfirm".
            fres.Description = StringUtil.StrToBool(needConfirm) ? "NeedConfirm" : "NoNeedConfirm";
        }
    }
}
