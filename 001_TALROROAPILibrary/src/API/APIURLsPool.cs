/*
 * Holds the relative page paths as constants; each request class joins one of them to the server
 * base through GetBaseUrl or GetBaseUrlWithSessionID and then appends its own query.
 */
namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// The paths of the cloud service's API pages, below the UrlBase of WellaNoSystem.
    /// </summary>
    public class APIURLsPool
    {
        /// <summary>
        /// Account pages: logon and the other account pages sit under /api/secure, while signup
        /// does not.
        /// </summary>
        public const string API_Logon = "/api/secure/apilogon.aspx";
        public const string API_Signup = "/api/signup.aspx";
        public const string API_CreatNewUser = "/api/secure/createnewuser.aspx";
        public const string API_VerifyDevice = "/api/secure/verifydevice.aspx";
        /// <summary>
        /// Unlike its neighbours, this path has no /api prefix.
        /// </summary>
        public const string API_FogotPassword = "/secure/forgotpassword.aspx";
        public const string API_GetAccountBalance = "/api/secure/getaccountbalance.aspx";
        public const string API_SendEmail = "/api/secure/sendemail.aspx";
        public const string API_UpdateWebDAV = "/api/mapdrive/update.aspx";
        /// <summary>
        /// File pages for listing, details, transfer and edits; APIGetFolderDetail swaps
        /// API_GetFolderDetail into the detail request.
        /// </summary>
        public const string API_GetFileFolderList = "/api/file/getfilefolderlist.aspx";
        public const string API_GetFileDetail = "/api/file/getfiledetail.aspx";
        public const string API_GetFolderDetail = "/api/file/getfolderdetail.aspx";
        public const string API_DownloadFile = "/api/file/download.aspx";
        public const string API_Upload = "/api/file/upload.aspx";
        public const string API_Delete = "/api/file/delete.aspx";
        public const string API_NewEditFile = "/api/file/neweditfile.aspx";
        public const string API_NewEditFolder = "/api/file/neweditfolder.aspx";
        public const string API_Copy = "/api/file/copy.aspx";
        /// <summary>
        /// Camera licence and settings pages.
        /// </summary>
        public const string API_AddLicense = "/api/camera/addlicense.aspx";
        public const string API_AllocateLicense = "/api/camera/allocatelicense.aspx";
        public const string API_GetAccountBalance4Camera = "/api/camera/getaccountcamerasettings.aspx";
        public const string API_GetCameraProperty = "/api/camera/getcameraproperty.aspx";
    }
}
