using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using TALRORO.API;

namespace TALRORO.DriveMapping.Code.WebDAV
{
    /// <summary>
    /// Runs the work that needs administrator rights in an elevated helper process (an elevated
    /// command shell, which asks the user through UAC), and the rest in this process.
    /// </summary>
    public class ProxyServer
    {
        /// <summary>
        /// CheckIfInstalled answers "Installed" or "NotInstalled" for the WebClient service;
        /// RestartWebClient, FixWindowsBug and RunCMDAsAdmin answer "Success" or the error;
        /// CLEARDB empties the app's cache folder.
        /// </summary>
        public static string ExecRemoteMethod(string method, string argument)
        {
            switch (method)
            {
                case "CheckIfInstalled":
                    return ServiceController.GetServices().Any(s => string.Compare(s.ServiceName, "WebClient", true) == 0) ? "Installed" : "NotInstalled";
                case "RestartWebClient":
                    return RunElevated("net stop WebClient & net start WebClient");
                case "FixWindowsBug":
                    // Lets the WebDAV redirector send credentials over plain HTTP and raises its
                    // file size limit to 4 GB.
                    return RunElevated(@"reg add HKLM\SYSTEM\CurrentControlSet\Services\WebClient\Parameters /v BasicAuthLevel /t REG_DWORD /d 2 /f"
                        + @" & reg add HKLM\SYSTEM\CurrentControlSet\Services\WebClient\Parameters /v FileSizeLimitInBytes /t REG_DWORD /d 4294967295 /f");
                case "RunCMDAsAdmin":
                    return RunElevated(argument);
                case "CLEARDB":
                    string cacheDir = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "Cache");
                    if (Directory.Exists(cacheDir))
                        Directory.Delete(cacheDir, true);
                    return "Success";
            }
            throw new ArgumentException("Unknown method " + method);
        }

        private static string RunElevated(string command)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0 ? "Success" : "ExitCode " + process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
