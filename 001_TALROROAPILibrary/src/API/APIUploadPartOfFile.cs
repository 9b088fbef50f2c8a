using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.Common;

namespace TALRORO.APILibrary.API {
    /// <summary>
    /// Uploads mFiles[0] as a stream of blocks: a reader task fills uploadBlockQueue while
    /// startUpload drains it, keeping at most maxThreadCount block requests in flight. Implements
    /// ITransfer so the transfer can be stopped, resumed from uploadedPos, or restarted from zero.
    /// </summary>
    public class APIUploadPartOfFile : APIBase<Int64>, ITransfer {
        protected string mParentPath;
        protected Action<ProgressInfo> mFuncUpdateProgress;
        protected List<UploadFileInfo> mFiles;
        protected bool overwrite;
        private int maxThreadCount = 4;

        private bool stopped;
        private bool finishedReading;
        private int threadCount;

        private Int64 uploadedPos;
        private ProgressInfo newProInfo;

        ConcurrentQueue<List<UploadFileInfo>> uploadBlockQueue = new ConcurrentQueue<List<UploadFileInfo>>();
        // The file bytes each block holds, by offset; a compressed block's stream is shorter.
        ConcurrentDictionary<Int64, Int64> blockLengths = new ConcurrentDictionary<Int64, Int64>();

        /// <summary>
        /// Starts at 4 so Stop can wait for two signals from each side: one when the reader and
        /// uploader first become active, and one when each finishes. Stop treats a count of 0 as
        /// already stopped.
        /// </summary>
        CountdownEvent mCountdEvt = new CountdownEvent(4);
        private bool isUploadThreadActive;
        private bool isPrepareThreadActive;

        private string errMsg = string.Empty;

        private CancellationTokenSource cancellationSource;
        internal CancellationToken mReqCancellation
        {
            get
            {
                return cancellationSource.Token;
            }
        }

        public APIUploadPartOfFile(string parentpath, List<UploadFileInfo> files, Action<ProgressInfo> funcProgress, bool isOverwrite, CancellationToken reqCancellation) {
            this.mParentPath = parentpath;
            this.mFiles = files;
            this.mFuncUpdateProgress = funcProgress;
            this.overwrite = isOverwrite;

            this.cancellationSource = new CancellationTokenSource();

            // Only the first entry of files is ever uploaded, so the list must hold at least one
            // item with an open FileStreamReader.
            UploadFileInfo uploadFile = mFiles[0];
            newProInfo = new ProgressInfo(uploadFile.FileStreamReader.Length) { CurrObjName = uploadFile.FileName };
        }



        public override void SendRequestToServer() {
            ThreadPool.QueueUserWorkItem((obj) => {
                UploadFileInfo uploadFile = mFiles[0];

                // On a resume after some progress, the progress is rebuilt and stale blocks with a
                // non-zero offset for the same file are dropped, so reading starts again from
                // uploadedPos.
                if (newProInfo != null && newProInfo.Precent > 0) {
                    newProInfo = new ProgressInfo(uploadFile.FileStreamReader.Length) { CurrObjName = uploadFile.FileName };

                    foreach (var eachItem in uploadBlockQueue) {
                        if (eachItem[0].FilePath == uploadFile.FilePath && eachItem[0].Offset > 0) {
                            List<UploadFileInfo> resDeq;
                            uploadBlockQueue.TryDequeue(out resDeq);
                            finishedReading = false;
                        }
                    }
                }

                // prepareUploadData only starts its reader task and returns, so startUpload runs
                // on this pool thread at the same time as the reader.
                prepareUploadData(uploadFile);
                startUpload(uploadFile);
            });
        }

