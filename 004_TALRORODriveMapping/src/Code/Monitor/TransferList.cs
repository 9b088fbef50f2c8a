/*
 * TransferList is an internal class with no members, so it holds no state or behavior of its own.
 */
using TALRORO.Common;
using TALRORO.API;
using System.Windows.Forms;
using System.Threading;
using TALRORO.FileStreamCore;
using TALRORO.DriveMapping.Code.NotifyTrayIcon;
using System.Web;

namespace TALRORO.DriveMapping.Code.Monitor
{
    internal class TransferList
    {
    }
}
