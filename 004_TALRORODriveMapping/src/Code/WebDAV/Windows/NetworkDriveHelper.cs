/*
 * Fills a NETRESOURCE from LocalDrive and ShareName and hands it to WNetAddConnection2, or cancels
 * the connection by its local or remote name; both turn a nonzero Win32 result into a
 * Win32Exception. Persistent decides whether the connection is recorded in the user profile. Force
 * drops an existing connection on the letter before mapping, and on unmap closes the connection
 * even with files open.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    /// <summary>
    /// Maps and unmaps a network drive through mpr.dll's WNet calls. An empty LocalDrive makes a
    /// connection without a drive letter.
    /// </summary>
    public class NetworkDriveHelper
    {
        /// <summary>
        /// Sequential layout with Unicode strings matches the native NETRESOURCEW field order, so
        /// the fields must keep this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        private const int RESOURCETYPE_DISK = 1;
        private const int CONNECT_UPDATE_PROFILE = 0x1;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        public string LocalDrive { get; set; }
        public string ShareName { get; set; }
        public bool Persistent { get; set; }
        public bool Force { get; set; }

        private string LocalName
        {
            // Only the first character is kept, so "Z", "Z:" and "Z:\" all become "Z:".
            get { return string.IsNullOrEmpty(LocalDrive) ? null : LocalDrive.Substring(0, 1) + ":"; }
        }

        public void MapDrive()
        {
            NETRESOURCE resource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpLocalName = LocalName, lpRemoteName = ShareName };
            // The cancel result is ignored, so a letter with nothing mapped on it does not stop
            // the mapping.
            if (Force && LocalName != null)
                WNetCancelConnection2(LocalName, 0, true);
            int result = WNetAddConnection2(resource, null, null, Persistent ? CONNECT_UPDATE_PROFILE : 0);
            if (result != 0)
                throw new Win32Exception(result);
        }

        public void UnMapDrive()
        {
            // With no drive letter the connection is named by its remote path instead.
            int result = WNetCancelConnection2(LocalName ?? ShareName, Persistent ? CONNECT_UPDATE_PROFILE : 0, Force);
            if (result != 0)
                throw new Win32Exception(result);
        }
    }
}