        private void startUpload(UploadFileInfo uploadFile) {
            // Progress restarts from the last confirmed position, not from what was merely sent,
            // so a resume never counts lost bytes as done.
            newProInfo.DoneSize = uploadedPos;
            DateTime dtLastProgressRefreshTime = DateTime.MinValue;
            Action<ProgressInfo> fileUploadProgress = (ProgressInfo proInfo) => {
                if (mFuncUpdateProgress != null) {
                    mReqCancellation.ThrowIfCancellationRequested();
                    newProInfo.IncreaseDoneSize(proInfo.DoneThisTime);
                    newProInfo.DoneThisTime = proInfo.DoneThisTime;
                    dtLastProgressRefreshTime = DateTime.Now;

                    mFuncUpdateProgress(newProInfo);
                }
            };

            FuncResult<Int64> fRet = new FuncResult<Int64>();
            // The first block is sent alone and fully awaited before others go out in parallel.
            // This lets the server establish the upload before concurrent parts arrive.
            bool finding = true;
            List<Int64> uploadPosQueue = new List<Int64>();
            try {
                while (!stopped) {
                    if (!isUploadThreadActive) {
                        isUploadThreadActive = true;
                        mCountdEvt.Signal();
                    }
                    mReqCancellation.ThrowIfCancellationRequested();
                    List<UploadFileInfo> uploadPartList = null;
                    uploadBlockQueue.TryDequeue(out uploadPartList);

                    if (uploadPartList == null) {
                        // The reader may set finishedReading after the last block was taken.
                        if (finishedReading)
                            break;
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }

                    // Each queued list holds exactly one part. It carries the MagicCode from the
                    // file info so the server can tie the part to the upload.
                    UploadFileInfo uploadPart = uploadPartList[0];
                    uploadPart.MagicCode = uploadFile.MagicCode;

                    Interlocked.Increment(ref threadCount);
                    lock (uploadPosQueue)
                        uploadPosQueue.Add(uploadPart.Offset);
                    LogUtil.LogInfo(string.Format("\r{0} --- startUpload --- {1}---uploadPart.Offset {2} --- uploadPosQueue.cout {3}\r", mFiles[0].FileName, DateTime.Now, uploadPart.Offset, uploadPosQueue.Count));

                    UploadBlock(uploadPartList, fileUploadProgress, (FuncResult<Int64> fRetUpload) => {
                        // The file bytes of the block, not the length of the sent (possibly
                        // compressed) stream, move uploadedPos.
                        Int64 blockLen = blockLengths[uploadPart.Offset];
                        uploadPart.FileStreamReader.Dispose();
                        bool minBlock = true;

                        if (fRetUpload.Result) {
                            // uploadedPos moves forward only when no lower offset is still in
                            // flight, so it never passes a gap. For example, with blocks at 0 and
                            // 32768 in flight, finishing 32768 first does not move it; finishing 0
                            // then sets it to 0 + its block length.
                            lock (uploadPosQueue) {
                                uploadPosQueue.Remove(uploadPart.Offset);
                                foreach (var each in uploadPosQueue) {
                                    if (uploadPart.Offset > each) {
                                        minBlock = false;
                                        break;
                                    }
                                }
                            }

                            if (minBlock) {
                                uploadedPos = uploadPart.Offset + blockLen;
                            }

                            LogUtil.Trace(string.Format("Upload Block; minBlock {0} --- uploadedPos {1} --- uploadPart.Offset {2} --- blockLen {3}",
                                minBlock, uploadedPos, uploadPart.Offset, blockLen));
                        }

                        // Any failure other than StartPosInvalid stops the loop. StartPosInvalid
                        // is kept in fRet under the lock so a later result cannot overwrite it.
                        if (fRetUpload.status != (int)UploadFileStatusCode.Succeed
                            && fRetUpload.status != (int)UploadFileStatusCode.StartPosInvalid) {
                            stopped = true;
                            LogUtil.LogError("Error when upload file " + uploadPart.FileName + "status code=" + fRetUpload.status + "; offset=" + uploadPart.Offset + "; error=" + fRetUpload.Description + "; upload will be stopped");
                        }

                        lock (fileUploadProgress) {
                            if (fRetUpload.status == (int)UploadFileStatusCode.StartPosInvalid) {
                                stopped = true;
                                fRet = fRetUpload;
                            }

                            if (fRet != null && fRet.status != (int)UploadFileStatusCode.StartPosInvalid) {
                                fRet = fRetUpload;
                            }
                        }
                        // Counted down only once the result and the stop flag are recorded, so the
                        // wait for zero never reads a stale result.
                        Interlocked.Decrement(ref threadCount);

                        //判断是否 取消上传，不然再一次弹出提示框比较难看
                        mReqCancellation.ThrowIfCancellationRequested();

                        if (stopped)
                            return;

                        LogUtil.Trace("Upload Block; Offset:" + uploadPart.Offset + "; block size=" + blockLen + "; total Len=" + uploadPart.Filesize + "; threadCount::" + threadCount);
                    }, 1/*triedTimes*/);

                    if (finding) {
                        SpinWait.SpinUntil(() => {
                            mReqCancellation.ThrowIfCancellationRequested();
                            return threadCount == 0;
                        });

                        finding = false;
                    } else {
                        SpinWait.SpinUntil(() => {
                            mReqCancellation.ThrowIfCancellationRequested();
                            return threadCount < maxThreadCount;
                        });
                    }

                    // The loop ends only after the reader has reached the end of the file and
                    // every queued block has been taken.
                    if (finishedReading && uploadBlockQueue.Count == 0) {
                        break;
                    }
                }

                LogUtil.Trace(string.Format("startUpload --- threadCount {0} before SpinWait\r", threadCount));
                // Waits for all in-flight blocks before reporting, so ActionCallback runs only
                // after every block has settled.
                SpinWait.SpinUntil(() => { mReqCancellation.ThrowIfCancellationRequested(); return threadCount == 0; });

                List<UploadFileInfo> bf = null;
                while (uploadBlockQueue.TryDequeue(out bf)) {
                    if (bf[0].FileStreamReader != null) {
                        bf[0].FileStreamReader.Close();
                    }
                }
            } catch (OperationCanceledException oce) {
                stopped = true;
                LogUtil.Trace(uploadFile.FileName + " startUpload ---> cancelled\r" + oce.Message + "\r" + oce.StackTrace);
            } finally {
                LogUtil.Trace(string.Format("uploadPosQueue.Count --- {0}", uploadPosQueue.Count));
            }

            // Second signal for the uploader side; the guard keeps Signal from throwing once Stop
            // has already driven the count to 0.
            if (mCountdEvt.CurrentCount > 0) {
                mCountdEvt.Signal();
            }

            if (ActionCallback != null) {
                try {
                    mReqCancellation.ThrowIfCancellationRequested();
                } catch (OperationCanceledException oce) {
                    LogUtil.Trace(oce.Message + " --- " + oce.StackTrace);
                    LogUtil.LogInfo(oce.Message + " --- " + oce.StackTrace);
                    // A cancelled upload is not complete, whatever the last block returned.
                    fRet = new FuncResult<long>();
                    fRet.Description = oce.Message;
                }
                // A read error stopped the reader, so the file was not sent whole.
                if (!string.IsNullOrEmpty(errMsg)) {
                    fRet = new FuncResult<long>();
                    fRet.Description = errMsg;
                }
                // fRet is null only if a callback set it so; a default FuncResult is marked
                // successful before it is reported.
                if (fRet == null) {
                    fRet = new FuncResult<long>();
                    fRet.Result = true;
                }
                ActionCallback(fRet);
            }
        }

