/*
 * Keeps one local file in step with its cloud copy by way of a cache file. The folder monitor
 * hands in the latest cloud metadata through SetCloudObj, and CheckIfChanged compares its size
 * with the cache file and the local file. FileChanged then syncs: it downloads either the whole
 * file into the cache path or only the bytes past the cache's end into a separate diff file. It
 * appends that diff to the cache and finally copies the cache to the local path, resuming where
 * the local copy stops. The stored cloud metadata is shared by every step, so nothing is synced
 * before SetCloudObj has been called.
 */
using System;
using TALRORO.APILibrary.API;
using TALRORO.Common.Util;
using TALRORO.FileStreamCore.File;
using System.Threading;
using TALRORO.WindowsPhoneDataEntities.MOD;
using IO = System.IO;


namespace TALRORO.FileStreamCore.Monitor
{
    public class CloudFileMonitor : FileMonitorBase
    {
        /// <summary>
        /// The file item that gives the cloud, cache and local paths; set once by the constructor.
        /// </summary>
        private FileItem cloudFile;
        /// <summary>
        /// Latest cloud metadata, replaced on each SetCloudObj call; its ObjSize and ModifyTime
        /// drive change detection, the download range and the timestamps written to the cache and
        /// local files.
        /// </summary>
        private ObjItemBase cloudItemBase;

        public override FileItem File
        {
            get { return cloudFile; }
        }

        public CloudFileMonitor(FileItem localFileItem)
        {
            cloudFile = localFileItem;
        }

        /// <summary>
        /// Returns false while no cloud metadata has arrived, true when the cache file is missing,
        /// and true when the cloud size differs from the cache size. When those sizes match but the
        /// local file is missing or has a different length from the cache, the local file is
        /// deleted first and true is returned; for example, cloud 1000 B, cache 1000 B and local
        /// 600 B give a delete and true.
        /// </summary>
        public override Boolean CheckIfChanged()
        {
            if (cloudItemBase == null)
                return false;

            LastCheckTime = DateTime.Now;

            IO.FileInfo localCachedFileInfo = this.File.GetCacheFileInfo();
            if (localCachedFileInfo == null || !localCachedFileInfo.Exists)
            {
                LogUtil.LogInfo("C->L " + File.CacheFilePath + " does not exist, will create a new one. cloud file " + File.CloudFilePath);
                return true;
            }

            Boolean hasChanged = false;

            hasChanged = !(cloudItemBase.ObjSize == localCachedFileInfo.Length);
            if (!hasChanged)
            {
                IO.FileInfo localFileInfo = new IO.FileInfo(File.LocalFilePath);
                if (!localFileInfo.Exists || localFileInfo.Length != localCachedFileInfo.Length)
                {
                    FileSystemUtil.DeleteFile(File.LocalFilePath);
                    LogUtil.LogInfo("C->L " + File.LocalFilePath + " does not exist or size not match, delete and create a new one. cloud file " + File.CloudFilePath);
                    return true;
                }
            }
            return hasChanged;
        }

        public void SetCloudObj(ObjItemBase obj)
        {
            cloudItemBase = obj;
        }

        /// <summary>
        /// Fetches the cloud metadata synchronously: the request's callback stores the result and
        /// signals the event while this thread blocks on WaitOne. Returns null when no result comes
        /// back or the call fails. When the API reports status 2, it deletes both the local and
        /// cache files and throws FileNotFoundException.
        /// </summary>
        private ObjItemBase GetCloudObj()
        {
            ObjItemBase cloudItemBase = null;

            FuncResult<ObjItemBase> retObj = null;
            AutoResetEvent are = new AutoResetEvent(false);

            APIGetFileDetail api = new APIGetFileDetail(this.File.CloudFilePath);
            api.ActionCallback = (_retObj) =>
                {
                    retObj = _retObj;
                    are.Set();
                };
            api.SendRequestToServer();
            are.WaitOne();
            if (retObj == null)
                return null;
            if (retObj.Result && retObj.ObjValue != null)
                cloudItemBase = retObj.ObjValue;
            else if (retObj.status == 2)
            {
                FileSystemUtil.DeleteFile(File.LocalFilePath);
                FileSystemUtil.DeleteFile(File.CacheFilePath);
                throw new System.IO.FileNotFoundException(File.CloudFilePath + " has been deleted on the cloud");
            }
            return cloudItemBase;
        }

