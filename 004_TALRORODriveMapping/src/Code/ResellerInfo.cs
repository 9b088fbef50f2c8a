using System.Collections.Generic;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// The reseller (site) the account belongs to, as getresellerinfo.aspx describes it;
    /// DictResources maps a resource's relative path to its remote file.
    /// </summary>
    public class ResellerInfo
    {
        public string CurrentVersion { get; set; }
        public string CompanyName { get; set; }
        public string FullCompanyName { get; set; }
        public string DomainName { get; set; }
        public string WebSiteHost { get; set; }
        public string CopyRight { get; set; }
        public string SiteID { get; set; }
        public Dictionary<string, string> DictResources { get; set; }
    }
}
