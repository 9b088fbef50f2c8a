/*
 * Names four Office applications, Word, Excel, PowerPoint and Outlook, numbered zero to three in
 * declared order.
 */
using System.Windows;
using System.Windows.Interop;
using System.ServiceProcess;
using System.Windows.Forms;
using TALRORO.Common;
using Microsoft.Win32;
using WPFLocalizeExtension;
using WPFLocalizeExtension.Engine;
using WPFLocalizeExtension.Providers;
using System.Windows.Threading;
using System.Management;

namespace TALRORO.DriveMapping.Code.WebDAV.Windows
{
    public enum OfficeComponent { Word, Excel, PowerPoint, Outlook};
}
