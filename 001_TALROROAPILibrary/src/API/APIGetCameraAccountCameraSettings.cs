using System;

using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Fetches account camera settings for either video or image cameras.
    /// </summary>
    public class APIGetCameraAccountCameraSettings : APIBase<CameraAccountCameraSettings>
    {
        private bool isVideo;

        public APIGetCameraAccountCameraSettings(bool isvideo)
        {
            isVideo = isvideo;
        }

        public override void SendRequestToServer()
        {
            string strUrl = GetBaseUrlWithSessionID(APIURLsPool.API_GetAccountBalance4Camera, false);
            string postParams=string.Format("CameraType={0}", isVideo?"video":"image");
            BeginSendRequest(strUrl + "&" + postParams);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<CameraAccountCameraSettings> fa = new FuncResult<CameraAccountCameraSettings>(); //存储返回的计算结果
            // On a network failure fa is returned as it was created, with no values filled in.
            if (fRet.Result)
            {
                GetValueFromServer(fa);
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
        protected override void GetValueFromServer(FuncResult<CameraAccountCameraSettings> fres)
        {
            base.GetValueFromServer(fres);

            String retUserName = string.Empty, retEmail = string.Empty, retUserType = string.Empty, retMaximumCameraLicences = string.Empty, retUsedCameraLicenses = string.Empty;
            String retResolution = string.Empty, retFrequency = string.Empty, retVideoUploadFrequency = string.Empty, retVideoClipDuration = string.Empty, retCashBalance = string.Empty;
            String retRetention = string.Empty, retExpirationDate = string.Empty, retIsFreePlan = string.Empty;
            // A missing key leaves its field null, because TryGetValue sets the out value to null
            // on a miss. Missing fields are not reported as errors.
            mapResults.TryGetValue("RETURN_USERNAME", out retUserName);
            mapResults.TryGetValue("RETURN_EMAIL", out retEmail);
            mapResults.TryGetValue("RETURN_USERTYPE", out retUserType);
            mapResults.TryGetValue("RETURN_MAXINUMCAMERALICENCES", out retMaximumCameraLicences);
            mapResults.TryGetValue("RETURN_USEDCAMERALICENSES", out retUsedCameraLicenses);
            mapResults.TryGetValue("RETURN_RESOLUTION", out retResolution);
            mapResults.TryGetValue("RETURN_FREQUENCY", out retFrequency);
            mapResults.TryGetValue("RETURN_VIDEOUPLOADFREQUENCY", out retVideoUploadFrequency);
            mapResults.TryGetValue("RETURN_VIDEOCLIPDURATION", out retVideoClipDuration);
            mapResults.TryGetValue("RETURN_CASHBALANCE", out retCashBalance);
            mapResults.TryGetValue("RETURN_RETENTION", out retRetention);
            mapResults.TryGetValue("RETURN_EXPIRATIONDATE", out retExpirationDate);
            mapResults.TryGetValue("RETURN_ISFREEPLAN", out retIsFreePlan);
            var tmpCase = new CameraAccountCameraSettings
            {
                UserName = retUserName, Email = retEmail, UserType = retUserType, MaximumCameraLicenses = retMaximumCameraLicences,
                UsedCameraLicenses = retUsedCameraLicenses, Resolution = retResolution, Frequency = retFrequency, VideoUploadFrequency = retVideoUploadFrequency, 
                VideoClipDuration = retVideoClipDuration, CashBalance = retCashBalance, Retention = retRetention, ExpirationDate = retExpirationDate, IsFreePlan = retIsFreePlan

            };
            fres.ObjValue = tmpCase;
            

        }
    }
}
