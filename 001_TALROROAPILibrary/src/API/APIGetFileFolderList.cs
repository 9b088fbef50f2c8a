/*
 * Sends a listing query built from the folder path, object type, recursion flag, paging, the
 * since-time as a full UTC string and the include-folder flag, then turns the reply into a list. A
 * reply carries several objects as numbered keys: RETURN_COUNT says how many there are, and
 * ReadItem picks out the index-th set. ReadItem is static and internal so that the single-item
 * detail requests can read index 0 of their own reply in the same way.
 */
using System;
using System.Collections.Generic;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Lists a cloud folder. With a since-time the server answers only when something below the
    /// folder changed after it: then the whole tree and the folder itself, otherwise no list
    /// (ObjValue stays null).
    /// </summary>
    public class APIGetFileFolderList : APIBase<List<ObjItemBase>>
    {
        private string folderPath;
        private int objType;
        private bool recursive;
        private int pageNo;
        private int pageSize;
        private DateTime sinceTime;
        private bool includeFolder;

        public APIGetFileFolderList(string folderPath, int objType, bool recursive, int pageNo, int pageSize, DateTime sinceTime, bool includeFolder)
        {
            this.folderPath = folderPath;
            this.objType = objType;
            this.recursive = recursive;
            this.pageNo = pageNo;
            this.pageSize = pageSize;
            this.sinceTime = sinceTime;
            this.includeFolder = includeFolder;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_GetFileFolderList, false);
            string param = string.Format("folderPath={0}&objType={1}&recursive={2}&pageNo={3}&pageSize={4}&since={5}&includeFolder={6}",
                UriUtil.EscapeDataString(folderPath, objType, recursive, pageNo, pageSize, StringUtil.DateToUTCStringFull(sinceTime), includeFolder));
            BeginSendRequest(url + "&" + param);
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }

        protected override void GetValueFromServer(FuncResult<List<ObjItemBase>> fres)
        {
            base.GetValueFromServer(fres);
            string countText;
            mapResults.TryGetValue("RETURN_COUNT", out countText);
            // A missing or unparsable count is taken as 0 through the fallback argument; with 0,
            // no list is built and ObjValue keeps whatever the base set.
            int count = StringUtil.StrToInt(countText, 0);
            if (count == 0)
                return;
            List<ObjItemBase> list = new List<ObjItemBase>();
            for (int i = 0; i < count; i++)
            {
                // E.g. count 3 reads items 0, 1 and 2, in reply order.
                list.Add(ReadItem(mapResults, i));
            }
            fres.ObjValue = list;
        }

        /// <summary>
        /// The index-th object of a reply: repeated keys come as KEY, KEY_1, KEY_2 and so on.
        /// </summary>
        internal static ObjItemBase ReadItem(IDictionary<string, string> results, int index)
        {
            Func<string, string> value = (key) =>
            {
                string v;
                // Index 0 uses the bare key, so item 0's path is RETURN_OBJPATH while item 2's is
                // RETURN_OBJPATH_2; a missing key leaves v null.
                results.TryGetValue(index == 0 ? key : key + "_" + index, out v);
                return v;
            };
            ObjItemBase item = new ObjItemBase();
            // Numbers parse with 0 as the fallback; ModifyTime is read as a full UTC string, the
            // same format in which the since-time is sent.
            item.ObjType = StringUtil.StrToInt(value("RETURN_OBJTYPE"), 0);
            item.ObjPath = value("RETURN_OBJPATH");
            item.ObjName = value("RETURN_OBJNAME");
            item.ObjSize = StringUtil.StrToLong(value("RETURN_OBJSIZE"), 0);
            item.ModifyTime = StringUtil.UTCStringFullToDate(value("RETURN_MODIFYTIME"));
            return item;
        }
    }
}
