/*
 * Contract for a WebDAV-mapped drive: setting its URL and extension string, installing, renaming,
 * starting, restarting, opening, repairing and removing drives, and scanning them.
 */
using System.Collections.Generic;

namespace TALRORO.DriveMapping.Code.WebDAV
{
    public interface IWebDAV
    {
        void SetupWebDAVURL(string url);
        string GetWebDAVURL();
        void SetupExtensionStr(string extensionStr);

        /// <summary>
        /// Install has three overloads: by name only, by name with a drive letter, and with a drive
        /// letter plus an isEnableSubst flag.
        /// </summary>
        bool Install(string name, char driveLetter);
        bool Install(string name);
        bool Install(string name, char driveLetter, bool isEnableSubst);
        bool Rename(string oldName, string newName);
        bool Start();
        bool Restart();
        bool Uninstall();
        bool OpenDrive();
        string GetDriveLetter();
        char CheckDrive();
        bool UninstallAll();

        bool Repair();
        bool Repair(char dLetter);
        bool RepairAll();

        List<DirInfo> ScanDrive();
    }
}
