/*
 * Sends the credentials and, when the reply carries a session, stores it globally so that later
 * session-bearing URLs use it. The bool result says whether a session came back.
 */
using System;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Logs on with a username and password; on success the new session becomes
    /// WellaNoSystem's SessionID, which later calls send.
    /// </summary>
    public class APILogon : APIBase<bool>
    {
        private string username;
        private string password;
        private bool autoLogOn;

        public APILogon(string username, string password, bool autoLogOn)
        {
            this.username = username;
            this.password = password;
            this.autoLogOn = autoLogOn;
        }

        public override void SendRequestToServer()
        {
            // GetBaseUrl is used, not the session variant, because no session exists before logon.
            string url = GetBaseUrl(APIURLsPool.API_Logon, true);
            url += "&username=" + UriUtil.EscapeDataString(username) + "&password=" + UriUtil.EscapeDataString(password);
            // relogon=true is added only for an automatic logon; otherwise the parameter is left
            // out.
            if (autoLogOn)
                url += "&relogon=true";
            BeginSendRequest(url);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }

        protected override void GetValueFromServer(FuncResult<bool> fres)
        {
            base.GetValueFromServer(fres);
            string sessionID;
            mapResults.TryGetValue("RETURN_SESSIONID", out sessionID);
            // Written even when the key is absent, so a reply with no RETURN_SESSIONID stores
            // null.
            WellaNoSystem.Instance.SessionID = sessionID;
            fres.ObjValue = !string.IsNullOrEmpty(sessionID);
        }
    }
}
