/*
 * Declares a delegate with no parameters and no return value, for plain void callbacks.
 */
using TALRORO.Common;
using System.Runtime.Serialization.Json;
using System.Security.Permissions;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TALRORO.DriveMapping
{
    public delegate void DelegateDispatcher();
}
