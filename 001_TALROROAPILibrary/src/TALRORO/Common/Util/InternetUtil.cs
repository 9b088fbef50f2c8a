/*
 * Reports whether any network connection is available, treating any exception from the check as no
 * network.
 */
using System.Net.NetworkInformation;

namespace TALRORO.Common.Util
{
    public class InternetUtil
    {
        public static bool IsWanAlive()
        {
            try
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
            catch
            {
                return false;
            }
        }
    }
}