        /// <summary>
        /// Runs one sync with Status set to Syncing; any exception from ProcessChange is logged
        /// rather than thrown, and Status goes back to Moniotoring either way.
        /// </summary>
        public override void FileChanged()
        {
            this.Status = MonitorStatus.Syncing;
            try
            {
                ProcessChange();
            }
            catch (System.Exception ex)
            {
                LogUtil.LogError(ex);
            }
            this.Status = MonitorStatus.Moniotoring;
        }
        /// <summary>
        /// Without metadata it only logs and leaves the next check to try again. Otherwise it
        /// downloads and then merges; after either step fails, a leftover diff file is removed,
        /// while CleanDiffFiles never deletes the cache path.
        /// </summary>
        private void ProcessChange()
        {
            if (cloudItemBase == null)
            {
                LogUtil.LogError("C->L " + File.CloudFilePath + "; failed to retrieve information, will try later.");
                return;
            }
            String tmpFilePath = CreateDiffFile();
            if (String.IsNullOrEmpty(tmpFilePath))
            {
                CleanDiffFiles(tmpFilePath);
                return;
            }
            if (!MergeDiffFile(tmpFilePath))
            {
                CleanDiffFiles(tmpFilePath);
                return;
            }
        }

        /// <summary>
        /// Downloads the missing bytes and returns the path written, or an empty string on failure.
        /// If the cloud file is smaller than the cache, or the cache is empty or absent, the whole
        /// file goes straight into the cache path. Otherwise only the tail goes to a diff file
        /// chosen by the cache length. Example: cloud 1500 B and cache 1000 B give
        /// startByte=1000&amp;size=500 into GetDiffFilePath(1000); cloud 800 B and cache 1000 B
        /// give startByte=0&amp;size=800 into the cache path.
        /// </summary>
        private String CreateDiffFile()
        {
            long newSize = cloudItemBase.ObjSize;
            IO.FileInfo localCachedFileInfo = this.File.GetCacheFileInfo();
            long localCacheSize = localCachedFileInfo.Exists ? localCachedFileInfo.Length : 0;

            long startPos = 0;
            IO.Stream stream = null;
            String tmpFilePath = "";
            Boolean dfSuccessful = false;

            try
            {
                if (newSize < localCacheSize || localCacheSize == 0) //delete odl file, download full file.
                {
                    tmpFilePath = File.CacheFilePath;
                    FileCaceUtil.CreateFolderByFile(tmpFilePath);
                    startPos = 0;
                }
                else //get diff part.
                {
                    tmpFilePath = File.GetDiffFilePath(localCacheSize);
                    startPos = localCacheSize;
                }

                DateTime dtstart = DateTime.Now;
                // FileShare.None keeps any other handle off the file while the download writes it.
                stream = new IO.FileStream(tmpFilePath, IO.FileMode.OpenOrCreate, IO.FileAccess.ReadWrite, IO.FileShare.None);

                // OpenOrCreate keeps old bytes, so the file is truncated; otherwise a shorter
                // download would leave stale data after its end.
                stream.SetLength(0);

                AutoResetEvent are = new AutoResetEvent(false);

                String strRange = "startByte=" + startPos.ToString() + "&size=" + (newSize - startPos).ToString();
                APIDownloadFile apiDownload = new APIDownloadFile(cloudItemBase, stream, strRange, null,false);
                // The callback only records success and logs; dfSuccessful is read only after
                // WaitOne returns, that is, after the callback has set it.
                apiDownload.ActionCallback = (retObj) =>
                {
                    TimeSpan diff2 = DateTime.Now.Subtract(dtstart);

                    if (!retObj.Result)
                    {
                        dfSuccessful = retObj.Result;
                        LogUtil.LogError(String.Format("C->L download file failed, required size={0}B, cloud filesize={1}B, local filesize={2}B"
                            + " local file={3}, cost={4}ms. error={5}",
                            newSize - startPos, newSize, localCacheSize, tmpFilePath, diff2.TotalMilliseconds, retObj.Description));
                    }
                    else
                    {
                        dfSuccessful = true;
                        LogUtil.LogInfo(String.Format("C->L New Incremental file created, downloaded-size={0}B, required size={1}B, cloud filesize={2}B, local filesize={3}B"
                            + " local file={4}, cost={5}ms.", stream.Length, newSize - startPos, newSize, localCacheSize, tmpFilePath, diff2.TotalMilliseconds));
                    }
                    are.Set();
                };
                apiDownload.SendRequestToServer();
                are.WaitOne();

                if (!dfSuccessful)
                    return "";
            }
            catch (System.Exception ex)
            {
                LogUtil.LogError(ex);
                return "";
            }
            finally
            {
                // Closed before returning so the merge step can reopen the file with
                // FileShare.None.
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                    stream = null;
                }
                // A failed download leaves no partial diff file behind.
                if (!dfSuccessful)
                    CleanDiffFiles(tmpFilePath);
            }