        /// <summary>
        /// 读数据准备上传
        /// </summary>
        private void prepareUploadData(UploadFileInfo uploadFile) {
            // Reading resumes at uploadedPos, the last offset confirmed with no earlier gap.
            Int64 pos = uploadedPos;
            Int64 uploadBlockSize = 4 * 1024 * 1024;

            // Files of 32 KB or less are sent uncompressed even when the type could be compressed.
            bool compress = APIFileHelper.IsCompressable(uploadFile.FileName) && uploadFile.Filesize > 32 * 1024;

            Task.Factory.StartNew(() => {
                try {
                    //对这个文件流对象进行偏移
                    uploadFile.FileStreamReader.Seek(pos, System.IO.SeekOrigin.Begin);

                    while (!stopped) {
                        if (!isPrepareThreadActive) {
                            isPrepareThreadActive = true;
                            mCountdEvt.Signal();
                        }
                        mReqCancellation.ThrowIfCancellationRequested();
                        // The first block from offset 0 is 32 KB and every later block is 2 MB;
                        // the 4 MB initial value is always overwritten before use.
                        if (pos == 0) {
                            uploadBlockSize = 32 * 1024;
                        } else {
                            uploadBlockSize = 2 * 1024 * 1024;
                        }

                        Stream ms = new MemoryStream();
                        Stream zs = ms;

                        //创建压缩流对象（为上传）
                        if (compress) {
                            // leaveOpen is true so disposing the GZipStream writes its trailer but
                            // keeps ms open to be sent.
                            zs = new GZipStream(ms, CompressionMode.Compress, true);
                        }

                        byte[] data = new byte[128 * 1024];
                        Int32 blockDataReadLength = 0;

                        bool finishedReadFile = false;
                        while (!stopped) {
                            // Reads in 128 KB chunks but never past the block size. For example,
                            // with 2 MB and 1,966,080 bytes read, the last read is 131,072 bytes.
                            int readSize = (int)(uploadBlockSize - blockDataReadLength < data.Length ? uploadBlockSize - blockDataReadLength : data.Length);
                            if (readSize <= 0) {
                                break;
                            }

                            int grepLen = uploadFile.FileStreamReader.Read(data, 0, readSize);

                            if (grepLen <= 0) {
                                finishedReadFile = true;
                                break;
                            }

                            blockDataReadLength += grepLen;
                            //把文件流对象的数据写入到压缩流对象
                            zs.Write(data, 0, grepLen);
                            zs.Flush();

                            if (pos + blockDataReadLength == uploadFile.FileStreamReader.Length) {
                                finishedReadFile = true;
                                break;
                            }
                            mReqCancellation.ThrowIfCancellationRequested();
                        }

                        //关闭压缩流对象
                        if (zs is GZipStream)
                            zs.Dispose();

                        ms.Position = 0;

                        // The last block waits until the queue is empty and nothing is in flight,
                        // so it is always sent after every earlier block.
                        if (finishedReadFile) {
                            SpinWait.SpinUntil(() => {
                                mReqCancellation.ThrowIfCancellationRequested();
                                return uploadBlockQueue.Count == 0 && threadCount == 0;
                            });
                        }

                        List<UploadFileInfo> fList = new List<UploadFileInfo>();
                        UploadFileInfo uploadPart = new UploadFileInfo();
                        uploadFile.CopyTo(uploadPart);
                        uploadPart.FileContentCompressed = compress;
                        uploadPart.FileStreamReader = ms;
                        uploadPart.Offset = pos;
                        blockLengths[pos] = blockDataReadLength;
                        fList.Add(uploadPart);

                        uploadBlockQueue.Enqueue(fList);

                        pos += blockDataReadLength;

                        SpinWait.SpinUntil(() => {
                            mReqCancellation.ThrowIfCancellationRequested();
                            // Back-pressure: at most maxThreadCount blocks are held in memory at
                            // once, unless the upload has stopped.
                            return uploadBlockQueue.Count < maxThreadCount || stopped;
                        });

                        // After the 32 KB first block, the reader waits until the uploader has
                        // taken it before reading any more.
                        if (uploadBlockSize == 32 * 1024) {
                            SpinWait.SpinUntil(() => {
                                mReqCancellation.ThrowIfCancellationRequested();
                                return uploadBlockQueue.Count == 0;
                            });
                        }

                        if (pos == uploadFile.FileStreamReader.Length) {
                            break;
                        }
                    }
                    // Set only after the loop, so a stop before the end leaves finishedReading
                    // false and the uploader keeps waiting on the queue.
                    finishedReading = pos == uploadFile.FileStreamReader.Length;
                } catch (OperationCanceledException oce) {
                    stopped = true;
                    LogUtil.LogInfo(oce.Message + "---" + oce.StackTrace);
                    LogUtil.Trace("Prepare uploading failed, uploading stopped; exception: " + oce.Message + " --- " + oce.StackTrace);
                } catch (Exception e) {
                    errMsg = errMsg + e.Message;
                    stopped = true;
                    LogUtil.LogError(e.Message + "---" + e.StackTrace);
                    LogUtil.Trace("Prepare uploading failed, uploading stopped; exception: " + e.Message + " --- " + e.StackTrace);
                }

                // Second signal for the reader side, guarded as in startUpload.
                if (mCountdEvt.CurrentCount > 0) {
                    mCountdEvt.Signal();
                }
            });
        }

