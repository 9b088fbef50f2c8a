using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TALRORO.APILibrary.API;
using TALRORO.Common.Util;
using TALRORO.FileStreamCore.File;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.FileStreamCore.Monitor
{
    /// <summary>
    /// Mirrors one local file to the cloud. A file counts as changed while its size or write time
    /// differs from what was last uploaded; at the first check, a cloud copy of the same size that
    /// is not older counts as uploaded.
    /// </summary>
    public class LocalFileMonitor : FileMonitorBase
    {
        private FileItem localFile;
        private long syncedSize = -1;
        private DateTime syncedWriteTime;

        public override FileItem File
        {
            get { return localFile; }
        }

        public LocalFileMonitor(FileItem localFileItem)
        {
            localFile = localFileItem;
        }

        private FuncResult<T> Wait<T>(APIBase<T> api)
        {
            FuncResult<T> result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            api.ActionCallback = r => { result = r; done.Set(); };
            api.SendRequestToServer();
            done.WaitOne();
            return result;
        }

        public override bool CheckIfChanged()
        {
            LastCheckTime = DateTime.Now;
            FileInfo fi = new FileInfo(File.LocalFilePath);
            if (!fi.Exists || (fi.Length == syncedSize && fi.LastWriteTimeUtc == syncedWriteTime))
                return false;
            if (syncedSize < 0)
            {
                syncedSize = 0;
                FuncResult<ObjItemBase> cloud = Wait(new APIGetFileDetail(File.CloudFilePath));
                if (cloud.Result && cloud.ObjValue.ObjSize == fi.Length && cloud.ObjValue.ModifyTime >= fi.LastWriteTime)
                {
                    syncedSize = fi.Length;
                    syncedWriteTime = fi.LastWriteTimeUtc;
                    return false;
                }
            }
            return true;
        }

        public override void FileChanged()
        {
            this.Status = MonitorStatus.Syncing;
            try
            {
                Upload();
            }
            catch (Exception ex)
            {
                LogUtil.LogError(ex);
            }
            this.Status = MonitorStatus.Moniotoring;
        }

        private void Upload()
        {
            FileInfo fi = new FileInfo(File.LocalFilePath);
            string cloudPath = File.CloudFilePath;
            string parent = cloudPath.Substring(0, cloudPath.LastIndexOf('/'));
            using (FileStream stream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                long size = stream.Length;
                DateTime writeTime = fi.LastWriteTimeUtc;
                UploadFileInfo upload = new UploadFileInfo
                {
                    FileName = fi.Name,
                    FilePath = fi.FullName,
                    MagicCode = writeTime.Ticks + "_" + size,
                    Filesize = size,
                    FileStreamReader = stream,
                    CreateTime = fi.CreationTime,
                    ModifyTime = fi.LastWriteTime
                };
                DateTime dtStart = DateTime.Now;
                FuncResult<long> result = Wait(new APIUploadPartOfFile(parent.Length == 0 ? "/" : parent, new List<UploadFileInfo> { upload }, null, true, CancellationToken.None));
                if (result.Result)
                {
                    syncedSize = size;
                    syncedWriteTime = writeTime;
                    LogUtil.LogInfo(String.Format("L->C uploaded {0} to {1}, size={2}B, cost={3}ms.", fi.FullName, cloudPath, size, DateTime.Now.Subtract(dtStart).TotalMilliseconds));
                }
                else
                {
                    LogUtil.LogError(String.Format("L->C upload of {0} to {1} failed, status={2}, error={3}", fi.FullName, cloudPath, result.status, result.Description));
                }
            }
        }
    }
}