            return tmpFilePath;
        }

        /// <summary>
        /// Applies a downloaded file to the cache, then to the local path. If the download went
        /// straight to the cache path, only CopyToDst runs. For a diff file, the text after the
        /// last underscore in its name (without extension) is parsed as the offset it was fetched
        /// from and must equal the current cache length. For example, a name ending _1000 passes
        /// against a 1000 B cache, but against 1200 B it is logged and false is returned. A parsed
        /// 0, or a name with no underscore past its first character, skips this check.
        /// </summary>
        private Boolean MergeDiffFile(String diffFilePath)
        {
            if (String.Compare(diffFilePath, this.File.CacheFilePath, true) == 0)//full content no merge, just copy
            {
                CopyToDst();
                return true;
            }

            String strfileName = FileSystemUtil.GetFileNameWithoutExtension(FileSystemUtil.GetFileNameFromPath(diffFilePath), ".");

            IO.FileStream cacheCopyStream = null;
            IO.FileStream diffCopyStream = null;
            try
            {
                cacheCopyStream = new IO.FileStream(this.File.CacheFilePath, IO.FileMode.Open, IO.FileAccess.ReadWrite, IO.FileShare.None);
                // Positioned at the end so each chunk written below is appended to the cache.
                cacheCopyStream.Seek(0, IO.SeekOrigin.End);

                int index = strfileName.LastIndexOf("_");
                if (index > 0)
                {
                    long startPos = StringUtil.StrToLong(strfileName.Substring(index + 1), 0);
                    if (startPos > 0 && cacheCopyStream.Length != startPos)
                    {
                        LogUtil.LogError(String.Format("Merge file failed, difference file size is different. cache-file-size={0}, diff offset={1}", cacheCopyStream.Length, startPos));
                        return false;
                    }
                }

                diffCopyStream = new IO.FileStream(diffFilePath, IO.FileMode.Open, IO.FileAccess.Read, IO.FileShare.None);
                Byte[] buffer = new Byte[1024 * 64];
                while (true)
                {
                    int readCount = diffCopyStream.Read(buffer, 0, buffer.Length);
                    if (readCount <= 0) break;
                    cacheCopyStream.Write(buffer, 0, readCount);
                    cacheCopyStream.Flush();
                }
                // Both streams are closed before the write time is set, because the cache was
                // opened with FileShare.None; they are nulled so the finally block does not close
                // them again.
                if (cacheCopyStream != null)
                {
                    cacheCopyStream.Close();
                    cacheCopyStream.Dispose();
                    cacheCopyStream = null;
                }
                if (diffCopyStream != null)
                {
                    diffCopyStream.Close();
                    diffCopyStream.Dispose();
                    diffCopyStream = null;
                }

                IO.File.SetLastWriteTime(this.File.CacheFilePath, cloudItemBase.ModifyTime);
                FileSystemUtil.DeleteFile(diffFilePath);

                //copy file into destination
                CopyToDst();

            }
            catch (System.Exception ex)
            {
                LogUtil.LogError(ex);
                return false;
            }
            finally
            {

                if (cacheCopyStream != null)
                {
                    cacheCopyStream.Close();
                    cacheCopyStream.Dispose();
                    cacheCopyStream = null;
                }
                if (diffCopyStream != null)
                {
                    diffCopyStream.Close();
                    diffCopyStream.Dispose();
                    diffCopyStream = null;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the cache to the local path in up to six attempts (i = 0 to 5), pausing 2 s after
        /// each failure; if every attempt fails, it returns without an error. A local file shorter
        /// than the cache is resumed: cache 1500 B and local 1000 B copy bytes 1000 to 1499. A
        /// local file that is absent, the same size or larger is truncated and rewritten from
        /// offset 0.
        /// </summary>
        private void CopyToDst()
        {
            for (int i = 0; i <= 5; i++)
            {
                IO.FileStream cacheCopyStream = null;
                IO.FileStream dstCopyStream = null;
                try
                {
                    long offset = 0;
                    cacheCopyStream = new IO.FileStream(File.CacheFilePath, IO.FileMode.Open, IO.FileAccess.Read, IO.FileShare.None);
                    IO.FileInfo fileInfo = new IO.FileInfo(File.LocalFilePath);
                    if (fileInfo.Exists && fileInfo.Length < cacheCopyStream.Length)
                        offset = fileInfo.Length;

                    FileCaceUtil.CreateFolderByFile(File.LocalFilePath);
                    // FileShare.Read lets others read the local file while it is being written.
                    dstCopyStream = new IO.FileStream(File.LocalFilePath, IO.FileMode.OpenOrCreate, IO.FileAccess.Write, IO.FileShare.Read);
                    if (offset == 0)
                        dstCopyStream.SetLength(0);
                    else
                        dstCopyStream.Seek(offset, IO.SeekOrigin.Begin);

                    cacheCopyStream.Seek(offset, IO.SeekOrigin.Begin);

                    Byte[] buffer = new Byte[1024 * 64];
                    while (true)
                    {
                        int readCount = cacheCopyStream.Read(buffer, 0, buffer.Length);
                        if (readCount <= 0) break;
                        dstCopyStream.Write(buffer, 0, readCount);
                    }
                    if (dstCopyStream != null)
                    {
                        dstCopyStream.Close();
                        dstCopyStream.Dispose();
                        dstCopyStream = null;
                    }
                    if (cacheCopyStream != null)
                    {
                        cacheCopyStream.Close();
                        cacheCopyStream.Dispose();
                        cacheCopyStream = null;
                    }

                    IO.File.SetLastWriteTime(File.LocalFilePath, cloudItemBase.ModifyTime);
                    break; //no exception, so jump-out loop
                }
                catch (System.Exception ex) //we sometimes got exception: access denied, since the file is copying by other instances.
                {
                    LogUtil.LogError(ex);
                    Thread.Sleep(2000);
                    continue;
                }
                finally
                {
                    if (dstCopyStream != null)
                    {
                        dstCopyStream.Close();
                        dstCopyStream.Dispose();
                        dstCopyStream = null;
                    }
                    if (cacheCopyStream != null)
                    {
                        cacheCopyStream.Close();
                        cacheCopyStream.Dispose();
                        cacheCopyStream = null;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a leftover diff file and logs it; the cache path is always skipped, so a failed
        /// full download never removes the cache file here.
        /// </summary>
        private void CleanDiffFiles(String diffFilePath)
        {
            if (String.Compare(diffFilePath, this.File.CacheFilePath, true) == 0) //cache file.
                return;

            if (IO.File.Exists(diffFilePath))
            {
                FileSystemUtil.DeleteFile(diffFilePath);
                LogUtil.LogInfo("Deleted diff file " + diffFilePath + "; C->L.");
            }
        }
    }
}
