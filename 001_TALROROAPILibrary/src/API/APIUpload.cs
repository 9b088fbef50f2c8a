using System;
using System.Collections.Generic;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Uploads a file, or one part of it, into a cloud folder. The part's Offset and whether its
    /// content is gzip-compressed travel in the query; ObjValue is the size the server now holds.
    /// </summary>
    public class APIUpload : APIBase<long>
    {
        private string parentPath;
        private List<UploadFileInfo> files;
        private Action<ProgressInfo> funcProgress;
        private bool overwrite;

        public APIUpload(string parentPath, List<UploadFileInfo> files, Action<ProgressInfo> funcProgress, bool overwrite)
        {
            this.parentPath = parentPath;
            this.files = files;
            this.funcProgress = funcProgress;
            this.overwrite = overwrite;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_Upload, false);
            url += string.Format("&folderPath={0}&overwrite={1}&offset={2}&compressed={3}",
                UriUtil.EscapeDataString(parentPath, overwrite, files[0].Offset, files[0].FileContentCompressed));
            BeginSendRequest(url, "", files, null, funcProgress);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }

        protected override void GetValueFromServer(FuncResult<long> fres)
        {
            base.GetValueFromServer(fres);
            string size;
            mapResults.TryGetValue("RETURN_FILESIZE", out size);
            fres.ObjValue = StringUtil.StrToLong(size, 0);
        }
    }
}
