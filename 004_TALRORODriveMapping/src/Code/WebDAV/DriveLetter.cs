/*
 * Lists the drive letters A to Z that no current drive uses, comparing each letter
 * case-insensitively against the start of each drive's root name, and returns them from Z
 * downward. With C:\ and D:\ present, the result runs Z, Y, … E, B, A.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace TALRORO.DriveMapping.Code.WebDAV
{
    static class DriveLetter
    {
        static public List<Char> GetAvailableDriveLetter()
        {
            // Get a list of all the system drives
            DriveInfo[] drives = DriveInfo.GetDrives();

            List<Char> availableDriveLetter = new List<Char>();

            int start = 'A';

            for (int i = start; i <= start + 25; i++)
            {
                DriveInfo drive = drives.FirstOrDefault(drive1 => drive1.Name.StartsWith(((Char)i).ToString(), StringComparison.OrdinalIgnoreCase));
                if (drive == null)
                {
                    //this letter is available
                    availableDriveLetter.Add((Char)i);
                }
            }

            return availableDriveLetter.OrderByDescending(va => va).ToList(); 
        }
    }
}
