/*
 * Wraps the storage service's HTTP API: logging on, reading reseller, profile and settings
 * replies, and obtaining the WebDAV address. Replies are text in which each value appears as
 * RETURN_KEY=value between '>' and '<'. GetAPIValue and GetAPIValues extract these with a regex,
 * and a STATUS of "0" means success. Plain calls go through the static SimpleRequest, which
 * returns an empty string on any failure. State is shared through the static api_host, the session
 * ID and MAC held here, and the WebDAVSystem and WellaNoSystem singletons, so Logon must run
 * before calls that use the session or CurrentCustomer. Several wrappers turn callback-based API
 * objects into blocking calls and, on status 1, log on again and retry.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using System.Security.Principal;
using System.Security;
using TALRORO.Common.Util;
using TALRORO.APILibrary;
using TALRORO.APILibrary.API;
using TALRORO.APILibrary.MOD;
using TALRORO.Common;


namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// One shared instance is obtained through the Singleton base, so the session ID and MAC stored
    /// here are common to every caller.
    /// </summary>
    public class APIUtil : Singleton<APIUtil>
    {
        /// <summary>
        /// Limit on relogon retries in the API wrappers: a call that starts with times 0 runs at
        /// most four requests, three of them after a relogon.
        /// </summary>
        private int maxAccessCount = 3;

        /// <summary>
        /// Raised by SettingSelegate when WebDAVSettings reports a path parse error during
        /// GetSettings; receives the settings object as sender and null event args.
        /// </summary>
        public EventHandler CathErrDelegate;

        /// <summary>
        /// Value computed by StringUtil.GetCombinedValue from the SID of the Windows account
        /// running the process.
        /// </summary>
        public static string WindowSSID
        {
            get
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                return StringUtil.GetCombinedValue(identity.User.Value).ToString();
            }
        }

        /// <summary>
        /// Wraps WindowSSID in fixed text on both sides; it is recomputed on every read.
        /// </summary>
        public static string NotifyHost
        {
            get
            {
                return "127." + WindowSSID + ".0.1";
            }
        }
        /// <summary>
        /// Sent in the two-factor URL built by Logon, together with ClientType and UserAgent.
        /// </summary>
        private string DeviceName = System.Environment.MachineName;
        private string ClientType = "WindowsDoNet";

        /// <summary>
        /// Session ID for the service; set by Logon or SetSesID and inserted unescaped into the
        /// profile, WebDAV and settings URLs.
        /// </summary>
        private string _sesID = "";
        /// <summary>
        /// Hardware address from UACCheckUtil, captured once when the singleton is built; Logon
        /// sends it as DeviceID, and APIVerifyDevice and the two-factor URL use it too.
        /// </summary>
        private string _mac = UACCheckUtil.GetMACAddress();

        /// <summary>
        /// Account names in the DOMAIN\name form that FileSystemAccessRule accepts; USERACCOUNT is
        /// fixed at type initialisation from the current process's user.
        /// </summary>
        public static readonly string LOCALSERVICEACCOUNT = (@"NT AUTHORITY\LOCAL SERVICE");
        public static readonly string USERACCOUNT = (Environment.UserDomainName + @"\" + Environment.UserName);
        public static readonly string BUILDINUSERACCOUNT = ("BUILTIN\\Users");

        /// <summary>
        /// Base URL shared by the request builders; GetResellerInfo may replace it with the
        /// reseller's host, and the Host setters strip its scheme prefix.
        /// </summary>
        public static string api_host = Config.SecureUrlBase;

        /// <summary>
        /// These templates are composed from api_host once, at type initialisation, so a later
        /// change to api_host does not reach them; Logon, GetWebDAVURL and GetSettings build from
        /// api_host at call time and do see it.
        /// </summary>
        static string api_Logon = api_host + "/api/secure/apilogon.aspx?username={0}&password={1}";
        static string api_CustomerInfo = api_host + "/api/secure/customerinfo.aspx?sesID={0}";
        static string api_WebDAVURL = api_host + "/api/MapDrive/getwebdav.aspx?sesID={0}&action={1}";
        static string api_LogOff = api_host + "/api/secure/apilogon.aspx?sesID={0}&logoff=true";
        static string api_GetResellerInfo = api_host + "/api/getresellerinfo.aspx?sesID={0}";

        /// <summary>
        /// Filled by Logon on status 69 and handed back in the result Description; each argument is
        /// escaped first.
        /// </summary>
        static string api_mobiletfactorauthentication = api_host + "/secure/mobiletfactorauthentication.aspx?sesID={0}&DeviceID={1}&DeviceName={2}&ClientType={3}&UserAgent={4}";

        protected override void Initilize()
        {
        }

        /// <summary>
        /// Time of the most recent APIUpdateDMT attempt; written on every retry pass and readable
        /// from outside only.
        /// </summary>
        public DateTime checkedTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Lets a session obtained elsewhere be reused without Logon; it only updates this object,
        /// not WebDAVSystem or WellaNoSystem.
        /// </summary>
        public void SetSesID(string sesID)
        {
            _sesID = sesID;
        }

        public void LogOff(string sessionID)
        {
            WellaNoSystem.Instance.Host = api_host.StartsWith("https") ? api_host.Substring(8) : api_host.Substring(7);
            string api_url = string.Format(api_LogOff, sessionID);
            SimpleRequest(api_url);
        }

        /// <summary>
        /// Returns an empty string on success and a user-facing message otherwise: the no-response
        /// text when the reply is empty, and the invalid-credentials text for any non-zero STATUS.
        /// </summary>
        public string GetResellerInfo(string sessionID)
        {
            string api_url = string.Format(api_GetResellerInfo, sessionID);
            string retContent = SimpleRequest(api_url);
            if (string.IsNullOrEmpty(retContent)) return ResManager.GetResString("SysAPISvcNoResponse");

            string statusValue = GetAPIValue(retContent, "STATUS");

            if (statusValue == "0")
            {
                ResellerInfo info = new ResellerInfo();
                info.CurrentVersion = GetAPIValue(retContent, "CURRENTVERSION");
                info.CompanyName = GetAPIValue(retContent, "COMPANYNAME");
                info.FullCompanyName = GetAPIValue(retContent, "FULLCOMPANYNAME");
                info.DomainName = GetAPIValue(retContent, "DOMAINNAME");
                info.WebSiteHost = GetAPIValue(retContent, "WEBSITEHOST");
                info.CopyRight = GetAPIValue(retContent, "COPYRIGHT");
                info.SiteID = GetAPIValue(retContent, "SITEID");

                string scheme = api_host.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? "https://" : "http://";
                api_host = scheme + info.WebSiteHost;
                WellaNoSystem.Instance.Host = info.WebSiteHost;

                WebDAVConfigHelper.Singleleton.SetValue("APIHost", api_host);

                // RELATIVEPATH and REMOTEFILE lines are paired by position: the i-th profile name
                // maps to the i-th image name. A repeated RELATIVEPATH makes Dictionary.Add throw,
                // and if either list is absent DictResources stays unset.
                string[] profileNames = GetAPIValues(retContent, "RELATIVEPATH");
                string[] imageNames = GetAPIValues(retContent, "REMOTEFILE");

                if (profileNames != null && imageNames != null)
                {
                    info.DictResources = new Dictionary<string, string>();
                    for (int i = 0; i < profileNames.Length; i++)
                    {
                        info.DictResources.Add(profileNames[i], imageNames[i]);
                    }
                }

                // The info object is published only on success; a failure leaves the previous
                // resellerInfo in place.
                Singleton<WebDAVSystem>.Instance.resellerInfo = info;
            }
            else
            {
                string errmsg = ResManager.GetResString("SysAPIInvalidUsrPwd");
                // Every status falls to the default branch, so all failures share one message.
                switch (statusValue)
                {
                    default:
                        return errmsg;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Results are false with StatusCode 400 for no reply, false with the server STATUS for a
        /// rejection, true with 0 for success, and true with 69 when a mobile two-factor step must
        /// follow.
        /// </summary>
        public AsyncResult<bool> Logon(string username, string password, bool isAutoLogOn = false)
        {
            AsyncResult<bool> result = new AsyncResult<bool>();
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                result.Result = false;
                result.Description = "Username or password is required.";
                return result;
            }
            string autoLogOn = "";
            // Marks the request as an automatic re-logon; the retry wrappers and GetWebDAVURL pass
            // true.
            if (isAutoLogOn) autoLogOn = "&relogon=true";

            // Built from api_host at call time, so a host switched by GetResellerInfo is used;
            // every value is escaped, including the MAC sent as DeviceID.
            string api_url = api_host + "/api/secure/apilogon.aspx?username={0}&password={1}&DeviceID={2}" + autoLogOn;

            WellaNoSystem.Instance.Host = api_host.StartsWith("https") ? api_host.Substring(8) : api_host.Substring(7);
            string url = string.Format(api_url, Uri.EscapeDataString(username), Uri.EscapeDataString(password), Uri.EscapeDataString(_mac));
            string retContent = SimpleRequest(url);
            if (string.IsNullOrEmpty(retContent))
            {
                result.Result = false;
                result.StatusCode = 400;
                result.Description = ResManager.GetResString("SysAPISvcNoResponse");
                return result;
            }
            string statusValue = GetAPIValue(retContent, "STATUS");
            // Status 69 still carries a session, so the session and customer are stored before the
            // two-factor URL is returned.
            if (statusValue == "0" || statusValue == "69")
            {
                _sesID = GetAPIValue(retContent, "SESSIONID");

                // The same session ID is copied to this object, to WebDAVSystem and to
                // WellaNoSystem, and later requests read it from them.
                Singleton<WebDAVSystem>.Instance.SessionID = _sesID;

                if (WellaNoSystem.Instance.Host == null)
                    WellaNoSystem.Instance.StartApp("", "www.storage-service.example", "YOUR_APP_TOKEN", "YOUR_APP_ID", false, true);

                WellaNoSystem.Instance.SessionID = _sesID;

                // The password is kept on the customer because the retry paths log on again with
                // CurrentCustomer.Username and Password; the reply's UserName then replaces the
                // typed name.
                Customer customer = new Customer();
                customer.CustomerID = (long)StringUtil.StrToLong(GetAPIValue(retContent, "customerID"));
                customer.Username = username;
                customer.Password = password;
                customer.GroupID = (long)StringUtil.StrToLong(GetAPIValue(retContent, "ParentID"));
                customer.GroupNameBelongsTo = GetAPIValue(retContent, "GroupName");
                customer.SubGroupID = (long)StringUtil.StrToLong(GetAPIValue(retContent, "SubGroupID"));
                customer.SubGroupNameBelongsTo = GetAPIValue(retContent, "SubGroupName");
                customer.Username = GetAPIValue(retContent, "UserName");
                customer.UserType = GetAPIValue(retContent, "USERTYPE");
                customer.FirstName = GetAPIValue(retContent, "FirstName");
                customer.LastName = GetAPIValue(retContent, "LastName");
                customer.HomeNumber = GetAPIValue(retContent, "HomePhoneNumber");

                if (statusValue == "0")
                {
                    // The profile reply is read apart, so its failure does not undo the logon.
                    api_url = string.Format(api_CustomerInfo, _sesID);
                    // An empty or failed reply gives an empty STATUS, so the names taken from the
                    // logon reply stay.
                    string infoContent = SimpleRequest(api_url);

                    if (GetAPIValue(infoContent, "STATUS") == "0")
                    {
                        customer.EmailAddr = GetAPIValue(infoContent, "EMAIL");
                        customer.FirstName = GetAPIValue(infoContent, "FirstName");
                        customer.LastName = GetAPIValue(infoContent, "LastName");
                        customer.HomeNumber = GetAPIValue(infoContent, "HomePhoneNumber");
                    }
                }
                Singleton<WebDAVSystem>.Instance.CurrentCustomer = customer;
            }
            else
            {
                result.Result = false;
                // A reply without a status has no code to give.
                result.StatusCode = StringUtil.StrToInt(statusValue, -1);
                string statusDesc = GetAPIValue(retContent, "STATUSDESCR");

                if (!string.IsNullOrEmpty(statusDesc))
                    result.Description = statusDesc;
                else
                    result.Description = ResManager.GetResString("SysAPIInvalidUsrPwd");

                // Known codes override any server description with a local resource text: 70 and
                // 71 have their own messages, and 21 means the account is not activated.
                switch (statusValue)
                {
                    case "70":
                        result.Description = ResManager.GetResString("Status70Msg");
                        break;
                    case "71":
                        result.Description = ResManager.GetResString("Status71Msg");
                        break;
                    case "21":
                        result.Description = ResManager.GetResString("AccountNotActivate");
                        break;
                }
                return result;
            }
            if (statusValue == "69")
            {
                result.Result = true;
                result.StatusCode = int.Parse(statusValue);
                // The caller gets a URL for the second-factor page rather than a message; escaping
                // turns a value such as "a b" into "a%20b".
                result.Description = string.Format(api_mobiletfactorauthentication, Uri.EscapeDataString(_sesID), Uri.EscapeDataString(_mac), Uri.EscapeDataString(DeviceName), Uri.EscapeDataString(ClientType), Uri.EscapeDataString(UserAgent));

                return result;
            }
            else
            {
                if (string.IsNullOrEmpty(retContent))
                {
                    result.Result = false;
                    result.StatusCode = 400;
                    result.Description = ResManager.GetResString("SysAPISvcNoResponse");
                    return result;
                }

                result.Result = true;
                // Only status "0" reaches this point, so StatusCode is 0.
                result.StatusCode = int.Parse(statusValue);
                result.Description = "";
                return result;
            }
        }

        static string UserAgent = APIConfig.UserAgent;

        /// <summary>
        /// Refreshes CurrentCustomer from the profile reply for the current session. On any status
        /// but "0", including no reply, CurrentCustomer is left unchanged.
        /// </summary>
        public void ApiGetMyProfile()
        {
            string api_url = string.Format(api_CustomerInfo, _sesID);
            string retContent = SimpleRequest(api_url);
            string statusValue = GetAPIValue(retContent, "STATUS");
            if (statusValue == "0")
            {
                Customer customer = new Customer();
                customer.CustomerID = (long)StringUtil.StrToLong(GetAPIValue(retContent, "customerID"));
                // Unlike Logon, the password here comes from the reply, and later relogon retries
                // use whatever it holds.
                customer.Password = GetAPIValue(retContent, "PASSWORD");
                customer.GroupID = (long)StringUtil.StrToLong(GetAPIValue(retContent, "GROUPID"));
                customer.GroupNameBelongsTo = GetAPIValue(retContent, "GROUPNAME");
                customer.SubGroupID = (long)StringUtil.StrToLong(GetAPIValue(retContent, "SUBGROUPID"));
                customer.SubGroupNameBelongsTo = GetAPIValue(retContent, "SUBGROUPNAME");
                customer.Username = GetAPIValue(retContent, "UserName");
                customer.UserType = GetAPIValue(retContent, "USERTYPE");
                customer.EmailAddr = GetAPIValue(retContent, "EMAIL");
                customer.FirstName = GetAPIValue(retContent, "FirstName");
                customer.LastName = GetAPIValue(retContent, "LastName");
                customer.HomeNumber = GetAPIValue(retContent, "HomePhoneNumber");
                Singleton<WebDAVSystem>.Instance.CurrentCustomer = customer;
            }
        }

        /// <summary>
        /// Asks for the WebDAV URL and sends the "create" action when autoCreate is true; the
        /// private overload describes the return values.
        /// </summary>
        public string GetWebDAVURL(bool autoCreate)
        {
            return GetWebDAVURL(autoCreate, 0);
        }
        /// <summary>
        /// Returns the URL on status "0", "NORESPONSE" for an empty reply, "ERR101" plus a carriage
        /// return and the device check's description after three relogons, and an empty string
        /// otherwise. Status "1" triggers a relogon with the stored credentials and a recursive
        /// retry with times + 1.
        /// </summary>
        private string GetWebDAVURL(bool autoCreate, int times)
        {
            string api_url = api_host + "/api/MapDrive/getwebdav.aspx?sesID={0}&action={1}";
            string url = string.Format(api_url, _sesID, autoCreate ? "create" : "");
            string retContent = SimpleRequest(url);
            if (string.IsNullOrEmpty(retContent))
                return "NORESPONSE";

            string statusValue = GetAPIValue(retContent, "STATUS");
            if (statusValue == "0")
            {
                string webdavurl = GetAPIValue(retContent, "WEBDAVURL");

                // Unless on the test host or on a Windows major version below 6, a URL starting
                // with the http scheme is switched to https.
                if (!Config.IsTestHost && !(Environment.OSVersion.Version.Major < 6))
                {
                    if (webdavurl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        webdavurl = webdavurl.Replace("http://", "https://");
                    }
                }

                return webdavurl;
            }
            else
            {
                if (statusValue == "1")
                {
                    // Trace: a first call with times 0 gets status 1, logs on and retries with 1,
                    // then 2, then 3. At 3 the device is checked instead, so at most four URL
                    // requests and three logons run.
                    if (times >= 3)
                    {
                        // Device-check statuses 1, 2 and 3 all give the same ERR101 text; any
                        // other status gives an empty string.
                        FuncResult<bool> result = APIVerifyDevice();
                        if (result.status == 1)
                            return "ERR101" + "\r" + result.Description;
                        else if (result.status == 2)
                            return "ERR101" + "\r" + result.Description;
                        else if (result.status == 3)
                            return "ERR101" + "\r" + result.Description;
                        else
                            return "";
                    }

                    // Without a stored customer, or with empty credentials, no retry is possible
                    // and the method falls through to an empty string.
                    if (Singleton<WebDAVSystem>.Instance.CurrentCustomer != null)
                    {
                        if (!string.IsNullOrEmpty(Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username)
                       && !string.IsNullOrEmpty(Singleton<WebDAVSystem>.Instance.CurrentCustomer.Password))
                        {
                            times++;
                            Logon(Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username, Singleton<WebDAVSystem>.Instance.CurrentCustomer.Password, true);

                            return GetWebDAVURL(autoCreate, times);
                        }
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns parsed settings for the session, merged with group settings. It returns null
        /// when the reply is empty, when Parse returns false, or after an exception is logged.
        /// </summary>
        public WebDAVSettings GetSettings()
        {
            try
            {
                string url = api_host + "/api/mapdrive/settings.aspx?sesID=" + _sesID + "&mergeGroupSettings=true";
                string retContent = SimpleRequest(url);

                if (!string.IsNullOrEmpty(retContent))
                {
                    WebDAVSettings wdSettings = new WebDAVSettings();
                    // Parse errors reported by the settings object are forwarded to
                    // CathErrDelegate through SettingSelegate.
                    wdSettings.ParsePathErrDelegate += new EventHandler(SettingSelegate);

                    if ((wdSettings.Parse(retContent)))
                        return wdSettings;
                }
            }
            catch (Exception e)
            {
                LogUtil.LogError(e.StackTrace + "---" + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Forwards to CathErrDelegate with the original sender and null arguments; does nothing
        /// when no handler is subscribed.
        /// </summary>
        private void SettingSelegate(object sender, EventArgs arg)
        {
            if (CathErrDelegate != null)
                CathErrDelegate(sender, null);
        }

        /// <summary>
        /// Paths are unescaped and backslashes turned into slashes first, so "%5Cdocs" becomes
        /// "/docs". Root forms, and any path containing "wellanoshare" in any case, count as valid
        /// without a server call. Other paths need APIGetFolderDetail to succeed, and a failure's
        /// description is logged.
        /// </summary>
        public bool CheckPath(string path)
        {
            bool result = false;
            path = Uri.UnescapeDataString(path).Replace("\\", "/");
            if (path == "/" || path == "//" || path.ToLower().Contains("wellanoshare"))
            {
                return true;
            }
            else
            {
                FuncResult<ObjItemBase> fuc = APIGetFolderDetail(path);
                result = fuc.Result;
                if (!result)
                    LogUtil.LogError(fuc.Description);
            }

            return result;
        }

        /// <summary>
        /// First value for the key, or an empty string when content is empty or the key is absent.
        /// </summary>
        public string GetAPIValue(string content, string key)
        {
            string[] results = GetAPIValues(content, key);
            if (results == null) return string.Empty;
            return results[0];
        }

        /// <summary>
        /// Finds each line holding "&gt;RETURN_KEY = value&lt;", with optional whitespace and case
        /// ignored, and returns the captured values in order. Returns null when content is empty or
        /// nothing matches. For "&lt;b&gt;RETURN_STATUS=0&lt;/b&gt;" the value is "0". The greedy
        /// capture never crosses a line break but runs to the last '&lt;' on its line.
        /// </summary>
        public string[] GetAPIValues(string content, string key)
        {
            if (string.IsNullOrEmpty(content)) return null;
            Regex reg = new Regex(@">[\s]*RETURN_" + key + @"[\s]*=[\s]*(.*)<", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
            MatchCollection matches = reg.Matches(content);
            if (matches != null && matches.Count > 0)
            {
                string[] vs = new string[matches.Count];
                int i = 0;
                foreach (Match m in matches)
                {
                    if (m.Success)
                    {
                        vs[i++] = m.Groups[1].Value;
                    }
                }
                return vs;
            }
            return null;
        }

        ///Since the API logon time is much longer than previous Logon process. 
        /// So we have to set the new timeout and wait for 30 seconds.
        public static string SimpleRequest(string url)
        {
            // Failures and empty bodies both come back as an empty string, which callers treat as
            // no response.
            string retContent = "";
            bool status = SimpleRequest(url, "GET", out retContent);
            return retContent == null ? "" : retContent;
        }

        /// <summary>
        /// Sends one request with the process-wide connection limit set to 20, the client user
        /// agent, x-os and x-dotnetversion headers, and 30-second timeouts. It then reads exactly
        /// ContentLength bytes as UTF-8. Returns true with the body, or false after logging any
        /// exception. A reply without a positive ContentLength yields an empty string.
        /// </summary>
        public static bool SimpleRequest(string url, string method, out string retContent)
        {
            retContent = "";

            HttpWebRequest request = null;
            WebResponse response = null;
            Stream stream = null;
            try
            {
                ServicePointManager.DefaultConnectionLimit = 20;
                request = (HttpWebRequest)HttpWebRequest.Create(url);
                request.Method = method;

                request.UserAgent = UserAgent;

                string os = "Windows";
                try
                {
                    // The OS caption comes from WMI's Win32_OperatingSystem; if the query fails or
                    // finds nothing, the exception is swallowed and "Windows" is sent.
                    os = (from x in new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get().OfType<ManagementObject>()
                          select x.GetPropertyValue("Caption")).FirstOrDefault().ToString();
                }
                catch (Exception) { }

                // Converted by StringUtil.StrToUTF8Encoder from the system default encoding before
                // being set as a header value.
                request.Headers["x-os"] = StringUtil.StrToUTF8Encoder(os, Encoding.Default);
                request.Headers["x-dotnetversion"] = Environment.Version.ToString();

                request.ReadWriteTimeout = 30000;
                request.Timeout = 30000;
                request.KeepAlive = true;
                response = request.GetResponse();

                string content = "";
                if (response.ContentLength > 0)
                {
                    stream = response.GetResponseStream();
                    stream.ReadTimeout = 30000;

                    // The buffer is sized from ContentLength, so the loop stops once that many
                    // bytes arrive; a HEAD request skips reading and leaves the buffer
                    // zero-filled.
                    byte[] bytes = new byte[response.ContentLength];
                    int totalSize = 0;
                    if (string.Compare(method, "head", true) != 0)
                    {
                        int waitTime = 0;

                        while (totalSize < bytes.Length)
                        {
                            int dataSize = bytes.Length - totalSize;
                            int size = stream.Read(bytes, totalSize, dataSize);
                            // A read that returns 0 counts as a stall, and the third stall ends
                            // the loop. After 100 of 120 bytes, for example, the remaining 20 stay
                            // zero.
                            if (size == 0)
                            {
                                waitTime++;
                                if (waitTime > 2)
                                {
                                    break;
                                }
                            }

                            totalSize += size; //Increment the total amount of data collected.
                        }
                    }

                    content = Encoding.UTF8.GetString(bytes);
                }

                retContent = content;

                return true;
            }
            catch (WebException wex)
            {
                // StripQuery keeps the query string, which carries usernames, passwords and
                // session IDs, out of the log.
                LogUtil.LogError("URL=" + StripQuery(url) + ", method=" + method + " SimpleR webException:" + wex.Message + "---" + wex.StackTrace);
                return false;
            }
            catch (IOException ioex)
            {
                LogUtil.LogError("URL=" + StripQuery(url) + ", method=" + method + " SimpleR ioex:" + ioex.Message + "---" + ioex.StackTrace);
                return false;
            }
            catch (TimeoutException tiex)
            {
                LogUtil.LogError("URL=" + StripQuery(url) + ", method=" + method + " SimpleR tiex:" + tiex.Message + "---" + tiex.StackTrace);
                return false;
            }
            catch (Exception ex)
            {
                LogUtil.LogError("URL=" + StripQuery(url) + ", method=" + method + " SimpleR ex:" + ex.Message + "---" + ex.StackTrace);
                return false;
            }
            finally
            {
                // Cleanup runs on success and failure alike, closing the response and any stream
                // that was opened.
                if (request != null)
                {
                    request = null;
                }

                if (response != null)
                {
                    response.Close();
                }

                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Cuts the URL at the first '?', so "a/b.aspx?sesID=1" becomes "a/b.aspx"; null stays
        /// null.
        /// </summary>
        private static string StripQuery(string url)
        {
            if (url == null) return null;
            int index = url.IndexOf('?');
            return index < 0 ? url : url.Substring(0, index);
        }

        /// <summary>
        /// Plain GET of a URL built by the caller; returns the body or an empty string.
        /// </summary>
        public string GetAccountBalance(string url)
        {
            return SimpleRequest(url);
        }

        /// <summary>
        /// Blocks until APIGetAccountBalance reports back, then returns its object value, which may
        /// be null. There is no timeout.
        /// </summary>
        public TALRORO.WindowsPhoneDataEntities.MOD.AccountBalance APIGetAccountBalanceSync(bool quickset)
        {
            TALRORO.WindowsPhoneDataEntities.MOD.AccountBalance resultValue = null;
            ManualResetEvent mre = new ManualResetEvent(false);
            APIBase<TALRORO.WindowsPhoneDataEntities.MOD.AccountBalance> api = new APIGetAccountBalance(quickset);

            // The handler is added to any callback already set, so both run, and the wait handle
            // is released from inside it.
            api.ActionCallback = (Action<FuncResult<TALRORO.WindowsPhoneDataEntities.MOD.AccountBalance>>)api.ActionCallback + (exeResult =>
            {
                resultValue = exeResult.ObjValue;
                mre.Set();
            });

            api.SendRequestToServer();
            mre.WaitOne();
            return resultValue;
        }

        /// <summary>
        /// Same blocking pattern for device verification with the current session ID and MAC;
        /// GetWebDAVURL calls it after repeated status 1 replies.
        /// </summary>
        public FuncResult<bool> APIVerifyDevice()
        {
            FuncResult<bool> resultValue = null;
            ManualResetEvent mre = new ManualResetEvent(false);

            APIBase<bool> api = new APIVerifyDevice(this._sesID, this._mac);
            api.ActionCallback = (Action<FuncResult<bool>>)api.ActionCallback + (exeResult =>
            {
                resultValue = exeResult;
                mre.Set();
            });

            api.SendRequestToServer();
            mre.WaitOne();
            return resultValue;
        }

        /// <summary>
        /// Blocking folder lookup with the relogon retry. Status 1 while times is below
        /// maxAccessCount logs on again with CurrentCustomer's credentials and repeats, so a call
        /// from times 0 sends up to four requests. The path must be non-empty, and CurrentCustomer
        /// must be set when a retry happens.
        /// </summary>
        public FuncResult<ObjItemBase> APIGetFolderDetail(string path, int times = 0)
        {
            FuncResult<ObjItemBase> result;
            ManualResetEvent mre;
            APIBase<ObjItemBase> api;

            while (true)
            {
                // Drops one trailing slash per pass, so "/docs/" becomes "/docs"; each retry drops
                // another if one is present.
                path = path.Substring(path.Length - 1, 1) == "/" ? path.Remove(path.LastIndexOf('/'), 1) : path;
                result = null;
                mre = new ManualResetEvent(false);

                api = new APIGetFolderDetail(path);
                api.ActionCallback = (Action<FuncResult<ObjItemBase>>)api.ActionCallback + (exeResult =>
                {
                    result = exeResult;
                    mre.Set();
                });

                api.SendRequestToServer();
                mre.WaitOne();

                // Log on again and retry when status == 1 and times < maxAccessCount
                if (result.status == 1 && times < maxAccessCount)
                {
                    string username = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username;
                    string password = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Password;
                    Logon(username, password, true);
                    times++;
                }
                else
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Creates folderName under path with the same retry rule and blocking wait; a new ObjItem
        /// is built for each attempt.
        /// </summary>
        public FuncResult<bool> APICreateFolder(string path, string folderName, int times = 0)
        {
            FuncResult<bool> result;
            ManualResetEvent mre;
            ObjItem item;
            APIBase<bool> api;

            while (true)
            {
                item = new ObjItem();
                item.ObjPath = path;
                result = null;
                mre = new ManualResetEvent(false);
                api = new APINewEditFolder(item, folderName);
                api.ActionCallback = (Action<FuncResult<bool>>)api.ActionCallback + (exeResult =>
                {
                    result = exeResult;
                    mre.Set();
                });

                api.SendRequestToServer();
                mre.WaitOne();

                // Log on again and retry when status == 1 and times < maxAccessCount
                if (result.status == 1 && times < maxAccessCount)
                {
                    string username = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username;
                    string password = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Password;
                    Logon(username, password, true);
                    times++;
                }
                else
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Fetches update data for the named version, "stable" by default, retrying after a relogon
        /// on status 1; checkedTime records each attempt.
        /// </summary>
        public FuncResult<WebDAVUpdateModel> APIUpdateDMT(int times = 0,string version="stable")
        {
            FuncResult<WebDAVUpdateModel> Result;
            ManualResetEvent mre;
            APIBase<WebDAVUpdateModel> api;

            while (true)
            {
                checkedTime = System.DateTime.Now;
                Result = null;
                mre = new ManualResetEvent(false);

                api = new API_UpdateWebDAV(version);
                api.ActionCallback = (Action<FuncResult<WebDAVUpdateModel>>)api.ActionCallback + (exeResult =>
                {
                    Result = exeResult;
                    mre.Set();
                });

                api.SendRequestToServer();
                mre.WaitOne();

                // Log on again and retry when status == 1 and times < maxAccessCount
                if (Result.status == 1 && times < maxAccessCount)
                {
                    string username = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username;
                    string password = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Password;
                    Logon(username, password, true);
                    times++;
                }
                else
                {
                    break;
                }
            }

            return Result;
        }

        /// <summary>
        /// Uploads files into parentpath and reports progress through funcProgress. On status 1 the
        /// whole upload request is rebuilt and sent again after a relogon.
        /// </summary>
        public FuncResult<long> APIUploadFile(string parentpath, List<UploadFileInfo> files, Action<ProgressInfo> funcProgress, bool isOverwrite, int times = 0)
        {
            FuncResult<long> result;
            ManualResetEvent mre;
            APIBase<long> api;

            while (true)
            {
                result = null;
                mre = new ManualResetEvent(false);

                api = new APIUpload(parentpath, files, funcProgress, isOverwrite);
                api.ActionCallback = (Action<FuncResult<long>>)api.ActionCallback + (exeResult =>
                {
                    result = exeResult;
                    mre.Set();
                });

                api.SendRequestToServer();
                mre.WaitOne();

                // Log on again and retry when status == 1 and times < maxAccessCount
                if (result.status == 1 && times < maxAccessCount)
                {
                    string username = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username;
                    string password = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Password;
                    Logon(username, password, true);
                    times++;
                }
                else
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Sends a message through APISendEmail with fixed extra arguments. Unlike the other
        /// wrappers, Result starts as an empty FuncResult rather than null.
        /// </summary>
        public FuncResult<bool> SendEmailToServer(string supportemail, string subject, string body, int times = 0)
        {
            FuncResult<bool> Result;
            ManualResetEvent mre;
            APIBase<bool> api;

            while (true)
            {
                Result = new FuncResult<bool>();
                mre = new ManualResetEvent(false);

                api = new APISendEmail(supportemail, subject, body, "webdav", "true");
                api.ActionCallback = (Action<FuncResult<bool>>)api.ActionCallback + (exeResult =>
                {
                    Result = exeResult;
                    mre.Set();
                });

                api.SendRequestToServer();
                mre.WaitOne();

                // Log on again and retry when status == 1 and times < maxAccessCount
                if (Result.status == 1 && times < maxAccessCount)
                {
                    string username = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Username;
                    string password = Singleton<WebDAVSystem>.Instance.CurrentCustomer.Password;
                    Logon(username, password, true);
                    times++;
                }
                else
                {
                    break;
                }
            }

            return Result;
        }

        #region Private_Methods

        /// <summary>
        /// Adds an ACL entry on the specified file for the specified account.
        /// </summary>
        public void AddFileSecurity(string FileName, string Account,
        FileSystemRights Rights, AccessControlType ControlType)
        {
            // Create a new FileInfo object.
            FileInfo fInfo = new FileInfo(FileName);

            // Get a FileSecurity object that represents the
            // current security settings.
            FileSecurity fSecurity = fInfo.GetAccessControl();

            // Add the FileSystemAccessRule to the security settings.
            fSecurity.AddAccessRule(new FileSystemAccessRule(Account,
            Rights, ControlType));

            // Set the new access settings.
            fInfo.SetAccessControl(fSecurity);
        }

        /// <summary>
        /// Write Error Message Into System Event Viewer
        /// </summary>
        public void WriteErrMsgIntoEventViewer(string errMsg)
        {
            // Entries go to the Application log under the "Application Error" source.
            const string sSource = "Application Error";
            const string sLog = "Application";
            string sEvent = errMsg;

            // Registering a missing source generally needs administrative rights, so a
            // non-elevated process may throw here on a machine where the source is not yet
            // registered.
            if (!EventLog.SourceExists(sSource))
                EventLog.CreateEventSource(sSource, sLog);
            EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Error);
        }
        #endregion
    }

}
