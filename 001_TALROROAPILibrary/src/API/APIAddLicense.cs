/*
 * Asks the server to add a camera license key for the current session and turns the reply into a
 * FuncResult<bool> for the caller. SendRequestToServer builds the request from the key given to
 * the constructor and hands it to the base class. EndRequestToServer then reads RETURN_STATUS from
 * the inherited mapResults, sets Result, status and Description, and finally invokes
 * ActionCallback.
 */
#region Usings

using TALRORO.APILibrary.MOD;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

#endregion Usings

namespace TALRORO.APILibrary.API
{
    public class APIAddLicense : APIBase<bool>
    {
        private string _CameraLicenseKey;

        public APIAddLicense(string CameraLicenseKey)
        {
            _CameraLicenseKey = CameraLicenseKey;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_AddLicense, false);
            string postData = "CameraLicenseKey =" + _CameraLicenseKey;

            // The parameters travel in the URL itself, appended after '&'; the second argument is
            // passed empty.
            base.BeginSendRequest(url + "&" + postData, string.Empty);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            if (fRet.Result)
            {
                string status = string.Empty;
                if (mapResults.TryGetValue("RETURN_STATUS", out status))
                {
                    // int.Parse throws if the status is not an integer, and that happens before
                    // any of the string checks below run.
                    fRet.status = int.Parse(status);
                    if (status != "0")
                    {
                        fRet.Result = false;

                        // Codes 1 to 5 each pick a localized message. Any other non-zero code
                        // leaves Result false with Description unchanged.
                        if (status == "1")
                        {
                            fRet.Description = DictUtil.GetResource("API.NotLogOn");
                        }
                        else if (status == "2")
                        {
                            fRet.Description = DictUtil.GetResource("API.LicenseInvalid");
                        }
                        else if (status == "3")
                        {
                            fRet.Description = DictUtil.GetResource("API.LicenseUsedByOther");
                        }
                        else if (status == "4")
                        {
                            fRet.Description = DictUtil.GetResource("API.LicenseUsedByCamera");
                        }
                        else if (status == "5")
                        {
                            fRet.Description = DictUtil.GetResource("API.FailAddLicense");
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
                // Result is already false on this path, so only the message is set.
                fRet.Description = DictUtil.GetResource("API.Network.Error");
            }

            // The callback runs on every path, success or failure, whenever one is attached.
            if (ActionCallback != null)
            {
                ActionCallback(fRet);
            }
        }
    }
}
