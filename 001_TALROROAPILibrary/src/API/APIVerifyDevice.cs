using System;

using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Checks a device ID against a session and reports the outcome through ActionCallback as
    /// FuncResult&lt;bool&gt;.
    /// </summary>
    public class APIVerifyDevice : APIBase<Boolean>
    {
        string SessionID;             //通过API接口“登陆”来获得的会话ID
        string DeviceID;

        public APIVerifyDevice(string sessionID, string deviceID)
        {
            this.SessionID = sessionID;
            this.DeviceID = deviceID;
        }

        public override void SendRequestToServer()
        {
            string strUrl = GetBaseUrl(APIURLsPool.API_VerifyDevice, true);
            // The values are escaped so '+', '/' and '=' in them reach the server as they are.
            string postParams = "SesID=" + UriUtil.EscapeDataString(this.SessionID) + "&DeviceID=" + UriUtil.EscapeDataString(this.DeviceID);
            BeginSendRequest(strUrl + "&" + postParams);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            if (fRet.Result)
            {
                string rtStatus = "";

                // 获取操作状态(是否成功)
                if (mapResults.TryGetValue("RETURN_STATUS", out rtStatus))
                {
                    // int.Parse throws if the server returns a RETURN_STATUS that is not a number.
                    fRet.status = int.Parse(rtStatus);

                    // Any non-zero status is a failure; codes other than 1 to 3 keep the result
                    // false with no description set.
                    if (rtStatus != "0")
                    {
                        fRet.Result = false;

                        if (rtStatus == "1")
                        {
                            fRet.Description = DictUtil.GetResource("API.LogonRequire");
                        }
                        else if (rtStatus == "2")
                        {
                            fRet.Description = DictUtil.GetResource("API.VerifyDeviceStatusCode2");
                        }
                        else if (rtStatus == "3")
                        {
                            fRet.Description = DictUtil.GetResource("API.DeviceRequire");
                        }
                    }
                    else
                    {
                        fRet.Description = DictUtil.GetResource("API.Successful");
                    }
                }
                else
                {
                    fRet.Result = false;
                    fRet.Description = DictUtil.GetResource("API.ServerUnknowError");
                }
            }
            else
            {
                fRet.Description = DictUtil.GetResource("API.Network.Error");
            }

            if (ActionCallback != null)
            {
                ActionCallback(fRet);
            }
        }
    }
}
