/*
 * Defines the folder-monitor lifecycle and its cloud-to-local form. CloudFolderMonitor first lists
 * the whole cloud root. A background loop then re-lists it for items changed since the root
 * folder's last recorded ModifyTime, waiting a configurable interval between passes. Each listed
 * file is added to, or refreshed in, the engine's shared FileList as a CloudFileMonitor. At most
 * once every five minutes, local files and folders whose cloud path is not in the listing are
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.FileStreamCore.File;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.FileStreamCore.Monitor
{
    /// <summary>
    /// Lifecycle shared by both folder monitors: an initial scan, then Start and Stop.
    /// </summary>
    public abstract class FolderMonitorBase
    {
        public abstract void InitialScanning();

        public abstract void Start();

        public abstract void Stop();
    }

    public class CloudFolderMonitor : FolderMonitorBase
    {
        private MonitorEngine _me;
        private MonitorTask _task;
        /// <summary>
        /// Loop flag for the background re-listing; Stop clears it and the loop ends after its
        /// current pass or wait.
        /// </summary>
        Boolean running = true;
        public CloudFolderMonitor(MonitorEngine me, MonitorTask task)
        {
            _me = me;
            _task = task;
        }

        /// <summary>
        /// Lists everything under the cloud root by passing DateTime.MinValue as the modified-since
        /// time, then starts the engine.
        /// </summary>
        public override void InitialScanning()
        {
            ScanFolder(_task.CloudRootFolder, DateTime.MinValue);
            _me.Start();
            LogUtil.LogInfo("TaskID=" + _task.TaskID + ", Cloud->Local, LocalPath=" + _task.LocalRootFolder + ", CloudPath=" + _task.CloudRootFolder + ", started.");
        }

        /// <summary>
        /// The cloud root's ModifyTime from a listing, used as the modified-since time of the next
        /// one; it stays DateTime.MinValue until a listing contains the root folder.
        /// </summary>
        private DateTime dtLastModifyTime;
        /// <summary>
        /// Sends the listing request and handles the reply in its callback. Items of type 1 go to
        /// toMonitorFile, and from items of type 0 only the root folder is used, to record its
        /// ModifyTime. The since-time is sent as UTC, and a failed or empty result changes nothing
        /// but is still logged.
        /// </summary>
        private void ScanFolder(String parent, DateTime dtLastModify)
        {

            APIGetFileFolderList api = new APIGetFileFolderList(parent, 2, true, 1, 3000, dtLastModify.ToUniversalTime(), true);
            api.ActionCallback = (retObj) =>
                {
                    List<ObjItemBase> list = retObj.ObjValue;
                    int listCount = 0;
                    if (retObj.Result && list != null)
                    {
                        listCount = list.Count;
                        foreach (ObjItemBase oib in list)
                        {
                            if (oib.ObjType == 1)
                                toMonitorFile(oib);
                            else if (oib.ObjType == 0)
                            {
                                // The root path matches with or without a trailing backslash,
                                // ignoring case.
                                if (String.Compare(_task.CloudRootFolder, oib.ObjPath, true) == 0 || String.Compare(_task.CloudRootFolder, oib.ObjPath + "\\", true) == 0) //root folder
                                    dtLastModifyTime = oib.ModifyTime;
                            }
                        }
                        // Reached only for a successful listing; the deletion pass applies its own
                        // five-minute limit.
                        ScanLocalFolderToDelete(list, _task.LocalRootFolder); //ensure that the local folder has same structure with cloud folder.
                    }
                    LogUtil.LogInfo(String.Format("Get folder file list, API-status={0}, api-descr={1}; count={2}, last modification={3}", retObj.status, retObj.Description, listCount,dtLastModify));
                };
            api.SendRequestToServer();
        }

        /// <summary>
        /// Time of the last local deletion pass; starts at DateTime.MinValue.
        /// </summary>
        private DateTime dtLastDirScanning;
        /// <summary>
        /// Walks the local tree and deletes each file and folder whose mapped cloud path is not in
        /// cloudItems, compared without case; files also leave the monitor list first. Folders
        /// found on the cloud are walked recursively with isSubFolder true. An error on one item is
        /// logged and the walk goes on.
        /// </summary>
        private void ScanLocalFolderToDelete(List<ObjItemBase> cloudItems, String localParent, bool isSubFolder = false)
        {
            DateTime dtNow = DateTime.Now;
            TimeSpan ts = dtNow.Subtract(dtLastDirScanning);
            // On the first call dtLastDirScanning is DateTime.MinValue, so the gap is huge and the
            // scan runs. Subfolders belong to the scan that already passed this check.
            if (ts.TotalMinutes < 5 && !isSubFolder)//5 minuts
                return;

            // Stamped before the walk, so the next top-level pass starts at least five minutes
            // after this one.
            dtLastDirScanning=DateTime.Now;
            if (!new DirectoryInfo(localParent).Exists)
                return;
            String[] subFiles = Directory.GetFiles(localParent);
            if (subFiles != null && subFiles.Length > 0)
            {
                foreach (String file in subFiles)
                {
                    // A FileItem built from the local path and the task yields the matching cloud
                    // path.
                    FileItem fi = new FileItem();
                    fi.LocalFilePath = file;
                    fi.MTask = _task;
                    if (cloudItems.Where(a => { return String.Compare(a.ObjPath, fi.CloudFilePath, true) == 0;}).FirstOrDefault()== null) //local file not exist on cloud, so remove it
                    {
                        LogUtil.LogInfo("C->L; File. Cloud=" + fi.CloudFilePath + ", local=" + file+"; does not on cloud, delete local file");
                        try
                        {
                            removeMonitorFile(fi.CloudFilePath);
                             
                            FileSystemUtil.DeleteFile(file);
                        }
                        catch (Exception ex)
                        {
                            LogUtil.LogError(ex);
                        }
                    }
                }
            }
            String[] subFolders = Directory.GetDirectories(localParent);
            if (subFolders == null || subFolders.Length == 0)
                return;

            foreach (String folder in subFolders)
            {
                FileItem fi = new FileItem();
                fi.LocalFilePath = folder;
                fi.MTask = _task;
                if (cloudItems.Where(a =>{ return String.Compare(a.ObjPath, fi.CloudFilePath, true) == 0;}).FirstOrDefault() == null) //local file not exist on cloud, so remove it
                {
                    LogUtil.LogInfo("C->L; Folder. Cloud=" + fi.CloudFilePath + ", local=" + folder + "; does not on cloud, delete local folder");
                    try
                    {
                        // A recursive delete removes the folder and everything inside it.
                        Directory.Delete(folder,true);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex);
                    }
                }
                else
                    ScanLocalFolderToDelete(cloudItems, folder, true); //ensure that the local folder has same structure with cloud folder.
            }

        }


        public override void Start()
        {
            // Set before the task starts, so a Stop right after Start is not undone by it.
            running = true;
            Task.Factory.StartNew(() =>
            {
                int refreshFolderListInterval = 0;
                
                while (!WellaNoSystem.Instance.IsShuttingDown&& running)
                {
                    try
                    {
                        ScanFolder(_task.CloudRootFolder, dtLastModifyTime);

                        // The wait comes from the DownloadRefreshFolderListInterval setting, in
                        // seconds, and a parsed value of 0 or less means 30. Example: "45" gives
                        // 45000 ms.
                        refreshFolderListInterval = StringUtil.StrToInt(DictUtil.GetValue("DownloadRefreshFolderListInterval"),0);
                        if (refreshFolderListInterval <= 0)
                            refreshFolderListInterval = 30;
                        refreshFolderListInterval = refreshFolderListInterval * 1000;
                    }
                    catch (Exception ex)
                    {
                        LogUtil.LogError(ex);
                        // After an error, the loop still waits 30 s before the next pass.
                        refreshFolderListInterval = 30000;
                    }
                    // Waits the interval in milliseconds; the callback reports whether Stop has
                    // been called.
                    ThreadUtil.Sleep(refreshFolderListInterval, () => { return !running; });
                }
            });
        }

        public override void Stop()
        {
            running = false;
        }

        #region  push to monitor file list, remove from monitor list
        /// <summary>
        /// Names ending in .part are skipped. A file already in FileList, matched by cloud path
        /// ignoring case, only gets the fresh metadata, so its next CheckIfChanged sees the new
        /// size. Any other file is added as a new CloudFileMonitor carrying that metadata.
        /// </summary>
        private void toMonitorFile(ObjItemBase oib)
        {
            if (oib != null && !String.IsNullOrEmpty(oib.ObjName) && oib.ObjName.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                return;
            string file = oib.ObjPath;
            IEnumerable<FileMonitorBase> items = _me.FileList.Where(a => { return String.Compare(a.File.CloudFilePath, file, true) == 0; });
            if (items != null && items.Count() > 0)
            {
                (items.First() as CloudFileMonitor).SetCloudObj(oib);
                return;
            }

            CloudFileMonitor fileMonitor = new CloudFileMonitor(new LocalFileItem() { CloudFilePath = file, MTask = _task });
            fileMonitor.SetCloudObj(oib);
            _me.FileList.Add(fileMonitor);
            LogUtil.LogInfo(" cloud " + file + " has been added into monitor list.");
        }
        /// <summary>
        /// Removes the first monitor whose cloud path matches, ignoring case; with no match it does
        /// nothing.
        /// </summary>
        private void removeMonitorFile(String file)
        {
            IEnumerable<FileMonitorBase> items = _me.FileList.Where(a => { return String.Compare(a.File.CloudFilePath, file, true) == 0; });
            if (items != null && items.Count() > 0)
            {
                _me.FileList.Remove(items.First());
                LogUtil.LogInfo(" cloud " + file + " has been removed from monitor list.");
            }
        }
        #endregion
    }
}
