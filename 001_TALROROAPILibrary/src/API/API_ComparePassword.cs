using System;

using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Enums;


namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Asks the server to compare a password of the given type (account by default) for the current
    /// session.
    /// </summary>
    public class API_ComparePassword : APIBase<Boolean>
    {
        int psdtype = 1;
        string psd = "";
        public API_ComparePassword(string password, EnumPasswordType passwordtype = EnumPasswordType.Account)
        {
            psdtype = (int)passwordtype;
            psd = password;
        }

        public override void SendRequestToServer()
        {
            string strUrl = GetBaseUrlWithSessionID("/api/secure/comparepassword.aspx", false);
            string postdata = "type={0}&password={1}";
            // Both the type and the password are passed through UriUtil.EscapeDataString before
            // being placed in the query string.
            string tmp = string.Format(postdata, UriUtil.EscapeDataString(psdtype, psd));
            BeginSendRequest(strUrl + "&" + tmp);
        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet, null);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            // A reply that reaches this point counts as a match; the server's status is handled in
            // the shared endRequestToServer.
            fres.ObjValue = true;
        }
    }
}
