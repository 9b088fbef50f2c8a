/*
 * Requests the account figures and builds an AccountBalance from the reply's RETURN_* keys once
 * the base has filled mapResults. quickset travels as a lowercase "true" or "false".
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// Reads the account's quota, space used, download counters and cash balance.
    /// </summary>
    public class APIGetAccountBalance : APIBase<AccountBalance>
    {
        private bool quickset;

        public APIGetAccountBalance(bool quickset)
        {
            this.quickset = quickset;
        }

        public override void SendRequestToServer()
        {
            string url = GetBaseUrlWithSessionID(APIURLsPool.API_GetAccountBalance, false);
            BeginSendRequest(url + "&quickset=" + quickset.ToString().ToLower());
        }

        protected override void EndRequestToServer(FuncResult<bool> fRet)
        {
            endRequestToServer(fRet);
        }

        /// <summary>
        /// Yields null for a key absent from the reply, and that null is what the StrTo* parsers
        /// below receive.
        /// </summary>
        private string Value(string key)
        {
            string value;
            mapResults.TryGetValue(key, out value);
            return value;
        }

        protected override void GetValueFromServer(FuncResult<AccountBalance> fres)
        {
            // The base part runs first, then ObjValue is replaced by the parsed balance.
            base.GetValueFromServer(fres);
            AccountBalance balance = new AccountBalance();
            // Each count is parsed with 0 passed as the fallback for an absent or unparsable key;
            // CashBalance is parsed without an explicit fallback.
            balance.CustomerID = StringUtil.StrToLong(Value("RETURN_CUSTOMERID"), 0);
            balance.Maxspace = StringUtil.StrToLong(Value("RETURN_MAXSPACE"), 0);
            balance.FileSpaceUsed = StringUtil.StrToLong(Value("RETURN_FILESPACEUSED"), 0);
            balance.MaxdownloadBytes = StringUtil.StrToLong(Value("RETURN_MAXDOWNLOADBYTES"), 0);
            balance.UsedMaxdownloadBytes = StringUtil.StrToLong(Value("RETURN_USEDMAXDOWNLOADBYTES"), 0);
            balance.UsedDownloadBtye = StringUtil.StrToLong(Value("RETURN_USEDDOWNLOADBYTES"), 0);
            balance.CashBalance = StringUtil.StrToDouble(Value("RETURN_CASHBALANCE"));
            fres.ObjValue = balance;
        }
    }
}
