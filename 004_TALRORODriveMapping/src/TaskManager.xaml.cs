/*
 * Once loaded, fills the form with the sync task read through MonitorTask, creates the tray icon
 * and fetches both drive lists. Starting a task first checks the cloud folder on the server and
 * only then writes the task's keys to AppConfig; stopping writes only the status. Each drive
 * action runs its work in AsyncUI.AsyncRun behind a loading overlay and ends with
 * RefreshDrives(false), which rescans the mapped drives without asking the server again. The list
 * views are bound once to the view model's collections, so refreshes clear and refill those
 * collections rather than replacing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.NotifyTrayIcon;
using TALRORO.DriveMapping.Code.WebDAV;
using TALRORO.DriveMapping.Code.WebDAV.Windows;
using TALRORO.DriveMapping.Control;
using TALRORO.DriveMapping.ViewModel;
using TALRORO.FileStreamCore.Monitor;
using Forms = System.Windows.Forms;

namespace TALRORO.DriveMapping
{
    /// <summary>
    /// The main window after log-on: the service's sync task (kept in FileStream.ini, which the
    /// service reads on its next pass), the mapped and the offered network drives, the tray icon,
    /// and the way to the settings, the event log and log-off.
    /// </summary>
    public partial class TaskManager : WindowBase
    {
        private Forms.NotifyIcon trayIcon;
        /// <summary>
        /// GetInstance gives a shared view model; its two collections are what the list views show.
        /// </summary>
        private MainWindowViewModel viewModel = MainWindowViewModel.GetInstance;

        public TaskManager()
        {
            _enableNeedConfirmClose = true;
            InitializeComponent();
            lvMappedDrives.ItemsSource = viewModel.MappedDriveList;
            lvServerDrives.ItemsSource = viewModel.ServerDriveList;
            Loaded += (sender, e) =>
            {
                ShowTask();
                CreateTrayIcon();
                // This is the only call that also fetches the offered drives from the server;
                // every later refresh passes false.
                RefreshDrives(true);
            };
        }

        #region sync task
        private void ShowTask()
        {
            MonitorTask task = new MonitorTask();
            task.ReadConfig();
            txtLocalFolder.Text = task.LocalRootFolder;
            txtCloudFolder.Text = task.CloudRootFolder;
            rbUpload.IsChecked = task.Type == TaskType.UPLOADING;
            rbDownload.IsChecked = task.Type == TaskType.DOWNLOADING;
            ctlTaskType.TypeOfTask = task.Type;
            // A task counts only when both folders are set, so RUNNING without them shows as
            // STOPPED, and any other status, such as UserStopped, shows as STOPPED as well.
            bool hasTask = !string.IsNullOrEmpty(task.LocalRootFolder) && !string.IsNullOrEmpty(task.CloudRootFolder);
            ctlTaskStatus.Status = hasTask && task.Status == RunningStatus.RUNNING ? RunningStatus.RUNNING : RunningStatus.STOPPED;
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                dialog.SelectedPath = txtLocalFolder.Text;
                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                    txtLocalFolder.Text = dialog.SelectedPath;
            }
        }

        private void btnStartTask_Click(object sender, RoutedEventArgs e)
        {
            string localFolder = txtLocalFolder.Text.Trim();
            // The cloud path goes through FormatPath once, and that same value is both checked on
            // the server and saved; an empty cloud folder is not caught here but left to the
            // server check.
            string cloudFolder = StringUtil.FormatPath(txtCloudFolder.Text.Trim());
            if (string.IsNullOrEmpty(localFolder))
            {
                CustomMsgBox.Show(GetResString("MsgLocalFolderNeeded"), this);
                return;
            }
            TaskType type = rbUpload.IsChecked == true ? TaskType.UPLOADING : TaskType.DOWNLOADING;
            ShowLoading(GetResString("MsgCheckingCloudFolder"), true, null);
            AsyncUI.AsyncRun(() =>
            {
                return APIUtil.Instance.CheckPath(cloudFolder);
            }, (exists) =>
            {
                // Nothing is saved unless the server reports the folder exists, so a mistyped
                // cloud folder leaves the previous task untouched.
                HideLoading();
                if (!exists)
                {
                    CustomMsgBox.Show(GetResString("MsgCloudFolderNotExist"), this);
                    return;
                }
                AppConfig config = TALRORO.Common.Util.Singleton<AppConfig>.Instance;
                // The TaskID is made once, as 32 hex digits without dashes, and kept when the task
                // is restarted with other folders.
                if (string.IsNullOrEmpty(config.GetValue("TaskID")))
                    config.SetValue("TaskID", Guid.NewGuid().ToString("N"));
                config.SetValue("LocalRootFolder", localFolder);
                config.SetValue("CloudRootFolder", cloudFolder);
                config.SetValue("TaskType", type.ToString());
                config.SetValue("TaskStatus", RunningStatus.RUNNING.ToString());
                // ShowTask rereads the task through MonitorTask, so the form shows what was saved
                // rather than what was typed.
                ShowTask();
            });
        }

        private void btnStopTask_Click(object sender, RoutedEventArgs e)
        {
            // Only the status changes; folders, type and TaskID stay, so the form still shows them
            // and a later start reuses the TaskID.
            TALRORO.Common.Util.Singleton<AppConfig>.Instance.SetValue("TaskStatus", RunningStatus.UserStopped.ToString());
            ShowTask();
        }
        #endregion

        #region network drives
        /// <summary>
        /// Warns the user and returns null when nothing is selected, so callers need only return on
        /// null.
        /// </summary>
        private DirInfo SelectedDrive(System.Windows.Controls.ListView list)
        {
            DirInfo dir = list.SelectedItem as DirInfo;
            if (dir == null)
                CustomMsgBox.Show(GetResString("MsgSelectDrive"), this);
            return dir;
        }

        /// <summary>
        /// Reads the mapped drives from Windows and, when asked, the drives the account's
        /// settings offer (after the reseller's host and resources are known).
        /// </summary>
        private void RefreshDrives(bool withServerDrives)
        {
            // The work returns the scanned mapped drives and, only when withServerDrives is set,
            // the offered ones; otherwise server stays null and the callback keeps the offered
            // list as it is.
            AsyncUI.AsyncRun(() =>
            {
                List<DirInfo> server = null;
                if (withServerDrives)
                {
                    // Reseller info and its resources are fetched, in this order, before the
                    // settings; their return values are not used here.
                    APIUtil.Instance.GetResellerInfo(WebDAVSystem.Instance.SessionID);
                    ResManager.DownloadResellerResource();
                    WebDAVSettings settings = APIUtil.Instance.GetSettings();
                    // A null settings reply leaves server null, so the offered list is kept rather
                    // than emptied.
                    if (settings != null)
                        server = settings.DefaultPathsToMap.Select(s => new DirInfo
                        {
                            driveLetter = s.Drive_Letter.ToString(),
                            driveName = s.DriveName,
                            cloudPath = StringUtil.FormatPath(s.RemotePath),
                            driveType = DirInfo.DirType.WebDAV
                        }).ToList();
                }
                return Tuple.Create(new WindowsWebDAV().ScanDrive(), server);
            }, (result) =>
            {
                // A null result leaves both lists as they were.
                if (result == null)
                    return;
                // The mapped list is refilled on every refresh, and the same scan is handed to
                // DeleteExpiredWebDAVReg and WriteXML, so the list, the registry cleanup and the
                // XML file all work from one snapshot.
                viewModel.MappedDriveList.Clear();
                result.Item1.ForEach(viewModel.MappedDriveList.Add);
                WindowsWebDAV.DeleteExpiredWebDAVReg(result.Item1);
                XMLHelper.WriteXML(result.Item1);
                if (result.Item2 != null)
                {
                    viewModel.ServerDriveList.Clear();
                    result.Item2.ForEach(viewModel.ServerDriveList.Add);
                }
            });
        }

        private void btnMapDrive_Click(object sender, RoutedEventArgs e)
        {
            DirInfo dir = SelectedDrive(lvServerDrives);
            if (dir == null)
                return;
            // IsSubst is read before AsyncRun and passed to Install, choosing how the letter is
            // attached.
            bool isSubst = StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsSubst"));
            ShowLoading(GetResString("MsgMappingDrive"), true, null);
            AsyncUI.AsyncRun(() =>
            {
                string url = APIUtil.Instance.GetWebDAVURL(true);
                // The work returns the text to show, and an empty string means success; NORESPONSE
                // or an empty URL means the service gave no address.
                if (url == "NORESPONSE" || string.IsNullOrEmpty(url))
                    return GetResString("SysAPISvcNoResponse");
                // An ERR101 reply carries its message after the first carriage return, e.g.
                // "ERR101\rSession expired" gives "Session expired"; with no '\r', IndexOf gives
                // -1 and the whole reply is shown.
                if (url.StartsWith("ERR101"))
                    return url.Substring(url.IndexOf('\r') + 1);
                List<char> letters = DriveLetter.GetAvailableDriveLetter();
                if (letters.Count == 0)
                    return GetResString("NoAvaliableLetterWarnMsg");
                // The drive's preferred letter is used when free, else the first in the list
                // returned; e.g. with 'Z' taken and the list [D, E], D is used.
                char letter = letters.Contains(dir.driveLetter[0]) ? dir.driveLetter[0] : letters[0];
                try
                {
                    IWebDAV web = new WindowsWebDAV();
                    // Each segment of the cloud path is escaped on its own so the slashes between
                    // them stay, e.g. a URL ending "/dav/" and path "/My Docs/a#b" give
                    // ".../dav/My%20Docs/a%23b"; the leading empty segment yields the joining
                    // slash, and the root "/" is appended as is.
                    web.SetupWebDAVURL(url.TrimEnd('/') + (dir.cloudPath == "/" ? "/" : string.Join("/", dir.cloudPath.Split('/').Select(Uri.EscapeDataString))));
                    web.Install(dir.driveName, letter, isSubst);
                    WindowsWebDAV.ChangeLabelInReg(dir.driveName);
                    return "";
                }
                catch (Exception ex)
                {
                    LogUtil.LogError(ex);
                    return ex.Message;
                }
            }, (error) =>
            {
                HideLoading();
                if (!string.IsNullOrEmpty(error))
                    CustomMsgBox.Show(error, this);
                // Only the mapped drives are rescanned, whether or not mapping failed.
                RefreshDrives(false);
            });
        }

        /// <summary>
        /// Shared by open, unmap and repair: it takes the selected mapped drive, builds a
        /// WindowsWebDAV for that drive's URL and runs work with it. A false result shows the text
        /// under failedKey, and the mapped list is rescanned either way.
        /// </summary>
        private void RunOnDrive(Func<IWebDAV, bool> work, string failedKey)
        {
            DirInfo dir = SelectedDrive(lvMappedDrives);
            if (dir == null)
                return;
            ShowLoading(GetResString("MsgProcessing"), true, null);
            AsyncUI.AsyncRun(() =>
            {
                IWebDAV web = new WindowsWebDAV();
                web.SetupWebDAVURL(dir.driveURL);
                return work(web);
            }, (done) =>
            {
                HideLoading();
                if (!done)
                    CustomMsgBox.Show(GetResString(failedKey), this);
                RefreshDrives(false);
            });
        }

        private void btnOpenDrive_Click(object sender, RoutedEventArgs e)
        {
            RunOnDrive(web => web.OpenDrive(), "MsgOpenDriveFailed");
        }

        private void btnUnmapDrive_Click(object sender, RoutedEventArgs e)
        {
            RunOnDrive(web => web.Uninstall(), "MsgUnmapDriveFailed");
        }

        private void btnRepairDrive_Click(object sender, RoutedEventArgs e)
        {
            RunOnDrive(web => web.Repair(), "MsgRepairDriveFailed");
        }
        #endregion

        #region tray, windows and log off
        private void CreateTrayIcon()
        {
            trayIcon = new Forms.NotifyIcon();
            // The tray shows the entry executable's own icon.
            trayIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly().Location);
            trayIcon.Text = GetResString("SysTitle");
            trayIcon.ContextMenuStrip = new Forms.ContextMenuStrip();
            trayIcon.ContextMenuStrip.Items.Add("Show", null, (s, a) => RestoreWindow());
            trayIcon.ContextMenuStrip.Items.Add("Hide", null, (s, a) => HideWindowCommand.Command.Execute(this));
            trayIcon.ContextMenuStrip.Items.Add("Feedback", null, (s, a) => FeedbackCommand.Command.Execute(this));
            trayIcon.ContextMenuStrip.Items.Add("Test message", null, (s, a) => new ShowMessageTest().Execute(this));
            trayIcon.ContextMenuStrip.Items.Add("Exit", null, (s, a) => Close());
            // Items[1] is the Hide entry, so this index must follow any change to the order above;
            // Hide is enabled or disabled each time the menu opens.
            trayIcon.ContextMenuStrip.Opening += (s, a) => trayIcon.ContextMenuStrip.Items[1].Enabled = HideWindowCommand.Command.CanExecute(this);
            trayIcon.DoubleClick += (s, a) => RestoreWindow();
            trayIcon.Visible = true;
        }

        private void RestoreWindow()
        {
            Show();
            // Setting Normal after Show brings back a minimized window, and Activate brings it to
            // the front.
            WindowState = WindowState.Normal;
            Activate();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The icon is hidden and disposed when the window closes, including through the tray's
            // Exit, and the field is nulled so a second pass finds nothing to do.
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null;
            }
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            WinSettings.Show(0, this);
            ShowTask();
        }

        private void btnEventLog_Click(object sender, RoutedEventArgs e)
        {
            WinEventLog.Show(6, this);
        }

        private void btnLogOff_Click(object sender, RoutedEventArgs e)
        {
            // The session is ended on the server and cleared from the config before the logon
            // window opens.
            APIUtil.Instance.LogOff(WebDAVSystem.Instance.SessionID);
            TALRORO.Common.Util.Singleton<AppConfig>.Instance.SetValue("SessionID", "");
            Logon logon = new Logon(false);
            // Logon is shown before this window closes, so a window stays open throughout.
            logon.Show();
            Close();
        }
        #endregion
    }
}
