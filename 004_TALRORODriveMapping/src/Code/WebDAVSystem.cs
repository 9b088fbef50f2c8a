/*
 * Singleton holding process-wide session data: the session ID, the current customer, the reseller
 * info and two string IDs. XMLHelper reads CurrentCustomer's CustomerID to name its per-customer
 * file, so CurrentCustomer must be set before that happens.
 */
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// 记录系统配置数据、静态用户数据对象
    /// </summary>
    public class WebDAVSystem : Singleton<WebDAVSystem>
    {
        protected override void Initilize()
        {
        }


        public string SessionID { get; set; }

        public Customer CurrentCustomer;


        


        public ResellerInfo resellerInfo;

        /// <summary>
        /// Until they are set, RefID returns "RefID" and SrcID returns "SrcID" rather than null.
        /// </summary>
        private string refID = "RefID";
        public string RefID
        {
            get
            {
                return refID;
            }
            set
            {
                refID = value;
            }
        }

        private string srcID = "SrcID";
        public string SrcID
        {
            get
            {
                return srcID;
            }
            set
            {
                srcID = value;
            }
        }

        
    }
}
