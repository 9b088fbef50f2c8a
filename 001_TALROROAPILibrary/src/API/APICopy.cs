/*
 * Copies or moves files and folders on the server. SendRequestToServer appends the paths, the
 * action, the share IDs and the overwrite mode to the session URL as query parameters. It sends
 * them as a GET, since there is no post body and no file list. EndRequestToServer maps the
 * returned status to a localized message and passes the result to ActionCallback. The second
 * constructor leaves both share IDs at 0, sent as "0"; the first leaves overwrite null, which
 * string.Format writes as an empty value.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;

namespace TALRORO.APILibrary.API
{
    public class APICopy : APIBase<bool>
    {
        private string filePath = "";
        private string folderPath = "";
        private string destFolderPath = "";

        private long shareID ;//src 
        private long destShareID;
        private bool isMove;

        Action<ProgressInfo> mFuncCpoyProgress;

        private string overwrite;

        public APICopy(string FilePath, string FolderPath, string DestFolderPath, long ShareID, long DestShareID, bool IsMove)
        {
            this.filePath = FilePath;
            this.folderPath = FolderPath;
            this.destFolderPath = DestFolderPath;
            this.shareID =ShareID;
            this.destShareID = DestShareID;
            this.isMove = IsMove;
        }

        /// <summary>
        /// overwrite defaults to "all" when the caller passes no value.
        /// </summary>
        public APICopy(string FilePath, string FolderPath, string DestFolderPath, bool IsMove, string strOverWrite = "all")
        {
            this.filePath = FilePath;
            this.folderPath = FolderPath;
            this.destFolderPath = DestFolderPath;
            this.isMove = IsMove;
            this.overwrite = strOverWrite;
        }
        public override void SendRequestToServer()
        {
            string tApiOutURL = this.GetBaseUrlWithSessionID(APIURLsPool.API_Copy, false);

            string param;

            // isMove true sends action=move, and false sends action=copy.
            string actionType = "move";
            if (isMove == false)
            {
                actionType = "copy";
            }
            // Paths are escaped with GetAPIEscapeDataString and sent together with separator=|;
            // the share IDs go as plain digits.
            param = string.Format("destFolderPath={0}&filePath={1}&folderPath={2}&action={3}&srcShareID={4}&destShareID={5}&separator=|&overwrite={6}",
                StringUtil.GetAPIEscapeDataString(destFolderPath), StringUtil.GetAPIEscapeDataString(filePath), StringUtil.GetAPIEscapeDataString(folderPath),
                actionType, shareID.ToString(), destShareID.ToString(),overwrite);

            // The base URL already ends with the time parameter, so the extra '&' joins the copy
            // parameters to it.
            tApiOutURL = tApiOutURL + "&" + param;

            // The empty post body and null file list make BeginSendRequest use GET.
            BeginSendRequest(tApiOutURL, "", null, null, mFuncCpoyProgress);
        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<bool> fRes = new FuncResult<bool>();

            if (fRet.Result)
            {
                string stat = "";
                if (mapResults.TryGetValue("RETURN_STATUS", out stat))
                {
                    fRes.status = int.Parse(stat);
                    // int.Parse throws on a status that is not numeric. Setting fRet.status as
                    // well lets the FuncResult returned by BeginSendRequest carry the server's
                    // code.
                    fRet.status = int.Parse(stat);
                    if (stat != "0")
                    {
                        fRes.Result = false;
                        // Known codes get their own localized text: 1, 2, 3, 4, 5 and 10; any
                        // other nonzero code gets the generic error.
                        if (stat == "1")
                        {
                            fRes.Description = TALRORO.Common.Util.DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (stat == "2")
                        {
                            fRes.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Copy_InvalidDest");
                        }
                        else if (stat == "3")
                        {
                            fRes.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Copy_InvalidObjs");
                        }
                        else if (stat == "4")
                        {
                            fRes.Description = TALRORO.Common.Util.DictUtil.GetResource("API.OperationFailed");
                        }
                        else if (stat == "5")
                        {
                            fRes.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Copy_ObjsNotSame");
                        }
                        else if (stat == "10")
                        {
                            fRes.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Copy_NoSpace");
                        }
                        else
                        {
                            fRes.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Error");
                        }
                    }
                    else
                    {
                        fRes.Result = true;
                        fRes.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    // A reply without RETURN_STATUS counts as a failure with the generic error
                    // text. A transport failure instead keeps its own description.
                    fRes.Result = false;
                    fRes.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Error");
                }
            }
            else
            {
                fRes.Description = fRet.Description;
                fRes.Result = false;
            }
            if (ActionCallback != null)
            {
                ActionCallback(fRes);
            }
        }
    }


}
