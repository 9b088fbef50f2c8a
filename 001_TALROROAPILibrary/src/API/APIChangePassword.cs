/*
 * Changes the logged-on customer's password. It posts the new password together with the
 * customer's full profile as form fields to the user-creation address, with the session ID in the
 * URL. Status "0" stores the new password in the shared customer record, so a later automatic
 * relogin in APIBase.EndRequest uses it; "1" reports not logged on, and any other code a generic
 * error. The result goes to ActionCallback, with ObjValue true on success.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common.Util;
using TALRORO.Common;

namespace TALRORO.APILibrary.API
{
    public class APIChangePassword:APIBase<bool>
    {
        string NewPassword;
        TALRORO.Common.ICustomers thiscust;
        public APIChangePassword( string newpassword,TALRORO.Common.ICustomers ThisCustomer)
        {
            thiscust  = ThisCustomer;
            NewPassword = newpassword;
        }
        public override void SendRequestToServer()
        {
            string appURL = "";

            appURL = this.GetBaseUrlWithSessionID(APIURLsPool.API_CreatNewUser, false);
            // Every value except Site is URL-escaped; the key names, fristname included, are sent
            // as written here.
            string param = string.Format("password={0}&username={1}&email={2}&fristname={3}&lastname={4}&addressline1={5}&addressline2={6}&city={7}&zip={8}&countryID={9}&homePhoneNumber={10}&cellPhoneNumber={11}&site={12}", 
                UriUtil.EscapeDataString(NewPassword),
                UriUtil.EscapeDataString(  thiscust.Username),
                UriUtil.EscapeDataString(thiscust.EmailAddress),
                UriUtil.EscapeDataString(thiscust.FirstName),
                UriUtil.EscapeDataString(thiscust.LastName),
                UriUtil.EscapeDataString(thiscust.AddressLine1),
                UriUtil.EscapeDataString(thiscust.AddressLine2),
                UriUtil.EscapeDataString(thiscust.City),
                UriUtil.EscapeDataString(thiscust.Zip),
                UriUtil.EscapeDataString(thiscust.CountryID),
                UriUtil.EscapeDataString(thiscust.HomePhoneNumber),
                UriUtil.EscapeDataString(thiscust.CellPhoneNumber),
                thiscust.Site
                );
            // A non-empty param makes BeginSendRequest send a url-encoded POST. The result comes
            // back through EndRequestToServer, not through the return value.
            BeginSendRequest(appURL, param, null, null, null);
        }
        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            FuncResult<bool> fRes = new FuncResult<bool>();
            if (fRet.Result)
            {
                string stat="";
                if (mapResults.TryGetValue("RETURN_STATUS", out stat))
                {
                    // int.Parse throws on a status that is not numeric. Setting fRet.status as
                    // well lets the FuncResult returned by BeginSendRequest carry the server's
                    // code.
                    fRes.status = int.Parse(stat);
                    fRet.status = int.Parse(stat);
                    if (stat != "0")
                    {
                        fRes.Result = false;
                        // Status "1" arrives here only when EndRequest could not log on again, or
                        // when the resent request got "1" once more.
                        if (stat == "1")
                        {
                            
                            fRes.Description = TALRORO.Common.Util.DictUtil.GetResource("API.NotLogOn");
                        }
                        else
                        {
                            fRes.Description = TALRORO.Common.Util.DictUtil.GetValue("API.Error", false);
                        }
                    }
                    else
                    {
                        fRes.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Successful");
                        fRes.Result = true;
                        fRes.ObjValue = true;
                        // The stored password changes only after the server has accepted the new
                        // one.
                        WellaNoSystem.Instance.Customer.Password = NewPassword;
                    }
                }
                else
                {
                    // A reply without RETURN_STATUS passes on the transport description.
                    fRes.Description = fRet.Description;
                    fRes.Result = false;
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
