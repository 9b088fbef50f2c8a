/*
 * Mirrors local changes to the cloud. A FileSystemWatcher on the task's local root, subdirectories
 * included, adds LocalFileMonitor entries to the engine's shared FileList for created and changed
 * files. InitialScanning does the same for every file already present before starting the engine.
 * A deletion drops the monitor and, after a grace wait, deletes the cloud path; a rename moves the
 * monitor to the new path and sends the new name to the cloud. Start and Stop only switch the
 * watcher's events on and off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TALRORO.FileStreamCore.File;
using TALRORO.Common.Util;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.IO;

namespace TALRORO.FileStreamCore.Monitor
{
    public class LocalFolderMonitor : FolderMonitorBase
    {
        private MonitorEngine _me;
        private System.IO.FileSystemWatcher fsw;
        private MonitorTask _task;
        public LocalFolderMonitor(MonitorEngine me, MonitorTask task)
        {
            _me = me;
            _task = task;
            fsw = new System.IO.FileSystemWatcher();
            fsw.Path = task.LocalRootFolder;
            // File names, write times and creation times raise events; directory-name changes are
            // not in this filter.
            fsw.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            fsw.Changed += new System.IO.FileSystemEventHandler(Fsw_Changed);
            fsw.Renamed += new System.IO.RenamedEventHandler(Fsw_Renamed);
            fsw.Deleted += new System.IO.FileSystemEventHandler(Fsw_Deleted);
            fsw.Created += new System.IO.FileSystemEventHandler(Fsw_Created);

            fsw.IncludeSubdirectories = true;
        }

        /// <summary>
        /// File.Exists is false for directories and for files already gone, so only existing files
        /// are registered.
        /// </summary>
        void Fsw_Created(object sender, System.IO.FileSystemEventArgs e)
        {
            if (System.IO.File.Exists(e.FullPath))
                toMonitorFile(e.FullPath);
        }

        /// <summary>
        /// The path no longer exists, so there is no type check; the cloud delete is sent with
        /// isFolder left false.
        /// </summary>
        void Fsw_Deleted(object sender, System.IO.FileSystemEventArgs e)
        {
            removeMonitorFile(e.FullPath);
            DeleteCloudItem(e.FullPath);
        }

        /// <summary>
        /// On a background task it calls ThreadUtil.Sleep for 30000 ms with an existence check,
        /// then checks again. If the path exists once more, for example after a delete followed by
        /// a fresh save, the cloud copy is kept. Otherwise the cloud path mapped from the local
        /// path is deleted and the result is logged.
        /// </summary>
        private void DeleteCloudItem(String localFilePath, Boolean isFolder = false)
        {
            Task.Factory.StartNew(() =>
            {
                ThreadUtil.Sleep(30000, () => { return System.IO.File.Exists(localFilePath); });
                if (System.IO.File.Exists(localFilePath))
                {
                    LogUtil.LogInfo("Try to delete path " + localFilePath + " on cloud, but file was created again, so skip now.");
                    return;
                }
                LocalFileItem fi = new LocalFileItem();
                fi.LocalFilePath = localFilePath;
                fi.MTask = _task;
                String cloudpath = fi.CloudFilePath;
                LogUtil.LogInfo("Cloud path " + cloudpath + " will be deleted.");
                APIDelete api = new APIDelete(cloudpath,isFolder);
                api.ActionCallback += (retObj) =>
                {
                    LogUtil.LogInfo(String.Format("Delete cloud path {0}, api status={1}, descr={2}", cloudpath, retObj.status, retObj.Description));
                };
                api.SendRequestToServer();
            });
        }

        /// <summary>
        /// Only files are handled. The new path is registered before the old one is removed. The
        /// cloud object at the old path's mapped location is then renamed by passing the new name
        /// together with the old one to APINewEditFile.
        /// </summary>
        void Fsw_Renamed(object sender, System.IO.RenamedEventArgs e)
        {
            if (System.IO.File.Exists(e.FullPath))
            {
                toMonitorFile(e.FullPath);
                removeMonitorFile(e.OldFullPath);

                LocalFileItem fi = new LocalFileItem();
                fi.LocalFilePath = e.OldFullPath;
                fi.MTask = _task;
                String cloudpath = fi.CloudFilePath;
                String name = FileSystemUtil.GetFileNameFromPath(e.FullPath);
                ObjItemBase oib = new ObjItemBase();
                oib.ObjName = name;
                oib.ObjPath = cloudpath;
                String oldName = FileSystemUtil.GetFileNameFromPath(e.OldFullPath);
                APINewEditFile api = new APINewEditFile(oib, oldName, "true");
                api.ActionCallback += (retObj) =>
                {
                    LogUtil.LogInfo(String.Format("Edit file {0}, old name={1}, api status={2}, descr={3}", cloudpath, oldName, retObj.status, retObj.Description));
                };
                api.SendRequestToServer();
            }
        }

        void Fsw_Changed(object sender, System.IO.FileSystemEventArgs e)
        {
            if (System.IO.File.Exists(e.FullPath))
                toMonitorFile(e.FullPath);
        }
  

        #region Scan file or folder tree to initialize the difference files.
        private void SyncCloudFolderWithLocalFolder()
        {

        }
        #endregion

        #region FolderMonitorBase
        public override void InitialScanning()
        {
            ScanFolder(_task.LocalRootFolder);
            Task.Factory.StartNew(() =>
            {
                SyncCloudFolderWithLocalFolder();
            });

            _me.Start();

            LogUtil.LogInfo("TaskID=" + _task.TaskID + ", LocalPath=" + _task.LocalRootFolder + ", CloudPath=" + _task.CloudRootFolder + ", started.");
        }
        /// <summary>
        /// Registers every file under parent, depth first; a missing folder is skipped.
        /// </summary>
        private void ScanFolder(String parent)
        {
            if (!Directory.Exists(parent))
                return;

            String[] files = Directory.GetFiles(parent);
            foreach (String file in files)
            {
                toMonitorFile(file);
            }

            String[] subFolders = Directory.GetDirectories(parent);
            foreach (String subFolder in subFolders)
            {
                ScanFolder(subFolder);
            }
        }

        public override void Start()
        {
            fsw.EnableRaisingEvents = true;
        }

        public override void Stop()
        {
            fsw.EnableRaisingEvents = false;
        }

        #endregion
        #region  push to monitor file list, remove from monitor list
        /// <summary>
        /// Adds a LocalFileMonitor unless one already has this local path, ignoring case, so
        /// repeated Changed events for one file give a single entry.
        /// </summary>
        private void toMonitorFile(String file)
        {
            IEnumerable<FileMonitorBase> items = _me.FileList.Where(a => { return String.Compare(a.File.LocalFilePath, file, true) == 0; });
            if (items != null && items.Count() > 0)
                return;

            LocalFileMonitor fileMonitor = new LocalFileMonitor(new LocalFileItem() { LocalFilePath= file, MTask = _task });
            _me.FileList.Add(fileMonitor);
            LogUtil.LogInfo(" " + file + " has been added into monitor list.");
        }
        /// <summary>
        /// Removes the first monitor whose local path matches, ignoring case; with no match it does
        /// nothing.
        /// </summary>
        private void removeMonitorFile(String file)
        {
            IEnumerable<FileMonitorBase> items = _me.FileList.Where(a => { return String.Compare(a.File.LocalFilePath, file, true) == 0; });
            if (items != null && items.Count() > 0)
            {
                _me.FileList.Remove(items.First());
                LogUtil.LogInfo(" " + file + " has been removed from monitor list.");
            }

        }
        #endregion
    }
}
