/*
 * Asks the server to allocate a camera license, sending the key, camera name, live view host,
 * hardware ID and four live streaming URLs, and reports the outcome through a FuncResult<bool>.
 * SendRequestToServer escapes every value and hands the finished URL to the base class.
 * EndRequestToServer then maps RETURN_STATUS to Result and a localized Description and invokes
 * ActionCallback.
 */
#region Usings

using System;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.APILibrary.MOD;
using System.Windows;
using TALRORO.Common.Util;

#endregion Usings

namespace TALRORO.APILibrary.API
{
    public class APIAllocateLicense : APIBase<bool>
    {
        private string _CameraLicenseKey;
        private string _CameraName;
        private string _liveviewHost;
        private string _hardWareID;
        private string _LiveStreamingURL1;
        private string _LiveStreamingURL2;
        private string _LiveStreamingURL3;
        private string _LiveStreamingURL4;

        /// <summary>
        /// Values are stored exactly as given and are only escaped when the request is sent.
        /// </summary>
        public APIAllocateLicense(string CameraLicenseKey, string CameraName, string liveviewHost, string HardWareID, string LiveStreamingURL1, string LiveStreamingURL2, string LiveStreamingURL3, string LiveStreamingURL4)
        {
            _CameraLicenseKey = CameraLicenseKey;
            _CameraName = CameraName;
            _liveviewHost = liveviewHost;
            _hardWareID = HardWareID;
            _LiveStreamingURL1 = LiveStreamingURL1;
            _LiveStreamingURL2 = LiveStreamingURL2;
            _LiveStreamingURL3 = LiveStreamingURL3;
            _LiveStreamingURL4 = LiveStreamingURL4;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_AllocateLicense, false);
            // Uri.EscapeDataString throws ArgumentNullException on null, so all eight constructor
            // arguments must be non-null. Empty strings are sent as empty parameters. The hardware
            // value goes out under the name HardwareID.
            string postData = "CameraLicenseKey=" + Uri.EscapeDataString(_CameraLicenseKey) + "&CameraName=" + Uri.EscapeDataString(_CameraName) + "&liveviewHost=" + Uri.EscapeDataString(_liveviewHost) + "&HardwareID=" + Uri.EscapeDataString(_hardWareID)
                + "&LiveStreamingURL1=" + Uri.EscapeDataString(_LiveStreamingURL1) + "&LiveStreamingURL2=" + Uri.EscapeDataString(_LiveStreamingURL2) + "&LiveStreamingURL3=" + Uri.EscapeDataString(_LiveStreamingURL3) + "&LiveStreamingURL4=" + Uri.EscapeDataString(_LiveStreamingURL4);

            base.BeginSendRequest(url + "&" + postData, string.Empty);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            if (fRet.Result)
            {
                string status = string.Empty;
                // A reply without RETURN_STATUS counts as a server error, even though the network
                // call itself succeeded.
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    // The numeric status is stored before the string comparisons are made; a
                    // non-integer value makes int.Parse throw at this point.
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
                        fRet.Result = false;

                        // For example, RETURN_STATUS "3" gives status 3, Result false and the
                        // CameraNotExist message. A code such as "5" has no branch, so Result is
                        // false and Description keeps whatever it already held.
                        if (status == "1")
                        {
                            fRet.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (status == "2")
                        {
                            fRet.Description = DictUtil.GetResource("API.NoCameraName");
                        }
                        else if (status == "3")
                        {
                            fRet.Description = DictUtil.GetResource("API.CameraNotExist");
                        }
                        else if (status == "4")
                        {
                            fRet.Description = DictUtil.GetResource("API.FailAssociateCamera");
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

            // The callback is invoked on every path, success or failure, whenever one is set.
            if (ActionCallback != null)
            {
                ActionCallback(fRet);
            }
        }
    }
}
