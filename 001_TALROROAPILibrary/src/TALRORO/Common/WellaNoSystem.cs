using TALRORO.Common.Util;

namespace TALRORO.Common
{
    /// <summary>
    /// Process-wide state of the client: the cloud host, the session and the logged-on customer.
    /// UrlBase is built from Host unless the APIHost key of FileStream.ini names another base URL.
    /// </summary>
    public class WellaNoSystem
    {
        private static readonly WellaNoSystem instance = new WellaNoSystem();
        public static WellaNoSystem Instance
        {
            get { return instance; }
        }

        public string Host { get; set; }
        public string SessionID { get; set; }
        public string SrcID { get; set; }
        public string RefID { get; set; }
        public bool UseHttps { get; set; } = true;
        public ICustomers Customer { get; set; }
        public volatile bool IsShuttingDown;

        public string UrlBase
        {
            get
            {
                string apiHost = Singleton<AppConfig>.Instance.GetValue("APIHost");
                if (!string.IsNullOrEmpty(apiHost))
                    return apiHost.TrimEnd('/');
                return (UseHttps ? "https://" : "http://") + Host;
            }
        }

        /// <summary>
        /// Starts the client against a host; the app is running from here on, so the shutdown
        /// flag is cleared.
        /// </summary>
        public void StartApp(string appName, string host, string srcID, string refID, bool isTestHost, bool useHttps)
        {
            Host = host;
            SrcID = srcID;
            RefID = refID;
            UseHttps = useHttps;
            IsShuttingDown = false;
        }
    }

    public interface ICustomers
    {
        string Username { get; set; }
        string Password { get; set; }
        string EmailAddress { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string AddressLine1 { get; set; }
        string AddressLine2 { get; set; }
        string City { get; set; }
        string Zip { get; set; }
        string CountryID { get; set; }
        string HomePhoneNumber { get; set; }
        string CellPhoneNumber { get; set; }
        string Site { get; set; }
    }
}
