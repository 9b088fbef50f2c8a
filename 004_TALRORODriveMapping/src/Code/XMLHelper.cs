/*
 * Stores the current customer's list of mapped drives as an XML file under the cache root and
 * reads it back into DirInfo objects. WriteXML writes one Drive element per named drive and then
 * grants file permissions, while ReadXML loads the same layout and fills any missing field with
 * "". Both go through XMLDataPath, which names the file after the CustomerID held in WebDAVSystem.
 */
using System.Collections.Generic;
using System.Xml;
using TALRORO.DriveMapping.Code.WebDAV;
using System.IO;
using System.Text;
using System.Security.AccessControl;
using System;
using TALRORO.API;
using TALRORO.Common.Util;

namespace TALRORO.DriveMapping.Code
{
    public class XMLHelper
    {
        /// <summary>
        /// Requires WebDAVSystem's CurrentCustomer to be set; customer 42 gives "&lt;cache
        /// root&gt;\Data\42DriveRecord.xml", and the Data folder is created if missing.
        /// </summary>
        public static string XMLDataPath()
        {
            string filename = Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID.ToString();
            string xmlpath = Path.Combine(WebDAVCacheDir.GetCacheRootPath(), "Data");
            if (!Directory.Exists(xmlpath))
                Directory.CreateDirectory(xmlpath);
            xmlpath = Path.Combine(xmlpath, filename + "DriveRecord.xml");
            return xmlpath;
        }

        /// <summary>
        /// read XML file
        /// </summary>
        /// <returns></returns>
        public static List<DirInfo> ReadXML()
        {
            List<DirInfo> list = new List<DirInfo>();
            string xmlpath = XMLDataPath();
            // No file yet means no saved drives, so an empty list comes back instead of an error.
            if ( ! File.Exists(xmlpath) )
            {
                return list;
            }
            XmlDocument xml = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the file are not fetched.
            xml.XmlResolver = null;

            
            
            try
            {
                xml.Load(xmlpath);
            }
            catch ( Exception )
            {
                // A file that cannot be parsed is treated the same as a missing one.
                return new List<DirInfo>();
            }
            XmlNodeList nodes = xml.SelectNodes("/Drives/Drive");

            foreach ( XmlNode node in nodes )
            {
                // The null-conditional yields null for a missing child element, and the lines
                // below turn that into "".
                string driveLetter = node.SelectSingleNode("DriveLetter")?.InnerText;
                string driveName = node.SelectSingleNode("DriveName")?.InnerText;
                string cloudPath = node.SelectSingleNode("CloudPath")?.InnerText;
                string driveURL = node.SelectSingleNode("DriveURL")?.InnerText;
                string driveType = node.SelectSingleNode("DriveType")?.InnerText;
                
                DirInfo info = new DirInfo();
                info.driveLetter = driveLetter == null ? "" : driveLetter;
                info.driveName = driveName == null ?  "" : driveName;
                info.cloudPath = cloudPath == null ?  "" : cloudPath;
                info.driveURL = driveURL == null ?  "" : driveURL;
                // "WebDAV", or the name WriteXML writes for a WebDAVDrive, maps to WebDAVDrive.
                // Anything else, including a missing element, is read as FTPDrive.
                info.driveType=(DirInfo.DirType) (driveType == "WebDAV" || driveType == DirInfo.DirType.WebDAVDrive.ToString() ? DirInfo.DirType.WebDAVDrive:DirInfo.DirType.FTPDrive);
                // customerID comes from the current session, not from the file.
                info.customerID= Singleton<WebDAVSystem>.Instance.CurrentCustomer.CustomerID.ToString();

                list.Add(info);
            }

            return list;
        }

        /// <summary>
        /// write XML file
        /// </summary>
        /// <param name="driveList"></param>
        /// <returns></returns>
        public static bool WriteXML(List<DirInfo> driveList)
        {
            XmlTextWriter textWriter = null;
            try
            {
                // Each call replaces the whole file with the given list.
                string xmlpath = XMLDataPath(); ;
                textWriter = new XmlTextWriter(xmlpath, Encoding.UTF8);
                textWriter.WriteStartDocument();

                //<Drives> 根节点
                textWriter.WriteStartElement("Drives");

                foreach ( DirInfo di in driveList )
                {
                    // Drives with no name are left out, so ReadXML will not return them.
                    if ( string.IsNullOrEmpty(di.driveName) )
                        continue;

                    textWriter.WriteStartElement("Drive");

                    textWriter.WriteElementString("DriveLetter", di.driveLetter);
                    textWriter.WriteElementString("DriveName", di.driveName);
                    textWriter.WriteElementString("CloudPath", di.cloudPath);
                    textWriter.WriteElementString("DriveURL", di.driveURL);
                    // The enum name is written here, and ReadXML reads it back.
                    textWriter.WriteElementString("DriveType", di.driveType.ToString());

                    textWriter.WriteEndElement();
                }

                textWriter.Flush();
                textWriter.Close();

                // Runs only after a successful write; it catches its own failures, so those do not
                // turn the result to false.
                SetPriviligeForXML(xmlpath);
            }
            catch ( Exception exception )
            {
                LogUtil.LogError( exception.Message + " --- " + exception.StackTrace );
                // The file is released even when writing failed part way.
                if ( textWriter != null )
                    textWriter.Close();
                // Any failure, including a missing current customer in XMLDataPath, returns false
                // after logging.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Set Privilige For XML
        /// </summary>
        /// <param name="xmlPath"></param>
        private static void SetPriviligeForXML(string xmlPath)
        {
            try
            {
                // All three grants share one try, so a failure on one skips those after it; errors
                // go to the console, not to LogUtil.
                Singleton<APIUtil>.Instance.AddFileSecurity(xmlPath, APIUtil.LOCALSERVICEACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                Singleton<APIUtil>.Instance.AddFileSecurity(xmlPath, APIUtil.USERACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
                Singleton<APIUtil>.Instance.AddFileSecurity(xmlPath, APIUtil.BUILDINUSERACCOUNT, FileSystemRights.FullControl, AccessControlType.Allow);
            }
            catch ( Exception ex )
            {
                System.Console.WriteLine( ex.Message + " --- " + ex.StackTrace );
            }
        }
    }
}
