/*
 * Sends a download request whose reply body is written to the caller's stream, with progress
 * reported through funcProgress. It then builds the bool result itself instead of using the base
 * completion. A reply that carries RETURN_STATUS overrides the transport outcome; otherwise the
 * transport's result, status and description pass through unchanged.
 */
using System;
using System.IO;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Downloads a cloud file, or the range "startByte=N&amp;size=M" of it, into a stream. A
    /// status reply in place of the bytes is a failure with that status.
    /// </summary>
    public class APIDownloadFile : APIBase<bool>
    {
        private ObjItemBase item;
        private Stream output;
        private string range;
        private Action<ProgressInfo> funcProgress;
        private bool isThumbnail;

        public APIDownloadFile(ObjItemBase item, Stream output, string range, Action<ProgressInfo> funcProgress, bool isThumbnail)
        {
            this.item = item;
            this.output = output;
            this.range = range;
            this.funcProgress = funcProgress;
            this.isThumbnail = isThumbnail;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_DownloadFile, false) + "&filePath=" + UriUtil.EscapeDataString(item.ObjPath);
            if (!string.IsNullOrEmpty(range))
                url += "&" + range;
            if (isThumbnail)
                url += "&thumbnail=true";
            BeginSendRequest(url, "", null, output, funcProgress);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<bool> fres = new FuncResult<bool>();
            string status;
            if (mapResults.TryGetValue("RETURN_STATUS", out status))
            {
                // -3 is passed as the fallback for a status that is missing or not a number; e.g.
                // "7" gives status 7 with Result false.
                fres.status = StringUtil.StrToInt(status, -3);
                fres.Result = false;
                string descr;
                mapResults.TryGetValue("RETURN_STATUSDESCR", out descr);
                fres.Description = descr;
            }
            else
            {
                fres.Result = fRet.Result;
                fres.ObjValue = fRet.Result;
                fres.status = fRet.status;
                fres.Description = fRet.Description;
            }
            // The result reaches the caller only through ActionCallback; with none set, nothing
            // further happens.
            if (ActionCallback != null)
            {
                ActionCallback(fres);
            }
        }
    }
}
