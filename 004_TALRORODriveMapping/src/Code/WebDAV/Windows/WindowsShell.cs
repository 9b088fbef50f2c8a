using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    public class FileExplorerMgr
    {
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const int SHCNF_IDLIST = 0;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// Has Explorer read drive names and icons again.
        /// </summary>
        public static void Refresh()
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
    }

    public class OfficeHelper
    {
        /// <summary>
        /// Lets Office open and save files on WebDAV drives: for each Office version found, it
        /// turns off the web-server file detection and the folder-name check that otherwise
        /// make Office ask for a browser or open the files read-only.
        /// </summary>
        public void FixWebDAVIssues()
        {
            using (RegistryKey office = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office"))
            {
                if (office == null)
                    return;
                foreach (string version in office.GetSubKeyNames())
                {
                    if (!version.Contains("."))
                        continue;
                    using (RegistryKey internet = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\" + version + @"\Common\Internet"))
                    {
                        internet.SetValue("DoNotCheckIfOfficeIsHTMLEditor", 1, RegistryValueKind.DWord);
                        internet.SetValue("FSDavDetection", 0, RegistryValueKind.DWord);
                    }
                }
            }
        }
    }

    public class Win32APIUtil
    {
        private const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Sends text to the window of that title with WM_COPYDATA (message 74, which WindowBase
        /// answers by bringing its window back).
        /// </summary>
        public static void SendMessage(string windowTitle, string message)
        {
            IntPtr hwnd = FindWindow(null, windowTitle);
            if (hwnd == IntPtr.Zero)
                return;
            IntPtr text = Marshal.StringToHGlobalUni(message);
            try
            {
                COPYDATASTRUCT data = new COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = (message.Length + 1) * 2, lpData = text };
                SendMessage(hwnd, WM_COPYDATA, IntPtr.Zero, ref data);
            }
            finally
            {
                Marshal.FreeHGlobal(text);
            }
        }
    }
}