        /// <summary>
        /// UploadBlock不是线程安全的，有可能被嵌套调用
        /// </summary>
        protected void UploadBlock(List<UploadFileInfo> files, Action<ProgressInfo> fileUploadProgress, Action<FuncResult<Int64>> retResult, int triedTimes)
        {
            // Retries call this method again from inside the request callback, so the call nests
            // once per attempt.
            APIUpload mRequest = new APIUpload(mParentPath, files, fileUploadProgress, this.overwrite)
            {
                ReqCancellation = mReqCancellation,
                ActionCallback = (obj) =>
                {
                    // Set once the result is handed on, so an exception thrown by retResult
                    // itself is passed up rather than handing the same result on twice.
                    bool handedOn = false;
                    try
                    {
                        if (!obj.Result)
                        {
                            if (obj.status > (int)UploadFileStatusCode.Succeed)
                            {
                                // Non-retryable errors below the VirtualDiskStatusCodes range, and
                                // errors inside that range, are reported at once through the catch
                                // blocks instead of being retried.
                                if (obj.status != (int)UploadFileStatusCode.StartPosInvalid && obj.status < (int)VirtualDiskStatusCodes.StatusCodes)
                                {
                                    throw new OperationCanceledException("Caught err when uploading. errorCode=" + obj.status + "; descr=" + obj.Description);
                                }

                                if (obj.status >= (int)VirtualDiskStatusCodes.StatusCodes)
                                {
                                    throw new Exception(obj.Description);
                                }
                            }

                            // Gives up after the 8th attempt or once the upload is stopped, and
                            // hands back the last failed result.
                            if (triedTimes >= 8 || stopped)
                            {
                                handedOn = true;
                                retResult(obj);
                                return;
                            }

                            mReqCancellation.ThrowIfCancellationRequested();
                            // Wait before retrying: triedTimes 1 gives 2000 ms and 5 gives 6000
                            // ms; the 6th try wraps back to 1000 ms.
                            int sleepTime = (triedTimes % 6) * 1000 + 1000;

                            string reTrying = string.Format("Upload file failed, will retry after {0} ms; triedTimes: {1};", sleepTime,  triedTimes);
                            LogUtil.LogError(reTrying);
                            LogUtil.Trace(reTrying);

                            //Re-send the file
                            UploadFileInfo uploadFile = files[0];
                            long currPos = uploadFile.FileStreamReader.Position;
                            if (fileUploadProgress != null)
                            {
                                // Subtracts the bytes this attempt already reported from the
                                // progress, so re-sending the block does not count them twice.
                                fileUploadProgress(new ProgressInfo { DoneSize = currPos * (-1) });
                            }
                            uploadFile.FileStreamReader.Seek(0, SeekOrigin.Begin);

                            //sleep 1~6 s
                            Thread.Sleep(sleepTime);
                            handedOn = true;
                            UploadBlock(files, fileUploadProgress, retResult, triedTimes+1);
                        }
                        else
                        {
                            handedOn = true;
                            retResult(obj);
                        }
                    }
                    catch (OperationCanceledException oce)
                    {
                        if (handedOn) throw;
                        LogUtil.Trace(files[0].FileName + " --- UploadBlock ---> " + oce.Message + "\r" + oce.StackTrace);
                        LogUtil.LogError(files[0].FileName + " --- UploadBlock ---> " + oce.Message + "\r" + oce.StackTrace);
                        retResult(obj);
                    }
                    catch (Exception e)
                    {
                        if (handedOn) throw;
                        LogUtil.Trace(string.Format("{0}\r{1} --- {2} ---> {3} --- {4}", files[0].FileName, obj.status, obj.Description, e.Message, e.StackTrace));
                        LogUtil.LogError(string.Format("{0}\r{1} --- {2}  ---> {3} --- {4}", files[0].FileName, obj.status, obj.Description, e.Message, e.StackTrace));
                        retResult(obj);
                    }
                }
            };
            mRequest.SendRequestToServer();
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {

        }

        public bool Stop()
        {
            // A count of 0 means both the reader and uploader have already finished.
            if (mCountdEvt.CurrentCount == 0) return false;

            //设置所有的未开始请求取消标示
            cancellationSource.Cancel();

            // If only one side has become active, its two missing signals are given here so the
            // wait below can reach 0. When both are active, each signals on exit.
            if (mCountdEvt.CurrentCount < 4) {
                if (isPrepareThreadActive && !isUploadThreadActive) {
                    if (mCountdEvt.CurrentCount > 0) {
                        mCountdEvt.Signal();
                    }
                    if (mCountdEvt.CurrentCount > 0) {
                        mCountdEvt.Signal();
                    }
                    LogUtil.Trace(string.Format("Download stop {0} --- mCountdEvt.CurrentCount {1}\r", newProInfo.CurrObjName, mCountdEvt.CurrentCount));
                    SpinWait.SpinUntil(() => mCountdEvt.CurrentCount == 0);
                } else if (!isPrepareThreadActive && isUploadThreadActive) {
                    if (mCountdEvt.CurrentCount > 0) {
                        mCountdEvt.Signal();
                    }
                    if (mCountdEvt.CurrentCount > 0) {
                        mCountdEvt.Signal();
                    }
                    LogUtil.Trace(string.Format("Download stop {0} --- mCountdEvt.CurrentCount {1}\r", newProInfo.CurrObjName, mCountdEvt.CurrentCount));
                    SpinWait.SpinUntil(() => mCountdEvt.CurrentCount == 0);
                } else if (isPrepareThreadActive && isUploadThreadActive) {
                    LogUtil.Trace(string.Format("Download stop {0} --- mCountdEvt.CurrentCount {1}\r", newProInfo.CurrObjName, mCountdEvt.CurrentCount));
                    SpinWait.SpinUntil(() => mCountdEvt.CurrentCount == 0);
                }
            }

            // Waits for block requests still in flight, so Start is allowed again after a stop.
            SpinWait.SpinUntil(() => threadCount == 0);

            return true;
        }

        public bool Start()
        {
            // Refused while any block request is still in flight.
            if (threadCount > 0) return false;

            errMsg = string.Empty;
            // Reset puts the count back to its initial 4 signals.
            mCountdEvt.Reset();

            stopped = false;
            isPrepareThreadActive = false; 
            isUploadThreadActive = false;
            finishedReading = false;

            cancellationSource = new CancellationTokenSource();
            
            SendRequestToServer();
            
            return true;
        }

        /// <summary>
        /// 重新上传（不管之前是否上传到一半）
        /// </summary>
        /// <returns></returns>
        public bool Restart()
        {
            // Clears the resume point so reading starts from offset 0.
            uploadedPos = 0;

            Start();

            return true;
        }

    }
}
