/*
 * Holds a customer's storage, download and cash figures for data binding and exposes each as
 * display text. Each raw value is set through BindableBase.SetProperty, and when that reports a
 * change the setter also raises a change notification for the matching formatted property, so
 * bound views refresh both. The formatted getters build their text from the current raw value on
 * every read; nothing is cached.
 */
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class AccountBalance : BindableBase
    {
        /// <summary>
        /// These names are sent as property-change notifications, so each must equal the name of a
        /// formatted getter below exactly, spelling included, or that bound text would not refresh.
        /// </summary>
        private const string StrFotmatedMaxspace = "FotmatedMaxspace";
        private const string StrFormatedFileSpaceUsed = "FormatedFileSpaceUsed";
        private const string StrFormatedMaxdownloadBytes = "FormatedMaxdownloadBytes";
        private const string StrFormatedUsedDownloadBtye = "FormatedUsedDownloadBtye";
        private const string StrFormatedCashBalance = "FormatedCashBalance";

        private long customerID;
        private long maxspace;
        private long maxdownloadBytes;
        private long usedMaxdownloadBytes;
        private double cashBalance;
        private long frileSpaceUsed;
        private long usedDownloadBtye;

        public long CustomerID
        {
            get { return this.customerID; }
            set { this.SetProperty<long>(ref this.customerID, value); }
        }

        public long Maxspace
        {
            get { return this.maxspace; }
            set
            {
                // The extra notification is raised only when SetProperty returns true, so
                // assigning the value the field already holds fires nothing for either property.
                if (this.SetProperty<long>(ref this.maxspace, value))
                {
                    this.NotifyPropertyChange(StrFotmatedMaxspace);
                }
            }
        }

        public long MaxdownloadBytes
        {
            get { return this.maxdownloadBytes; }
            set
            {
                if (this.SetProperty<long>(ref this.maxdownloadBytes, value))
                {
                    this.NotifyPropertyChange(StrFormatedMaxdownloadBytes);
                }
            }
        }

        public long UsedMaxdownloadBytes
        {
            get { return this.usedMaxdownloadBytes; }
            set
            {
                if(this.SetProperty<long>(ref this.usedMaxdownloadBytes, value))
                {
                    this.NotifyPropertyChange(StrFormatedUsedDownloadBtye);
                }
            }
        }

        public double CashBalance
        {
            get { return this.cashBalance; }
            set
            {
                if(this.SetProperty<double>(ref this.cashBalance, value))
                {
                    this.NotifyPropertyChange(StrFormatedCashBalance);
                }
            }
        }

        public long FileSpaceUsed
        {
            get { return this.frileSpaceUsed; }
            set
            {
                if(this.SetProperty<long>(ref this.frileSpaceUsed, value))
                {
                    this.NotifyPropertyChange(StrFormatedFileSpaceUsed);
                }
            }
        }

        public long UsedDownloadBtye
        {
            get { return this.usedDownloadBtye; }
            set
            {
                if(this.SetProperty<long>(ref this.usedDownloadBtye, value))
                {
                    this.NotifyPropertyChange(StrFormatedUsedDownloadBtye);
                }
            }
        }

        public string FotmatedMaxspace
        {
            get
            {
                // Raw byte counts go to StringUtil.FormatSize with the unit argument "B"; the
                // getter runs on each read, so the text follows the latest Maxspace.
                return StringUtil.FormatSize(this.Maxspace, "B");
            }
        }

        public string FormatedFileSpaceUsed
        {
            get
            {
                return StringUtil.FormatSize(this.FileSpaceUsed, "B");
            }
        }

        public string FormatedMaxdownloadBytes
        {
            get
            {
                return StringUtil.FormatSize(this.MaxdownloadBytes, "B");
            }
        }

        public string FormatedUsedDownloadBtye
        {
            get
            {
                return StringUtil.FormatSize(this.UsedDownloadBtye, "B");
            }
        }


        public string FormatedCashBalance
        {
            get
            {
                // F2 rounds to two decimals using the current culture's separator and the dollar
                // sign is put in front, so 12.5 gives "$12.50" and -3 gives "$-3.00".
                return "$" + this.CashBalance.ToString("F2");
            }
        }
    }
}
