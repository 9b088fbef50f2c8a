using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code
{
    public class UACCheckUtil
    {
        /// <summary>
        /// The MAC address of the first working network adapter, which names this device to the
        /// cloud service.
        /// </summary>
        public static string GetMACAddress()
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length > 0)
                .OrderByDescending(n => n.OperationalStatus == OperationalStatus.Up)
                .FirstOrDefault();
            return nic == null ? "" : nic.GetPhysicalAddress().ToString();
        }
    }

    public class AdministratorCheck
    {
        public static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public class InstallHelper
    {
        /// <summary>
        /// Ends every process of that name, e.g. the running app before it is uninstalled.
        /// </summary>
        public static void KillProcess(string processName)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (System.Exception ex)
                {
                    LogUtil.LogError(ex);
                }
            }
        }
    }
}
