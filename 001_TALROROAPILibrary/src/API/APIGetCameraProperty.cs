using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Fetches the properties of one camera, identified by its path.
    /// </summary>
    public class APIGetCameraProperty : APIBase<CameraProperty>
    {
        string _cameraPath;

        public APIGetCameraProperty(string Camerapath)
        {
            this._cameraPath = Camerapath;
        }

        public override void SendRequestToServer()
        {
            string strUrl = GetBaseUrlWithSessionID(APIURLsPool.API_GetCameraProperty, false);
            // The camera path is escaped so separators within it survive in the query string.
            string postParams = "Camerapath=" + UriUtil.EscapeDataString(this._cameraPath);
            BeginSendRequest(strUrl + "&" + postParams);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<CameraProperty> fa = new FuncResult<CameraProperty>(); //存储返回的计算结果
            if (fRet.Result)
            {
                string rtStatus = "";
                // 获取操作状态(是否成功)
                if (mapResults.TryGetValue("RETURN_STATUS", out rtStatus))
                {
                    fa.status = int.Parse(rtStatus);
                    fRet.status = int.Parse(rtStatus);

                    if (rtStatus != "0")
                    {
                        fa.Result = false;
                        if (rtStatus == "1")
                        {
                            fa.Description = DictUtil.GetResource("API.LogonFailed");
                        }
                        else if (rtStatus == "2")
                        {
                            fa.Description = DictUtil.GetResource("API.NoCameraPath");
                        }
                        else if (rtStatus == "3")
                        {
                            fa.Description = DictUtil.GetResource("API.Permission");
                        }
                        else if (rtStatus == "4")
                        {
                            fa.Description = DictUtil.GetResource("API.NoCamera");
                        }
                    }
                    else
                    {
                        GetValueFromServer(fa);
                    }
                }
                else
                {
                    fa.Result = false;
                    fa.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                fa.Result = false;
                fa.Description = fRet.Description;
            }

            // 响应委托函数
            if (ActionCallback != null)
            {
                ActionCallback(fa);
            }
        }

        /// <summary>
        /// 从服务器返回的结果集中解析数据
        /// </summary>
        /// <param name="fres"></param>
        protected override void GetValueFromServer(FuncResult<CameraProperty> fres)
        {
            base.GetValueFromServer(fres);
            CameraProperty c = new CameraProperty();
            // Unlike the account settings, every key is required here; the dictionary indexer
            // throws KeyNotFoundException if any one is absent.
            c.DESCR = mapResults["RETURN_DESCR"];
            c.CameraID = mapResults["RETURN_CAMERAID"];
            c.CameraUser = mapResults["RETURN_CAMERAUSER"];
            c.CameraPWS = mapResults["RETURN_CAMERAPWS"];
            c.Resolution = mapResults["RETURN_RESOLUTION"];
            c.Framerate = mapResults["RETURN_FRAMERATE"];
            // The key is spelled RETURN_RETENSION; it must match the server's field name exactly
            // as written.
            c.Retention = mapResults["RETURN_RETENSION"];
            c.Motion = mapResults["RETURN_MOTION"];
            c.LiveHost = mapResults["RETURN_LIVEHOST"];
            c.LastUploadTime = StringUtil.StrToDate(mapResults["RETURN_LASTUPLOADTIME"]);
            c.ServerTime = mapResults["RETURN_DATE"];
            fres.ObjValue = c;
        }
    }
}
