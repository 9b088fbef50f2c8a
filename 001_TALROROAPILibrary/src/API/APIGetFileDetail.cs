using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Reads one cloud file; status 2 means the file is not there (deleted).
    /// </summary>
    public class APIGetFileDetail : APIBase<ObjItemBase>
    {
        protected string path;
        protected string pageUrl = APIURLsPool.API_GetFileDetail;

        public APIGetFileDetail(string path)
        {
            this.path = path;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(pageUrl, false);
            BeginSendRequest(url + "&path=" + UriUtil.EscapeDataString(path));
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }

        protected override void GetValueFromServer(FuncResult<ObjItemBase> fres)
        {
            base.GetValueFromServer(fres);
            fres.ObjValue = APIGetFileFolderList.ReadItem(mapResults, 0);
        }
    }

    /// <summary>
    /// Reads one cloud folder; status 2 means the folder is not there.
    /// </summary>
    public class APIGetFolderDetail : APIGetFileDetail
    {
        public APIGetFolderDetail(string path) : base(path)
        {
            pageUrl = APIURLsPool.API_GetFolderDetail;
        }
    }
}
