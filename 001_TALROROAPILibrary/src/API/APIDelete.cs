/*
 * Builds the delete request from the session URL, the escaped path and the folder flag, and leaves
 * the reply to the base class's shared completion, whose bool result carries the outcome.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Deletes a cloud file, or a folder with all below it.
    /// </summary>
    public class APIDelete : APIBase<bool>
    {
        private string path;
        private bool isFolder;

        public APIDelete(string path, bool isFolder)
        {
            this.path = path;
            this.isFolder = isFolder;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_Delete, false);
            // ToLower turns bool's "True" or "False" into "true" or "false" in the query.
            BeginSendRequest(url + "&path=" + UriUtil.EscapeDataString(path) + "&isFolder=" + isFolder.ToString().ToLower());
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }
    }
}
