/*
 * Sends the current version string with the session, and reads the newest version and its download
 * URL from the reply into a WebDAVUpdateModel.
 */
using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Asks for the newest client version of a channel ("stable" and so on) and its download
    /// address.
    /// </summary>
    public class API_UpdateWebDAV : APIBase<WebDAVUpdateModel>
    {
        private string version;

        public API_UpdateWebDAV(string version)
        {
            this.version = version;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_UpdateWebDAV, false);
            // Escaped, so a value containing spaces or '&' stays a single parameter.
            BeginSendRequest(url + "&version=" + UriUtil.EscapeDataString(version));
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }

        protected override void GetValueFromServer(FuncResult<WebDAVUpdateModel> fres)
        {
            base.GetValueFromServer(fres);
            string newest, url;
            mapResults.TryGetValue("RETURN_VERSION", out newest);
            mapResults.TryGetValue("RETURN_DOWNLOADURL", out url);
            // A key missing from the reply leaves its property null; no check is made here.
            fres.ObjValue = new WebDAVUpdateModel { Version = newest, DownloadUrl = url };
        }
    }
}
