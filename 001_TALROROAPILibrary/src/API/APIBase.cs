/*
 * Sends one HTTP call to the service and turns the reply into key/value pairs. A subclass builds a
 * URL with one of the Get…Url helpers and calls BeginSendRequest, which sends a GET, a url-encoded
 * POST body or a multipart file upload. ReadResponseStream scans the reply byte by byte for
 * records and stores them in mapResults through putKeyValue, or copies the reply to an output
 * stream unless it turns out to be a status reply. BeginSendRequest ends by calling EndRequest,
 * which may log on again and resend, and otherwise passes on to the subclass's EndRequestToServer,
 * which reads mapResults and fires ActionCallback. Per-call inputs, buffers and counters live in
 * instance fields, so one instance can carry only one request at a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using System.Threading;

namespace TALRORO.APILibrary.API
{

    /// <summary>
    /// T is the value type reported through ActionCallback; endRequestToServer builds a
    /// FuncResult&lt;T&gt; and GetValueFromServer fills it.
    /// </summary>
    public abstract class APIBase<T>
    {
        /// <summary>
        /// Filled by the reply parser through putKeyValue and read by subclasses for keys such as
        /// RETURN_STATUS. In the shown code it is cleared only before an automatic resend, so a
        /// reused instance keeps keys from earlier replies.
        /// </summary>
        protected IDictionary<string, string> mapResults;
        /// <summary>
        /// Per-call inputs copied from the BeginSendRequest arguments; WriteRequestStream and
        /// ReadResponseStream read them from here instead of taking parameters.
        /// </summary>
        private List<UploadFileInfo> files;
        private Stream outputFileStream;
        private Action<ProgressInfo> funcProgress;
        /// <summary>
        /// Shared I/O buffer: it holds encoded headers and then 128 KB upload chunks while writing,
        /// and ReadResponseStream replaces it with a 256 KB buffer; len is the byte count of the
        /// last read.
        /// </summary>
        private byte[] data;
        private int len=0;

        /// <summary>
        /// During an upload totalSize sums the files' Filesize values; during a download the
        /// totalSize parameter of ReadResponseStream, which is the response Content-Length, is
        /// reported instead.
        /// </summary>
        private long totalSize = 0;
        /// <summary>
        /// Running byte count for progress reports; ReadResponseStream resets it to 0, and the
        /// upload loop adds to it for every chunk written.
        /// </summary>
        private long doneSize = 0;

        /// <summary>
        /// Checked once per response chunk. Cancelling makes ThrowIfCancellationRequested throw,
        /// and BeginSendRequest reports that as status -3. Left at its default the token never
        /// cancels.
        /// </summary>
        public CancellationToken ReqCancellation;
        /// <summary>
        /// When non-empty, this string is sent as the whole POST body in UTF-8; otherwise a POST
        /// carries the multipart upload of files.
        /// </summary>
        private string postData;
        /// <summary>
        /// Builds the URL and parameters and calls BeginSendRequest. EndRequest calls it a second
        /// time on the same instance to resend after an automatic logon.
        /// </summary>
        public abstract void SendRequestToServer();
        /// <summary>
        /// Receives the transport result once EndRequest has chosen not to retry; implementations
        /// read mapResults and invoke ActionCallback.
        /// </summary>
        protected abstract void EndRequestToServer(FuncResult<bool> fRet);

        /// <summary>
        /// Multipart boundary: it is written between parts by WriteRequestStream and named in the
        /// Content-Type header by BeginSendRequest, so both places must use this one value.
        /// </summary>
        private string tag = "gL6Ij5KM7gL6gL6ae0Ef1cH2Ij5KM7";
        private string twoHyphens = "--";
        private string lineEnd = "\r\n";
        /// <summary>
        /// URL of the current call, kept so that EndRequest can tell a logon request from the
        /// others.
        /// </summary>
        private string requestUrl = string.Empty;
        /// <summary>
        /// True only while a resend after an automatic logon is running, so the EndRequest of that
        /// resend passes a status "1" through instead of logging on again.
        /// </summary>
        private bool resending;
        public APIBase()
        {
            this.mapResults = new Dictionary<string, string>();
            this.postData = "";
        }
        /// <summary>
        /// Receives the final result from EndRequestToServer implementations and from
        /// endRequestToServer; when it is null the result is dropped.
        /// </summary>
        public Action<TALRORO.WindowsPhoneDataEntities.MOD.FuncResult<T>> ActionCallback
        {
            get;
            set;
        }
        /// <summary>
        /// Repeated keys are kept instead of overwritten: the first "NAME" goes to "NAME", the
        /// second to "NAME_1" with "NAME_NUM" set to "1", and the third to "NAME_2" with "NAME_NUM"
        /// set to "2".
        /// </summary>
        private void putKeyValue(string key, string value)
        {
            if (this.mapResults.ContainsKey(key))
            {
                string tKey = key + "_NUM";
                int t = 1;
                if (this.mapResults.ContainsKey(tKey))
                {
                    t = TALRORO.Common.Util.StringUtil.StrToInt( this.mapResults[tKey],0) + 1;
                }
                string tKeyW = key + "_" + t;
                this.mapResults[tKeyW] = value;
                this.mapResults[tKey] = t.ToString();
                return;
            }
            this.mapResults[key] = value;
        }
        /// <summary>
        /// Same query parameters as GetBaseUrlWithSessionID, but without sesID.
        /// </summary>
        public string GetBaseUrl(string appURL, bool isSecurity)
        {
            return this.GetAPIURL(appURL, isSecurity, false);
        }
        /// <summary>
        /// Adds '?' to appURL, or '&amp;' if appURL already holds a '?' after its first character,
        /// then optionally "sesID=…&amp;", then srcID, referalID and the local time as
        /// yyyyMMddHHmmss. For "a.do" this gives UrlBase +
        /// "a.do?sesID=S&amp;srcID=X&amp;referalID=R&amp;time=…".
        /// </summary>
        private string GetAPIURL(string appURL, bool isSecurity, bool withSessID)
        {
            char please_url = '?';
            if (appURL.IndexOf("?") > 0)
            {
                please_url = '&';
            }
            string tApiOutURL = TALRORO.Common.WellaNoSystem.Instance.UrlBase + appURL + please_url;
            if (withSessID)
            {
                tApiOutURL += "sesID=" + TALRORO.Common.WellaNoSystem.Instance.SessionID + "&";
            }
            // The timestamp changes every second, so otherwise identical URLs differ from one call
            // to the next.
            tApiOutURL += "srcID=" + TALRORO.Common.WellaNoSystem.Instance.SrcID + "&referalID=" + TALRORO.Common.WellaNoSystem.Instance.RefID + "&time=" + TALRORO.Common.Util.UriUtil.EscapeDataString( DateTime.Now.ToString("yyyyMMddHHmmss") );
            return tApiOutURL;
        }
        public string GetBaseUrlWithSessionID(string appURL, bool isSecurity)
        {
           return this.GetAPIURL(appURL, isSecurity, true);
        }
        /// <summary>
        /// Unlike GetAPIURL, this adds no srcID, referalID or time. Without a session ID the result
        /// ends with the bare separator; with one it ends in "sesID=" and its value.
        /// </summary>
        private string GetPubAPIURL(string appURL, bool isSecurity, bool withSessID)
        {
            char please_url = '?';
            if (appURL.IndexOf("?") > 0)
            {
                please_url = '&';
            }
            string tApiOutURL = TALRORO.Common.WellaNoSystem.Instance.UrlBase + appURL + please_url;
            if (withSessID)
            {
                tApiOutURL += "sesID=" + TALRORO.Common.WellaNoSystem.Instance.SessionID;
            }
            return tApiOutURL;
        }

        /// <summary>
        /// Short form of the URL: base address plus sesID only.
        /// </summary>
        public string GetUrlWithSessionID(string appURL, bool isSecurity)
        {
            return this.GetPubAPIURL(appURL, isSecurity, true);
        }
        /// <summary>
        /// Status "1" on any call except logon means the session is gone. In that case it logs on
        /// again with the stored credentials and resends the same request. Excluding the logon URL
        /// stops a failed logon from looping, and a resent request that again gets "1" is handed
        /// on as is, so it is sent once more at most.
        /// </summary>
        private void EndRequest(FuncResult<bool> fRet)
        {
            if (mapResults.ContainsKey("RETURN_STATUS") &&
                mapResults["RETURN_STATUS"]=="1" && !requestUrl.Contains(APIURLsPool.API_Logon) && !resending)
            {
                string username = null;
                string password = null;

                // The credentials come from the shared customer record; APIChangePassword updates
                // its Password after a successful change, so a later relogin uses the new
                // password.
                if (TALRORO.Common.WellaNoSystem.Instance.Customer != null)
                {
                    username = TALRORO.Common.WellaNoSystem.Instance.Customer.Username;
                    password = TALRORO.Common.WellaNoSystem.Instance.Customer.Password;
                }

                // With no stored credentials, the status-"1" reply goes to the subclass unchanged.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    EndRequestToServer(fRet);
                }
                else
                {
                    APILogon apiLogon = new APILogon(username, password, false);
                    apiLogon.ActionCallback = (fResult) =>
                    {
                        if (fResult.Result)
                        {
                            // Old keys, including RETURN_STATUS "1", are removed so the resent
                            // reply is parsed into an empty map.
                            mapResults.Clear();
                            // In the shown subclasses SendRequestToServer returns only after
                            // BeginSendRequest and its EndRequest have run. The flag is therefore
                            // set while the resend checks it, and cleared afterwards for later
                            // calls.
                            resending = true;
                            SendRequestToServer();
                            resending = false;
                        }
                        else
                        {
                            // Logon failed, so the original status-"1" result is reported.
                            EndRequestToServer(fRet);
                        }

                    };
                    apiLogon.SendRequestToServer();
                }
            }
            else
            {
                EndRequestToServer(fRet);
            }
        }
        /// <summary>
        /// Writes the POST body. With postData, the body is that string in UTF-8. Otherwise it is a
        /// multipart body: metadata fields (numFiles plus indexed fields for each file), then one
        /// header and the raw bytes for each file, then the closing delimiter. Content-Length is
        /// fixed before anything is written, so the bytes written must add up to it exactly.
        /// </summary>
        private void WriteRequestStream(WebRequest httpRequest)
        {
            Stream requestStream = null;
            StringBuilder sbParams;
            try
            {
                if (!string.IsNullOrEmpty(this.postData))
                {
                    requestStream = httpRequest.GetRequestStream();
                    data = Encoding.UTF8.GetBytes(this.postData);
                    requestStream.Write(data, 0, data.Length);
                    requestStream.Flush();
                }
                else
                {
                    sbParams = new StringBuilder();
                    // Each field becomes "--" plus the boundary and CRLF, a Content-Disposition
                    // line naming the field, a blank line, the value, and CRLF.
                    Action<string, string> addParams = (string key, string value) =>
                    {
                        sbParams.Append(twoHyphens + tag + lineEnd);
                        sbParams.Append(
                          "Content-Disposition: form-data; name=\""
                            + key + "\"" + lineEnd + lineEnd);
                        sbParams.Append(value);
                        sbParams.Append(lineEnd);
                    };
                    // files is non-null here: BeginSendRequest posts with an empty postData only
                    // when a file list was given.
                    addParams("numFiles", this.files.Count.ToString());
                    totalSize = 0;
                    int k = 0;
                    foreach (UploadFileInfo file in this.files)
                    {
                        // The index k counts from 0 in list order, the same order in which the
                        // file parts are written later.
                        addParams("fileName" + k, file.FileName ?? "");
                        addParams("magicCode" + k, file.MagicCode ?? "");
                        addParams("fileDescr" + k, file.FileDescription);
                        addParams("fileCaption" + k, file.FileCaption);
                        addParams("createTime" + k, StringUtil.DateToUTCStringFull(file.CreateTime));
                        addParams("modifyTime" + k, StringUtil.DateToUTCStringFull(file.ModifyTime));
                        // A size of zero or less is taken from the stream's Length and written
                        // back into the UploadFileInfo.
                        if( file.Filesize <=0)
                        {
                            file.Filesize = file.FileStreamReader.Length;
                        }
                        addParams("fileSize" + k, file.Filesize.ToString() ?? "");
                        // previousModifyTime is sent only when it is set; DateTime.MinValue means
                        // it is absent.
                        if (file.PreviousModifyTime != DateTime.MinValue)
                        {
                            addParams("previousModifyTime" + k, StringUtil.DateToUTCStringFull(file.PreviousModifyTime));
                        }
                        k++;

                        // Progress totals use Filesize, while Content-Length below uses the stream
                        // lengths.
                        totalSize += file.Filesize;
                        
                    }

                    data = Encoding.UTF8.GetBytes(sbParams.ToString());

                    // Closing delimiter: CRLF, then "--" plus the boundary plus "--", then CRLF.
                    // Its leading CRLF ends the data of the last file.
                    string endParam = lineEnd + twoHyphens
                        + tag + twoHyphens + lineEnd;
                    
                    byte[] endB = Encoding.UTF8.GetBytes(endParam);

                    //Set Send file Stream ContentLength
                    sbParams.Remove(0, sbParams.Length);
                    // All file headers are built here only to measure them. The write loop below
                    // rebuilds each one the same way, so ent.Length equals the header bytes
                    // actually sent.
                    long fileContentLength = 0;
                    foreach (UploadFileInfo file in this.files)
                    {
                        string fileName = file.FileName;
                        sbParams.Append(twoHyphens + tag + lineEnd);
                        sbParams.Append("Content-Disposition: form-data; name=\"Filedata\"; filename=\""
                             + fileName + "\"" + lineEnd);
                        sbParams
                             .Append("Content-Type: application/octet-stream" + lineEnd + lineEnd);
                        fileContentLength += file.FileStreamReader.Length;
                    }
                    byte[] ent = Encoding.UTF8.GetBytes(sbParams.ToString());

                    // For example, 300 bytes of fields, two file headers of 180 bytes together, a
                    // closing delimiter of E bytes and files of 1000 and 2500 bytes give 300 + 180
                    // + E + 3500.
                    long length = data.Length + ent.Length + endB.Length + fileContentLength;
                    // Set before GetRequestStream: the body must then total exactly this many
                    // bytes.
                    httpRequest.ContentLength = length;

                    requestStream = httpRequest.GetRequestStream();
                    requestStream.Write(data, 0, data.Length);
                    requestStream.Flush();

                    

                    foreach (UploadFileInfo file in this.files)
                    {
                        try
                        {
                            string fileName = file.FileName;
                            sbParams.Remove(0, sbParams.Length);

                            sbParams.Append(twoHyphens + tag + lineEnd);
                            sbParams.Append("Content-Disposition: form-data; name=\"Filedata\"; filename=\""
                                 + fileName + "\"" + lineEnd);
                            sbParams
                                 .Append("Content-Type: application/octet-stream" + lineEnd + lineEnd);
                            data = Encoding.UTF8.GetBytes(sbParams.ToString());
                            requestStream.Write(data, 0, data.Length);
                            requestStream.Flush();
                            // Each file is read from the current position of its stream. Because
                            // Content-Length counted each stream's full Length, the streams are
                            // expected to be at position 0.
                            data = new byte[1024 * 128];
                            while ((len = file.FileStreamReader.Read(data, 0, data.Length)) > 0)
                            {
                                requestStream.Write(data, 0, len);
                                requestStream.Flush();

                                // doneSize keeps growing across all files, so each report gives
                                // the running total against totalSize, with DoneThisTime holding
                                // the bytes just written.
                                doneSize += len;
                                if ( funcProgress !=null)
                                {
                                    ProgressInfo progressInfo = new ProgressInfo();
                                    progressInfo.TotalSize = totalSize;
                                    progressInfo.DoneSize = doneSize;
                                    progressInfo.CurrObjName = file.FileName;
                                    progressInfo.DoneThisTime = len;

                                    funcProgress(progressInfo);
                                }
                            }
                        }
                        catch (Exception exx)
                        {
                            // Logged here, then rethrown to the outer handler and on to
                            // BeginSendRequest.
                            LogUtil.LogError(exx);
                            throw;
                        }
                    }
                    requestStream.Write(endB, 0, endB.Length);
                    requestStream.Flush();

                }

            }
            catch (Exception)//other error, may not been http error
            {
                // Passed on, so BeginSendRequest reports the failed write instead of reading a
                // reply to an incomplete request.
                throw;
            }
            finally
            {
                // Closing the request stream ends the body. This also runs after a failed write,
                // before the exception reaches BeginSendRequest.
                if (requestStream != null)
                {
                    requestStream.Close();
                    requestStream.Dispose();
                    requestStream = null;
                }
            }
        }
        /// <summary>
        /// Marker bytes of the reply format. A record opens with tag_s, then tag_p or tag_P, then
        /// tag_e; its key runs up to tag_m; its value ends with tag_s, tag_e2, tag_p or tag_P, and
        /// tag_e.
        /// </summary>
        private static byte tag_s = 0x3c;
        private static byte tag_e = 0x3e;
        private static byte tag_e2 = 0x2f;
        private static byte tag_m = 0x3d;
        private static byte tag_p = 0x70;
        private static byte tag_P = 0x50;
        /// <summary>
        /// Parser states used by both branches of ReadResponseStream.
        /// </summary>
        enum ReadState
        {
            ReadingStart = 0,
            ReadingKey = 1,
            ReadingValue = 2
        }
        /// <summary>
        /// Chosen per chunk: either the bytes go to outputFileStream, or they were already used up
        /// as part of a status reply.
        /// </summary>
        enum ServersResponseType
        {
            ServersResponseNotDownload = 0,
            ServersResponseDownload = 1
        }

        /// <summary>
        /// Reads the whole response in 256 KB chunks. Without an output stream, every byte goes
        /// through the record parser. With one, the first chunk decides whether the reply is a
        /// status reply, which is parsed, or file data, which is appended to the stream with
        /// progress reports. The totalSize parameter is used only for those reports.
        /// </summary>
        protected void ReadResponseStream(Stream resStream,long totalSize)
        {
            data = new byte[1024 * 256];
            doneSize = 0;
            //count the outstream
            long ostreamLen = 0;
            
            string key = "";
            string value = "";
            //0 reading start
            //1 reading key
            //2 reading value
            ReadState readState = ReadState.ReadingStart;
            byte tagcompare = tag_s;
            // Collects key bytes and then value bytes. It is rewound rather than recreated, and
            // its Position marks how many bytes belong to the current token.
            MemoryStream tempKeyStream = new MemoryStream();
            byte[] tvalue = null ;
            bool checkReturnStatus = true;
            bool isStatusReply = false;

            while (true)
            {
                // A read of 0 bytes ends the loop; cancellation is checked only after a non-empty
                // read.
                len = resStream.Read(data, 0, data.Length);
                if (len <= 0)
                {
                    break;
                }

                ReqCancellation.ThrowIfCancellationRequested();
                
                if (outputFileStream != null)
                {
                    ServersResponseType type = ServersResponseType.ServersResponseDownload;
                    if (checkReturnStatus)
                    {
                        // Looks at the first 10 KB of the buffer, and the marker must appear after
                        // the first character (IndexOf > 0).
                        string checkReponse = Encoding.UTF8.GetString(data, 0, 10 * 1024);
                        // Only the first chunk is checked. A chunk with no marker sets
                        // checkReturnStatus false, so later chunks are written as file data; once
                        // a status reply is found, its later chunks are parsed as well.
                        if (isStatusReply || checkReponse.IndexOf("RETURN_STATUS") > 0)
                        {
                            isStatusReply = true;
                            ostreamLen += len;
                            for (int i = 0; i < len; i++)
                            {
                                if (readState == ReadState.ReadingStart)//reading start
                                {
                                    if (tagcompare == tag_s && data[i] == tag_s)
                                    {
                                        tagcompare = tag_p;
                                    }
                                    else if (tagcompare == tag_p && (data[i] == tag_p || data[i] == tag_P))
                                    {
                                        tagcompare = tag_e;
                                    }
                                    else if (tagcompare == tag_e && data[i] == tag_e)
                                    {
                                        // A full start marker has been seen, so the buffer is
                                        // rewound and the key starts at position 0.
                                        tempKeyStream.Seek(0, SeekOrigin.Begin);
                                        readState = ReadState.ReadingKey;
                                        tagcompare = tag_m;
                                    }
                                    else
                                    {
                                        // Any other byte restarts marker matching, so text between
                                        // records is skipped.
                                        tagcompare = tag_s;
                                    }

                                }
                                else if (readState == ReadState.ReadingKey)
                                {
                                    // The key is every byte from the start marker up to tag_m;
                                    // tag_m itself is not stored.
                                    if (tagcompare == tag_m && data[i] == tag_m)
                                    {
                                        // Only the first Position bytes are current, because Seek
                                        // does not truncate data left by a longer earlier token.
                                        tvalue = new byte[tempKeyStream.Position];
                                        tempKeyStream.Seek(0, SeekOrigin.Begin);
                                        tempKeyStream.Read(tvalue, 0, tvalue.Length);
                                        tempKeyStream.Seek(0, SeekOrigin.Begin);
                                        key = Encoding.UTF8.GetString(tvalue, 0, tvalue.Length);
                                        readState = ReadState.ReadingValue;
                                        tagcompare = tag_s;
                                    }
                                    else
                                    {
                                        tempKeyStream.WriteByte(data[i]);
                                    }
                                }
                                else if (readState == ReadState.ReadingValue)
                                {
                                    if (tagcompare == tag_s && data[i] == tag_s)
                                    {
                                        tagcompare = tag_e2;
                                    }
                                    else if (tagcompare == tag_e2 && data[i] == tag_e2)
                                    {
                                        tagcompare = tag_p;
                                    }
                                    else if (tagcompare == tag_p && (data[i] == tag_p || data[i] == tag_P))
                                    {
                                        tagcompare = tag_e;
                                    }
                                    else if (tagcompare == tag_e && data[i] == tag_e)
                                    {
                                        tvalue = new byte[tempKeyStream.Position];
                                        tempKeyStream.Seek(0, SeekOrigin.Begin);
                                        tempKeyStream.Read(tvalue, 0, tvalue.Length);
                                        tempKeyStream.Seek(0, SeekOrigin.Begin);
                                        value = Encoding.UTF8.GetString(tvalue, 0, tvalue.Length);
                                        // Value bytes are stored before each check, so the three
                                        // closing bytes tag_s, tag_e2 and tag_p/tag_P are in the
                                        // buffer when tag_e arrives. For the value "42" the buffer
                                        // holds five bytes, and 5 - 3 leaves "42".
                                        if (value.Length >= 3)
                                        {
                                            value = value.Substring(0, value.Length - 3);
                                        }
                                        readState = ReadState.ReadingStart;
                                        tagcompare = tag_s;
                                        // Key and value are trimmed of surrounding whitespace;
                                        // repeated keys get putKeyValue's numbering.
                                        this.putKeyValue(key.Trim(), value.Trim());
                                    }
                                    else
                                    {
                                        // A byte that breaks the closing marker restarts matching;
                                        // the bytes seen so far stay part of the value.
                                        tagcompare = tag_s;
                                    }
                                    // This runs for every byte in this state, including the final
                                    // tag_e. That byte lands at position 0 of the rewound buffer
                                    // and is dropped when the next start marker rewinds it again.
                                    tempKeyStream.WriteByte(data[i]);
                                }
                            }
                            // Status replies are never written to the output stream, and the
                            // stream is disposed after each parsed chunk.
                            outputFileStream.Dispose();
                            type = ServersResponseType.ServersResponseNotDownload;
                        }
                        else
                        {
                            // No marker in the first chunk, so every later chunk is written as
                            // file data without checking.
                            checkReturnStatus = false;
                        }

                    }//end if checkReturnStatus

                    if (type == ServersResponseType.ServersResponseDownload)
                    {
                        // The chunk is written unchanged and flushed before progress is reported.
                        outputFileStream.Write(data, 0, len);
                        outputFileStream.Flush();

                        doneSize += len;
                        if (funcProgress != null)
                        {
                            ProgressInfo progressInfo = new ProgressInfo();
                            progressInfo.TotalSize = totalSize;
                            progressInfo.DoneSize = doneSize;
                            progressInfo.CurrObjName = "";
                            progressInfo.DoneThisTime = len;

                            funcProgress(progressInfo);
                        }
                    }

                }
                else//output to memory
                {
                    // Same record parser as the status branch above, used for ordinary replies
                    // that have no output stream.
                    ostreamLen += len;
                    for (int i = 0; i < len; i++)
                    {
                        if (readState == ReadState.ReadingStart)//reading start
                        {
                            if (tagcompare == tag_s && data[i] == tag_s)
                            {
                                tagcompare = tag_p;
                            }
                            else if (tagcompare == tag_p && (data[i] == tag_p || data[i] == tag_P))
                            {
                                tagcompare = tag_e;
                            }
                            else if (tagcompare == tag_e && data[i] == tag_e)
                            {
                                tempKeyStream.Seek(0, SeekOrigin.Begin);
                                readState = ReadState.ReadingKey;
                                tagcompare = tag_m;
                            }
                            else
                            {
                                tagcompare = tag_s;
                            }

                        }
                        else if (readState == ReadState.ReadingKey)
                        {
                            if (tagcompare == tag_m && data[i] == tag_m)
                            {
                                tvalue = new byte[tempKeyStream.Position];
                                tempKeyStream.Seek(0, SeekOrigin.Begin);
                                tempKeyStream.Read(tvalue, 0, tvalue.Length);
                                tempKeyStream.Seek(0, SeekOrigin.Begin);
                                key = Encoding.UTF8.GetString(tvalue, 0, tvalue.Length);
                                readState = ReadState.ReadingValue;
                                tagcompare = tag_s;
                            }
                            else
                            {
                                tempKeyStream.WriteByte(data[i]);
                            }
                        }
                        else if (readState == ReadState.ReadingValue)
                        {
                            if (tagcompare == tag_s && data[i] == tag_s)
                            {
                                tagcompare = tag_e2;
                            }
                            else if (tagcompare == tag_e2 && data[i] == tag_e2)
                            {
                                tagcompare = tag_p;
                            }
                            else if (tagcompare == tag_p && (data[i] == tag_p || data[i] == tag_P))
                            {
                                tagcompare = tag_e;
                            }
                            else if (tagcompare == tag_e && data[i] == tag_e)
                            {
                                tvalue = new byte[tempKeyStream.Position];
                                tempKeyStream.Seek(0, SeekOrigin.Begin);
                                tempKeyStream.Read(tvalue, 0, tvalue.Length);
                                tempKeyStream.Seek(0, SeekOrigin.Begin);
                                value = Encoding.UTF8.GetString(tvalue, 0, tvalue.Length);
                                if (value.Length >= 3)
                                {
                                    value = value.Substring(0, value.Length - 3);
                                }
                                readState = ReadState.ReadingStart;
                                tagcompare = tag_s;
                                this.putKeyValue(key.Trim(),value.Trim());
                            }
                            else
                            {
                                tagcompare = tag_s;
                            }
                            tempKeyStream.WriteByte(data[i]);
                        }
                    }
                }
            }
            // The caller gets the download rewound to the start; after a status reply the stream
            // is already disposed.
            if (outputFileStream != null && !isStatusReply)
            {
                outputFileStream.Seek(0, SeekOrigin.Begin );
            }

            if (tempKeyStream != null)
            {
                tempKeyStream.Dispose();
            }
        }
        /// <summary>
        /// Stores the HTTP Date header in the same map as the parsed records. If the reply already
        /// held a RETURN_DATE record, putKeyValue stores this one as RETURN_DATE_1.
        /// </summary>
        protected void GetResponseDate(string date)
        {
            this.putKeyValue("RETURN_DATE", date);
        }
        /// <summary>
        /// Completion helper for subclasses that need only status handling. Status "0" lets
        /// GetValueFromServer fill the result; any other status, or none at all, gives false.
        /// int.Parse throws on a status that is not numeric.
        /// </summary>
        protected void endRequestToServer(FuncResult<bool> fRet ,FuncResult<T> fres=null)
        {
            fres = new FuncResult<T>();
            if (fRet.Result)
            {
                string val="";
                if (mapResults.TryGetValue("RETURN_STATUS", out val))
                {
                    // The status is set first, so even a failing call reports the server's code.
                    fres.status = int.Parse( val);
					
					if (val == "0")
					{
						GetValueFromServer(fres);
					}
					else
					{
						fres.Result = false;
					}
                }
                else
                {
                    fres.Result = false;
                }

                // 出错的描述
                if( string.IsNullOrEmpty( fres.Description))
                {
                    string apiDescr = "";
                    if (!mapResults.TryGetValue("RETURN_STATUSDESCR", out apiDescr))
                    {
                        mapResults.TryGetValue("RETURN_DESCR", out apiDescr);
                    }
                    fres.Description = apiDescr;
                }
            }
            else
            {
                // Transport failure: use the exception message from BeginSendRequest, or the
                // localized network error text when that message is empty.
                if (!string.IsNullOrEmpty(fRet.Description))
                {
                    fres.Description = fRet.Description;
                }
                else
                {
					fres.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Network.Error");
                }
                fres.Result = false;
            }
            if (ActionCallback != null)
            {
                ActionCallback(fres);
            }
        }
        /// <summary>
        /// Override to read values from mapResults into fres; it is called only for status "0", and
        /// the default just marks success.
        /// </summary>
        protected virtual void GetValueFromServer(FuncResult<T> fres)
        {
            fres.Result = true;
        }
        protected virtual void GetImageValueFromServer(FuncResult <T> fres)
        {
            fres.Result = true;
        }
        /// <summary>
        /// Runs the whole exchange on the calling thread: it stores the arguments in fields, builds
        /// the request, writes the body, and reads and parses the reply. It then logs failures with
        /// the password masked and calls EndRequest. Result is true once the reply has been read;
        /// status is -1, -2 or -3 for an IOException, a TimeoutException or any other exception.
        /// </summary>
        protected FuncResult<bool> BeginSendRequest(string url, string _postData = "", List<UploadFileInfo> _files = null, Stream _outputFileStream = null, Action<ProgressInfo> _funcProgress = null, string userAgent = "")
        {
            this.files = _files;
            this.outputFileStream = _outputFileStream;
            this.funcProgress = _funcProgress;
            this.requestUrl = url;
            this.postData = _postData;

            FuncResult<bool> fRet = new FuncResult<bool>();
            // A failed connectivity check only sets a description and writes a log entry. The
            // request is still attempted, so a wrong negative does not block the call.
            if (!InternetUtil.IsWanAlive())
            {
                fRet.Description = TALRORO.Common.Util.DictUtil.GetResource("API.Network.Error");
                if (string.IsNullOrEmpty(fRet.Description) || fRet.Description == "(null)" || fRet.Description == "null")
                {
                    fRet.Description = "Local network is broken.";
                }
                LogUtil.LogError("InternetUtil.IsWanAlive() return false, but this maybe is not true.");
            }
            WebRequest httpRequest = null;
            WebResponse httpResponse = null;
            Stream resStream = null;
            
            try
            {
                // 30 seconds, passed both to the request helper and to Timeout below.
                int timeout = 30000;
                Uri uri = new Uri(url);
                HttpWebRequest tWeb = TALRORO.Common.Util.WebRequestUtil.CreateHttpWebRequest(url, timeout, true, true);
                if (string.IsNullOrEmpty(userAgent))
                {
                    tWeb.UserAgent = TALRORO.Common.Util.StringUtil.StrToUTF8Encoder(APIConfig.UserAgent, Encoding.UTF8);
                }
                else
                {
                    tWeb.UserAgent = TALRORO.Common.Util.StringUtil.StrToUTF8Encoder(userAgent, Encoding.UTF8);
                }

                // Redirects are not followed.
                tWeb.AllowAutoRedirect = false;
                httpRequest = tWeb;
                // When no value is configured, both custom headers fall back to the same fixed
                // text.
                if (string.IsNullOrEmpty(APIConfig.XOS))
                {
                    httpRequest.Headers["x-os"] = "Windows Mobile";
                }
                else
                {
                    httpRequest.Headers["x-os"] = TALRORO.Common.Util.StringUtil.StrToUTF8Encoder(APIConfig.XOS , Encoding.UTF8);
                }

                if (string.IsNullOrEmpty(APIConfig.XDotNetVersion))
                {
                    httpRequest.Headers["x-dotnetversion"] = "Windows Mobile";
                }
                else
                {
                    httpRequest.Headers["x-dotnetversion"] = APIConfig.XDotNetVersion;
                }
                bool usePost=false;
                // POST when there is a body string or a file list. Files select the multipart
                // content type with the tag boundary, which WriteRequestStream must also use.
                if ((!string.IsNullOrEmpty( this.postData)) || (this.files != null))
                {
                    httpRequest.Method = "POST";
                    if (this.files != null)
                    {
                        httpRequest.ContentType = "multipart/form-data; boundary=" + tag;
                    }
                    else
                    {
                        httpRequest.ContentType = "application/x-www-form-urlencoded";
                    }
                    postData = this.postData;
                    usePost = true;

                }
                else
                {
                    httpRequest.Method = "GET";
                }
                httpRequest.Timeout = timeout;
                if (usePost == true)
                {
                    // The body has to be fully written, and its stream closed, before GetResponse
                    // below.
                    WriteRequestStream(httpRequest);
                }

                httpResponse = httpRequest.GetResponse();

                resStream = httpResponse.GetResponseStream();

                // GetCustStream lets a subclass replace the raw response stream before it is
                // parsed; Content-Length serves only for download progress.
                this.ReadResponseStream( GetCustStream(resStream), httpResponse.ContentLength);

                // The Date header is optional, and any error while reading it is ignored, so it
                // cannot fail an otherwise good call.
                try
                {
                    string date = httpResponse.Headers["Date"];
                    if (!string.IsNullOrEmpty(date))
                    {
                        this.GetResponseDate(date);
                    }
                }
                catch
                { 
                
                }

                // Result true means only that the exchange finished; the server's own status is
                // judged later from mapResults.
                fRet.Result = true;

            }
            catch (IOException exIO)
            {
                fRet.status = -1; fRet.Result = false; fRet.Description = exIO.Message;
            }
            catch (System.TimeoutException exTime)
            {
                fRet.status = -2; fRet.Result = false; fRet.Description = exTime.Message;
            }
            catch (Exception ex)
            {
                fRet.status = -3; fRet.Result = false; fRet.Description = ex.Message;
            }
            finally
            {
                if (httpRequest != null)
                {
                    httpRequest = null;
                }
                if (httpResponse != null)
                {
                    httpResponse.Close();
                }
                if (resStream != null)
                {
                    resStream.Close();
                    resStream.Dispose();
                }

            }
            // Failed calls are logged with their URL, and the value after "password=" is hidden.
            // For example, "a?u=x&password=pw&y=1" becomes "a?u=x&password=***&y=1", and a
            // trailing "password=pw" is cut to "password=".
            if (fRet.status != 0)
            { 
                //hide password;
                string __s__p = "password=";
                
                if (url.Contains(__s__p))
                {
                    try
                    {
                        int _i__ = url.IndexOf(__s__p, StringComparison.OrdinalIgnoreCase);
                        if (_i__ > 0)
                        {
                            int _i_e = url.IndexOf("&", _i__ + __s__p.Length);
                            if (_i_e <= 0)
                            {
                                url = url.Substring(0, _i__ + __s__p.Length);
                            }
                            else
                            {
                                url = url.Substring(0, _i__ + __s__p.Length) + "***" + url.Substring(_i_e);
                            }
                        }
                    }
                    catch
                    { 
                    }
                }
                LogUtil.LogError(string.Format("API={0}; API-status:{1}; api-descr:{2} ", url, fRet.status, fRet.Description));
            }
            // Runs before the return, so the callback has fired by the time the caller gets fRet.
            // The shown subclasses also copy the server status into fRet.status there.
            EndRequest(fRet);
            return fRet;
        }

        /// <summary>
        /// By default the response stream is passed through unchanged.
        /// </summary>
        protected virtual Stream GetCustStream(Stream resStream)
        { 
            return resStream;
        }
    }
}
