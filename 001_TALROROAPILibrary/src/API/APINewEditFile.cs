/*
 * Two requests to the edit pages: one renames a file and one creates a folder. Each builds its
 * query from the item's path plus names, sends it with the session, and completes through the base
 * class with a bool result and no parsed value.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Edits a cloud file: item.ObjPath is the file's path and item.ObjName its new name, so the
    /// file named oldName is renamed.
    /// </summary>
    public class APINewEditFile : APIBase<bool>
    {
        private ObjItemBase item;
        private string oldName;
        /// <summary>
        /// Passed to the query exactly as given, so the caller supplies the text the server
        /// expects.
        /// </summary>
        private string overwrite;

        /// <summary>
        /// item is read only when the request is built, so changes made to it before
        /// SendRequestToServer are what gets sent.
        /// </summary>
        public APINewEditFile(ObjItemBase item, string oldName, string overwrite)
        {
            this.item = item;
            this.oldName = oldName;
            this.overwrite = overwrite;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_NewEditFile, false);
            string param = string.Format("filePath={0}&fileName={1}&oldName={2}&overwrite={3}",
                UriUtil.EscapeDataString(item.ObjPath, item.ObjName, oldName, overwrite));
            BeginSendRequest(url + "&" + param);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }
    }

    /// <summary>
    /// Creates the folder folderName in the cloud folder item.ObjPath.
    /// </summary>
    public class APINewEditFolder : APIBase<bool>
    {
        /// <summary>
        /// Only its ObjPath is read, as the parent folder of the new folder.
        /// </summary>
        private ObjItem item;
        private string folderName;

        public APINewEditFolder(ObjItem item, string folderName)
        {
            this.item = item;
            this.folderName = folderName;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_NewEditFolder, false);
            BeginSendRequest(url + "&" + string.Format("folderPath={0}&folderName={1}", UriUtil.EscapeDataString(item.ObjPath, folderName)));
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }
    }
}
