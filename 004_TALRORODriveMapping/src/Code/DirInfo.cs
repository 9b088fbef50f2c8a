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

        public string driveLetter;
        public string driveName;
        public string driveURL;
        public string cloudPath;
        public string customerID;
        public DirType driveType;
    }
}
