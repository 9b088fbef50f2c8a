/*
 * Three service actions, Start, Stop and Reboot, numbered zero to two.
 */
using System.ServiceProcess;
using TALRORO.Common;
using TALRORO.API;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    internal enum SvcAction
    {
        Start,
        Stop,
        Reboot
    }
}
