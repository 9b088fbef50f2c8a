using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    /// <summary>
    /// Drive letters that stand for a path, as the subst command makes them, through
    /// DefineDosDevice and QueryDosDevice.
    /// </summary>
    public class Subst
    {
        private const int DDD_REMOVE_DEFINITION = 0x2;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DefineDosDevice(int flags, string deviceName, string targetPath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int QueryDosDevice(string deviceName, StringBuilder targetPath, int maxLength);

        public static void MapDrive(char letter, string path)
        {
            if (!DefineDosDevice(0, char.ToUpper(letter) + ":", path))
                throw new Win32Exception();
        }

        public static void UnmapDrive(char letter)
        {
            if (!DefineDosDevice(DDD_REMOVE_DEFINITION, char.ToUpper(letter) + ":", null))
                throw new Win32Exception();
        }

        /// <summary>
        /// The path a subst letter stands for, or "" when it stands for none.
        /// </summary>
        public static string GetDriveMapping(char letter)
        {
            StringBuilder sb = new StringBuilder(260);
            if (QueryDosDevice(char.ToUpper(letter) + ":", sb, sb.Capacity) == 0)
                return "";
            string path = sb.ToString();
            return path.StartsWith(@"\??\") ? path.Substring(4) : "";
        }
    }
}
