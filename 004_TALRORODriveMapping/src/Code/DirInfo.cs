namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// A mapped drive: its letter and name, the cloud folder and address behind it, and its kind.
    /// </summary>
    public class DirInfo
    {
        public enum DirType
        {
            WebDAV,
            Subst,
            WebDAVDrive,
            FTPDrive
        }

        public string driveLetter { get; set; }
        public string driveName { get; set; }
        public string driveURL { get; set; }
        public string cloudPath { get; set; }
        public string customerID { get; set; }
        public DirType driveType { get; set; }
    }
}
